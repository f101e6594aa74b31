/*
 * Connects one OHLC worksheet formula to the subscription handler through ExcelDna's
 * IExcelObservable. The constructor only stores cells, parameters and services. Subscribe starts a
 * worker thread that registers the observer, shows "Working...", builds an ExcelOhlcRequest and
 * hands it to the handler, or shows "Fatal error" if building fails. Dispose runs on its own
 * thread: it waits for that worker, cancels any server subscription, deletes the request and
 * removes the observer. Both threads share _subscribeThread, so Subscribe must run before Dispose.
 */
using ExcelDna.Integration;
using JalnoTix.Interfaces;
using VelreVia.Excel;
using VelreVia.Requests;
using System;
using System.Threading;
using SOLRIMEX.ServiceLayer.Ohlc;

namespace VelreVia.Ohlc
{
	public class OhlcObservable : IExcelObservable, IDisposable
	{
		private readonly ISubscriptionHandler _subscriptionHandler;
		private readonly IRequestMap _requestMap;
		private readonly IObservableTextHandler _observableHandler;
		private readonly IReadFromExcel _excelReader;
		private readonly IOhlcRequestValidator _ohlcRequestValidator;
		private readonly ITortatiaTracer _tortatiaTracer;
		private readonly IJalnoTix _jalnoTix;

		private readonly int _requestId;
		private readonly CellPointer _functionCell;
		private readonly IExcelFunctionParameter _symbolParameter;
		private readonly CellPointer _fieldStartCell;
		private readonly CellPointer _fromDateCell;
		private readonly CellPointer _toDateCell;

		private readonly IExcelFunctionParameter _sortOrderParameter;
		private readonly IExcelFunctionParameter _missingValueModelParameter;
		private readonly IExcelFunctionParameter _glueRelativeParameter;
		/// <summary>
		/// Set by Subscribe and joined by Dispose, so teardown waits until registration is
		/// finished.
		/// </summary>
		private Thread _subscribeThread;

		public OhlcObservable(
		  ISubscriptionHandler subscriptionHandler,
		  IRequestMap requestMap,
		  IObservableTextHandler observableHandler,
		  ITortatiaTracer tortatiaTracer,
		  IJalnoTix jalnoTix,
		  CellPointer functionCell,
		  IExcelFunctionParameter symbolParameter,
		  CellPointer fieldStartCell,
		  CellPointer fromDateCell,
		  CellPointer toDateCell,
		  int requestId,
		  IExcelFunctionParameter sortOrderParameter,
		  IExcelFunctionParameter missingValueModelParameter,
		  IExcelFunctionParameter glueRelativeParameter,
		  IReadFromExcel excelReader,
		  IOhlcRequestValidator ohlcRequestValidator)
		{
			_subscriptionHandler = subscriptionHandler;
			_requestMap = requestMap;
			_observableHandler = observableHandler;
			_excelReader = excelReader;
			_ohlcRequestValidator = ohlcRequestValidator;

			_tortatiaTracer = tortatiaTracer;
			_jalnoTix = jalnoTix;
			_functionCell = functionCell;
			_requestId = requestId;
			_symbolParameter = symbolParameter;
			_fieldStartCell = fieldStartCell;
			_fromDateCell = fromDateCell;
			_toDateCell = toDateCell;
			_sortOrderParameter = sortOrderParameter;
			_missingValueModelParameter = missingValueModelParameter;
			_glueRelativeParameter = glueRelativeParameter;
		}

		public IDisposable Subscribe(IExcelObserver observer)
		{
			// All work runs on a separate thread; Subscribe returns immediately with this instance
			// as the disposable.
			var thread = _subscribeThread = new Thread(() =>
			 {
				 _tortatiaTracer.EnterThread("SubscribeHistoryThread " + _requestId);
				 _jalnoTix.Debug($"XLL: {nameof(OhlcObservable)} initializing new subscribtion with request id {_requestId}");
				 // The observer is registered under the request id before the request is built, so
				 // Dispose can remove it even when building fails.
				 _observableHandler.Add(_requestId, observer);
				 observer.OnNext("Working...");

				 ExcelOhlcRequest excelOhlcRequest;
				 try
				 {
					 // Constructing reads the formula from Excel, so it can throw. On either
					 // failure no request reaches the subscription handler.
					 excelOhlcRequest = new ExcelOhlcRequest(
					  _requestId,
					  _functionCell,
					  _fieldStartCell,
					  _symbolParameter,
					  _fromDateCell,
					  _toDateCell,

					  _sortOrderParameter,
					  _missingValueModelParameter,
					  _glueRelativeParameter,
					  _excelReader,
					  _ohlcRequestValidator);
				 }
				 catch (UnableToGetValueException ex)
				 {
					 // Both failure paths close the tracer scope themselves before returning,
					 // keeping EnterThread and LeaveThread paired.
					 _jalnoTix.Exception($"Xll: Creating {nameof(ExcelOhlcRequest)} failed with UnableToGetValueException", ex);
					 observer.OnNext("Fatal error");
					 _tortatiaTracer.LeaveThread($"SubscribeHistoryThread {_requestId}");
					 return;
				 }
				 catch (Exception e)
				 {
					 _jalnoTix.Exception(e);
					 observer.OnNext("Fatal error");
					 _tortatiaTracer.LeaveThread($"SubscribeHistoryThread {_requestId}");
					 return;
				 }

				 // The handler now holds the request. Dispose later finds it through the request
				 // map by the same id.
				 _subscriptionHandler.NewRequest(excelOhlcRequest);

				 _tortatiaTracer.LeaveThread("SubscribeHistoryThread " + _requestId);
			 })
			{
				Name = "ohlcobs.subscibeThread"
			};

			thread.Start();

			return this;
		}

		public void Dispose()
		{
			// Teardown runs on its own thread, so Dispose returns at once while the join and the
			// server cancel continue.
			var thread = new Thread(() =>
			{
				_tortatiaTracer.EnterThread("OhlcObservableDispose " + _requestId);
				_jalnoTix.Info($"XLL: Disposing ohlc observable {_requestId}");
				// The subscribe thread may not have registered the request and observer yet.
				_subscribeThread.Join();

				// If the map has no request for this id, a new object is locked instead, so the
				// body still runs.
				var request = _requestMap.GetRequest(_requestId);
				// Cancel and delete run under the request's lock, so an edit of the same request
				// comes before or after them, never between.
				lock (request?.RequestLock ?? new object())
				{
					var subscription = _requestMap.GetSubscriptionForRequest(_requestId);
					if (subscription != null)
					{
						// The server cancel happens only when a subscription exists; the request
						// is deleted either way.
						_subscriptionHandler.CancelExcelRequestAndSubscriptionOnServer("ohlc", _requestId, subscription.SubscriptionGuid);
					}
					else
					{
						_jalnoTix.Info($"XLL: Request {_requestId} does not have any subscription on dispose");
					}

					_subscriptionHandler.DeleteRequest(_requestId);
				}
				// The observer is removed last, outside the lock.
				_observableHandler.Delete(_requestId);
				_tortatiaTracer.LeaveThread("OhlcObservableDispose " + _requestId);
			})
			{
				Name = "OhlcObservableDispose"
			};
			thread.Start();
		}
	}
}
