/*
 * Pairs a subscription Guid with a two-dimensional object block, the same shape that FundaCache
 * returns.
 */
using System;

namespace SOLRIMEX.ServiceLayer.Funda {
    public class MappedFundaData {
        
        public Guid SubscriptionGuid { get; set; }
        public object[,] Data { get; set; }
        
        public MappedFundaData(Guid subscriptionGuid, object[,] data) {
            SubscriptionGuid = subscriptionGuid;
            Data = data;
        }
    }
}
