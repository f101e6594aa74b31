/*
 * Contract for starting, updating and cancelling trade subscriptions; cancelling takes only the
 * subscription GUID.
 */
using System;

namespace SOLRIMEX.ServiceLayer.Trade
{
    public interface ITradeRequestHandler
    {
        void Subscribe(TradeEntity tradeEntity);
        void UpdateTradeSubscription(TradeEntity tradeRequestParameters);
        void CancelTradeSubscription(Guid subscriptionGuid);
    }
}
