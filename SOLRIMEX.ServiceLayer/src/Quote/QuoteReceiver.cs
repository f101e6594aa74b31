/*
 * Forwards pushed quote results and per-subscription status messages to the data dispatcher
 * unchanged.
 */
namespace SOLRIMEX.ServiceLayer.Quote
{
    using System;
    using IDataAccessLayer.Quote;

    public class QuoteReceiver : IQuoteReceiver
    {
        private readonly IDataDispatcher _dataDispatcher;

        public QuoteReceiver(IDataDispatcher dataDispatcher)
        {
            this._dataDispatcher = dataDispatcher;
        }

        public void PushedQuoteDataReceived(QuoteDataResult result)
        {
            _dataDispatcher.QuoteDataReceived(result);
        }

        public void SubscriptionStatus(Guid subscriptionGuid, string message)
        {
            // The status text is delivered as a message tied to the subscription's Guid.
            _dataDispatcher.MessageForRequest(subscriptionGuid, message);
        }
    }
}
