/*
 * Starts a pushed trade subscription: RunRequest raises OnRunning and then asks the SignalR client
 * to subscribe under this request's SubscriptionGuid with the symbol, fields, end time, sort type
 * and last-modified time. No result is kept here, and unlike the get request no start value is
 * sent. CancelRequest only reports "Not authorized" to the credentials requester for the
 * subscription; it does not call the SignalR client.
 */
using System;
using System.Collections.Generic;
using IDataAccessLayer;
using SOLRIMEX.DataAccessLayer.Push;

namespace SOLRIMEX.DataAccessLayer.Trade
{
    /// <summary>
    /// Subscribes to the trades added, changed or removed after the history; they arrive through
    /// NewTrade and RemoveTrade.
    /// </summary>
    public class TradeSubscribeRequest : DataRequest
    {
        private readonly ISignalrClient _signalrClient;
        private readonly IRequestCredentials _credentialsRequester;
        private readonly string _symbol;
        private readonly List<string> _fields;
        private readonly DateTime? _toDate;
        private readonly string _sortType;
        private readonly DateTime? _lastModifiedTime;

        /// <exclude />
        public TradeSubscribeRequest(ISignalrClient signalrClient, IRequestCredentials credentialsRequester, Guid subscriptionGuid, string symbol, List<string> fields, DateTime? toDate, string sortType, DateTime? lastModifiedTime) : base(subscriptionGuid)
        {
            _signalrClient = signalrClient;
            _credentialsRequester = credentialsRequester;
            _symbol = symbol;
            _fields = fields;
            _toDate = toDate;
            _sortType = sortType;
            _lastModifiedTime = lastModifiedTime;
        }

        /// <exclude />
        public override void RunRequest()
        {
            OnRunning?.Invoke(this, new RequestRunningEventArgs(SubscriptionGuid));
            // OnRunning is raised before subscribing, so listeners hear of the run even if the
            // subscribe call throws.
            _signalrClient.SubscribeTradeData(SubscriptionGuid, _symbol, _fields, _toDate, _sortType, _lastModifiedTime);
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
