/*
 * Connects one fundamentals formula cell to the request pipeline. Subscribe works on a background
 * thread: it registers the Excel observer, shows a working text, builds an ExcelFundaRequest from
 * the stored cells and parameters, and hands it to the subscription handler. Dispose runs on its
 * own thread and waits for that thread to finish. It then cancels the server subscription and
 * deletes the request under the request's lock, and finally drops the observer. The request id is
 * the key shared by the observer handler, the request map and the subscription handler. Dispose
 * expects Subscribe to have run first, since it joins the thread that Subscribe stored.
 */
using ExcelDna.Integration;
using JalnoTix.Interfaces;
using VelreVia.Excel;
using VelreVia.Requests;
using System;
using System.Threading;

namespace VelreVia.Funda
{
	/// <summary>
	/// Excel-DNA observable for one fundamentals formula. It follows the same threading and cleanup
	/// pattern as OhlcObservable.
	/// </summary>
	public class FundaObservable : IExcelObservable, IDisposable
	{
		private readonly ISubscriptionHandler _subscriptionHandler;
		private readonly IRequestMap _requestMap;
		private readonly IObservableTextHandler _observableHandler;
		private readonly ITortatiaTracer _tortatiaTracer;
		private readonly IJalnoTix _jalnoTix;

		/// <summary>
		/// The one id under which this formula's observer, request and subscription are filed
		/// everywhere.
		/// </summary>
		private readonly int _requestId;
		private readonly CellPointer _functionCell;
		private readonly IExcelFunctionParameter _symbolParameter;
		private readonly CellPointer _headerStartCell;
		private readonly CellPointer _dateFromCell;
		private readonly CellPointer _dateToCell;
		private readonly CellPointer _headerTextCell;

		private readonly IExcelFunctionParameter _sortOrderParameter;
		private readonly IReadFromExcel _excelReader;
		private readonly IFundaRequestValidator _fundaRequestValidator;
		/// <summary>
		/// Set by Subscribe and joined by Dispose.
		/// </summary>
		private Thread _subscribeThread;

		public FundaObservable(
		  ISubscriptionHandler subscriptionHandler,
		  IRequestMap requestMap,
		  IObservableTextHandler observableHandler,
		  ITortatiaTracer tortatiaTracer,
		  IJalnoTix jalnoTix,
		  CellPointer functionCell,
		  IExcelFunctionParameter symbolParameter,
		  CellPointer headerStartCell,
		  CellPointer dateFromCell,
		  CellPointer dateToCell,
		  CellPointer headerTextCell,
		  int requestId,
		  IExcelFunctionParameter sortOrderParameter,
		  IReadFromExcel excelReader,
		  IFundaRequestValidator fundaRequestValidator)
		{
			_subscriptionHandler = subscriptionHandler;
			_requestMap = requestMap;
			_observableHandler = observableHandler;
			_tortatiaTracer = tortatiaTracer;
			_jalnoTix = jalnoTix;
			_functionCell = functionCell;
			_symbolParameter = symbolParameter;
			_headerStartCell = headerStartCell;
			_dateFromCell = dateFromCell;
			_dateToCell = dateToCell;
			_headerTextCell = headerTextCell;
			_requestId = requestId;
			_sortOrderParameter = sortOrderParameter;
			_excelReader = excelReader;
			_fundaRequestValidator = fundaRequestValidator;
		}

		public IDisposable Subscribe(IExcelObserver observer)
		{
			// Subscribe returns at once; registering, reading the argument cells and queuing the
			// request all happen on this thread.
			var thread = _subscribeThread = new Thread(() =>
			 {
				 _tortatiaTracer.EnterThread("SubscribeFundaThread " + _requestId);
				 _jalnoTix.Debug($"XLL: {nameof(FundaObservable)} initializing new subscribtion with request id {_requestId}");
				 // The observer is registered before anything else, so texts later set for this
				 // request id reach the formula cell.
				 _observableHandler.Add(_requestId, observer);
				 observer.OnNext("Working...");

				 ExcelFundaRequest excelFundaRequest;
				 // Building the request reads the argument cells and can throw. Each failure logs,
				 // leaves "Fatal error" in the cell and ends the thread, so the subscription
				 // handler is never given a request.
				 try
				 {
					 excelFundaRequest = new ExcelFundaRequest(
					  _requestId,
					  _functionCell,
					  _symbolParameter,
					  _headerStartCell,
					  _dateFromCell,
					  _dateToCell,
					  _headerTextCell,
					  _sortOrderParameter,
					  _excelReader,
					  _fundaRequestValidator);
				 }
				 catch (UnableToGetValueException ex)
				 {
					 _jalnoTix.Exception($"Xll: Creating {nameof(ExcelFundaRequest)} failed with UnableToGetValueException", ex);
					 observer.OnNext("Fatal error");
					 // Each exit path leaves the tracer thread that EnterThread opened.
					 _tortatiaTracer.LeaveThread($"SubscribeFundaThread {_requestId}");
					 return;
				 }
				 catch (Exception e)
				 {
					 _jalnoTix.Exception(e);
					 observer.OnNext("Fatal error");
					 _tortatiaTracer.LeaveThread($"SubscribeFundaThread {_requestId}");
					 return;
				 }

				 _subscriptionHandler.NewRequest(excelFundaRequest);

				 _tortatiaTracer.LeaveThread("SubscribeFundaThread " + _requestId);
			 })
			{
				Name = "fundaobs.subscibeThread"
			};

			thread.Start();

			// Returning the observable itself as the subscription token means that disposing the
			// token runs Dispose below.
			return this;
		}

		public void Dispose()
		{
			// Cleanup gets a fresh thread so it can block on Join and on the request lock without
			// holding up the caller.
			var thread = new Thread(() =>
			{
				_tortatiaTracer.EnterThread("FundaObservableDispose " + _requestId);
				_jalnoTix.Info($"XLL: Disposing funda observable {_requestId}");
				// The subscribe thread may not have registered the request and observer yet.
				_subscribeThread.Join();

				// The request is null when none is mapped under this id; then a throwaway object
				// is locked and the cancel and delete steps still run.
				var request = _requestMap.GetRequest(_requestId);
				// Cancel and delete run under the request's lock, so an edit of the same request
				// comes before or after them, never between.
				lock (request?.RequestLock ?? new object())
				{
					var subscription = _requestMap.GetSubscriptionForRequest(_requestId);
					// Without a subscription no server call is made, but the request is still
					// deleted below.
					if (subscription != null)
					{
						_subscriptionHandler.CancelExcelRequestAndSubscriptionOnServer("funda", _requestId, subscription.SubscriptionGuid);
					}
					else
					{
						_jalnoTix.Info($"XLL: Request {_requestId} does not have any subscription on dispose");
					}

					_subscriptionHandler.DeleteRequest(_requestId);
				}
				// The observer is removed only after the lock is released, so until this line
				// texts for this id can still reach the cell.
				_observableHandler.Delete(_requestId);
				_tortatiaTracer.LeaveThread("FundaObservableDispose " + _requestId);
			})
			{
				Name = "FundaObservableDispose"
			};
			thread.Start();
		}
	}
}
