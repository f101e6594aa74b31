/*
 * Contract for starting, updating and cancelling OHLC subscriptions; cancelling takes only the
 * subscription GUID.
 */
using System;

namespace SOLRIMEX.ServiceLayer.Ohlc
{
    public interface IOhlcRequestHandler
    {
        void Subscribe(OhlcEntity ohlcEntity);
        void UpdateOhlcSubscription(OhlcEntity ohlcRequestParameters);
        void CancelOhlcSubscription(Guid subscriptionGuid);
    }
}
