/*
 * Contract for starting, updating and cancelling spot subscriptions; cancelling takes only the
 * subscription GUID.
 */
using System;

namespace SOLRIMEX.ServiceLayer.Spot
{
    public interface ISpotRequestHandler
    {
        void Subscribe(SpotEntity spotEntity);
        void CancelSpotSubscription(Guid subscriptionGuid);
        void UpdateSpotSubscription(SpotEntity spotRequestParameters);
    }
}
