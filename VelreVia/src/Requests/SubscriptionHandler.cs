/*
 * Turns Excel worksheet function requests into server subscriptions and keeps the cell monitor,
 * the request map, the table buffers and the per-request status text in step with them. NewRequest
 * registers the request and binds its input cells. It reads and validates the argument strings,
 * claims the value range and cancels any other request whose output overlaps it. It then builds a
 * subscription and subscribes on the service unless the sheet already holds complete data.
 * EditRequest sends a request with no subscription to NewRequest; otherwise ChangeSubscription
 * rebinds cells, cancels the old subscription, builds a replacement and renews it. Work for one
 * request is serialised on that request's RequestLock, and every failure writes a status message
 * and returns early.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using JalnoTix.Interfaces;
using VelreVia.Excel;
using VelreVia.Forecast;
using VelreVia.Funda;
using VelreVia.Ohlc;
using VelreVia.Quote;
using VelreVia.Ribbon;
using VelreVia.Spot;
using VelreVia.Trade;
using SOLRIMEX.ServiceLayer;


namespace VelreVia.Requests
{
    public class SubscriptionHandler : ISubscriptionHandler
    {
        private readonly ISettingsHandler _settingsHandler;
        private readonly IExcelProxy _excelProxy;
        private readonly IWriteToExcel _excelWriter;
        /// <summary>
        /// Holds the requests, their subscriptions and the link from request id to subscription
        /// GUID.
        /// </summary>
        private readonly IRequestMap _requestMap;
        private readonly IServiceComunicator _serviceComunicator;
        /// <summary>
        /// Maps cells to request ids, so edits to input cells and overlaps between value ranges can
        /// be traced to requests.
        /// </summary>
        private readonly IExcelMonitor _excelMonitor;
        private readonly VelreVia.TableBuffer.ITableBufferHandler _tableBufferHandler;
        /// <summary>
        /// Per-request status text, such as "Fatal error" or "Last update: ...", keyed by request
        /// id.
        /// </summary>
        private readonly IObservableTextHandler _observableTextHandler;
        private readonly IJalnoTix _jalnoTix;
        private readonly IRequestOverivew _requestOverview;


        public SubscriptionHandler(
            ISettingsHandler settingsHandler, 
            IExcelProxy excelProxy, 
            IWriteToExcel excelWriter, 
            IRequestMap requestMap,
            IServiceComunicator serviceComunicator,
            IExcelMonitor excelMonitor, 
            VelreVia.TableBuffer.ITableBufferHandler tableBufferHandler,
            IObservableTextHandler observableTextHandler, 
            IJalnoTix jalnoTix, 
            IRequestOverivew requestOverview
            )
        {
            _settingsHandler = settingsHandler;
            _excelProxy = excelProxy;
            _excelWriter = excelWriter;
            _requestMap = requestMap;
            _serviceComunicator = serviceComunicator;
            _excelMonitor = excelMonitor;
            _tableBufferHandler = tableBufferHandler;
            _observableTextHandler = observableTextHandler;
            _jalnoTix = jalnoTix;
            _requestOverview = requestOverview;
        }

        /// <summary>
        /// Completes a request initiated by a function entered in excel by adding it to the RequestMap and 
        /// attach it to a subscription. 
        /// </summary>
        /// <param name="newRequest"></param>
        public void NewRequest(ExcelRequest newRequest)
        {
            // The whole pipeline runs under this request's own lock, so EditRequest or
            // ChangeSubscription for the same request cannot interleave with it; other requests
            // proceed in parallel.
            lock (newRequest.RequestLock)
            {
                var stopwatch = new Stopwatch();
                stopwatch.Start();
                _jalnoTix.Info("XLL: Subscription handler: New subscription with request id " +
                                   newRequest.RequestId + ". FunctionText: " + newRequest.FunctionText);
                // Registered before any check, so a request that fails below still stays in the
                // map; AddRequest keeps the first instance when an id is already present.
                _requestMap.AddRequest(newRequest);

                List<MonitorElement> additonalFormulaCells;
                // Called outside the try below, so an exception from GetUsedCells leaves
                // NewRequest uncaught; the lock statement still releases the lock.
                var usedCells = newRequest.GetUsedCells();

                // The two catch blocks act alike; the specific exception type must come before
                // Exception for the code to compile. On failure nothing has yet been bound in the
                // monitor.
                try
                {
                    _jalnoTix.Debug("XLL: Getting additonal cell pointers for request");
                    additonalFormulaCells = newRequest.GetAdditionalFormulaCells();
                    _jalnoTix.Debug("XLL: Getting additonal cell pointers for request done");

                }
                catch (UnableToGetValueException exception)
                {
                    _jalnoTix.Exception("Xll: Subscriptionhandler.NewSubscription() failed to run GetAdditionalFormulaCells", exception);
                    _observableTextHandler.Set(newRequest.RequestId, "Fatal error");
                    return;
                }
                catch (Exception exception)// e.g null range
                {
                    _jalnoTix.Exception("Xll: Subscriptionhandler.NewSubscription() failed to run GetAdditionalFormulaCells", exception);
                    _observableTextHandler.Set(newRequest.RequestId, "Fatal error");
                    return;
                }

                // Argument and formula cells are bound before validation, so the request stays
                // linked to its input cells even when a later check rejects it.
                var allMonitorElements = usedCells.Concat(additonalFormulaCells).ToList();

                _excelMonitor.BindCellsToRequest(newRequest.RequestId, allMonitorElements);

                // Checks only the formula itself, before any argument value is read from the
                // sheet.
                if (!newRequest.ValidateFormula())
                {
                    _jalnoTix.Warning("XLL: Subscription handler: Invalid formula arguments ");
                    _observableTextHandler.Set(newRequest.RequestId, "Invalid formula arguments");
                    return;
                }

                ArgumentValueStrings valueStrings;
                try
                {
                    // Only UnableToGetValueException is handled here; any other exception leaves
                    // the method.
                    valueStrings = newRequest.ReadArgumentsAsStrings();
                }
                catch (UnableToGetValueException exception)
                {
                    _jalnoTix.Exception("Xll: Subscriptionhandler.NewSubscription() failed", exception);
                    _observableTextHandler.Set(newRequest.RequestId, "Fatal error");
                    return;
                }

                // Stored on the request because later steps read it back through ArguemntValues,
                // such as the OHLC GlueRelative check below.
                newRequest.SetArgumentValueStrings(valueStrings);

                RangePointer fullValueRangePointer;
                
                try
                {
                    // The range that already holds values for this request on the sheet; it is
                    // used both to claim cells in the monitor and to build the subscription.
                    fullValueRangePointer = newRequest.ScanExcelSheetForValues();
                }
                catch (UnableToGetValueException exception)
                {
                    _jalnoTix.Exception("Xll: Subscriptionhandler.NewSubscription() failed to get fullValueRangePointer", exception);
                    _observableTextHandler.Set(newRequest.RequestId, "Fatal error");
                    return;
                }
              
                // Runs before Validate, so overlapping requests are cancelled and the value cells
                // are bound even if the argument checks below then fail.
                UpdateMonitorAndCancelAffectedRequestAndSubscriptions(newRequest, fullValueRangePointer);


                // The message from Validate is shown unchanged as the request's status text.
                if (!newRequest.Validate(valueStrings, out var message))
                {
                    _jalnoTix.Warning("XLL: Invalid formula for request " + newRequest.RequestId + ". Message: " + message);
                    _observableTextHandler.Set(newRequest.RequestId, message);
                    return;
                }

                if (!newRequest.ValidateMandatoryFields(out var manadotoryErrorMessage))
                {
                    _jalnoTix.Warning("XLL: Missing mandatory fields " + manadotoryErrorMessage +
                                          " for request " + newRequest.RequestId);
                    _observableTextHandler.Set(newRequest.RequestId, "Missing mandatory fields: " + manadotoryErrorMessage);
                    return;
                }

                DateTime? latestUpdate;
                try
                {
                    // A null result means no last update was found; the completeness check further
                    // down is then skipped and the request is always subscribed.
                    latestUpdate = newRequest.GetLatestUpdateFromWorksheet();
                }
                catch (UnableToGetValueException exception)
                {
                    _jalnoTix.Exception("Xll: Subscriptionhandler.NewSubscription() failed to get latestUpdateInWorksheet", exception);
                    _observableTextHandler.Set(newRequest.RequestId, "Fatal error");
                    return;
                }
                
                // The final argument, true, marks this as a new request; the scanned range and the
                // sheet's latest update are passed on so the subscription can reuse the values
                // already on the sheet.
                var subscription = newRequest.ToSubscription(valueStrings, latestUpdate, fullValueRangePointer, true);

                _jalnoTix.Debug($@"Xll: Subscriptionhandler.NewSubscription() Created Subscription for ExcelRequest {newRequest.RequestId}. Given subscription GUID: {subscription.SubscriptionGuid}");
                // When values on the sheet fall outside the from/to dates, the whole scanned range
                // is wiped and only ValidValues is written back, starting at
                // CurrentInsertPosition.
                if (subscription.ValuesOutOfFromToDateScope)
                {

                    _excelWriter.ClearRange(fullValueRangePointer);

                    var values = subscription.ValidValues();

                    if (values != null)
                    {
                        // The offset is one less than each dimension, so the range fits the array
                        // exactly; a 3 by 2 array at insert cell C gives the range from C to C
                        // offset by (2, 1).
                        var rangePointer = new RangePointer(subscription.CurrentInsertPosition, subscription.CurrentInsertPosition.Offset(values.GetLength(0) - 1, values.GetLength(1) - 1));
                        _excelWriter.FillExcelReferenceWithData(subscription.SubscriptionGuid, rangePointer, values);
                    }
                }

                // Added to the map before the completeness check, so a request whose data is
                // already complete still has its subscription in the map but is not subscribed on
                // the service.
                _requestMap.AddSubscription(subscription);

                /* Clear ohlc value range if glue relative == none */
                if (newRequest is ExcelOhlcRequest)
                {
                    // With GlueRelative "none" the sheet is scanned again and that range is
                    // cleared, so new bars do not get mixed with old output, and the cleared rows
                    // no longer make the request complete.
                    if(((OhlcArgumentValueStrings)newRequest.ArguemntValues).GlueRelative == "none")    
                    {
                        ClearValueRangeInExcel(newRequest.ScanExcelSheetForValues());
                        latestUpdate = null;
                    }
                }

                // Quote and forecast output goes through a table buffer, which is sized from the
                // request's dimensions before subscribing so incoming data has somewhere to go.
                if (newRequest is ExcelQuoteRequest)
                {
                    var dimenstions = ((ExcelQuoteRequest)newRequest).CalculateTableDimensions();
                    _tableBufferHandler.SetBufferSize(newRequest.RequestId, dimenstions.Rows, dimenstions.Columns);
                }
                if (newRequest is ExcelForecastRequest)
                {
                    var dimenstions = ((ExcelForecastRequest)newRequest).CalculateTableDimensions();
                    _tableBufferHandler.SetBufferSize(newRequest.RequestId, dimenstions.Rows, dimenstions.Columns);
                }

                // Completeness is tested only when a latest update is known; after the
                // GlueRelative "none" clear, latestUpdate is null and the request is always
                // subscribed.
                if (latestUpdate != null && newRequest.IsComplete(valueStrings, (DateTime)latestUpdate))
                {
                    _jalnoTix.Info("XLL: New request with ID " + newRequest.RequestId +" is completed");
                    _observableTextHandler.Set(newRequest.RequestId, "Last update: "+ latestUpdate);
                    return;
                }

                // Only the subscription's entity is sent to the service.
                _serviceComunicator.Subscribe(subscription.Entity);

                // The request overview is refreshed only when the settings say it is available.
                if (_settingsHandler.GetSettings().RequestOverviewAvailable)
                {
                    _requestOverview.Refresh();
                }

                // Elapsed time is logged only on this full path; every early return above skips
                // it.
                stopwatch.Stop();
                _jalnoTix.Info("Subscriptionhander New request done for request: " + newRequest.RequestId +". Time to process: " + stopwatch.ElapsedMilliseconds + " miliseconds");
            }
        }

        /// <summary>
        /// Edit an existing request where any of the parameters changes, but where the new request address the same cell as the original request. 
        /// </summary>
        /// <param name="request"></param>
        public void EditRequest(ExcelRequest request)
        {
            // Null can arrive from ForceRefreshOfSelectedRequest or ForceRefreshAllRequests when
            // GetRequest finds no request for a subscription GUID.
            if (request == null)
            {
                _jalnoTix.Warning("XLL: Edit request called with null as request parameter");
                return;
            }
            Subscription oldSubscription;

            // The lock is held only for the lookup and is released before NewRequest or
            // ChangeSubscription take it again, so the state may change in between;
            // ChangeSubscription checks again.
            lock (request.RequestLock)
            {
                oldSubscription = _requestMap.GetSubscriptionForRequest(request.RequestId);
            }

            // No subscription yet, for example after an earlier attempt returned before
            // AddSubscription, so the full new-request path runs.
            if (oldSubscription == null)
            {
                NewRequest(request);
                return;
            }

            ChangeSubscription(request, oldSubscription);
        }


        /// <summary>
        /// Rebinds the monitor, cancels the old subscription on the service and locally, and then
        /// reads and validates the new arguments. Only when all of that succeeds does it build,
        /// store and renew the replacement subscription.
        /// </summary>
        private void ChangeSubscription(ExcelRequest request, Subscription oldSubscription)
        {
            if (request == null)
            {
                _jalnoTix.Info("XLL: ChangeSubscription request is null. Returning.");
                return;
            }
            lock (request.RequestLock)
            {
                // The request may have been cancelled or changed while this call waited for the
                // lock, for example by its observable's Dispose; then it is left as it is.
                if (_requestMap.GetSubscriptionForRequest(request.RequestId) != oldSubscription)
                {
                    _jalnoTix.Info("XLL: ChangeSubscription: request " + request.RequestId + " no longer holds subscription " + oldSubscription.SubscriptionGuid + ". Returning.");
                    return;
                }
                _jalnoTix.Info("XLL: Subscription handler: Changing subscription for request " + request.RequestId);

                // All old bindings for the request (input and value cells) are dropped first, so
                // the rebinding below reflects the current formula.
                _excelMonitor.RemoveAllCellsLinkedToARequestId(request.RequestId);

                var usedCells = request.GetUsedCells();
                // Null marks failure here; unlike NewRequest, the method does not return at once,
                // because the old subscription is cancelled before the failure is handled below.
                List<MonitorElement> additionalFormulaCells = null;
                try
                {
                    additionalFormulaCells = request.GetAdditionalFormulaCells();
                }
                catch (Exception exception)// e.g null range
                {
                    _jalnoTix.Exception("Xll: Subscriptionhandler.ChangeSubscription() failed to run GetAdditionalFormulaCells", exception);
                }

                // An empty list stands in when the formula cells could not be read, so the used
                // cells are still bound.
                var allMonitorElements = usedCells.Concat(additionalFormulaCells ?? new List<MonitorElement>()).ToList();

                _excelMonitor.BindCellsToRequest(request.RequestId, allMonitorElements);

                // The service is told the subscription type by name; a request of none of these
                // types gets no service cancel but is still cancelled locally below.
                if (request is ExcelQuoteRequest)
                {
                    _serviceComunicator.CancelSubscription("Quote", oldSubscription.SubscriptionGuid);
                }
                else if (request is ExcelOhlcRequest)
                {
                    _serviceComunicator.CancelSubscription("Ohlc", oldSubscription.SubscriptionGuid);
                }
                else if (request is ExcelSpotRequest)
                {
                    _serviceComunicator.CancelSubscription("Spot", oldSubscription.SubscriptionGuid);
                }
                else if (request is ExcelFundaRequest)
                {
                    _serviceComunicator.CancelSubscription("Funda", oldSubscription.SubscriptionGuid);
                }
                else if (request is ExcelForecastRequest)
                {
                    _serviceComunicator.CancelSubscription("Forecast", oldSubscription.SubscriptionGuid);
                } else if (request is ExcelTradeRequest)
                {
                    _serviceComunicator.CancelSubscription("Trade", oldSubscription.SubscriptionGuid);
                }

                oldSubscription.Cancel();

                // Each failure from here on clears the old values, unbinds the value cells and
                // sets a status. The cancelled old subscription is left in the request map, so a
                // later EditRequest finds it and comes back here rather than to NewRequest.
                if (additionalFormulaCells == null)
                {
                    _observableTextHandler.Set(request.RequestId, "Fatal error");
                    ClearValueRangeInExcel(oldSubscription.FullValueRange);
                    _excelMonitor.RemoveValueCellsForRequest(request.RequestId);
                    return;
                }

                ArgumentValueStrings valueStrings;
                try
                {
                    valueStrings = request.ReadArgumentsAsStrings();
                }
                catch (UnableToGetValueException exception)
                {
                    _jalnoTix.Exception("Xll: Subscriptionhandler.NewSubscription() failed", exception);
                    _observableTextHandler.Set(request.RequestId, "Fatal error");
                    ClearValueRangeInExcel(oldSubscription.FullValueRange);
                    _excelMonitor.RemoveValueCellsForRequest(request.RequestId);
                    return;
                }

                request.SetArgumentValueStrings(valueStrings);

                if (!request.Validate(valueStrings, out var message))
                {
                    _jalnoTix.Warning("XLL: Invalid arguments for request " + request.RequestId +
                                          ". Message: " + message);
                    _observableTextHandler.Set(request.RequestId, message);
                    ClearValueRangeInExcel(oldSubscription.FullValueRange);
                    _excelMonitor.RemoveValueCellsForRequest(request.RequestId);
                    return;
                }

                if (!request.ValidateMandatoryFields(out var mandatoryFieldsMessage))
                {
                    _jalnoTix.Warning("XLL: Missing mandatory fields " +
                                            mandatoryFieldsMessage + " for request " + request.RequestId);
                    _observableTextHandler.Set(request.RequestId, "Missing mandatory fields: " + mandatoryFieldsMessage);
                    ClearValueRangeInExcel(oldSubscription.FullValueRange);
                    _excelMonitor.RemoveValueCellsForRequest(request.RequestId);
                    return;
                }

                // Edits pass no latest update and an estimated range instead of a sheet scan, and
                // false marks the request as not new.
                var subscription = request.ToSubscription(valueStrings, null, request.EstimateFullValueRange(), false);
                
                // The old subscription is cancelled through the proxy and its values cleared
                // before the map entry is swapped for the new one.
                _excelProxy.CancelSubscription(oldSubscription.SubscriptionGuid);  

                ClearValueRangeInExcel(oldSubscription.FullValueRange);
                // The replacement swaps both the subscription entry and the request-to-GUID link
                // under one lock.
                _requestMap.ReplaceSubscription(oldSubscription.SubscriptionGuid, subscription);

                // The new value range is claimed after the swap, and any other request whose
                // output overlaps it is cancelled.
                UpdateMonitorAndCancelAffectedRequestAndSubscriptions(request, subscription.FullValueRange);

                if (request is ExcelQuoteRequest)
                {
                    var quoteRequest = request as ExcelQuoteRequest;
                    var dimenstions = quoteRequest.CalculateTableDimensions();
                    _tableBufferHandler.SetBufferSize(quoteRequest.RequestId, dimenstions.Rows,
                        dimenstions.Columns);
                }
                else if (request is ExcelForecastRequest)
                {
                    var forecastRequest = request as ExcelForecastRequest;
                    var dimenstions = forecastRequest.CalculateTableDimensions();
                    _tableBufferHandler.SetBufferSize(forecastRequest.RequestId, dimenstions.Rows,
                        dimenstions.Columns);
                }

                // Subscribes the new entity on the service, as NewRequest does.
                RenewSubscription(subscription.Entity);
            }
        }

        /// <summary>
        /// Update monitor with new cell bindings and cancel any request and subscription that may be affected by adding new bindings. 
        /// </summary>
        /// <param name="newRequest"></param>
        /// <param name="fullValueRangePointer"></param>
        private void UpdateMonitorAndCancelAffectedRequestAndSubscriptions(ExcelRequest newRequest, RangePointer fullValueRangePointer)
        {
            // One Value element is made per cell of the range; a null range gives an empty list,
            // which affects no request and binds nothing.
            var cellsPermingValues = new List<MonitorElement>();

            if (fullValueRangePointer != null)
            {
                foreach (CellPointer cell in fullValueRangePointer)
                {
                    cellsPermingValues.Add(new MonitorElement(cell, newRequest.RequestId, MonitorElementType.Value));
                }
            }

            // The request's own subscription is filtered out below, so re-claiming its own cells
            // on an edit never cancels it.
            var affectedRequests = _excelMonitor.GetAffectedRequestForCells(cellsPermingValues);

            foreach (Subscription affectedRequest in affectedRequests.Where(s => s.RequestId != newRequest.RequestId))
            {
                if (affectedRequest is QuoteSubscription)
                {
                    CancelExcelRequestAndSubscriptionOnServer("quote", affectedRequest.RequestId, affectedRequest.SubscriptionGuid);
                }
                else if (affectedRequest is OhlcSubscription)
                {
                    CancelExcelRequestAndSubscriptionOnServer("ohlc", affectedRequest.RequestId, affectedRequest.SubscriptionGuid);
                }
                else if (affectedRequest is SpotSubscription)
                {
                    CancelExcelRequestAndSubscriptionOnServer("spot", affectedRequest.RequestId, affectedRequest.SubscriptionGuid);
                }
                else if (affectedRequest is FundaSubscription)
                {
                    CancelExcelRequestAndSubscriptionOnServer("funda", affectedRequest.RequestId, affectedRequest.SubscriptionGuid);
                }
                else if (affectedRequest is ForecastSubscription)
                {
                    CancelExcelRequestAndSubscriptionOnServer("forecast", affectedRequest.RequestId, affectedRequest.SubscriptionGuid);
                }
                else if (affectedRequest is TradeSubscription)
                {
                    CancelExcelRequestAndSubscriptionOnServer("trade", affectedRequest.RequestId, affectedRequest.SubscriptionGuid);
                }
            }

            // The new value cells are bound only after the overlapping requests were cancelled and
            // their cells removed from the monitor.
            _excelMonitor.BindCellsToRequest(newRequest.RequestId, cellsPermingValues);
        }

        /// <summary>
        /// Clears the value range at the excel sheet
        /// </summary>
        /// <param name="valueRange"></param>
        private void ClearValueRangeInExcel(RangePointer valueRange)
        {
            // A null range, such as a subscription with no known value range, is skipped.
            if (valueRange != null)
            {
                _jalnoTix.Info("XLL: SubscriptionHandler: Clearing value range: " + valueRange);
                _excelProxy.ClearRange(valueRange);
            }
        }
        

        private void RenewSubscription(DataEntity dataEntity)
        {
            _jalnoTix.Info("XLL: Renewing subscription for request " + dataEntity.SubscriptionGuid);
            _serviceComunicator.Subscribe(dataEntity);
        }

        /// <summary>
        /// Cancels in a fixed order: status text, monitor bindings, table buffer, map entries and
        /// finally the server subscription. After this the request id is gone from the map, so a
        /// later edit of it goes through NewRequest.
        /// </summary>
        public void CancelExcelRequestAndSubscriptionOnServer(string subscriptionType, int requestId, Guid subscriptionGuid)
        {
            _jalnoTix.Info("XLL: Subscription handler: Canceling subscription for request " + requestId);
            _observableTextHandler.Set(requestId, "Subscription cancelled");
            _excelMonitor.RemoveAllCellsLinkedToARequestId(requestId);
            _tableBufferHandler.RemoveBuffer(requestId);
            _requestMap.RemoveRequestAndSubscription(requestId);
            _serviceComunicator.CancelSubscription(subscriptionType, subscriptionGuid);
        }

        public void DeleteRequest(int requestId)
        {
            // Removes only the request; any subscription and request-to-GUID link for it stay in
            // the map.
            _requestMap.RemoveRequest(requestId);
        }


        /// <summary>
        /// Stops the selected subscripiton. 
        /// </summary>
        public void StopSelectedSubscription()
        {
            _jalnoTix.Info("XLL: Stopping selected subscription");
            var pointer = _excelProxy.GetCurrentCellPointer();
            // Looks up the subscription through the active cell's path; when no subscription is
            // found, nothing happens.
            var subscription = _excelMonitor.GetExistingSubscription(pointer.GetCellPath());

            if (subscription != null)
            {
                // The stop is addressed to the subscription's formula cell, not to the selected
                // cell.
                _excelWriter.StopSubscription(subscription.FormulaCellPointer);
            }
        }

        /// <summary>
        /// Edit the selected request
        /// </summary>
        public void ForceRefreshOfSelectedRequest()
        {
            var pointer = _excelProxy.GetCurrentCellPointer();
            var subscription = _excelMonitor.GetExistingSubscription(pointer.GetCellPath());

            if (subscription != null)
            {
                // Goes through EditRequest, so a request that still has a subscription ends up in
                // ChangeSubscription.
                EditRequest(_requestMap.GetRequest(subscription.SubscriptionGuid));
            }
        }

        /// <summary>
        /// Edit all requests
        /// </summary>
        public void ForceRefreshAllRequests()
        {
            // Requests without a subscription are skipped; each edit takes its own request lock,
            // one request after another.
            var requestIds = _requestMap.GetAllRequstIds();

            foreach (var requestId in requestIds)
            {
                var subscription = _requestMap.GetSubscriptionForRequest(requestId);
                if(subscription != null)
                    EditRequest(_requestMap.GetRequest(subscription.SubscriptionGuid));
            }
        }
    }
}
