/*
 * Backs a quote cell formula as an Excel observable, doing all work on background threads.
 * Subscribe registers the observer, shows "Working...", builds an ExcelQuoteRequest from the
 * function, symbol and field cells, and passes it to the subscription handler. Dispose waits for
 * that thread. Under the request's lock it cancels any server subscription and deletes the
 * request, then removes the observer. The request id is the key shared by the request map, the
 * observable handler and the subscription handler.
 */
using System;
using System.Threading;
using ExcelDna.Integration;
using JalnoTix.Interfaces;
using VelreVia.Excel;
using VelreVia.Requests;

namespace VelreVia.Quote
{
    public class QuoteObservable : IExcelObservable, IDisposable
    {
        private readonly ISubscriptionHandler _subscriptionHandler;
        private readonly IReadFromExcel _excelReader;
        private readonly IRequestMap _requestMap;
        private readonly IObservableTextHandler _observableHandler;
        private readonly ITortatiaTracer _tortatiaTracer;
        private readonly IJalnoTix _jalnoTix;
        private readonly int _requestId;
        private readonly CellPointer _functionCell;
        private readonly CellPointer _symbolCell;
        private readonly CellPointer _fieldCell;
        /// <summary>
        /// Set by Subscribe and joined by Dispose, so Subscribe must have run before Dispose.
        /// </summary>
        private Thread _subscribeThread;

        public QuoteObservable(ISubscriptionHandler subscriptionHandler, IReadFromExcel excelReader, IRequestMap requestMap,
            IObservableTextHandler observableHandler, ITortatiaTracer tortatiaTracer, IJalnoTix jalnoTix, CellPointer functionCell,
            CellPointer symbolCell, CellPointer fieldCell, int requestId)
        {
            _subscriptionHandler = subscriptionHandler;
            _excelReader = excelReader;
            _requestMap = requestMap;
            _observableHandler = observableHandler;
            _tortatiaTracer = tortatiaTracer;
            _jalnoTix = jalnoTix;
            _functionCell = functionCell;
            _requestId = requestId;
            _symbolCell = symbolCell;
            _fieldCell = fieldCell;
        }

        /// <summary>
        /// Returns this at once, before the background thread finishes, so the caller's later
        /// Dispose call reaches this object's teardown.
        /// </summary>
        public IDisposable Subscribe(IExcelObserver observer)
        {
            var subscribeThread = _subscribeThread = new Thread(() =>
            {
                _tortatiaTracer.EnterThread("SubscribeQuoteThread " + _requestId);

                _jalnoTix.Debug("XLL: QuoteObservable initializing new subscribtion with request id " + _requestId);
                // Registers the observer under the request id. Dispose removes it with the same
                // key.
                _observableHandler.Add(_requestId, observer);

                // This text stays in the cell while the request is being built.
                observer.OnNext("Working...");

                ExcelQuoteRequest excelRequest;
                // Both failure paths show "Fatal error" and leave the tracer before returning. No
                // request is passed on, and the observer stays registered until Dispose.
                try
                {
                    excelRequest = new ExcelQuoteRequest(_requestId, _functionCell, _symbolCell, _fieldCell,
                        _excelReader, _jalnoTix);
                }
                catch (UnableToGetValueException e)
                {
                    _jalnoTix.Exception("Xll: Creating ExcelQuoteRequest failed with UnableToGetValueException", e);
                    observer.OnNext("Fatal error");
                    _tortatiaTracer.LeaveThread("SubscribeQuoteThread " + _requestId);
                    return;
                }
                catch (Exception e)
                {
                    _jalnoTix.Exception(e);
                    observer.OnNext("Fatal error");
                    _tortatiaTracer.LeaveThread("SubscribeQuoteThread " + _requestId);
                    return;
                }
                
                // This point is reached only when the request was built without an exception.
                _subscriptionHandler.NewRequest(excelRequest);
                _tortatiaTracer.LeaveThread("SubscribeQuoteThread " + _requestId);
            })
            {Name = "subscibeThread"};
            subscribeThread.Start();
            return this;
        }

        public void Dispose()
        {
            // Teardown runs on its own thread, so Dispose returns without waiting for cancellation
            // or deletion.
            var disposeThread = new Thread(() =>
            {
                _tortatiaTracer.EnterThread("QuoteObservableDispose " + _requestId);

                _jalnoTix.Info("XLL: Disposing quote observable " + _requestId);
                // The subscribe thread may not have registered the request and observer yet.
                _subscribeThread.Join();

                // The request can be null, for example when building it failed. In that case the
                // lock is taken on a fresh object, and the cancel and delete steps still run.
                var request = _requestMap.GetRequest(_requestId);
                // Cancel and delete run under the request's lock, so an edit of the same request
                // comes before or after them, never between.
                lock (request?.RequestLock ?? new object())
                {
                    var subscription = _requestMap.GetSubscriptionForRequest(_requestId);

                    // With no subscription, nothing is cancelled on the server, but DeleteRequest
                    // below still runs.
                    if (subscription != null)
                    {
                        _subscriptionHandler.CancelExcelRequestAndSubscriptionOnServer("quote",
                            _requestId, subscription.SubscriptionGuid);
                    }
                    else
                    {
                        _jalnoTix.Info("XLL: Request " + _requestId + " does not have any subscription on dispose");
                    }
                
                    _subscriptionHandler.DeleteRequest(_requestId);
                }
                // The observer is removed last, outside the lock, after the request is gone.
                _observableHandler.Delete(_requestId);
                _tortatiaTracer.LeaveThread("QuoteObservableDispose " + _requestId);
            })
            { Name = "QuoteObservableDispose" };
            
            disposeThread.Start();
        }
    }
}
