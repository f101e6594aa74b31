/*
 * Connects one spot worksheet formula to the subscription handler through ExcelDna's
 * IExcelObservable. The constructor only stores cells, parameters and services. Subscribe starts a
 * worker thread that registers the observer, shows "Working...", builds an ExcelSpotRequest and
 * hands it to the handler, or shows "Fatal error" if building fails. Dispose runs on its own
 * thread: it waits for that worker, cancels any "spot" server subscription, deletes the request
 * and removes the observer. Both threads share _subscribeThread, so Subscribe must run before
 * Dispose.
 */
using ExcelDna.Integration;
using JalnoTix.Interfaces;
using VelreVia.Excel;
using VelreVia.Requests;
using System;
using System.Threading;
using SOLRIMEX.ServiceLayer.Ohlc;

namespace VelreVia.Spot
{
	public class SpotObservable : IExcelObservable, IDisposable
	{
		private readonly ISubscriptionHandler _subscriptionHandler;
		private readonly IRequestMap _requestMap;
		private readonly IObservableTextHandler _observableHandler;
		private readonly ITortatiaTracer _tortatiaTracer;
		private readonly IJalnoTix _jalnoTix;

		private readonly int _requestId;
		private readonly CellPointer _functionCell;
		private readonly IExcelFunctionParameter _spotNameFunctionParameter;
		private readonly CellPointer _fieldStartCell;
		private readonly CellPointer _fromDateCell;
		private readonly CellPointer _toDateCell;

		private readonly IExcelFunctionParameter _sortOrderFunctionParameter;
		private readonly IExcelFunctionParameter _denominationFunctionParameter;
		private readonly IReadFromExcel _excelReader;
		private readonly ISpotRequestValidator _spotRequestValidator;
		/// <summary>
		/// Set by Subscribe and joined by Dispose, so teardown never runs ahead of registration.
		/// </summary>
		private Thread _subscribeThread;

		public SpotObservable(
		  ISubscriptionHandler subscriptionHandler,
		  IRequestMap requestMap,
		  IObservableTextHandler observableHandler,
		  ITortatiaTracer tortatiaTracer,
		  IJalnoTix jalnoTix,
		  CellPointer functionCell,
		  IExcelFunctionParameter spotNameFunctionParameter,
		  CellPointer fieldStartCell,
		  CellPointer fromDateCell,
		  CellPointer toDateCell,
		  int requestId,
		  IExcelFunctionParameter sortOrderFunctionParameter,
		  IExcelFunctionParameter denominationFunctionParameter,
		  IReadFromExcel excelReader,
		  ISpotRequestValidator spotRequestValidator)
		{
			_subscriptionHandler = subscriptionHandler;
			_requestMap = requestMap;
			_observableHandler = observableHandler;
			_tortatiaTracer = tortatiaTracer;
			_jalnoTix = jalnoTix;
			_functionCell = functionCell;
			_requestId = requestId;
			_spotNameFunctionParameter = spotNameFunctionParameter;
			_fieldStartCell = fieldStartCell;
			_fromDateCell = fromDateCell;
			_toDateCell = toDateCell;
			_sortOrderFunctionParameter = sortOrderFunctionParameter;
			_denominationFunctionParameter = denominationFunctionParameter;
			_excelReader = excelReader;
			_spotRequestValidator = spotRequestValidator;
		}

		public IDisposable Subscribe(IExcelObserver observer)
		{
			// Subscribe returns this instance at once while the worker thread does the
			// registration and the request building.
			var thread = _subscribeThread = new Thread(() =>
			 {
				 _tortatiaTracer.EnterThread("SubscribeSpotThread " + _requestId);
				 _jalnoTix.Debug($"XLL: {nameof(SpotObservable)} initializing new subscribtion with request id {_requestId}");
				 // The observer is registered under the request id before the request exists, so
				 // status text and later removal work even when building fails.
				 _observableHandler.Add(_requestId, observer);
				 observer.OnNext("Working...");

				 ExcelSpotRequest excelSpotRequest;

				 try
				 {
					 // Building the request can throw. Each failure path below reports "Fatal
					 // error" and returns without handing anything to the subscription handler.
					 excelSpotRequest = new ExcelSpotRequest(
					  _requestId,
					  _functionCell,
					  _spotNameFunctionParameter,
					  _fieldStartCell,
					  _fromDateCell,
					  _toDateCell,
					  _sortOrderFunctionParameter,
					  _denominationFunctionParameter,
					  _excelReader,
					  _spotRequestValidator);
				 }
				 catch (UnableToGetValueException ex)
				 {
					 // This case logs a warning followed by the exception; the general catch logs
					 // only the exception. Both close the tracer scope before returning.
					 _jalnoTix.Warning($"Xll: Creating {nameof(ExcelSpotRequest)} failed with UnableToGetValueException");
					 _jalnoTix.Exception(ex);
					 observer.OnNext("Fatal error");
					 _tortatiaTracer.LeaveThread($"SubscribeSpotThread {_requestId}");
					 return;
				 }
				 catch (Exception e)
				 {
					 _jalnoTix.Exception(e);
					 observer.OnNext("Fatal error");
					 _tortatiaTracer.LeaveThread($"SubscribeSpotThread {_requestId}");
					 return;
				 }

				 // The handler now holds the request. Dispose later looks it up by the same id
				 // through the request map.
				 _subscriptionHandler.NewRequest(excelSpotRequest);

				 _tortatiaTracer.LeaveThread("SubscribeSpotThread " + _requestId);
			 })
			{
				Name = "spotobs.subscibeThread"
			};

			thread.Start();

			return this;
		}

		public void Dispose()
		{
			// Teardown happens on a separate thread, so Dispose does not block while waiting for
			// the subscribe thread or the server cancel.
			var thread = new Thread(() =>
			{
				_tortatiaTracer.EnterThread("SpotObservableDispose " + _requestId);
				_jalnoTix.Info($"XLL: Disposing spot observable {_requestId}");
				// The subscribe thread may not have registered the request and observer yet.
				_subscribeThread.Join();

				// Falls back to locking a new object when the map holds no request for this id, so
				// cancel and delete still run.
				var request = _requestMap.GetRequest(_requestId);
				// Cancel and delete run under the request's lock, so an edit of the same request
				// comes before or after them, never between.
				lock (request?.RequestLock ?? new object())
				{
					var subscription = _requestMap.GetSubscriptionForRequest(_requestId);
					if (subscription != null)
					{
						// The server cancel is sent only when a subscription exists; the request
						// itself is deleted in both cases.
						_subscriptionHandler.CancelExcelRequestAndSubscriptionOnServer("spot", _requestId, subscription.SubscriptionGuid);
					}
					else
					{
						_jalnoTix.Info($"XLL: Request {_requestId} does not have any subscription on dispose");
					}

					_subscriptionHandler.DeleteRequest(_requestId);
				}
				// The observer is removed after the lock is released, as the final step.
				_observableHandler.Delete(_requestId);
				_tortatiaTracer.LeaveThread("SpotObservableDispose " + _requestId);
			})
			{
				Name = "SpotObservableDispose"
			};
			thread.Start();
		}
	}
}
