/*
 * Turns Excel application events into add-in reactions: workbook open, activation, save and close,
 * sheet activation, cell edits and selection moves. Cell edits and selection moves reduce a range
 * to its upper-left cell, then ask the monitor whether that cell belongs to a tracked request. A
 * selection move updates the GUI selection and the ribbon. An edit to a monitored formula or
 * argument cell either clears the old result range or passes the request back to the subscription
 * handler. Several handlers start a new named thread so the Excel event returns quickly, and the
 * last active workbook name is kept between calls so a rename on save can be detected.
 */
using System;
using System.Threading;
using JalnoTix.Interfaces;
using VelreVia.ContractPicker;
using VelreVia.Excel;
using VelreVia.ExcelStyling;
using VelreVia.Requests;
using VelreVia.Ribbon;

namespace VelreVia.Excel
{
    public class ExcelEventListener : IExcelEventListener, IDisposable
    {
        private readonly IExcelMonitor _excelMonitor;
        private readonly IGuiLoader _guiLoader;
        private readonly ISubscriptionHandler _subscriptionHandler;
        private readonly IExcelProxy _excelProxy;
        private readonly IRibbonState _ribbonState;
        private readonly IColorBrush _colorBrush;
        private readonly IRequestMap _requestMap;
        private readonly IRequestOverivew _requestOverivew;
        private readonly IObservableTextHandler _observableHandler;
        private readonly IJalnoTix _logger;

        private string _activeWorkbookName; //to keep track of changes made to name of workbook
        private readonly IWorksheetHandler _worksheetHandler;

        public ExcelEventListener(IExcelMonitor excelMonitor,
            IGuiLoader guiLoader, ISubscriptionHandler subscriptionHandler,IExcelProxy excelProxy, IRibbonState ribbonState, IColorBrush colorBrush, IRequestMap requestMap, IRequestOverivew requestOverivew, IObservableTextHandler observableHandler, IJalnoTix logger, IWorksheetHandler worksheetHandler)
        {
            _subscriptionHandler = subscriptionHandler;
            _excelMonitor = excelMonitor;
            _guiLoader = guiLoader;
            _excelProxy = excelProxy;
            _ribbonState = ribbonState;
            _colorBrush = colorBrush;
            _requestMap = requestMap;
            _requestOverivew = requestOverivew;
            _observableHandler = observableHandler;
            _logger = logger;
            _worksheetHandler = worksheetHandler;

            _activeWorkbookName = "";
        }

        public void OnWorkbookOpen()
        {
            // Runs on its own thread: it first removes function coloring in every sheet, then
            // resets the color brush state.
            var thread =new Thread(task =>
            {
                _logger.Info("XLL: Workbook opened");
                _excelProxy.RemoveFunctionColorInAllSheets();
                _colorBrush.ResetAllBeforeSaveOrClose();
            }) { Name = "OnWorkbookOpenThread"};
            thread.Start();
        }

        public void OnWorkBookAfterSave(string newWorkBookName)
        {
            // Compares against the name captured on the last workbook activation or rename; an
            // empty name means none has been activated yet.
            if (_activeWorkbookName != newWorkBookName)
            {
                // The handler is told about the change before the field is overwritten, so it gets
                // both names. For example, with "Book1" active and then saved as "Prices.xlsx", it
                // receives ("Book1", "Prices.xlsx").
                _worksheetHandler.WorkBookNameChanged(_activeWorkbookName, newWorkBookName);
                _activeWorkbookName = newWorkBookName;
            }
        }

        public void OnSheetActivate()
        {
            var thread = new Thread(task =>
            {
                try
                {
                    // A chart sheet has no cell pointer and is only logged at debug level. A null
                    // pointer means there is nothing to select.
                    var cellPointer = _excelProxy.GetCurrentCellPointer();
                    if (cellPointer != null) OnMarkerMoved(cellPointer);
                }
                catch (WorksheetIsChartException)
                {
                    _logger.Debug("Xll: ExcelEventListener.OnSheetActivate: chart activated");
                }
                catch (UnableToGetCellPointerException exception)
                {
                    _logger.Exception("Xll: ExcelEventListener.myApplicationSheetActivate() failed", exception);
                }
            }) { Name = "OnSheetActivateThread" };
            thread.Start();
        }

