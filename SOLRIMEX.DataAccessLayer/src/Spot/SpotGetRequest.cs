/*
 * A queued request for spot history, built like the bar request. RunRequest raises OnRunning,
 * calls the spot HTTP requester on the calling thread and completes the pending result with what
 * it returns. CancelRequest reports the subscription as not authorized and completes with an error
 * result. Complete swaps in a fresh task source each time, so a GetResult called after a
 * completion gives the result of the next run or cancel.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using IDataAccessLayer;
using IDataAccessLayer.Spot;

namespace SOLRIMEX.DataAccessLayer.Spot
{
    /// <summary>
    /// Fetches the spot series from the requested start over HTTP; GetResult, called before the
    /// request runs, gives it.
    /// </summary>
    public class SpotGetRequest : DataRequest
    {
        private readonly IRequestCredentials _credentialsRequester;
        private readonly ISpotHttpRequester _spotHttpRequester;
        private readonly string _spotName;
        private readonly List<string> _fields;
        private readonly DateTime _fromDate;
        private readonly DateTime? _toDate;
        private readonly string _denomination;
        private readonly string _sortType;
        /// <summary>
        /// Only the task that is current when Complete runs receives that result.
        /// </summary>
        private TaskCompletionSource<SpotDataResult> _taskCompletionSource = new TaskCompletionSource<SpotDataResult>();

        /// <exclude />
        public SpotGetRequest(IRequestCredentials credentialsRequester, ISpotHttpRequester spotHttpRequester, Guid subscriptionGuid, string spotName, List<string> fields, DateTime fromDate, DateTime? toDate, string denomination, string sortType) : base(subscriptionGuid)
        {
            _credentialsRequester = credentialsRequester;
            _spotHttpRequester = spotHttpRequester;
            _spotName = spotName;
            _fields = fields;
            _fromDate = fromDate;
            _toDate = toDate;
            _denomination = denomination;
            _sortType = sortType;
        }

        /// <exclude />
        public override void RunRequest()
        {
            OnRunning?.Invoke(this, new RequestRunningEventArgs(SubscriptionGuid));
            var result = _spotHttpRequester.GetSpotData(SubscriptionGuid, _spotName, _fields, _fromDate, _toDate, _denomination, _sortType);
            Complete(result);
        }

        /// <exclude />
        public override void CancelRequest()
        {
            _credentialsRequester.RequestStatus(SubscriptionGuid, "Not authorized");
            // The error result lets an awaiter of GetResult finish when the login is abandoned
            // instead of waiting forever.
            Complete(new SpotDataResult { ErrorMessage = "User cancelled login" });
        }

        private void Complete(SpotDataResult result)
        {
            var taskCompletionSource = _taskCompletionSource;
            // Replaced before SetResult so that continuations running inline inside SetResult
            // already see the new source.
            _taskCompletionSource = new TaskCompletionSource<SpotDataResult>();
            taskCompletionSource.SetResult(result);
        }

        /// <exclude />
        public override event EventHandler OnRunning;

        /// <exclude />
        public Task<SpotDataResult> GetResult()
        {
            return _taskCompletionSource.Task;
        }
    }
}
