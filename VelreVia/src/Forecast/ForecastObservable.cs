/*
 * Acts as the Excel-DNA observable behind a forecast formula, doing its work on background threads
 * so the calling thread returns at once. Subscribe registers the observer, shows "Working...",
 * builds an ExcelForecastRequest from the stored cells and parameters, and passes it to the
 * subscription handler; construction failures show "Fatal error" instead. Subscribe returns this
 * object, so disposing the subscription runs Dispose, which waits for the subscribe thread and
 * then cancels the server subscription, deletes the request and drops the observer. Each thread
 * brackets its work with tracer enter and leave calls under a name carrying the request id.
 */
using System;
using ExcelDna.Integration;
using JalnoTix.Interfaces;
using VelreVia.Excel;
using VelreVia.Requests;
using SOLRIMEX.ServiceLayer.Forecast;
using Thread = System.Threading.Thread;

namespace VelreVia.Forecast
{
    public class ForecastObservable : IExcelObservable, IDisposable
    {
        readonly ISubscriptionHandler _subscriptionHandler;
        readonly IRequestMap _requestMap;
        readonly IObservableTextHandler _observableHandler;
        readonly ITortatiaTracer _tortatiaTracer;
        readonly IJalnoTix _jalnoTix;
        readonly int _requestId;
        readonly CellPointer _functionCell;
        readonly IExcelFunctionParameter _symbolFunctionParameter;
        readonly CellPointer _fieldStartCell;
        readonly CellPointer _headerTextCell;
        readonly CellPointer _forecastLengthCell;
        readonly IExcelFunctionParameter _sortOrderFunctionParameter;
        readonly IReadFromExcel _excelReader;
        readonly IForecastRequestValidator _forecastRequestValidator;
        /// <summary>
        /// Set by Subscribe and joined by Dispose, so teardown cannot overtake registration.
        /// </summary>
        Thread _subscribeThread;

        public ForecastObservable(ISubscriptionHandler subscriptionHandler, 
            IRequestMap requestMap,
            IObservableTextHandler observableHandler,
            ITortatiaTracer tortatiaTracer, 
            IJalnoTix logger, 
            CellPointer functionCellPointer,
            CellPointer headerTextCellPointer, 
            IExcelFunctionParameter symbolFunctionParameter,
            CellPointer fieldCellPointer, 
            CellPointer forecastLengthPointer,
            int requestId,
            IExcelFunctionParameter sortOrderFunctionParameter,
            IReadFromExcel excelReader, 
            IForecastRequestValidator forecastRequestValidator)
        {
            _subscriptionHandler = subscriptionHandler;
            _requestMap = requestMap;
            _observableHandler = observableHandler;
            _tortatiaTracer = tortatiaTracer;
            _jalnoTix = logger;
            _functionCell = functionCellPointer;
            _headerTextCell = headerTextCellPointer;
            _symbolFunctionParameter = symbolFunctionParameter;
            _fieldStartCell = fieldCellPointer;
            _forecastLengthCell = forecastLengthPointer;
            _requestId = requestId;
            _sortOrderFunctionParameter = sortOrderFunctionParameter;
            _excelReader = excelReader;
            _forecastRequestValidator = forecastRequestValidator;
        }

        public IDisposable Subscribe(IExcelObserver observer)
        {
            (_subscribeThread = new Thread(() =>
                {
                    _tortatiaTracer.EnterThread("SubscribeForecastThread " + _requestId);
                    _jalnoTix.Debug("XLL: ForecastObservable initializing new subscribtion with request id " + _requestId);
                    // The observer is registered before the request is built, so it stays
                    // registered after a construction failure until Dispose deletes it.
                    _observableHandler.Add(_requestId, observer);
                    observer.OnNext("Working...");

                    ExcelForecastRequest excelForecastRequest;
                    try
                    {
                        // The constructor reads the formula cell through the excel reader; any
                        // exception it raises is caught below.
                        excelForecastRequest = new ExcelForecastRequest(_requestId, _functionCell,
                                                                        _symbolFunctionParameter, _fieldStartCell,
                                                                        _headerTextCell,
                                                                        _forecastLengthCell, _sortOrderFunctionParameter,
                                                                        _excelReader,
                                                                        _jalnoTix, _forecastRequestValidator);
                    }
                    catch (UnableToGetValueException unableToGetValueException)
                    {
                        // UnableToGetValueException adds a warning line before the exception is
                        // logged; other exceptions log only the exception.
                        _jalnoTix.Warning("Xll: Creating ExcelForecastRequest failed with UnableToGetValueException");
                        _jalnoTix.Exception(unableToGetValueException);
                        observer.OnNext("Fatal error");
                        // Each early return leaves the trace so that EnterThread and LeaveThread
                        // stay paired.
                        _tortatiaTracer.LeaveThread("SubscribeForecastThread " + _requestId);
                        return;
                    }
                    catch (Exception exception)
                    {
                        _jalnoTix.Exception(exception);
                        observer.OnNext("Fatal error");
                        _tortatiaTracer.LeaveThread("SubscribeForecastThread " + _requestId);
                        return;
                    }

                    // The handler receives the request only once it has been built without error.
                    _subscriptionHandler.NewRequest(excelForecastRequest);
                    _tortatiaTracer.LeaveThread("SubscribeForecastThread " + _requestId);
                })
                {Name = "SubscribeForecastThread"})
                .Start();

            return this;
        }

        public void Dispose()
        {
            // Teardown also runs on its own thread, since it waits on the subscribe thread and on
            // the request lock.
            new Thread(() =>
                {
                    _tortatiaTracer.EnterThread("ForecastObservableDispose " + _requestId);
                    _jalnoTix.Info("XLL: Disposing forecast observable " + _requestId);
                    // The subscribe thread may not have registered the request and observer yet.
                    _subscribeThread.Join();
                    var request = _requestMap.GetRequest(_requestId);
                    // Cancel and delete run under the request's lock, so an edit of the same request
                    // comes before or after them, never between.
                    lock (request?.RequestLock ?? new object())
                    {
                        var subscription = _requestMap.GetSubscriptionForRequest(_requestId);
                        if (subscription != null)
                        {
                            // A request is cancelled on the server only if it already has a
                            // subscription, using that subscription's guid.
                            _subscriptionHandler.CancelExcelRequestAndSubscriptionOnServer("forecast", _requestId, subscription.SubscriptionGuid);
                        }
                        else
                        {
                            _jalnoTix.Info("XLL: Request "+ _requestId + " does not have any subscription on dispose.");
                        }
                        // The request is deleted whether or not a subscription existed.
                        _subscriptionHandler.DeleteRequest(_requestId);
                    }
                    // The observer is removed last, outside the lock.
                    _observableHandler.Delete(_requestId);
                    _tortatiaTracer.LeaveThread("ForecastObservableDispose " + _requestId);
                })
                {Name = "ForecastObservableDispose"}
                .Start();
            
        }
    }
}
