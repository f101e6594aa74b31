/*
 * Pairs a subscription Guid, fixed at construction, with a two-dimensional data array that can be
 * replaced later.
 */
namespace SOLRIMEX.ServiceLayer.Trade
{
    using System;

    public class MappedTradeData
    {
        public Guid SubscriptionGuid { get; private set; }

        public object[,] Data { get; set; }

        public MappedTradeData(Guid subscriptionGuid, object[,] data)
	    {
            this.SubscriptionGuid = subscriptionGuid;
            this.Data = data;
	    }
    }
}
