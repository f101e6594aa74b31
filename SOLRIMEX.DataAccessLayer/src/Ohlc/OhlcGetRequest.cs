/*
 * A queued request for bar history. RunRequest raises OnRunning, fetches the bars through the HTTP
 * requester on the calling thread and completes the pending task with them. CancelRequest reports
 * the subscription as not authorized and completes the task with an error result instead. Both
 * paths end in Complete, so whoever awaits GetResult gets one result per run or cancel. The task
 * is replaced at each completion, so a GetResult called after a completion waits for the next run
 * or cancel.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using IDataAccessLayer;
using IDataAccessLayer.OHLC;

// ReSharper disable once CheckNamespace
namespace SOLRIMEX.DataAccessLayer.Ohlc
{
    /// <summary>
    /// Fetches the bars from the requested start over HTTP; GetResult, called before the request
    /// runs, gives them.
    /// </summary>
    public class OhlcGetRequest : DataRequest
    {
        private readonly IRequestCredentials _credentialsRequester;
        private readonly IOhlcHttpRequester _ohlcHttpRequester;
        private readonly string _symbol;
        private readonly List<string> _fields;
        private readonly DateTime _fromDate;
        private readonly DateTime? _toDate;
        private readonly string _sortType;
        private readonly string _missingValueModel;
        private readonly string _glueRelative;
        /// <summary>
        /// Swapped for a fresh source at each Complete; the task handed out earlier keeps the
        /// result it was given.
        /// </summary>
        private TaskCompletionSource<OhlcDataResult> _taskCompletionSource = new TaskCompletionSource<OhlcDataResult>();

        /// <exclude />
        public OhlcGetRequest(IRequestCredentials credentialsRequester, IOhlcHttpRequester ohlcHttpRequester, Guid subscriptionGuid, string symbol, List<string> fields, DateTime fromDate, DateTime? toDate, string sortType, string missingValueModel, string glueRelative) : base(subscriptionGuid)
        {
            _credentialsRequester = credentialsRequester;
            _ohlcHttpRequester = ohlcHttpRequester;
            _symbol = symbol;
            _fields = fields;
            _fromDate = fromDate;
            _toDate = toDate;
            _sortType = sortType;
            _missingValueModel = missingValueModel;
            _glueRelative = glueRelative;
        }

        /// <exclude />
        public override void RunRequest()
        {
            OnRunning?.Invoke(this, new RequestRunningEventArgs(SubscriptionGuid));
            var result = _ohlcHttpRequester.GetOhlcData(SubscriptionGuid, _symbol, _fields, _fromDate, _toDate, _sortType, _missingValueModel, _glueRelative);
            Complete(result);
        }

        /// <exclude />
        public override void CancelRequest()
        {
            _credentialsRequester.RequestStatus(SubscriptionGuid, "Not authorized");
            // Completing with an error here keeps an awaiter of GetResult from waiting forever
            // when the login is abandoned.
            Complete(new OhlcDataResult { ErrorMessage = "User cancelled login" });
        }

        private void Complete(OhlcDataResult result)
        {
            var taskCompletionSource = _taskCompletionSource;
            // The new source is stored before SetResult, because continuations of the old task may
            // run inline inside SetResult and must already see the fresh one.
            _taskCompletionSource = new TaskCompletionSource<OhlcDataResult>();
            taskCompletionSource.SetResult(result);
        }

        /// <exclude />
        public override event EventHandler OnRunning;

        /// <exclude />
        public Task<OhlcDataResult> GetResult()
        {
            return _taskCompletionSource.Task;
        }
    }
}
