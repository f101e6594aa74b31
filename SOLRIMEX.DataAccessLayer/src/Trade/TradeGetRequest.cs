/*
 * Runs one trade fetch and hands its result out through a task. RunRequest raises OnRunning, calls
 * the trade HTTP requester synchronously with the stored arguments and completes the task with
 * what comes back. CancelRequest reports "Not authorized" for the subscription and completes the
 * task with an error result instead. Complete swaps in a fresh completion source before setting
 * the result, so a caller must take GetResult's task before the run or cancel ends, and a later
 * GetResult waits for the next one.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using IDataAccessLayer;
using IDataAccessLayer.Trade;

namespace SOLRIMEX.DataAccessLayer.Trade
{
    /// <summary>
    /// Fetches the trades from a time, or the latest ones ("T100"), over HTTP; GetResult, called
    /// before the request runs, gives them.
    /// </summary>
    public class TradeGetRequest : DataRequest
    {
        private readonly IRequestCredentials _credentialsRequester;
        private readonly ITradeHttpRequester _tradeHttpRequester;
        private readonly string _symbol;
        private readonly List<string> _fields;
        private readonly object _from;
        private readonly DateTime? _toDate;
        private readonly string _sortType;
        private readonly DateTime? _lastModifiedTime;
        /// <summary>
        /// Replaced in Complete before its result is set, so a second run or cancel sets a new
        /// source rather than one already completed, which SetResult would reject with an
        /// exception.
        /// </summary>
        private TaskCompletionSource<TradeDataResult> _taskCompletionSource = new TaskCompletionSource<TradeDataResult>();

        /// <exclude />
        public TradeGetRequest(IRequestCredentials credentialsRequester, ITradeHttpRequester tradeHttpRequester, Guid subscriptionGuid, string symbol, List<string> fields, object from, DateTime? toDate, string sortType, DateTime? lastModifiedTime) : base(subscriptionGuid)
        {
            _credentialsRequester = credentialsRequester;
            _tradeHttpRequester = tradeHttpRequester;
            _symbol = symbol;
            _fields = fields;
            _from = from;
            _toDate = toDate;
            _sortType = sortType;
            _lastModifiedTime = lastModifiedTime;
        }

        /// <exclude />
        public override void RunRequest()
        {
            OnRunning?.Invoke(this, new RequestRunningEventArgs(SubscriptionGuid));
            TradeDataResult result = _tradeHttpRequester.GetTradeData(SubscriptionGuid, _symbol, _fields, _from, _toDate, _sortType, _lastModifiedTime);
            Complete(result);
        }

        /// <exclude />
        public override void CancelRequest()
        {
            _credentialsRequester.RequestStatus(SubscriptionGuid, "Not authorized");
            Complete(new TradeDataResult { ErrorMessage = "User cancelled login" });
        }

        private void Complete(TradeDataResult result)
        {
            var taskCompletionSource = _taskCompletionSource;
            _taskCompletionSource = new TaskCompletionSource<TradeDataResult>();
            taskCompletionSource.SetResult(result);
        }

        /// <exclude />
        public override event EventHandler OnRunning;

        /// <exclude />
        public Task<TradeDataResult> GetResult()
        {
            return _taskCompletionSource.Task;
        }
    }
}
