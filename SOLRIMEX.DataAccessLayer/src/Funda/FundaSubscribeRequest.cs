using System;
using System.Collections.Generic;
using IDataAccessLayer;
using IDataAccessLayer.Funda;
using Newtonsoft.Json;
using SOLRIMEX.DataAccessLayer.Push;

// ReSharper disable once CheckNamespace
namespace SOLRIMEX.DataAccessLayer.Funda
{
    /// <exclude />
    public class FundaSubscribeRequest : DataRequest
    {
        private readonly Guid _subscriptionGuid;
        private readonly string _symbol;
        private readonly List<string> _fields;
        private readonly DateTime _fromDate;
        private readonly DateTime? _toDate;
        private readonly DateTime? _latestValueDateTimeAlreadyInSheet;
        private readonly string _sortType;
        private readonly ISignalrClient _signalrClient;
        private readonly IRequestCredentials _credentialsRequester;
        private bool _cancelled = false;

        /// <exclude />
        public FundaSubscribeRequest(ISignalrClient signalrClient, IRequestCredentials credentialsRequester, Guid subscriptionGuid, string symbol, List<string> fields, DateTime fromDate, DateTime? toDate, DateTime? latestValueDateTimeAlreadyInSheet, string sortType) : base(subscriptionGuid)
        {
            _signalrClient = signalrClient;
            _credentialsRequester = credentialsRequester;
            _subscriptionGuid = subscriptionGuid;
            _symbol = symbol;
            _fields = fields;
            _fromDate = fromDate;
            _toDate = toDate;
            _latestValueDateTimeAlreadyInSheet = latestValueDateTimeAlreadyInSheet;
            _sortType = sortType;
        }

        /// <exclude />
        public override void RunRequest()
        {
            if (!_cancelled)
            {
                OnRunning?.Invoke(this, new RequestRunningEventArgs(_subscriptionGuid));

                // The start date is always the requested one. The latest value already in the
                // sheet is stored but not used here, unlike the one-off fetch.
                // Starts a push subscription only. Data arrives through the client's NewFunda
                // event, not as a return value.
                _signalrClient.SubscribeFundaData(_subscriptionGuid, _symbol, _fields, _fromDate, _toDate, _sortType);
            }
        }

        /// <exclude />
        public override void CancelRequest()
        {
            // Stops a later run and records the status. No result object is completed, because a
            // subscription has no awaited result.
            _cancelled = true;
            _credentialsRequester.RequestStatus(_subscriptionGuid, "Not authorized");
        }

        /// <exclude />
        public override event EventHandler OnRunning;
    }
}
