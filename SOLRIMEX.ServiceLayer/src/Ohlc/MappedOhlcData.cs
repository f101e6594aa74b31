/*
 * Pairs a subscription guid with the rectangular table of mapped OHLC rows; both are set only at
 * construction.
 */
using System;

namespace SOLRIMEX.ServiceLayer.Ohlc;

public class MappedOhlcData
{
    public Guid SubscriptionGuid { get; private set; }
    public object[,] Data { get; private set; }

    public MappedOhlcData(Guid subscriptionGuid, object[,] data) 
    { 
        SubscriptionGuid = subscriptionGuid;
        Data = data;
    }
}
