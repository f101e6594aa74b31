/*
 * Push subscription for bars. RunRequest raises OnRunning and asks the SignalR client to subscribe
 * with the symbol, fields and options; the bars then come in through the client's events rather
 * than from this object. It takes no start date and keeps no result task, since the matching get
 * request fetches the history. CancelRequest only reports the subscription as not authorized.
 */
using System;
using System.Collections.Generic;
using IDataAccessLayer;
using SOLRIMEX.DataAccessLayer.Push;

// ReSharper disable once CheckNamespace
namespace SOLRIMEX.DataAccessLayer.Ohlc
{
    /// <summary>
    /// Subscribes to the bars added after the history; they arrive through NewOhlc.
    /// </summary>
    public class OhlcSubscribeRequest : DataRequest
    {
        private readonly ISignalrClient _signalrClient;
        private readonly IRequestCredentials _credentialsRequester;
        private readonly string _symbol;
        private readonly List<string> _fields;
        private readonly DateTime? _toDate;
        private readonly string _sortType;
        private readonly string _missingValueModel;
        private readonly string _glueRelative;

        /// <exclude />
        public OhlcSubscribeRequest(ISignalrClient signalrClient, IRequestCredentials credentialsRequester, Guid subscriptionGuid, string symbol, List<string> fields, DateTime? toDate, string sortType, string missingValueModel, string glueRelative) : base(subscriptionGuid)
        {
            _signalrClient = signalrClient;
            _credentialsRequester = credentialsRequester;
            _symbol = symbol;
            _fields = fields;
            _toDate = toDate;
            _sortType = sortType;
            _missingValueModel = missingValueModel;
            _glueRelative = glueRelative;
        }

        /// <exclude />
        public override void RunRequest()
        {
            OnRunning?.Invoke(this, new RequestRunningEventArgs(SubscriptionGuid));
            // Nothing here keeps the pushed data; it reaches the receivers through the client's
            // events.
            _signalrClient.SubscribeOhlcData(SubscriptionGuid, _symbol, _fields, _toDate, _sortType, _missingValueModel, _glueRelative);
        }

        /// <exclude />
        public override void CancelRequest()
        {
            // Unlike the get request, there is no pending result to complete, so reporting the
            // status is all a cancel does.
            _credentialsRequester.RequestStatus(SubscriptionGuid, "Not authorized");
        }

        /// <exclude />
        public override event EventHandler OnRunning;
    }
}
