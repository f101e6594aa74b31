/*
 * Fetches fundamental data for one symbol in a single synchronous HTTP call and hands it to
 * awaiting callers through a TaskCompletionSource. RunRequest raises OnRunning, clamps the end
 * date, picks the start date, calls IFundaHttpRequester and completes the current source.
 * CancelRequest instead completes that source with a cancelled-login error and reports "Not
 * authorized". After each completion the field is swapped to a fresh source, so only callers
 * already awaiting see that result.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using IDataAccessLayer;
using IDataAccessLayer.Funda;
using Newtonsoft.Json;
using SOLRIMEX.DataAccessLayer.Push;

namespace SOLRIMEX.DataAccessLayer.Funda
{
    /// <exclude />
    public class FundaGetRequest : DataRequest
    {
        private readonly ISignalrClient _signlarClient;
        private readonly IRequestCredentials _credentialsRequester;
        private readonly IFundaHttpRequester _fundaHttpRequester;
        private readonly Guid _subscriptionId;
        private readonly string _symbol;
        private readonly List<string> _fields;
        private readonly DateTime _fromDate;
        private readonly DateTime? _toDate;
        private readonly DateTime? _latestValueDateTimeAlreadyInSheet;
        private readonly string _sortType;
        /// <summary>
        /// Shared by RunRequest, CancelRequest and GetResult; whichever completes it first decides
        /// what current awaiters receive.
        /// </summary>
        private TaskCompletionSource<FundaDataResult> _taskCompletionSource;
        private bool _cancelled = false;

        /// <exclude />
        public FundaGetRequest(ISignalrClient signlarClient, IRequestCredentials credentialsRequester, IFundaHttpRequester fundaHttpRequester, Guid subscriptionId, string symbol, List<string> fields, DateTime fromDate, DateTime? toDate, DateTime? latestValueDateTimeAlreadyInSheet, string sortType) : base(subscriptionId)
        {
            _signlarClient = signlarClient;
            _credentialsRequester = credentialsRequester;
            _fundaHttpRequester = fundaHttpRequester;
            _subscriptionId = subscriptionId;
            _symbol = symbol;
            _fields = fields;
            _fromDate = fromDate;
            _latestValueDateTimeAlreadyInSheet = latestValueDateTimeAlreadyInSheet;
            _toDate = toDate;
            _sortType = sortType;

            _taskCompletionSource = new TaskCompletionSource<FundaDataResult>();
        }

        /// <exclude />
        public override void RunRequest()
        {
            // A cancelled request neither raises OnRunning nor performs the HTTP fetch.
            if (!_cancelled)
            {
                OnRunning?.Invoke(this, new RequestRunningEventArgs(_subscriptionId));

                // A requested end date of today or earlier is kept as given. A missing or future
                // end date becomes yesterday at midnight. For example, a run on 10 March with
                // toDate 15 March fetches up to 9 March.
                DateTime toDate = _toDate.HasValue && _toDate.Value.Date <= DateTime.Now.Date
                    ? _toDate.Value
                    : DateTime.Now.Date.AddDays(-1);

               // When the sheet already holds values, the fetch starts from the latest of them
               // instead of the requested start date.
               DateTime fromDate = _latestValueDateTimeAlreadyInSheet ?? _fromDate;

               // Runs synchronously on the caller's thread; OnRunning has already been raised
               // before the data arrives.
               // SetResult throws if this source is already completed, so the swap below must
               // follow every completion.
               _taskCompletionSource.SetResult(_fundaHttpRequester.GetFundamentalData(_subscriptionId, _symbol, _fields, fromDate, toDate, _sortType));
               _taskCompletionSource = new TaskCompletionSource<FundaDataResult>();
            }
        }

        /// <exclude />
        public override void CancelRequest()
        {
            _cancelled = true;
            _credentialsRequester.RequestStatus(_subscriptionId, "Not authorized");
            _taskCompletionSource.SetResult(new FundaDataResult { ErrorMessage = "User cancelled login" });
            _taskCompletionSource = new TaskCompletionSource<FundaDataResult>();
        }

        /// <exclude />
        public override event EventHandler OnRunning;

        /// <exclude />
        public async Task<FundaDataResult> GetResult()
        {
            // Awaits the source that is current at call time. If called after a completion and
            // swap, it waits for the next run or cancel rather than returning the earlier result.
            return await _taskCompletionSource.Task;
        }
    }
}
