/*
 * Push subscription for the quotes of several symbols. RunRequest raises OnRunning and hands the
 * symbols and fields to the SignalR client, and CancelRequest reports the subscription as not
 * authorized. There is no HTTP history step and no result task.
 */
using System;
using System.Collections.Generic;
using IDataAccessLayer;
using SOLRIMEX.DataAccessLayer.Push;

namespace SOLRIMEX.DataAccessLayer.Quote
{
    /// <exclude />
    public class QuoteSubscribeRequest : DataRequest
    {
        private readonly ISignalrClient _signalrClient;
        private readonly IRequestCredentials _credentialsRequester;
        private readonly List<string> _symbols;
        private readonly List<string> _fields;

        /// <exclude />
        public QuoteSubscribeRequest(ISignalrClient signalrClient, IRequestCredentials credentialsRequester, Guid subscriptionGuid, List<string> symbols, List<string> fields) : base(subscriptionGuid)
        {
            _signalrClient = signalrClient;
            _credentialsRequester = credentialsRequester;
            _symbols = symbols;
            _fields = fields;
        }

        /// <summary>
        /// The server pushes the quotes at once and after each change, through NewQuote.
        /// </summary>
        public override void RunRequest()
        {
            OnRunning?.Invoke(this, new RequestRunningEventArgs(SubscriptionGuid));
            // The quote cache keeps only quotes whose symbol, relative symbol or period symbol is
            // among the keys it was given for this subscription.
            _signalrClient.SubscribeToQuotes(SubscriptionGuid, _symbols, _fields);
        }

        /// <exclude />
        public override void CancelRequest()
        {
            _credentialsRequester.RequestStatus(SubscriptionGuid, "Not authorized");
        }

        /// <exclude />
        public override event EventHandler OnRunning;
    }
}
