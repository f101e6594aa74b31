/*
 * Connects one trade formula in Excel to the subscription machinery as an Excel-DNA observable.
 * Subscribe returns at once and does its work on a background thread: it registers the observer
 * under the request id, shows 'Working...', builds an ExcelTradeRequest from the stored cells and
 * parameters, and hands it to the subscription handler. Dispose also works on its own thread. That
 * thread first joins the subscribe thread, then cancels the server subscription and deletes the
 * request under the request's lock, and finally removes the observer. Dispose therefore relies on
 * Subscribe having started _subscribeThread.
 */
using ExcelDna.Integration;
using JalnoTix.Interfaces;
using VelreVia.Excel;
using VelreVia.Requests;
using System;
using System.Threading;

namespace VelreVia.Trade
{
    public class TradeObservable : IExcelObservable, IDisposable
    {

        private readonly ISubscriptionHandler _subscriptionHandler;
        private readonly IRequestMap _requestMap;
        private readonly IObservableTextHandler _observableHandler;
        private readonly IReadFromExcel _excelReader;
        private readonly ITradeRequestValidator _tradeRequestValidator;
        private readonly ITortatiaTracer _tortatiaTracer;
        private readonly IJalnoTix _jalnoTix;

        private readonly int _requestId;
        private readonly CellPointer _functionCell;
        private readonly IExcelFunctionParameter _symbolParameter;
        private readonly CellPointer _fieldStartCell;
        private readonly CellPointer _fromDateCell;
        private readonly CellPointer _toDateCell;
        private readonly IExcelFunctionParameter _sortOrderParameter;
        /// <summary>
        /// Set by Subscribe and joined by Dispose, so disposal waits until the request has been
        /// created or has failed.
        /// </summary>
        private Thread _subscribeThread;

        public TradeObservable(ISubscriptionHandler subscriptionHandler, IRequestMap requestMap,
            IObservableTextHandler observableHandler, ITortatiaTracer tortatiaTracer, IJalnoTix jalnoTix,
            CellPointer functionCell, IExcelFunctionParameter symbolParameter, CellPointer fieldStartCell,
            CellPointer fromDateCell, CellPointer toDateCell, int requestId, IExcelFunctionParameter sortOrderParameter,
            IReadFromExcel excelReader, ITradeRequestValidator tradeRequestValidator)
        {
            _subscriptionHandler = subscriptionHandler;
            _requestMap = requestMap;
            _observableHandler = observableHandler;
            _excelReader = excelReader;
            _tradeRequestValidator = tradeRequestValidator;
            _tortatiaTracer = tortatiaTracer;
            _jalnoTix = jalnoTix;
            _functionCell = functionCell;
            _requestId = requestId;
            _symbolParameter = symbolParameter;
            _fieldStartCell = fieldStartCell;
            _fromDateCell = fromDateCell;
            _toDateCell = toDateCell;
            _sortOrderParameter = sortOrderParameter;
        }

        public IDisposable Subscribe(IExcelObserver observer)
        {
            // The observer is registered and shown 'Working...' before the request is built,
            // because building it reads the formula cell and can take time or fail.
            var subscribtionThread = _subscribeThread = new Thread(() =>
            {
                _tortatiaTracer.EnterThread($"SubscribeTradeThread {_requestId}");
                _jalnoTix.Info($"XLL: TradeObservable initializing new subscribtion with request id {_requestId}");
                _observableHandler.Add(_requestId, observer);
                observer.OnNext("Working...");


                ExcelTradeRequest newRequest;
                // Each failure path shows 'Fatal error', closes the tracer scope and returns
                // without calling NewRequest. UnableToGetValueException is caught first only so
                // that it gets its own log message.
                try
                {
                    newRequest = new ExcelTradeRequest(_requestId, _functionCell, _fieldStartCell,
                        _symbolParameter, _fromDateCell, _toDateCell, _sortOrderParameter, _excelReader, _tradeRequestValidator);
                }
                catch (UnableToGetValueException ex)
                {
                    _jalnoTix.Exception("Xll: Creating ExcelTradeRequest failed with UnableToGetValueException", ex);
                    observer.OnNext("Fatal error");
                    _tortatiaTracer.LeaveThread($"SubscribeTradeThread {_requestId}");
                    return;
                }                
                catch (Exception ex)
                {
                    _jalnoTix.Exception(ex);
                    observer.OnNext("Fatal error");
                    _tortatiaTracer.LeaveThread($"SubscribeTradeThread {_requestId}");
                    return;
                }
                _subscriptionHandler.NewRequest(newRequest);
                _tortatiaTracer.LeaveThread($"SubscribeTradeThread {_requestId}");
            }) {Name = "Tradeobs.subscibeThread"};
            subscribtionThread.Start();
            // The observable itself serves as the subscription handle, so disposing the handle
            // runs Dispose below.
            return this;
        }


        public void Dispose()
        {
            // Disposal runs on its own thread, so the caller does not wait for the join or for the
            // server cancellation.
            var disposeThread = new Thread(() =>
            {
                _tortatiaTracer.EnterThread($"TradeObservableDispose {_requestId}");
                _jalnoTix.Info("XLL: Disposing Trade observable " + _requestId);
                // The subscribe thread may not have registered the request and observer yet.
                _subscribeThread.Join();
                // When the map holds no request, a new object is locked, which excludes no other
                // thread.
                var request = _requestMap.GetRequest(_requestId);
                // Cancel and delete run under the request's lock, so an edit of the same request
                // comes before or after them, never between.
                lock (request?.RequestLock ?? new object())
                {
                    var subscription = _requestMap.GetSubscriptionForRequest(_requestId);
                    // Without a subscription, the server cancel is skipped and logged, and only
                    // the request is deleted.
                    if (subscription != null)
                    {
                        _subscriptionHandler.CancelExcelRequestAndSubscriptionOnServer("Trade", _requestId,
                            subscription.SubscriptionGuid);
                    }
                    else
                    {
                        _jalnoTix.Info("XLL: Request " + _requestId + " does not have any subscription on dispose");
                    }
                    _subscriptionHandler.DeleteRequest(_requestId);
                }

                // The observer is removed last, outside the lock.
                _observableHandler.Delete(_requestId);
                _tortatiaTracer.LeaveThread($"TradeObservableDispose {_requestId}");
            })
            { Name = "TradeObservableDispose" };
            disposeThread.Start();
        }
    }
}