        public void OnWorkbookActivate(string workbookName)
        {
            // Set on the calling thread before the worker starts, so a save that follows at once
            // already compares against this name.
            _activeWorkbookName = workbookName;
            var thread = new Thread(task =>
            {
                _logger.Info($"XLL: New workbook activated: {workbookName}");
                _logger.Info($"XLL: Enabling all contract picker buttons in Ribbon");
                // Buttons are enabled before the cursor lookup, so they are enabled even when that
                // lookup fails.
                _ribbonState.EnableContractPickers();

                try
                {

                    var cellPointer = _excelProxy.GetCurrentCellPointer();
                    if (cellPointer != null) OnMarkerMoved(cellPointer);
                }
                catch (UnableToGetCellPointerException exception)
                {
                    _logger.Exception("Xll: ExcelEventListener.MyApplicationOnWorkbookActivate() failed with UnableToGetCellPointerException", exception);
                }
                catch (WorksheetIsChartException)
                {
                    _logger.Info("Xll: Activated worksheet is a chart");
                }
                catch (Exception e)
                {
                    _logger.Exception("Xll: ExcelEventListener.MyApplicationOnWorkbookActivate() failed with GeneralException", e);
                }
            }) { Name = "OnWorkbookActivateThread" };
            thread.Start();
        }

        public void OnWorkbookBeforeClose()
        {
            _logger.Info("XLL: OnWorkbookBeforeClose");
            _guiLoader.HideMainWindow();
        }

        public void OnSheetChange(RangePointer rangePointer)
        {
            try
            {
                // Only the upper-left cell is examined, so a paste into B2:D5 checks B2 alone. A
                // WorksheetNoIdException raised while resolving the cell is dropped without
                // logging.
                OnCellChanged(rangePointer.UpperLeftCell);
            }
            catch (WorksheetNoIdException)
            {
            }
        }

        public void OnSheetSelectionChange(RangePointer rangePointer)
        {
            try
            {
                OnMarkerMoved(rangePointer.UpperLeftCell);
            }
            catch (WorksheetNoIdException)
            {
            }
        }

        private void OnCellChanged(CellPointer cellPointer)
        {
            if (_excelMonitor.IsCellMonitored(cellPointer.GetCellPath()))
            {
                var monitorElementType = _excelMonitor.GetMonitorElementType(cellPointer.GetCellPath());
                // Cells of type Value are ignored. Only other monitored element types start a
                // thread that reconciles the request.
                if (monitorElementType == MonitorElementType.Value) return;
                var thread = new Thread(task =>
                {
                    MonitoredCellChanged(cellPointer, monitorElementType);
                }) { Name = "EventListenerThread"};
                thread.Start();
            }
        }

