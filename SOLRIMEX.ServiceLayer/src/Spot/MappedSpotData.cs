/*
 * Pairs a subscription guid with the rectangular table of mapped spot rows built for it.
 */
using System;

namespace SOLRIMEX.ServiceLayer.Spot;

public class MappedSpotData
{
    public Guid SubscriptionGuid { get; set; }
    public object[,] Data { get; set; }

    public MappedSpotData(Guid subscriptionGuid, object[,] data) {
        SubscriptionGuid = subscriptionGuid;
        Data = data;
    }
}
