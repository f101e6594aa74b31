/*
 * Push subscription for spot values. RunRequest raises OnRunning and asks the SignalR client to
 * subscribe with the spot name, fields, end date, denomination and sort type. It takes no start
 * date, because SpotGetRequest fetches the history, and it keeps no result; the values arrive
 * through the client's events. CancelRequest only reports the subscription as not authorized.
 */
using System;
using System.Collections.Generic;
using IDataAccessLayer;
using SOLRIMEX.DataAccessLayer.Push;

namespace SOLRIMEX.DataAccessLayer.Spot
{
    /// <summary>
    /// Subscribes to the spot values added after the history; they arrive through NewSpot.
    /// </summary>
    public class SpotSubscribeRequest : DataRequest
    {
        private readonly ISignalrClient _signalrClient;
        private readonly IRequestCredentials _credentialsRequester;
        private readonly string _spotName;
        private readonly List<string> _fields;
        private readonly DateTime? _toDate;
        private readonly string _denomination;
        private readonly string _sortType;

        /// <exclude />
        public SpotSubscribeRequest(ISignalrClient signalrClient, IRequestCredentials credentialsRequester, Guid subscriptionGuid, string spotName, List<string> fields, DateTime? toDate, string denomination, string sortType) : base(subscriptionGuid)
        {
            _signalrClient = signalrClient;
            _credentialsRequester = credentialsRequester;
            _spotName = spotName;
            _fields = fields;
            _toDate = toDate;
            _denomination = denomination;
            _sortType = sortType;
        }

        /// <exclude />
        public override void RunRequest()
        {
            OnRunning?.Invoke(this, new RequestRunningEventArgs(SubscriptionGuid));
            // This object keeps nothing of the pushed data; the data requester's NewSpot handler
            // parses and forwards it.
            _signalrClient.SubscribeSpotData(SubscriptionGuid, _spotName, _fields, _toDate, _denomination, _sortType);
        }

        /// <exclude />
        public override void CancelRequest()
        {
            // There is no pending result to finish, so a cancel ends with the status report.
            _credentialsRequester.RequestStatus(SubscriptionGuid, "Not authorized");
        }

        /// <exclude />
        public override event EventHandler OnRunning;
    }
}