        /// <summary>
        /// Compares the request's stored FunctionText with the formula now in Excel. If they
        /// differ, the previously written full value range of the existing subscription is cleared.
        /// If they match, the request is resubmitted through EditRequest. A failed formula read
        /// sets the request's observable text to "Fatal error" and stops.
        /// </summary>
        private void MonitoredCellChanged(CellPointer cellPointer, MonitorElementType monitorElementType)
        {
            _logger.Info($"XLL: EventListener: Cell changed for monitored cell: {cellPointer.GetFullCoordinates()}");
            _logger.Info($"XLL: EventListener: Changed cell is of type {monitorElementType.ToString()}");

            var excelRequest = _excelMonitor.GetExcelRequest(cellPointer.GetCellPath());
            if (excelRequest == null)
            {
                _logger.Warning(
                    $"XLL: EventListener: No request found in monitor for this cell path: {cellPointer.GetCellPath()}");
                return;
            }

            var subscription = _excelMonitor.GetExistingSubscription(cellPointer.GetCellPath());
            if (monitorElementType == MonitorElementType.Arguments)
            {
                string currentFormulaText;
                try
                {
                    // For an Arguments cell, the changed cell's own formula is read.
                    currentFormulaText = _excelProxy.GetFormula(cellPointer);
                }
                catch (UnableToGetValueException exception)
                {
                    _logger.Exception("Xll: EventListener.MonitoredCellChanged() failed", exception);
                    _observableHandler.Set(excelRequest.RequestId, "Fatal error");
                    return;
                }
                // For example, if "=F(1)" is overwritten with the plain value 5, the read text has
                // no leading "=". The method then returns without clearing the old range.
                if (string.IsNullOrEmpty(currentFormulaText) || !currentFormulaText.StartsWith("="))
                //if formula is deleted
                {
                    _logger.Info("XLL: EventListener: Formula was deleted");
                    return;
                }

                // For example, if the stored text is "=F(1)" and the cell now holds "=F(2)", the
                // old result range is cleared. If the text is still "=F(1)", the request is
                // refreshed.
                if (excelRequest.FunctionText != currentFormulaText)
                {
                    if (subscription != null)
                        if (subscription.FullValueRange != null)
                            _excelProxy.ClearRange(subscription.FullValueRange);
                }
                else ClearAndRefreshFormulaData(excelRequest);
            }
            else
            {
                string currentFormulaText;
                try
                {
                    // For other monitored types, the changed cell is not the formula, so the
                    // request's FunctionCell is read instead.
                    currentFormulaText = _excelProxy.GetFormula(excelRequest.FunctionCell);
                }

                catch (UnableToGetValueException exception)
                {
                    _logger.Exception("Xll: ExcelEventlistener.MonitoredCellChanged() failed", exception);
                    _observableHandler.Set(excelRequest.RequestId, "Fatal error");
                    return;
                }

                if (excelRequest.FunctionText != currentFormulaText)
                {
                    //Request was changed
                    //Old full value should be cleared

                    if (subscription != null)
                        if (subscription.FullValueRange != null)
                            _excelProxy.ClearRange(subscription.FullValueRange);
                }
                else ClearAndRefreshFormulaData(excelRequest);
            }
        }

        private void ClearAndRefreshFormulaData(ExcelRequest request)
        {
            // Refreshing is delegated entirely to the subscription handler's EditRequest.
            _subscriptionHandler.EditRequest(request);
        }

        private void OnMarkerMoved(CellPointer cellPointer)
        {
            // Callers pass pointers from the cursor lookup, which can be null.
            if (cellPointer == null) return;
            _logger.Info($"XLL: EventListener: Marker moved to {cellPointer.GetFullCoordinates()}");
            // An unmonitored cell clears the GUI selection.
            if (!_excelMonitor.IsCellMonitored(cellPointer.GetCellPath()))
            {
                _guiLoader.NoRequestsSelected();
                return;
            }
            var excelRequest = _excelMonitor.GetExcelRequest(cellPointer.GetCellPath());
            // A cell can be marked monitored while its request is already gone.
            if (excelRequest == null)
            {
                _guiLoader.NoRequestsSelected();
                return;
            }
            // The GUI always receives the request id and argument values. The force buttons and
            // the overview selection are added only when the request map holds a subscription for
            // that request.
            _guiLoader.SelectedRequest(excelRequest.RequestId, excelRequest.ArguemntValues);
            if (_requestMap.GetSubscriptionForRequest(excelRequest.RequestId) != null)
            {
                _ribbonState.ShowForceButtons(true);
                _requestOverivew.SelectSubscription(excelRequest.RequestId);
            }
        }

        public void Dispose()
        {
            // Only the GUI loader is disposed here.
            _guiLoader.Dispose();
        }
    }
}
