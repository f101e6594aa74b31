/*
 * Wraps one forecast push subscription as a queued data request. RunRequest raises OnRunning and
 * then asks the SignalR client to subscribe. Because the subscribe call returns nothing, forecast
 * rows can only come back later through the client's events. CancelRequest sets a flag that turns
 * any later RunRequest into a no-op. It also reports "Not authorized" for the subscription and
 * completes the pending result with a cancelled-login error.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using IDataAccessLayer;
using IDataAccessLayer.Funda;
using Newtonsoft.Json;
using SOLRIMEX.DataAccessLayer.Funda;
using SOLRIMEX.DataAccessLayer.Push;

namespace SOLRIMEX.DataAccessLayer.Forecast
{
    /// <exclude />
    public class ForecastRequest : DataRequest
    {
        private readonly ISignalrClient _signlarClient;
        private readonly IRequestCredentials _credentialsRequester;
        private readonly Guid _subscriptionId;
        private readonly string _symbol;
        private readonly List<string> _fields;
        private readonly int _forecastLength;
        private readonly string _sortType;
        /// <summary>
        /// Not readonly because it is replaced by a fresh source after each completion; SetResult
        /// on an already completed source throws.
        /// </summary>
        private TaskCompletionSource<FundaDataResult> _taskCompletionSource;
        private bool _cancelled = false;

        /// <exclude />
        public ForecastRequest(ISignalrClient signlarClient, IRequestCredentials credentialsRequester, Guid subscriptionId, string symbol, List<string> fields,  int forecastLength, string sortType) : base(subscriptionId)
        {
            _signlarClient = signlarClient;
            _credentialsRequester = credentialsRequester;
            _subscriptionId = subscriptionId;
            _symbol = symbol;
            _fields = fields;
            _forecastLength = forecastLength;
            _sortType = sortType;

            _taskCompletionSource = new TaskCompletionSource<FundaDataResult>();
        }

        /// <exclude />
        public override void RunRequest()
        {
            // Once CancelRequest has set the flag, a run does nothing at all, not even raising
            // OnRunning.
            if (!_cancelled)
            {
                OnRunning?.Invoke(this, new RequestRunningEventArgs(_subscriptionId));

                _signlarClient.SubscribeForecastData(_subscriptionId, _symbol, _fields, _forecastLength, _sortType);
            }
        }

        /// <exclude />
        public override void CancelRequest()
        {
            _cancelled = true;
            _credentialsRequester.RequestStatus(_subscriptionId, "Not authorized");
            _taskCompletionSource.SetResult(new FundaDataResult { ErrorMessage = "User cancelled login" });
            // Without this swap, a second CancelRequest would throw on the already completed
            // source.
            _taskCompletionSource = new TaskCompletionSource<FundaDataResult>();
        }

        /// <exclude />
        public override event EventHandler OnRunning;
    }
}
