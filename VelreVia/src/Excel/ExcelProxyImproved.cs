/*
 * Wraps the Excel COM and C API calls the add-in needs, splitting them into queued writes and
 * synchronous reads. Writes, clears, inserts, notes, autofits and conditional-format highlights
 * become ExcelQueueElement items that one background worker applies in FIFO order under
 * _mainExcelLock. Each handler records its outcome in the element's TryHandleResult, and
 * ShouldDequeue decides whether a failure is retried or the element dropped. Reads of values,
 * formulas, formats and pointers take the same lock on the caller's thread and retry by calling
 * themselves, bounded by a per-method counter field. Cancel and remove methods flag queued
 * elements with Remove instead of taking them out. Dispose stops new requests, wakes and ends the
 * worker, and quits Excel.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using ExcelDna.Integration;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Excel;
using SOLRIMEX.ServiceLayer.Annotations;
using JalnoTix.Interfaces;
using VelreVia.Requests;
using Application = Microsoft.Office.Interop.Excel.Application;
using CustomProperty = Microsoft.Office.Interop.Excel.CustomProperty;
using Font = Microsoft.Office.Interop.Excel.Font;
using Range = Microsoft.Office.Interop.Excel.Range;
using Worksheet = Microsoft.Office.Interop.Excel.Worksheet;
using Task = System.Threading.Tasks.Task;
using System.Diagnostics;

namespace VelreVia.Excel
{
    [UsedImplicitly]
    public partial class ExcelProxyImproved : IExcelProxy, IDisposable
    {
        /// <summary>
        /// Native call that raises the window whose handle is passed; XlBringToFront hands it
        /// Excel's main window handle so that the keystrokes sent afterwards reach Excel.
        /// </summary>
        [DllImport("User32.dll")]
        private static extern int SetForegroundWindow(int hWnd);
        /// <summary>
        /// Guards every COM access in this class: each worker attempt, each synchronous read and
        /// Dispose take it, so a read never runs while a queued change is being applied.
        /// </summary>
        readonly object _mainExcelLock = new object();
        /// <summary>
        /// Compared by IsCallerOnCurrentWorkSheet with plain string equality. SetMultipleColors and
        /// both Autofit overloads drop requests whose sheet id differs from it, so whoever shows a
        /// sheet must keep it current.
        /// </summary>
        public string VisibleWorksheetId { get; set; }
        /// <summary>
        /// Excel instance taken from ExcelDna in the constructor; Dispose quits it and releases the
        /// reference, after which nothing here may use it.
        /// </summary>
        private readonly Application _myApplication;
        private readonly IWorksheetHandler _worksheetHandler;
        private readonly IJalnoTix _jalnoTix;
        private readonly ITortatiaTracer _tortatiaTracer;
        private readonly IExcelPerformanceHandler _excelPerformanceHandler;
        private readonly IRequestOverivew _requestOverivew;
        /// <summary>
        /// Unbounded producer/consumer queue. The public set, clear, insert, note, autofit and
        /// color methods add to it, and RunExcelQueueThread is its only consumer. Cancel and remove
        /// methods walk it without taking items and set Remove on the queued instances, which the
        /// worker then skips.
        /// </summary>
        private readonly BlockingCollection<ExcelQueueElement> _excelQueue;
        private readonly System.Timers.Timer _pollQueueTimer;
        /// <summary>
        /// Cleared once, in Dispose. Every enqueue method checks it just before adding, so requests
        /// made after Dispose are dropped without a log, and the worker stops at the next element
        /// it takes.
        /// </summary>
        private bool _runQueueHandler = true;
        /// <summary>
        /// Once true it is never set back in this class. The worker then skips color-setting and
        /// autofit elements, and SetFunctionColor(RangePointer) returns at once. ShouldDequeue and
        /// the removal handlers set it when Excel reports trouble or a sheet holds too many format
        /// conditions.
        /// </summary>
        private bool _colorsAndAutofitDisabled = false;

        //Variables for Retrys
        private int _getLastCellWithValueInColumnRetries=0;
        /// <summary>
        /// Retry counters, one per read method. Each counts consecutive failures of its method
        /// across all callers, goes back to 0 on success and when the method gives up, and is what
        /// bounds the recursive retries.
        /// </summary>
        private int _retriesConvertToRangePointer = 0;
        private int _retriesGetCurrentCellPointer = 0;
        private int _getValuesRightUntilBlankRetries = 0;
        private int _getValuesRetries = 0;
        private int _getValueRetries = 0;
        private int _getNumberFormatValueRetries = 0;
        private int _retriesGetA1Notation = 0;
        private int _getFormulaRetries = 0;

        /// <summary>
        /// Must run where ExcelDna's Application object is available. It takes the Excel instance,
        /// applies the RTD throttle setting, stores the collaborators, then starts the queue-length
        /// timer and the worker, so elements may be queued as soon as it returns.
        /// </summary>
        public ExcelProxyImproved(IWorksheetHandler worksheetHandler, IJalnoTix jalnoTix,
            ITortatiaTracer tortatiaTracer, IExcelPerformanceHandler excelPerformanceHandler, IRequestOverivew requestOverivew)
        {

            _myApplication = (Application)ExcelDnaUtil.Application;
            // The RtdThrottleInterval app setting sets Excel's RTD throttle in milliseconds; a
            // missing or empty setting becomes 0, and "2000" gives 2000 ms. A value that is not an
            // integer makes int.Parse throw, and the constructor fails.
            _myApplication.RTD.ThrottleInterval = int.Parse(String.IsNullOrEmpty(ConfigurationManager.AppSettings["RtdThrottleInterval"]) ? "0" : ConfigurationManager.AppSettings["RtdThrottleInterval"]);
            _worksheetHandler = worksheetHandler;
            _jalnoTix = jalnoTix;
            _tortatiaTracer = tortatiaTracer;
            _excelPerformanceHandler = excelPerformanceHandler;
            _requestOverivew = requestOverivew;
            // Created before the timer and the worker start, as both read it straight away.
            _excelQueue = new BlockingCollection<ExcelQueueElement>();
            // The timer only reports the queue length every 5 s. Dispose stops it.
            _pollQueueTimer = new System.Timers.Timer();
            // System.Timers.Timer raises Elapsed on a thread-pool thread, so the handler only
            // reads Count, which BlockingCollection allows from any thread.
            _pollQueueTimer.Elapsed += PollQueueTimerOnElapsed;
            _pollQueueTimer.Interval = 5000;
            _pollQueueTimer.Start();
            // The worker runs until Dispose. GetConsumingEnumerable blocks when the queue is
            // empty, and the queue is never marked complete.
            Task.Factory.StartNew(RunExcelQueueThread);
        }

        /// <summary>
        /// Count includes elements already flagged Remove, since they stay queued until the worker
        /// takes them; the figure is the queue length, not the work left.
        /// </summary>
        private void PollQueueTimerOnElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            _requestOverivew.UpdateProxyQueueCount(_excelQueue.Count);
        }

        #region Queue Handling

        /// <summary>
        /// Acts only when IsExcelInteractive reports false. It remembers the active cell, raises
        /// Excel's window, activates the active window, sends Escape, then selects the remembered
        /// cell again. The window has to be in front before SendKeys, because SendKeys types into
        /// whichever window has the focus.
        /// </summary>
        public void ExitEditMode()
        {
            if (IsExcelInteractive() == false)
            {
                // Taken before Escape so that the selection can be put back afterwards.
                Range rng = _myApplication.ActiveCell;
                XlBringToFront();

                _myApplication.ActiveWindow.Activate();

                // Processes keystrokes already waiting so that they are not mixed in with the
                // Escape.
                SendKeys.Flush();
                // SendWait returns only after the Escape has been processed, so the Select below
                // runs after it.
                SendKeys.SendWait("{ESCAPE}");

                rng.Select();
            }
        }

        private void XlBringToFront()
        {
            SetForegroundWindow(_myApplication.Hwnd);
        }

        /// <summary>
        /// Body of the single background worker. It takes elements in FIFO order, waits while Excel
        /// is not interactive, skips elements flagged Remove and retries each remaining element
        /// until its handler reports success or ShouldDequeue says to drop it. Every handler
        /// catches its own exceptions and writes Success, NumberOfTries and Exception into the
        /// element's TryHandleResult, which this loop reads after the lock is released.
        /// </summary>
        private void RunExcelQueueThread()
        {
            try
            {
                // Paired with LeaveThread after the loop, which runs both when Dispose ends the
                // loop and when the loop dies from an exception.
                _tortatiaTracer.EnterThread("ExcelQueueThread");
                // GetConsumingEnumerable removes each element as it is yielded, so from here on
                // the element is invisible to the queue scans in CancelSubscription,
                // RemoveAllColors, RemoveFunctionColor, RemoveFunctionColorInAllSheets and
                // GetValue.
                foreach (ExcelQueueElement queueElement in _excelQueue.GetConsumingEnumerable())
                {
                    // After Dispose nothing more is handled; Dispose queues one element to wake
                    // the worker.
                    if (!_runQueueHandler)
                        break;
                    // Polls once a second until Excel is interactive again. The element is already
                    // out of the queue while it waits, and nothing in Dispose ends this wait.
                    while (IsExcelInteractive() == false)
                    {
                        System.Threading.Thread.CurrentThread.Join(1000);
                    }

                    // Remove is read once, when the element comes out; a Remove set afterwards has
                    // no effect because no scan can see the element any more.
                    if (queueElement.Remove == false)
                    {
                        bool shouldTryAgain;
                        // There is no cap on attempts: an element whose failures ShouldDequeue
                        // keeps classing as retryable is tried again indefinitely, and every
                        // element behind it waits. NumberOfTries only appears in the handlers' log
                        // lines.
                        do
                        {
                            // The lock is held for one attempt only, so synchronous reads can run
                            // between two attempts on the same element.
                            lock (_mainExcelLock)
                            {
                                // Element types with no case here leave TryHandleResult
                                // untouched. The retry decision then depends on its initial state.
                                switch (queueElement.QueueElementType)
                                {
                                    case ExcelQueueElementType.CellValue:
                                        TryHandleSetCellValueQueueElement(queueElement);
                                        break;
                                    case ExcelQueueElementType.RangeValues:
                                        TryHandleSetRangeValuesQueueElement(queueElement);
                                        break;
                                    case ExcelQueueElementType.ClearRange:
                                        TryHandleClearRangeValuesQueueElement(queueElement);
                                        break;
                                    case ExcelQueueElementType.ClearRangeAndShiftUp:
                                        TryHandleClearRangeAndShiftUpValuesQueueElement(queueElement);
                                        break;
                                    case ExcelQueueElementType.SetCellColor:
                                        if (!_colorsAndAutofitDisabled)
                                        {
                                            TryHandle_SetCellBlinkColor(queueElement);
                                        }
                                        break;
                                    case ExcelQueueElementType.SetCellColorForMultipleCell:
                                        if (!_colorsAndAutofitDisabled)
                                        {
                                            TryHandle_SetCellBlinkColorMultipleCells(queueElement);
                                        }
                                        break;
                                    case ExcelQueueElementType.RemoveMultipleCellColor:
                                        TryHandle_RemoveMultipleCellBlinkColor(queueElement);
                                        break;
                                    case ExcelQueueElementType.RemoveCellColor:
                                        TryHandle_RemoveCellBlinkColor(queueElement);
                                        break;
                                    case ExcelQueueElementType.RemoveAllCellColors:
                                        TryHandle_RemoveAllCellBlinkColors(queueElement);
                                        break;
                                    case ExcelQueueElementType.SetFunctionColorByCell:
                                        if (!_colorsAndAutofitDisabled)
                                        {
                                            TryHandle_SetFormulaSelectionColor_ByCellPointer(queueElement);
                                        }
                                        break;
                                    case ExcelQueueElementType.SetFunctionColorByRange:
                                        if (!_colorsAndAutofitDisabled)
                                        {
                                            TryHandle_SetFormulaSelectionColor_ByRangePointer(queueElement);
                                        }
                                        break;
                                    case ExcelQueueElementType.RemoveFunctionColorsInActiveSheet:
                                        TryHandle_RemoveFormulaSelectionColor_InActiveSheet(queueElement);
                                        break;
                                    case ExcelQueueElementType.RemoveFunctionColorsInAllWorkSheets:
                                        TryHandle_RemoveAllFormulasSelectionColors_InAllSheets(queueElement);
                                        break;
                                    case ExcelQueueElementType.AutoFitCell:
                                        if (!_colorsAndAutofitDisabled)
                                        {
                                            TryHandleAutofitCellQueueElement(queueElement);
                                        }
                                        break;
                                    case ExcelQueueElementType.AutoFitRange:
                                        if (!_colorsAndAutofitDisabled)
                                        {
                                            TryHandleAutofitRangeQueueElement(queueElement);
                                        }
                                        break;
                                    case ExcelQueueElementType.Note:
                                        TryHandleNoteQueueElement(queueElement);
                                        break;
                                    case ExcelQueueElementType.InsertEmptyCellsAndShiftDown:
                                        TryHandleInsertEmptyCellsAndShiftDown(queueElement);
                                        break;
                                }
                            }
                            // Success alone decides; an Exception left over from an earlier failed
                            // attempt is ignored once an attempt succeeds.
                            if (queueElement.TryHandleResult.Success)
                            {
                                shouldTryAgain = false;
                            }
                            else
                            {
                                // ShouldDequeue itself waits 50 ms before deciding, so with the 10
                                // ms sleep below a retried element is tried about every 60 ms plus
                                // the handler's own time.
                                if (ShouldDequeue(queueElement.TryHandleResult.Exception))
                                {
                                    // The same message is logged for every element type, not only
                                    // for cell values.
                                    _jalnoTix.Exception("XLL: Exception when setting cell value", queueElement.TryHandleResult.Exception);
                                    shouldTryAgain = false;
                                }
                                else
                                {
                                    shouldTryAgain = true;
                                    System.Threading.Thread.Sleep(10);
                                }
                            }
                        } while (shouldTryAgain);
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception thrown outside the handlers, for example by IsExcelInteractive or
                // ShouldDequeue, ends the loop here. After that nothing takes elements from the
                // queue, while the enqueue methods keep adding as long as _runQueueHandler is
                // true.
                _jalnoTix.Exception("XLL: ExcelProxy queuehandler died", e);
            }
            _tortatiaTracer.LeaveThread("ExcelQueueThread");
        }

        /// <summary>
        /// A true result drops the element after logging it, and a false result retries the same
        /// element. ExternalException with either of the two listed error codes is retried, and so
        /// is TortatiaExcelBusyException. Any other exception, including other COM error codes,
        /// drops the element.
        /// </summary>
        private bool ShouldDequeue(Exception exception)
        {
            System.Threading.Thread.CurrentThread.Join(50);
            if (exception is ExternalException externalException)
            {
                // Every ExternalException, COMException included, lets the performance handler
                // decide whether colors and autofit should be switched off. Its answer is acted on
                // only for the first error code below; for the others it only produces the
                // warning.
                var disabledColorsAutofit = _excelPerformanceHandler.HandleDisableColorsAutofitIfNeeded();
                if (disabledColorsAutofit)
                {
                    _jalnoTix.Warning("XLL: Disabling color and autofit.");
                }
                // For this code, a positive answer from the performance handler also sets the
                // local switch and queues removal of all function and blink colors. Either way the
                // element is retried.
                if (externalException.ErrorCode == -2147417846)
                {
                    if (disabledColorsAutofit)
                    {
                        _jalnoTix.Warning("XLL: Disabling color and autofit due to external exception 2147417846.");
                        _colorsAndAutofitDisabled = true;
                        // These run on the worker itself. They only flag queued elements and add
                        // new ones, which BlockingCollection allows while the worker is consuming,
                        // and the removals are handled after the elements already waiting.
                        RemoveFunctionColor();
                        RemoveAllColors();
                    }
                    return false;
                }

                // Retried with no further action.
                if (externalException.ErrorCode == -2146777998)
                {
                    return false;
                }

                // Any other COM error code drops the element after this warning, and the worker
                // then logs the exception as well.
                _jalnoTix.Warning("Dequing because of external exception with error code " + externalException.ErrorCode);
                return true;
            }

            // The removal handlers set this exception while the AlignCenter probe reports the
            // command disabled, so their elements keep retrying until it is enabled again.
            if (exception is TortatiaExcelBusyException)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Colors a rectangle given by a RangePointer as a function output area. The sheet is
        /// looked up by the upper-left cell's id, and the bottom-right cell supplies only its row
        /// and column.
        /// </summary>
        private void TryHandle_SetFormulaSelectionColor_ByRangePointer(ExcelQueueElement queueElement)
        {
            Range newRange = null, topLeftCell = null, bottomRightCell = null;
            Worksheet worksheet = null;
            FormatCondition fc = null;
            try
            {
                    var rangePointer = (RangePointer)queueElement.Pointer;
                    worksheet = _worksheetHandler.GetWorksheet(rangePointer.UpperLeftCell.WorksheetId);
                    topLeftCell = worksheet.Cells[rangePointer.UpperLeftCell.Row, rangePointer.UpperLeftCell.Column];
                    bottomRightCell = worksheet.Cells[rangePointer.BottomRightCell.Row, rangePointer.BottomRightCell.Column];
                    newRange = worksheet.Range[topLeftCell, bottomRightCell];
                    // A cell-value condition with operator not-equal and a fixed text operand
                    // matches every cell whose value differs from that text, so in effect the
                    // whole range gets the light steel blue fill and light gray borders. The text
                    // also marks the condition, so the removal handlers can find it by Formula1.
                    // Each call adds one more condition, even on a range already colored, and
                    // these count toward the 500 limit the removal handlers check.
                    fc = newRange.FormatConditions.Add(
                        XlFormatConditionType.xlCellValue /*Type*/,
                        XlFormatConditionOperator.xlNotEqual /*Operator*/,
                        "'TortatiaExcelFunction'" /*Formula1*/, Type.Missing /*Formula2*/,
                        Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                    fc.Interior.Color = ColorTranslator.ToOle(Color.LightSteelBlue);
                    fc.Borders.Color = ColorTranslator.ToOle(Color.LightGray);
                    queueElement.TryHandleResult.Success = true;

            }
            catch (Exception ex)
            {
                _jalnoTix.Warning("Exception in ExcelProxy.TryHandle_SetFormulaSelectionColor_ByRangePointer(): +" +
                                        ex.Message +
                                        " Try number: " +
                                        queueElement.TryHandleResult.NumberOfTries);
                queueElement.TryHandleResult.NumberOfTries++;
                queueElement.TryHandleResult.Exception = ex;
                queueElement.TryHandleResult.Success = false;
            }
            finally
            {
                // Releases the Range and FormatCondition wrappers created by this attempt; a retry
                // creates new ones.
                if (bottomRightCell != null)
                {
                    ReleaseComObject(bottomRightCell);
                }
                if (newRange != null)
                {
                    ReleaseComObject(newRange);
                }
                if (topLeftCell != null)
                {
                    ReleaseComObject(topLeftCell);
                }
                if (fc != null)
                {
                    ReleaseComObject(fc);
                }
            }

        }
        /// <summary>
        /// Cell-pointer form of the function highlight: the same marked condition and colors as the
        /// range form, on a range built from a start cell and two counts.
        /// </summary>
        private void TryHandle_SetFormulaSelectionColor_ByCellPointer(ExcelQueueElement queueElement)
        {
            Range rng=null,newRange = null;
            Worksheet worksheet;
            FormatCondition fc = null;
            try
            {
                var cellPointer = (CellPointer)queueElement.Pointer;
                worksheet = _worksheetHandler.GetWorksheet(cellPointer.WorksheetId);
                rng = worksheet.Cells[cellPointer.Row, cellPointer.Column];
                // The range runs from the cell to the cell offset by the counts, so it is one
                // larger than them in each direction. From B2 with 2 rows and 3 columns,
                // Offset[2,3] is E4 and B2:E4, 3 rows by 4 columns, is colored.
                // InsertEmptyCellsAndShiftDown subtracts 1 before offsetting; this handler does
                // not.
                newRange = rng.Worksheet.Range[rng, rng.Offset[queueElement.NumberOfRows, queueElement.NumberOfColumns]];
                fc = newRange.FormatConditions.Add(
                    XlFormatConditionType.xlCellValue /*Type*/,
                    XlFormatConditionOperator.xlNotEqual /*Operator*/,
                    "'TortatiaExcelFunction'" /*Formula1*/, Type.Missing /*Formula2*/,
                    Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                fc.Interior.Color = ColorTranslator.ToOle(Color.LightSteelBlue);
                fc.Borders.Color = ColorTranslator.ToOle(Color.LightGray);
                queueElement.TryHandleResult.Success = true;
            }
            catch (Exception ex)
            {
                _jalnoTix.Warning("Exception in ExcelProxy.TryHandle_SetFormulaSelectionColor_ByCellPointer(): +" +
                                        ex.Message +
                                        " Try number: " +
                                        queueElement.TryHandleResult.NumberOfTries);
                queueElement.TryHandleResult.NumberOfTries++;
                queueElement.TryHandleResult.Exception = ex;
                queueElement.TryHandleResult.Success = false;
            }
            finally
            {
                if (rng != null)
                {
                    ReleaseComObject(rng);
                }
                if (newRange != null)
                {
                    ReleaseComObject(newRange);
                }
                if (fc != null)
                {
                    ReleaseComObject(fc);
                }
            }
        }

        /// <summary>
        /// Deletes the function-highlight conditions from whichever sheet is active in Excel, which
        /// need not be the sheet of VisibleWorksheetId.
        /// </summary>
        private void TryHandle_RemoveFormulaSelectionColor_InActiveSheet(ExcelQueueElement queueElement)
        {
            CommandBars Comb = null;
            FormatCondition fmc = null;
            try
            {
                Comb = _myApplication.CommandBars;
                // A disabled AlignCenter command is treated as Excel being busy: no format
                // condition is touched, a busy exception is recorded, and the worker retries.
                if (Comb.GetEnabledMso("AlignCenter"))
                {
                    Worksheet activeSheet = _myApplication.ActiveSheet;
                    // Delete formatConditions with FormulaCondition
                    int formatCondCnt = activeSheet.Cells.FormatConditions.Count;
                    // More than 500 conditions on the sheet, 501 for example, switches coloring
                    // off for good, tells the performance handler and reports success without
                    // deleting anything. The warnings are written only the first time.
                    if (formatCondCnt > 500)
                    {
                        if (!_colorsAndAutofitDisabled)
                        {
                            _colorsAndAutofitDisabled = true;
                            _jalnoTix.Warning("XLL: Too many format conditions in Excel workbook. Disabling coloring.");
                            _excelPerformanceHandler.DisableColoring("Too many format conditions in Excel workbook.");
                            _jalnoTix.Warning("XLL: Colors disabled.");
                        }

                        queueElement.TryHandleResult.Success = true;
                        return; //TO MANY FORMATCONDITIONS
                    }

                    // Walks from the last index down because Delete renumbers the conditions after
                    // the one removed. With 3 conditions, deleting index 1 moves the old index 2
                    // to 1, so an upward walk would skip it.
                    for (var i = formatCondCnt; i >= 1; i--)
                    {
                        // The condition was added with Formula1 "'TortatiaExcelFunction'", and
                        // Excel reports it back as ="'TortatiaExcelFunction'". Only conditions
                        // added by this class match; user conditions are left alone.
                        if ((fmc = activeSheet.Cells.FormatConditions[i] as FormatCondition) != null && fmc.Formula1 == "=\"'TortatiaExcelFunction'\"")
                        {
                            fmc.Delete();
                        }
                    }

                    queueElement.TryHandleResult.Success = true;
                }
                else
                {
                    // Success is not set here, so the decision rests on the value TryHandleResult
                    // already holds; with Success false, ShouldDequeue sees this busy exception
                    // and the element is retried.
                    queueElement.TryHandleResult.Exception = new TortatiaExcelBusyException("Excel busy while trying to remove FormatCondition color", null);
                }

            }
            catch (Exception ex)
            {
                _jalnoTix.Warning("Exception in ExcelProxy.TryHandle_RemoveFormulaSelectionColor_InActiveSheet(): +" +
                                        ex.Message +
                                        " Try number: " +
                                        queueElement.TryHandleResult.NumberOfTries);
                queueElement.TryHandleResult.NumberOfTries++;
                queueElement.TryHandleResult.Exception = ex;
                queueElement.TryHandleResult.Success = false;
            }
            finally
            {
                if (fmc != null)
                {
                    ReleaseComObject(fmc);
                }
                if (Comb != null)
                {
                    ReleaseComObject(Comb);
                }
            }
        }
        /// <summary>
        /// Same removal as the active-sheet form, but for each worksheet in Application.Worksheets,
        /// that is, the active workbook. The 500 check is per sheet: the first sheet over it ends
        /// the whole call with success, leaving the sheets after it untouched.
        /// </summary>
        private void TryHandle_RemoveAllFormulasSelectionColors_InAllSheets(ExcelQueueElement queueElement)
        {
            CommandBars Comb = null;
            FormatCondition fmc = null;
            try
            {
                // These info lines are written on every call, including every retry of the same
                // element.
                _jalnoTix.Info("XLL: TryHandle_RemoveAllFormulaSelectionColors_InAllSheets - Getting commandBars");
                Comb = _myApplication.CommandBars;
                _jalnoTix.Info(
                    "XLL: TryHandle_RemoveAllFormulaSelectionColors_InAllSheets - Checking if commandbars.GetEnableMSO AlignCenter");
                if (Comb.GetEnabledMso("AlignCenter"))
                {
                    _jalnoTix.Info("XLL: TryHandle_RemoveAllFormulaSelectionColors_InAllSheets - dialbogBox Is not visible, looping through worksheets");
                    foreach (Worksheet worksheet in _myApplication.Worksheets)
                    {
                        int formatCondCnt = worksheet.Cells.FormatConditions.Count;
                        if (formatCondCnt > 500)
                        {
                            if (!_colorsAndAutofitDisabled)
                            {
                                _colorsAndAutofitDisabled = true;
                                _jalnoTix.Warning("XLL: Too many format conditions in Excel workbook. Disabling coloring.");
                                _excelPerformanceHandler.DisableColoring("Too many format conditions in Excel workbook.");
                                _jalnoTix.Warning("XLL: Colors disabled.");
                            }

                            queueElement.TryHandleResult.Success = true;
                            return;//TOO many FORMATCONDITIONS
                        }
                        for (var i = formatCondCnt; i >= 1; i--)
                        {
                            if ((fmc = worksheet.Cells.FormatConditions[i] as FormatCondition) != null &&  fmc.Formula1 == "=\"'TortatiaExcelFunction'\"")
                            {
                                fmc.Delete();
                            }
                        }
                    }
                    queueElement.TryHandleResult.Success = true;
                }
                else
                {
                    queueElement.TryHandleResult.Exception = new TortatiaExcelBusyException("Excel busy while trying to remove FormatCondition color", null);
                }
            }
            catch (Exception ex)
            {
                _jalnoTix.Warning("Exception in ExcelProxy.TryHandle_RemoveAllFormulasSelectionColors_InAllSheets(): +" +
                                        ex.Message +
                                        " Try number: " +
                                        queueElement.TryHandleResult.NumberOfTries);
                queueElement.TryHandleResult.NumberOfTries++;
                queueElement.TryHandleResult.Exception = ex;
                queueElement.TryHandleResult.Success = false;
            }
            finally
            {
                if (fmc != null)
                {
                    ReleaseComObject(fmc);
                }
                if (Comb != null)
                {
                    ReleaseComObject(Comb);
                }
            }
        }

        /// <summary>
        /// Adds the yellow blink condition only when the cell has no format conditions at all. A
        /// cell that already carries any condition, such as a function highlight, stays as it is,
        /// and the element still counts as handled.
        /// </summary>
        private void TryHandle_SetCellBlinkColor(ExcelQueueElement queueElement)
        {
            
            Range rng = null;
            FormatCondition condition = null;
            try
            {
                var cellPointer = (CellPointer)queueElement.Pointer;
                var worksheet = _worksheetHandler.GetWorksheet(cellPointer.WorksheetId);
                rng = worksheet.Cells[cellPointer.Row, cellPointer.Column];

                if (rng.FormatConditions.Count == 0)
                {
                    // Same not-equal pattern as the function highlight, but with its own marker
                    // text, which only the blink removal handlers match.
                    condition = rng.FormatConditions.Add(
                        XlFormatConditionType.xlCellValue /*Type*/,
                        XlFormatConditionOperator.xlNotEqual /*Operator*/,
                        "'TortatiaColor'" /*Formula1*/, Type.Missing /*Formula2*/,
                        Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                    condition.Interior.Color = ColorTranslator.ToOle(Color.Yellow);
                    condition.Borders.Color = ColorTranslator.ToOle(Color.LightGray);
                }

                queueElement.TryHandleResult.Success = true;
            }
            catch (Exception ex)
            {
                _jalnoTix.Warning("TryHandle_SetCellBlinkColor failed with Exception. Try number: " + queueElement.TryHandleResult.NumberOfTries);
                queueElement.TryHandleResult.NumberOfTries++;
                queueElement.TryHandleResult.Exception = ex;
                queueElement.TryHandleResult.Success = false;
            }
            finally
            {
                if (rng != null)
                {
                    ReleaseComObject(rng);
                }
                if (condition != null)
                {
                    ReleaseComObject(condition);
                }
            }
        }

        /// <summary>
        /// Pointer only selects the worksheet; the cells come from Value, an address string passed
        /// to Worksheet.Range, such as "A1:B3" or "A1,C5". Unlike the single-cell form, it adds a
        /// condition without checking for existing ones, so repeated calls stack conditions.
        /// </summary>
        private void TryHandle_SetCellBlinkColorMultipleCells(ExcelQueueElement queueElement)
        {
            
            Range range = null;
            FormatCondition condition = null;
            try
            {
                var cellPointer = (CellPointer)queueElement.Pointer;
                Worksheet worksheet = _worksheetHandler.GetWorksheet(cellPointer.WorksheetId);
                range = worksheet.Range[queueElement.Value];

                condition = range.FormatConditions.Add(
                    XlFormatConditionType.xlCellValue /*Type*/,
                    XlFormatConditionOperator.xlNotEqual /*Operator*/,
                    "'TortatiaColor'" /*Formula1*/, Type.Missing /*Formula2*/,
                    Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                condition.Interior.Color = ColorTranslator.ToOle(Color.Yellow);
                condition.Borders.Color = ColorTranslator.ToOle(Color.LightGray);

                queueElement.TryHandleResult.Success = true;
            }
            catch (Exception ex)
            {
                _jalnoTix.Warning("TryHandle_SetCellBlinkColor failed with Exception. Try number: " + queueElement.TryHandleResult.NumberOfTries);
                queueElement.TryHandleResult.NumberOfTries++;
                queueElement.TryHandleResult.Exception = ex;
                queueElement.TryHandleResult.Success = false;
            }
            finally
            {
                if (range != null)
                {
                    ReleaseComObject(range);
                }
                if (condition != null)
                {
                    ReleaseComObject(condition);
                }
            }
        }

        /// <summary>
        /// Removes blink conditions from the cells named by the address in Value. The range is
        /// resolved before the busy probe, so a bad address fails with a COM error even while Excel
        /// is busy, and ShouldDequeue then drops or retries it by error code. Only the conditions
        /// this range reports count toward the 500 limit.
        /// </summary>
        private void TryHandle_RemoveMultipleCellBlinkColor(ExcelQueueElement queueElement)
        {
            Range range = null;
            FormatCondition fmc = null;
            CommandBars commandBar = null;
            try
            {
                commandBar = _myApplication.CommandBars;
                var cellPointer = (CellPointer)queueElement.Pointer;
                var worksheet = _worksheetHandler.GetWorksheet(cellPointer.WorksheetId);
                range = worksheet.Range[queueElement.Value];

                if (commandBar.GetEnabledMso("AlignCenter"))
                {
                    int formatCondCnt = range.FormatConditions.Count;
                    if (formatCondCnt > 500)
                    {
                        if (!_colorsAndAutofitDisabled)
                        {
                            _colorsAndAutofitDisabled = true;
                            _jalnoTix.Warning("XLL: Too many format conditions in Excel workbook. Disabling coloring.");
                            _excelPerformanceHandler.DisableColoring("Too many format conditions in Excel workbook.");
                            _jalnoTix.Warning("XLL: Colors disabled.");
                        }

                        queueElement.TryHandleResult.Success = true;
                        return; //TO MANY FORMATCONDITIONS
                    }

                    for (var i = formatCondCnt; i >= 1; i--)
                    {
                        if ((fmc = range.FormatConditions[i] as FormatCondition) != null && fmc.Formula1 == "=\"'TortatiaColor'\"")
                        {
                            fmc.Delete();
                        }
                    }
                    queueElement.TryHandleResult.Success = true;
                }
                else
                {
                    queueElement.TryHandleResult.Exception = new TortatiaExcelBusyException("Excel busy while trying to remove FormatCondition color", null);
                }

            }
            catch (Exception ex)
            {
                _jalnoTix.Warning("TryHandle_RemoveCellBlinkColor failed with Exception. Try number: " + queueElement.TryHandleResult.NumberOfTries);
                queueElement.TryHandleResult.NumberOfTries++;
                queueElement.TryHandleResult.Exception = ex;
                queueElement.TryHandleResult.Success = false;
            }
            finally
            {
                if (range != null)
                {
                    ReleaseComObject(range);
                }
                if (fmc != null)
                {
                    ReleaseComObject(fmc);
                }
                if (commandBar != null)
                {
                    ReleaseComObject(commandBar);
                }
            }
        }

        /// <summary>
        /// Single-cell form of the blink removal. It deletes only conditions carrying the blink
        /// marker, so a function highlight on the same cell stays.
        /// </summary>
        private void TryHandle_RemoveCellBlinkColor(ExcelQueueElement queueElement)
        {
            Range rng = null;
            FormatCondition fmc = null;
            CommandBars commandBar = null;
            try
            {
                commandBar = _myApplication.CommandBars;
                var cellPointer = (CellPointer)queueElement.Pointer;
                var worksheet = _worksheetHandler.GetWorksheet(cellPointer.WorksheetId);
                rng = worksheet.Cells[cellPointer.Row, cellPointer.Column];

                //Can't change formatConditions when user is editing cells cells
                if (commandBar.GetEnabledMso("AlignCenter"))
                {
                    // Delete formatConditions with FormulaCondition
                    int formatCondCnt = rng.FormatConditions.Count;
                    if (formatCondCnt > 500)
                    {
                        if (!_colorsAndAutofitDisabled)
                        {
                            _colorsAndAutofitDisabled = true;
                            _jalnoTix.Warning("XLL: Too many format conditions in Excel workbook. Disabling coloring.");
                            _excelPerformanceHandler.DisableColoring("Too many format conditions in Excel workbook.");
                            _jalnoTix.Warning("XLL: Colors disabled.");
                        }

                        queueElement.TryHandleResult.Success = true;
                        return; //TO MANY FORMATCONDITIONS
                    }

                    for (var i = formatCondCnt; i >= 1; i--)
                    {
                        if ((fmc = rng.FormatConditions[i] as FormatCondition) != null && fmc.Formula1 == "=\"'TortatiaColor'\"")
                        {
                            fmc.Delete();
                        }
                    }

                    queueElement.TryHandleResult.Success = true;
                }
                else
                {
                    queueElement.TryHandleResult.Exception = new TortatiaExcelBusyException("Excel busy while trying to remove FormatCondition color", null);
                }

            }
            catch (Exception ex)
            {
                _jalnoTix.Warning("TryHandle_RemoveCellBlinkColor failed with Exception. Try number: " + queueElement.TryHandleResult.NumberOfTries);
                queueElement.TryHandleResult.NumberOfTries++;
                queueElement.TryHandleResult.Exception = ex;
                queueElement.TryHandleResult.Success = false;
            }
            finally
            {
                if (rng != null)
                {
                    ReleaseComObject(rng);
                }
                if (fmc != null)
                {
                    ReleaseComObject(fmc);
                }
                if(commandBar != null)
                {
                    ReleaseComObject(commandBar);
                }
            }
        }

        /// <summary>
        /// Blink-marker form of the all-sheets removal: each worksheet of the active workbook,
        /// stopping with success at the first sheet with more than 500 conditions.
        /// </summary>
        private void TryHandle_RemoveAllCellBlinkColors(ExcelQueueElement queueElement)
        {
            CommandBars Comb = null;
            FormatCondition fmc = null;
            try
            {
                Comb = _myApplication.CommandBars;
                // When the probe fails, a busy exception is set, as in the other removal
                // handlers, so that the element is tried again.
                if (Comb.GetEnabledMso("AlignCenter"))
                {
                    foreach (Worksheet worksheet in _myApplication.Worksheets)
                    {
                        int formatCondCnt = worksheet.Cells.FormatConditions.Count;
                        if (formatCondCnt > 500)
                        {
                            if (!_colorsAndAutofitDisabled)
                            {
                                _colorsAndAutofitDisabled = true;
                                _jalnoTix.Warning("XLL: Too many format conditions in Excel workbook. Disabling coloring.");
                                _excelPerformanceHandler.DisableColoring("Too many format conditions in Excel workbook.");
                                _jalnoTix.Warning("XLL: Colors disabled.");
                            }

                            queueElement.TryHandleResult.Success = true;
                            return;//TOO many FORMATCONDITIONS
                        }
                        for (var i = formatCondCnt; i >= 1; i--)
                        {
                            if ((fmc = worksheet.Cells.FormatConditions[i] as FormatCondition) != null && fmc.Formula1 == "=\"'TortatiaColor'\"")
                            {
                                fmc.Delete();
                            }
                        }
                    }
                    queueElement.TryHandleResult.Success = true;
                }
                else
                {
                    queueElement.TryHandleResult.Exception = new TortatiaExcelBusyException("Excel busy while trying to remove FormatCondition color", null);
                }
            }
            catch (Exception ex)
            {
                _jalnoTix.Warning("TryHandle_RemoveAllCellBlinkColors failed with Exception. Try number: " + queueElement.TryHandleResult.NumberOfTries);
                queueElement.TryHandleResult.NumberOfTries++;
                queueElement.TryHandleResult.Exception = ex;
                queueElement.TryHandleResult.Success = false;
            }
            finally
            {
                if (fmc != null)
                {
                    ReleaseComObject(fmc);
                }
                if (Comb != null)
                {
                    ReleaseComObject(Comb);
                }
            }
        }

        /// <summary>
        /// Writes Value as text. ToString is called first, so a null Value throws a
        /// NullReferenceException, which ShouldDequeue drops because it is neither a COM nor a busy
        /// exception.
        /// </summary>
        private void TryHandleSetCellValueQueueElement(ExcelQueueElement queueElement)
        {
            Range rng = null;
            try
            {
                var cellPointer = (CellPointer)queueElement.Pointer;
                var value = queueElement.Value.ToString();

                var worksheet = _worksheetHandler.GetWorksheet(cellPointer.WorksheetId);
                rng = worksheet.Cells[cellPointer.Row, cellPointer.Column];

                // The range is listed in IgnoreEventList only for the write; the inner finally
                // takes it off the list even when the write throws.
                IgnoreEventList.Add(rng);
                try
                {
                    rng.Value2 = value;
                }
                finally
                {
                    IgnoreEventList.Remove(rng);
                }

                queueElement.TryHandleResult.Success = true;
            }
            catch (Exception ex)
            {
                _jalnoTix.Warning("Exception in ExcelProxy.TryHandleSetCellValueQueueElement(): +" + ex.Message + " Try number: " + queueElement.TryHandleResult.NumberOfTries);
                queueElement.TryHandleResult.NumberOfTries++;
                queueElement.TryHandleResult.Exception = ex;
                queueElement.TryHandleResult.Success = false;
            }
            finally
            {
                if (rng != null)
                {
                    ReleaseComObject(rng);
                }
            }
        }

        /// <summary>
        /// Writes a whole object[,] with one Value2 assignment; a Value of any other type fails the
        /// cast, and the element is dropped. Building the range and writing it are timed, and each
        /// write updates the slow-performance notice: over 300 ms shows it, 300 ms or less removes
        /// it, so one fast write clears a notice left by a slow one.
        /// </summary>
        private void TryHandleSetRangeValuesQueueElement(ExcelQueueElement queueElement)
        {
            Range upperLeft=null, bottomRight=null, rng = null;
            try
            {
                var rangePointer = (RangePointer)queueElement.Pointer;
                var value = (object[,])queueElement.Value;

                var worksheet = _worksheetHandler.GetWorksheet(rangePointer.UpperLeftCell.WorksheetId);
                upperLeft = worksheet.Cells[rangePointer.UpperLeftCell.Row, rangePointer.UpperLeftCell.Column];
                bottomRight = worksheet.Cells[rangePointer.BottomRightCell.Row, rangePointer.BottomRightCell.Column];

                Stopwatch stopWatch = new Stopwatch();
                stopWatch.Start();
                rng = worksheet.Range[upperLeft, bottomRight];
                IgnoreEventList.Add(rng);
                try
                {
                    rng.Value2 = value;
                }
                finally
                {
                    IgnoreEventList.Remove(rng);
                }
                stopWatch.Stop();

                if (stopWatch.ElapsedMilliseconds > 300)
                {
                    _excelPerformanceHandler.NotifyUserAboutSlowPerformance();
                }
                else
                {
                    _excelPerformanceHandler.RemoveSlowPerformanceText();
                }

                queueElement.TryHandleResult.Success = true;
            }
            catch (Exception ex)
            {
                // Failures here are logged at debug level and without the try number, unlike the
                // other handlers.
                _jalnoTix.Debug("Exception in ExcelProxy.TryHandleSetRangeValuesQueueElement(): +" + ex.Message);
                queueElement.TryHandleResult.NumberOfTries++;
                queueElement.TryHandleResult.Exception = ex;
                queueElement.TryHandleResult.Success = false;
            }
            finally
            {
                if (upperLeft != null)
                {
                    ReleaseComObject(upperLeft);
                }
                if (bottomRight != null)
                {
                    ReleaseComObject(bottomRight);
                }
                if (rng != null)
                {
                    ReleaseComObject(rng);
                }
            }
        }

        /// <summary>
        /// Clears by writing an empty string to every cell of the range; the cells stay in place,
        /// unlike ClearRangeAndShiftUp.
        /// </summary>
        private void TryHandleClearRangeValuesQueueElement(ExcelQueueElement queueElement)
        {
            Range upperLeft=null, bottomRight=null, rng = null;
            try
            {
                var rangePointer = (RangePointer)queueElement.Pointer;
                var worksheet = _worksheetHandler.GetWorksheet(rangePointer.UpperLeftCell.WorksheetId);
                upperLeft = worksheet.Cells[rangePointer.UpperLeftCell.Row, rangePointer.UpperLeftCell.Column];
                bottomRight = worksheet.Cells[rangePointer.BottomRightCell.Row, rangePointer.BottomRightCell.Column];
                rng = worksheet.Range[upperLeft, bottomRight];
                IgnoreEventList.Add(rng);
                try
                {
                    rng.Value2 = "";
                }
                finally
                {
                    IgnoreEventList.Remove(rng);
                }
                queueElement.TryHandleResult.Success = true;
            }
            catch (Exception ex)
            {
                _jalnoTix.Warning("Exception in ExcelProxy.TryHandleClearRangeValuesQueueElement(): +" + ex.Message + " Try number: " + queueElement.TryHandleResult.NumberOfTries);
                queueElement.TryHandleResult.NumberOfTries++;
                queueElement.TryHandleResult.Exception = ex;
                queueElement.TryHandleResult.Success = false;
            }
            finally
            {
                if (upperLeft != null)
                {
                    ReleaseComObject(upperLeft);
                }
                if (bottomRight != null)
                {
                    ReleaseComObject(bottomRight);
                }
                if (rng != null)
                {
                    ReleaseComObject(rng);
                }
            }
        }
        /// <summary>
        /// Deletes the cells and moves the cells below up by the range's height: deleting B2:C4
        /// moves B5:C5 to B2:C2, and so on down. This change is not listed in IgnoreEventList,
        /// unlike the value writes.
        /// </summary>
        private void TryHandleClearRangeAndShiftUpValuesQueueElement(ExcelQueueElement queueElement)
        {
            Range upperLeft=null, bottomRight=null;
            try
            {
                var rangePointer = (RangePointer)queueElement.Pointer;
                var worksheet = _worksheetHandler.GetWorksheet(rangePointer.UpperLeftCell.WorksheetId);
                upperLeft = worksheet.Cells[rangePointer.UpperLeftCell.Row, rangePointer.UpperLeftCell.Column];
                bottomRight = worksheet.Cells[rangePointer.BottomRightCell.Row, rangePointer.BottomRightCell.Column];
                worksheet.Range[upperLeft, bottomRight].Delete(XlDeleteShiftDirection.xlShiftUp);
                queueElement.TryHandleResult.Success = true;
            }
            catch (Exception ex)
            {
                _jalnoTix.Warning("Exception in ExcelProxy.TryHandleCleareRangeAndShiftUpValuesQueueElement(): +" + ex.Message + " Try number: " + queueElement.TryHandleResult.NumberOfTries);
                queueElement.TryHandleResult.NumberOfTries++;
                queueElement.TryHandleResult.Exception = ex;
                queueElement.TryHandleResult.Success = false;
            }
            finally
            {
                if (upperLeft != null)
                {
                    ReleaseComObject(upperLeft);
                }
                if (bottomRight != null)
                {
                    ReleaseComObject(bottomRight);
                }
            }
        }

        /// <summary>
        /// Autofits the whole columns the range spans, not just its cells: B2:D10 autofits columns
        /// B, C and D over all rows.
        /// </summary>
        private void TryHandleAutofitRangeQueueElement(ExcelQueueElement queueElement)
        {
            Range topLeftCell = null, bottomRightCell = null, rng = null, entireColumn = null;

            try
            {
                var rangePointer = (RangePointer)queueElement.Pointer;
                var worksheet = _worksheetHandler.GetWorksheet(rangePointer.UpperLeftCell.WorksheetId);
                topLeftCell = worksheet.Cells[rangePointer.UpperLeftCell.Row, rangePointer.UpperLeftCell.Column];
                bottomRightCell = worksheet.Cells[rangePointer.BottomRightCell.Row, rangePointer.BottomRightCell.Column];
                rng = worksheet.Range[topLeftCell, bottomRightCell];
                entireColumn = rng.EntireColumn;
                entireColumn.AutoFit();
                queueElement.TryHandleResult.Success = true;
            }
            catch (Exception ex)
            {
                _jalnoTix.Warning("Exception in ExcelProxy.TryHandleAutofitRangeQueueElement(): +" + ex.Message + " Try number: " + queueElement.TryHandleResult.NumberOfTries);
                queueElement.TryHandleResult.NumberOfTries++;
                queueElement.TryHandleResult.Exception = ex;
                queueElement.TryHandleResult.Success = false;
            }
            finally
            {
                // Releases in reverse order of creation; null entries are the ones never reached
                // before an exception.
                foreach (var comObject in new object[] { entireColumn, rng, bottomRightCell, topLeftCell })
                {
                    if (comObject != null)
                    {
                        ReleaseComObject(comObject);
                    }
                }
            }
        }

        /// <summary>
        /// Replaces the cell's note: ClearComments removes any existing one before AddComment adds
        /// the new text, so notes do not pile up.
        /// </summary>
        private void TryHandleNoteQueueElement(ExcelQueueElement queueElement)
        {
            Range rng = null;

            try
            {
                var cellPointer = (CellPointer)queueElement.Pointer;
                var worksheet = _worksheetHandler.GetWorksheet(cellPointer.WorksheetId);
                // Late-bound through dynamic; the same object is kept in rng only so that the
                // finally block can release it.
                dynamic cell = worksheet.Cells[cellPointer.Row, cellPointer.Column];
                rng = cell;
                cell.ClearComments();
                cell.AddComment((string)queueElement.Value);
                queueElement.TryHandleResult.Success = true;
            }
            catch (Exception ex)
            {
                _jalnoTix.Warning("Exception in ExcelProxy.TryHandleNoteQueueElement(): +" + ex.Message + " Try number: " + queueElement.TryHandleResult.NumberOfTries);
                queueElement.TryHandleResult.NumberOfTries++;
                queueElement.TryHandleResult.Exception = ex;
                queueElement.TryHandleResult.Success = false;
            }
            finally
            {
                if (rng != null)
                {
                    ReleaseComObject(rng);
                }
            }
        }

        /// <summary>
        /// Autofits the whole column of one cell.
        /// </summary>
        private void TryHandleAutofitCellQueueElement(ExcelQueueElement queueElement)
        {
            Range rng = null;
            Range entireColumn=null;

            try
            {
                var cellPointer = (CellPointer)queueElement.Pointer;
                var worksheet = _worksheetHandler.GetWorksheet(cellPointer.WorksheetId);
                rng = worksheet.Cells[cellPointer.Row, cellPointer.Column];
                entireColumn = rng.EntireColumn;
                entireColumn.AutoFit();
                queueElement.TryHandleResult.Success = true;
            }
            catch (Exception ex)
            {
                _jalnoTix.Warning("Exception in ExcelProxy.TryHandleAutofitCellQueueElement(): +" + ex.Message + " Try number: " + queueElement.TryHandleResult.NumberOfTries);
                queueElement.TryHandleResult.NumberOfTries++;
                queueElement.TryHandleResult.Exception = ex;
                queueElement.TryHandleResult.Success = false;
            }
            finally
            {
                if (entireColumn != null)
                {
                    ReleaseComObject(entireColumn);
                }
                if (rng != null)
                {
                    ReleaseComObject(rng);
                }
            }
        }

        /// <summary>
        /// Inserts a block of empty cells at the pointer and pushes the cells below it down. From
        /// C5 with 2 rows and 3 columns, the offset is [1,2], the last cell is E6, and C5:E6 is
        /// inserted, moving C5:E5 and everything below in those columns down 2 rows. A count of 0
        /// offsets by -1 instead: 0 rows and 3 columns gives E4, and C4:E5 is inserted.
        /// </summary>
        private void TryHandleInsertEmptyCellsAndShiftDown(ExcelQueueElement queueElement)
        {
            Range rng = null;
            Range lastCell = null;
            Range range = null;
            try
            {
                var cellPointer = (CellPointer)queueElement.Pointer;
                var worksheet = _worksheetHandler.GetWorksheet(cellPointer.WorksheetId);
                rng = worksheet.Cells[cellPointer.Row, cellPointer.Column];
                lastCell = rng.Offset[((int)queueElement.NumberOfRows - 1), ((int)queueElement.NumberOfColumns - 1)];
                range = worksheet.Range[rng, lastCell];
                range.Insert(XlInsertShiftDirection.xlShiftDown);

                queueElement.TryHandleResult.Success = true;
            }
            catch (Exception ex)
            {
                _jalnoTix.Warning("Exception in ExcelProxy.TryHandleInsertEmptyCellsAndShiftDown(): +" + ex.Message + " Try number: " + queueElement.TryHandleResult.NumberOfTries);
                queueElement.TryHandleResult.NumberOfTries++;
                queueElement.TryHandleResult.Exception = ex;
                queueElement.TryHandleResult.Success = false;
            }
            finally
            {
                if (rng != null)
                {
                    ReleaseComObject(rng);
                }
                if (lastCell != null)
                {
                    ReleaseComObject(lastCell);
                }
                if (range != null)
                {
                    ReleaseComObject(range);
                }
            }
        }

        #endregion

        /// <summary>
        /// Queues a text write for one cell. Nothing is checked here: a null pointer only fails in
        /// the worker, where the element is then dropped.
        /// </summary>
        public void SetText(CellPointer cell, string value)
        {
            var queueElement = new ExcelQueueElement
            {
                QueueElementType = ExcelQueueElementType.CellValue,
                Pointer = cell,
                Value = value
            };

            if (!_runQueueHandler)
                return;

            _excelQueue.Add(queueElement);
        }

        /// <summary>
        /// The subscription id is stored on the element so that CancelSubscription can flag it
        /// while it waits.
        /// </summary>
        public void SetValue(Guid? subscriptionId, RangePointer rangePointer, object[,] data)
        {
            var queueElement = new ExcelQueueElement(subscriptionId)
            {
                QueueElementType = ExcelQueueElementType.RangeValues,
                Pointer = rangePointer,
                Value = data
            };

            if (!_runQueueHandler)
                return;


            _excelQueue.Add(queueElement);
        }

        /// <summary>
        /// Plain string equality; while VisibleWorksheetId is null, only a null sheet id passes.
        /// </summary>
        private bool IsCallerOnCurrentWorkSheet(string workSheetId)
        {
            return workSheetId == VisibleWorksheetId;
        }

        /// <summary>
        /// Returns true only when the element was queued, and false when the pointer's sheet is not
        /// the visible one or after Dispose. A null pointer throws a NullReferenceException at the
        /// sheet check, not PointerNullException.
        /// </summary>
        public bool SetMultipleColors(CellPointer cellPointer, Color color ,string cellToColor)
        {
            if (!IsCallerOnCurrentWorkSheet(cellPointer.WorksheetId))
            {
                return false;
            }
            
            var queueElement = new ExcelQueueElement
            {
                QueueElementType = ExcelQueueElementType.SetCellColorForMultipleCell,
                Pointer = cellPointer,
                Value = cellToColor
            };

            if (!_runQueueHandler)
                return false;

            _excelQueue.Add(queueElement);
            return true;
        }

       //Multiple Color
        public void RemoveMultipleColor(CellPointer cellPointer, Color color, string cellToColor)
        {
            // Unlike SetMultipleColors, there is no visible-sheet check, so a removal is queued
            // for any sheet.
            if (cellPointer == null)
            {
                _jalnoTix.Info("ExcelProxy.RemoveMultipleColor: ERROR cellpointer is null");
                throw new PointerNullException();
            }

            var queueElement = new ExcelQueueElement
            {
                QueueElementType = ExcelQueueElementType.RemoveMultipleCellColor,
                Pointer = cellPointer,
                Value = cellToColor
            };

            if (!_runQueueHandler)
                return;

            _excelQueue.Add(queueElement);
        }

        public void ClearRangeAndShiftUp(RangePointer rangeToClear)
        {
            // A null range is logged and ignored rather than thrown, as in ClearRange.
            if (rangeToClear == null)
            {
                _jalnoTix.Warning("XLL: ExcelProxy.ClearRangeAndShiftUp got null as cell pointer. Ignoring");
                return;
            }

            var queueElement = new ExcelQueueElement
            {
                QueueElementType = ExcelQueueElementType.ClearRangeAndShiftUp,
                Pointer = rangeToClear,
                Value = ""
            };

            if (!_runQueueHandler)
                return;

            _excelQueue.Add(queueElement);
        }

        public void InsertNote(CellPointer functionCellPointer, string noteText)
        {
            // Queues a note that replaces any existing one on the cell. There are no null checks,
            // so a null pointer only fails in the worker.
            var queueElement = new ExcelQueueElement
            {
                QueueElementType = ExcelQueueElementType.Note,
                Pointer = functionCellPointer,
                Value = noteText
            };

            if (!_runQueueHandler)
                return;

            _excelQueue.Add(queueElement);
        }

        /// <summary>
        /// Flags every element still queued for this subscription. Elements the worker has already
        /// taken, including one being retried, are applied regardless.
        /// </summary>
        public void CancelSubscription(Guid subscriptionId)
        {
            // Enumerating a BlockingCollection walks a snapshot without removing items. The
            // elements are reference types, so setting Remove changes the very instances the
            // worker will take.
            foreach (var item in _excelQueue)
            {
                if (item.SubscriptionId == subscriptionId)
                {
                    item.Remove = true;
                }
            }
        }

        /// <summary>
        /// A null pointer logs and throws; a pointer on any sheet other than the visible one is
        /// ignored without a log.
        /// </summary>
        public void Autofit(CellPointer cellPointer)
        {
            if (cellPointer == null)
            {
                _jalnoTix.Info("ExcelProxy.Autofit(CellPointer): ERROR cellpointer is null");
                throw new PointerNullException();
            }
            if (!IsCallerOnCurrentWorkSheet(cellPointer.WorksheetId))
            {
                return;
            }

            var queueElement = new ExcelQueueElement
            {
                QueueElementType = ExcelQueueElementType.AutoFitCell,
                Pointer = cellPointer
            };

            if (!_runQueueHandler)
                return;

            _excelQueue.Add(queueElement);
        }

        public void Autofit(RangePointer rangePointer)
        {
            if (rangePointer == null)
            {
                _jalnoTix.Info("ExcelProxy.Autofit(rangePointer): ERROR cellpointer is null");
                throw new PointerNullException();
            }
            // Only the upper-left cell's sheet is compared, and the handler also takes the sheet
            // from that cell alone.
            if (!IsCallerOnCurrentWorkSheet(rangePointer.UpperLeftCell.WorksheetId))
            {
                return;
            }

            var queueElement = new ExcelQueueElement
            {
                QueueElementType = ExcelQueueElementType.AutoFitRange,
                Pointer = rangePointer
            };

            if (!_runQueueHandler)
                return;

            _excelQueue.Add(queueElement);
        }

        /// <summary>
        /// Flags queued single-cell blink set and remove elements so that they are skipped, then
        /// queues one removal over all worksheets. Multiple-cell blink elements are not flagged and
        /// still run, in queue order, before the new removal.
        /// </summary>
        public void RemoveAllColors()
        {
            foreach (var item in _excelQueue)
            {
                if (item.QueueElementType == ExcelQueueElementType.SetCellColor || item.QueueElementType == ExcelQueueElementType.RemoveCellColor)
                {
                    item.Remove = true;
                }
            }

            var queueElement = new ExcelQueueElement
            {
                QueueElementType = ExcelQueueElementType.RemoveAllCellColors
            };

            if (!_runQueueHandler)
                return;

            _excelQueue.Add(queueElement);
        }

        /// <summary>
        /// No check of _colorsAndAutofitDisabled here, unlike the RangePointer overload; while
        /// colors are disabled, the worker takes the element and does nothing with it.
        /// </summary>
        public void SetFunctionColor(CellPointer cellPointer, int rows, int columns)
        {
            if (cellPointer == null)
            {
                _jalnoTix.Info("ExcelProxy.SetRectangle: ERROR cellpointer is null");
                throw new PointerNullException();
            }
            var queueElement = new ExcelQueueElement
            {
                QueueElementType = ExcelQueueElementType.SetFunctionColorByCell,
                Pointer = cellPointer,
                NumberOfRows = rows,
                NumberOfColumns = columns
            };

            if (!_runQueueHandler)
                return;

            _excelQueue.Add(queueElement);
        }


        public void SetFunctionColor(RangePointer rangePointer)
        {
            // Returns before the null check, so while colors are disabled a null pointer passes
            // without an exception.
            if (_colorsAndAutofitDisabled)
            {
                return;
            }

            if (rangePointer == null)
            {
                _jalnoTix.Info("ExcelProxy.SetRectangle: ERROR rangePointer is null");
                throw new PointerNullException();
            }
            var queueElement = new ExcelQueueElement
            {
                QueueElementType = ExcelQueueElementType.SetFunctionColorByRange,
                Pointer = rangePointer
            };

            if (!_runQueueHandler)
                return;

            _excelQueue.Add(queueElement);
        }

        /// <summary>
        /// Flags queued function highlights of both kinds so that they are not applied, then queues
        /// a removal for the active sheet. Highlights queued after this call are not affected.
        /// </summary>
        public void RemoveFunctionColor()
        {
            foreach (var item in _excelQueue)
            {
                if (item.QueueElementType == ExcelQueueElementType.SetFunctionColorByCell || item.QueueElementType == ExcelQueueElementType.SetFunctionColorByRange)
                {
                    item.Remove = true;
                }
            }

            var queueElement = new ExcelQueueElement
            {
                QueueElementType = ExcelQueueElementType.RemoveFunctionColorsInActiveSheet
            };

            if (!_runQueueHandler)
                return;

            _excelQueue.Add(queueElement);
        }

        /// <summary>
        /// Also flags queued active-sheet removals, as the all-sheets removal covers the active
        /// sheet too.
        /// </summary>
        public void RemoveFunctionColorInAllSheets()
        {
            foreach (var item in _excelQueue)
            {
                if (item.QueueElementType == ExcelQueueElementType.SetFunctionColorByCell ||
                    item.QueueElementType == ExcelQueueElementType.SetFunctionColorByRange ||
                    item.QueueElementType == ExcelQueueElementType.RemoveFunctionColorsInActiveSheet)
                {
                    item.Remove = true;
                }
            }

            var queueElement = new ExcelQueueElement
            {
                QueueElementType = ExcelQueueElementType.RemoveFunctionColorsInAllWorkSheets
            };

            if (!_runQueueHandler)
                return;

            _excelQueue.Add(queueElement);
        }

        public void ClearRange(RangePointer rangeToClear)
        {
            if (rangeToClear == null)
            {
                _jalnoTix.Warning("XLL: ExcelProxy.ClearRange got null as cell pointer. Ignoring");
                return;
            }

            var queueElement = new ExcelQueueElement
            {
                QueueElementType = ExcelQueueElementType.ClearRange,
                Pointer = rangeToClear,
                Value = ""
            };

            if (!_runQueueHandler)
                return;

            _excelQueue.Add(queueElement);
        }

        public void InsertEmptyCellsAndShiftDown(CellPointer leftCellPointer, int numberOfRows, int numberOfColumns)
        {
            // Written on every call, before the null check.
            _jalnoTix.Debug("DEBUG: INSERTING NEW ROW");
            if (leftCellPointer == null)
            {
                _jalnoTix.Info("ExcelProxy.InsertEmptyCellsAndShiftDown: ERROR cellpointer is null");
                throw new PointerNullException();
            }

            var queueElement = new ExcelQueueElement
            {
                QueueElementType = ExcelQueueElementType.InsertEmptyCellsAndShiftDown,
                Pointer = leftCellPointer,
                NumberOfRows = numberOfRows,
                NumberOfColumns = numberOfColumns
            };

            if (!_runQueueHandler)
                return;

            _excelQueue.Add(queueElement);
        }

        /// <summary>
        /// Finds the last filled cell of the block that starts at the given cell and runs downward.
        /// An empty start cell returns the very same pointer object. If the cell below is empty,
        /// the start cell comes back as a new pointer; otherwise End(xlDown) jumps to the end of
        /// the block, so with A1 to A5 filled and A6 empty, A1 gives A5.
        /// </summary>
        public CellPointer GetLastCellWithValueInColumn(CellPointer cell)
        {
            Range range=null;
            try
            {
                lock (_mainExcelLock)
                {
                    var worksheet = _worksheetHandler.GetWorksheet(cell.WorksheetId);
                    if (worksheet == null)
                    {
                        throw new UnableToGetValueException("Unable to get last cell with value in column for cellpointer", null);
                    }

                    range = worksheet.Cells[cell.Row, cell.Column];
                    if (range.Value2 == null)
                    {
                        return cell;
                    }

                    // Value rather than Value2 is read here, only to test whether the cell below
                    // is empty.
                    dynamic relativeCell = range.Offset[1, Type.Missing].Value;
                    if (relativeCell != null)
                    {
                        range = range.End[XlDirection.xlDown];
                    }
                    _getLastCellWithValueInColumnRetries = 0;
                    // The new pointer keeps the caller's SheetIntPtr, which GetValue uses to read
                    // through ExcelDna instead of COM.
                    return new CellPointer(cell.WorksheetId, range.Worksheet.Name, ((Workbook)range.Worksheet.Parent).Name, range.Row, range.Column) { SheetIntPtr = cell.SheetIntPtr };
                }

            }
            catch (Exception ex)
            {
                // Every exception is retried, including the UnableToGetValueException thrown above
                // for an unknown sheet. The method gives up once the counter passes 30, on the
                // 31st consecutive failure, with 5 ms between tries. Each retry is a recursive
                // call, so the stack grows by one frame per attempt.
                _getLastCellWithValueInColumnRetries++;
                _jalnoTix.Warning("GetLastCellWithValueInColumn failed with COMException. Retries left: " + (30 - _getLastCellWithValueInColumnRetries));
                if (_getLastCellWithValueInColumnRetries > 30)
                {
                    _getLastCellWithValueInColumnRetries = 0;
                    throw new UnableToGetValueException("Unable to getValue for current cellpointer", ex.InnerException);
                }
                System.Threading.Thread.CurrentThread.Join(5);
                return GetLastCellWithValueInColumn(cell);
            }
            finally 
            {
                if(range != null)
                {
                    ReleaseComObject(range);
                }
            }
        }

        /// <summary>
        /// Builds a RangePointer from an interop Range. The sheet id is the worksheet's custom
        /// property named ID, and if several carry that name the last one wins. For B2:D5, Row is
        /// 2, Column is 2 and there are 4 rows and 3 columns, so the bottom-right is row 2+4-1=5,
        /// column 2+3-1=4.
        /// </summary>
        public RangePointer ConvertToRangePointer(Range range)
        {
            CustomProperties customProperties=null;
            try
            {
                lock (_mainExcelLock)
                {
                    customProperties = range.Worksheet.CustomProperties;
                    string workSheetId = null;
                    foreach (CustomProperty customProperty in customProperties)
                    {
                        if (customProperty.Name == "ID")
                        {
                            workSheetId = customProperty.Value;
                        }
                    }

                    if (workSheetId == null)
                    {
                        _jalnoTix.Warning("XLL: ExcelProxy.ConvertToRangePointer( ). WorksheetId not set for Range:  " + range);
                        // WorksheetNoIdException is not a COMException, so it leaves the method at
                        // once, without retries.
                        throw new WorksheetNoIdException();
                    }

                    _retriesConvertToRangePointer = 0;
                    var upperLeft = new CellPointer(workSheetId, range.Worksheet.Name, ((Workbook)range.Worksheet.Parent).Name, range.Row, range.Column);
                    var bottomRight = new CellPointer(workSheetId, range.Worksheet.Name, ((Workbook)range.Worksheet.Parent).Name, range.Row + range.Rows.Count - 1, range.Column + range.Columns.Count - 1);

                    return new RangePointer(upperLeft, bottomRight);
                }

            }
            catch (COMException cEx)
            {
                // Only COM errors are retried, 10 ms apart, until the 31st consecutive failure.
                _retriesConvertToRangePointer++;
                _jalnoTix.Warning("ConvertToRangePointer failed with COMException. Retries left: " + (31 - _retriesConvertToRangePointer));
                if (_retriesConvertToRangePointer > 30)
                {
                    _retriesConvertToRangePointer = 0;
                    throw new UnableToGetCellPointerException("Unable to convert range to RangePointer", cEx);
                }
                System.Threading.Thread.CurrentThread.Join(10);
                return ConvertToRangePointer(range);
            }
            finally
            {
                if(customProperties!= null)
                {
                    ReleaseComObject(customProperties);
                }
            }
        }

        /// <summary>
        /// Returns a pointer to Excel's active cell. An active chart, a missing active cell or a
        /// missing worksheet throws at once; the first two catch blocks rethrow those exception
        /// types, so only other failures are retried.
        /// </summary>
        public CellPointer GetCurrentCellPointer()
        {
            Range range=null;
            CustomProperties customProperties=null;
            try
            {
                lock (_mainExcelLock)
                {
                    if (_myApplication.ActiveChart != null)
                    {
                        throw new WorksheetIsChartException();
                    }

                    range = _myApplication.ActiveCell;
                    if (range == null)
                    {
                        throw new UnableToGetCellPointerException("Unable to get current cellpointer because range is null", null);
                    }
                 
                    var worksheet = range.Worksheet;
                    if (worksheet == null)
                    {
                        throw new UnableToGetCellPointerException("Unable to get current cellpointer because worksheet is null", null);
                    }
                    customProperties = worksheet.CustomProperties;
                    string workSheetId = null;
                    foreach (CustomProperty customProperty in customProperties)
                    {
                        if (customProperty.Name == "ID")
                        {
                            workSheetId = customProperty.Value;
                        }
                        // Each property wrapper is released as the loop goes, before the
                        // collection itself is released in the finally.
                        ReleaseComObject(customProperty);
                    }

                    // A sheet without an ID property gets one through the worksheet handler. Any
                    // failure there surfaces as UnableToGetCellPointerException and so bypasses
                    // the retries.
                    if (workSheetId == null)
                    {
                        try
                        {
                            workSheetId = EnsureCurrentWorksheetHasId();
                        }
                        catch (Exception e)
                        {
                            throw new UnableToGetCellPointerException("Active worksheet is most likely a chart", e);
                        }
                    }

                    var cellPointer = new CellPointer(workSheetId, range.Worksheet.Name, ((Workbook)range.Worksheet.Parent).Name, range.Row, range.Column);
                    _retriesGetCurrentCellPointer = 0;
                    return cellPointer;
                }
            }
            catch (UnableToGetCellPointerException)
            {
                throw;
            }
            catch (WorksheetIsChartException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Other failures are retried 100 ms apart, and the method gives up on the 11th
                // consecutive failure.
                _retriesGetCurrentCellPointer++;
                _jalnoTix.Warning("GetCurrentCellPointer failed with COMException. Retries left: " + (10 - _retriesGetCurrentCellPointer));
                if (_retriesGetCurrentCellPointer > 10)
                {
                    _retriesGetCurrentCellPointer = 0;
                    throw new UnableToGetCellPointerException("Unable to create current cellpointer", ex.InnerException);
                }
                System.Threading.Thread.CurrentThread.Join(100);
                return GetCurrentCellPointer();
            }
            finally
            {
                if(range != null)
                {
                    ReleaseComObject(range);
                }
                if(customProperties!= null)
                {
                    ReleaseComObject(customProperties);
                }
            }
        }

        /// <summary>
        /// Reads the horizontal run of values starting at the cell. If the cell to its right is
        /// empty, only the start cell is read; otherwise End(xlToRight) finds the end, so A1 to D1
        /// filled with E1 empty gives A1:D1. An empty start cell with B1 and C1 filled stops at B1,
        /// the first filled cell, giving A1:B1.
        /// </summary>
        public object[,] GetValuesRightUntilBlank(CellPointer cellPointer)
        {
            Range topLeftRange=null, bottomRightRange=null,range=null;
            try
            {
                lock (_mainExcelLock)
                {
                    var worksheet = _worksheetHandler.GetWorksheet(cellPointer.WorksheetId);
                    if (worksheet == null)
                    {
                        _jalnoTix.Debug("XLL: worksheet is null");
                        throw new UnableToGetValueException("Unable to getValue for cell", null);
                    }

                    topLeftRange = worksheet.Cells[cellPointer.Row, cellPointer.Column];

                    bottomRightRange = topLeftRange.Offset[0, 1].Value == null ? topLeftRange : topLeftRange.End[XlDirection.xlToRight];

                    range = worksheet.Range[topLeftRange, bottomRightRange];

                    object[,] result;
                    var values = range.Value2;
                    // Excel returns an object[,] with 1-based bounds for several cells and a
                    // scalar for one. The scalar is wrapped into a new zero-based 1×1 array, so a
                    // single value sits at [0,0] while multi-cell results start at [1,1].
                    if (values is object[,] multiArray)
                    {
                        result = multiArray;
                    }
                    else
                    {
                        result = new object[1, 1];
                        result[0, 0] = values;
                    }
                    _getValuesRightUntilBlankRetries = 0;
                    return result;
                }
            }
            catch (COMException cEx)
            {
                // Only COM errors are retried, 10 ms apart; the UnableToGetValueException for an
                // unknown sheet propagates at once.
                _getValuesRightUntilBlankRetries++;
                _jalnoTix.Warning("GetValuesRightUntilBlank failed with COMException. Retries left: " + (30 - _getValuesRightUntilBlankRetries));
                if (_getValuesRightUntilBlankRetries > 30)
                {
                    _getValuesRightUntilBlankRetries = 0;
                    throw new UnableToGetValueException("Unable to getValuesRightUntilBlank for current cellpointer", cEx.InnerException);
                }
                System.Threading.Thread.CurrentThread.Join(10);
                return GetValuesRightUntilBlank(cellPointer);
            }
            finally
            {
                if(topLeftRange != null)
                {
                    ReleaseComObject(topLeftRange);
                }
                if(bottomRightRange != null)
                {
                    ReleaseComObject(bottomRightRange);
                }
                if(range != null)
                {
                    ReleaseComObject(range);
                }
            }
        }

        /// <summary>
        /// Reads the values of a rectangle given by its corner pointers; the sheet is looked up by
        /// the upper-left cell's id.
        /// </summary>
        public object[,] GetValues(RangePointer rangePointer)
        {
            Range range=null;
            try
            {
                lock (_mainExcelLock)
                {
                    var worksheet = _worksheetHandler.GetWorksheet(rangePointer.UpperLeftCell.WorksheetId);
                    if (worksheet == null)
                    {
                        throw new UnableToGetValueException("Unable to getValue for cell", null);
                    }

                    dynamic upperLeft = worksheet.Cells[rangePointer.UpperLeftCell.Row, rangePointer.UpperLeftCell.Column];
                    dynamic bottomRight = worksheet.Cells[rangePointer.BottomRightCell.Row, rangePointer.BottomRightCell.Column];

                    range = worksheet.Range[upperLeft, bottomRight];
                    // Value2 of a single cell is a scalar, not an array. It is wrapped into a 1×1
                    // array with Excel's 1-based bounds, as callers index from 1.
                    object value = range.Value2;
                    var result = value as object[,];
                    if (result == null)
                    {
                        result = (object[,])Array.CreateInstance(typeof(object), new[] { 1, 1 }, new[] { 1, 1 });
                        result[1, 1] = value;
                    }
                    _getValuesRetries = 0;
                    return result;
                }
            }
            catch (Exception ex)
            {
                // Any failure, the unknown-sheet exception included, is retried 100 ms apart until
                // the 31st consecutive failure, so a lasting failure holds the caller for more
                // than 3 seconds.
                _getValuesRetries++;
                _jalnoTix.Warning("GetValues failed with COMException. Retries left: " + (30 - _getValuesRetries));
                if (_getValuesRetries > 30)
                {
                    _getValuesRetries = 0;
                    throw new UnableToGetValueException("Unable to getValues for current rangepointer", ex.InnerException);
                }
                System.Threading.Thread.CurrentThread.Join(100);
                return GetValues(rangePointer);
            }
            finally
            {
                if(range != null)
                {
                    ReleaseComObject(range);
                }
            }
        }

        /// <summary>
        /// Runs func on Excel's main thread through ExcelDna's macro queue and returns a task that
        /// completes with its result, or faults with its exception, once Excel has run the macro.
        /// </summary>
        private Task<TResult> RunAsMacro<TResult>(Func<TResult> func)
        {
            var tcs = new TaskCompletionSource<TResult>();
            ExcelAsyncUtil.QueueAsMacro(() =>
            {
                try
                {
                    var result = func();
                    tcs.SetResult(result);
                }
                catch (Exception e)
                {
                    tcs.SetException(e);
                }
            });

            return tcs.Task;
        }

        /// <summary>
        /// Returns a cell's value as a string, first looking in the queue for a value still waiting
        /// to be written, so callers see writes not yet applied. The queue is scanned from newest
        /// to oldest, so the latest pending write to the cell wins. Otherwise it reads through the
        /// C API when the pointer carries SheetIntPtr, and through COM when it does not.
        /// </summary>
        public string GetValue(CellPointer cell)
        {
            try
            {
                // ElementAt on the collection walks a fresh snapshot on every call. If the worker
                // takes elements meanwhile, an index can run past the end; the catch below turns
                // that into a warning and a fall-through to the live read.
                for (int i = _excelQueue.Count - 1; i >= 0; i--)
                {
                    var item = _excelQueue.ElementAt(i);

                    // Elements flagged Remove are still considered. Other element types, clears
                    // for example, are not, so a pending clear does not hide the cell's current
                    // value.
                    switch (item.QueueElementType)
                    {
                        case ExcelQueueElementType.CellValue:
                            if (((CellPointer)item.Pointer).GetFullCoordinates() == cell.GetFullCoordinates())
                            {
                                return item.Value.ToString();
                            }
                            break;
                        case ExcelQueueElementType.RangeValues:
                            foreach (var cp in ((RangePointer)item.Pointer))
                            {
                                // A pending range write counts only if its value at this cell
                                // parses as a DateTime, and is then returned as an OLE Automation
                                // date number in invariant culture. The array is indexed from 0 by
                                // the offset to the upper-left cell: upper-left B3 and cell B4
                                // give index [1,0]. Non-date values are skipped, and the scan goes
                                // on to older elements.
                                if (cp.GetFullCoordinates() == cell.GetFullCoordinates() &&
                                    DateTime.TryParse(((object[,])item.Value)[cp.Row - ((RangePointer)item.Pointer).UpperLeftCell.Row, cp.Column - ((RangePointer)item.Pointer).UpperLeftCell.Column].ToString(), out var dateValue))
                                {
                                    return dateValue.ToOADate().ToString(CultureInfo.InvariantCulture);
                                }
                            }
                            break;
                    }
                }
            }
            catch (Exception)
            {
                _jalnoTix.Warning("XLL: GetValue failed in getting elements in queue. Element has probably been handled by queue in the meantime");
            }

            // CellPointer is 1-based and ExcelReference is 0-based: row 5, column 3 becomes row
            // index 4, column index 2. The read runs as a macro and the caller blocks on Result
            // until it has run. An empty cell comes back as an empty string here, while the COM
            // path below returns null, and an exception from this read is not caught by this
            // method.
            if (cell.SheetIntPtr != null)
            {
                var excelReference = new ExcelReference(cell.Row - 1, cell.Row - 1, cell.Column - 1, cell.Column - 1, cell.SheetIntPtr.Value);
                return RunAsMacro<string>(() =>
                {
                    var value = excelReference.GetValue().ToString();
                    // The empty-cell value is recognized by the text it converts to and returned
                    // as an empty string.
                    if (value == "ExcelDna.Integration.ExcelEmpty")
                    {
                        return "";
                    }

                    return value;
                }).Result;
            }

            Range range=null;
            try
            {
                // COM fallback: a null Value2 gives null. Any failure retries the whole method,
                // queue scan included, 5 ms apart, until the 31st consecutive failure.
                lock (_mainExcelLock)
                {
                    var worksheet = _worksheetHandler.GetWorksheet(cell.WorksheetId);
                    if (worksheet == null)
                    {
                        throw new UnableToGetValueException("Unable to getValue for cell", null);
                    }

                    range = worksheet.Cells[cell.Row, cell.Column];
                    if (range.Value2 == null)
                    {
                        return null;
                    }
                    _getValueRetries = 0;
                    return range.Value2.ToString();
                }

            }
            catch (Exception ex)
            {
                _getValueRetries++;
                _jalnoTix.Warning("GetValue failed: " + ex.Message + ". Retries left: " + (30 - _getValueRetries));
                if (_getValueRetries > 30)
                {
                    _getValueRetries = 0;
                    throw new UnableToGetValueException("Unable to getValue for current cellpointer", ex.InnerException);
                }
                System.Threading.Thread.CurrentThread.Join(5);
                return GetValue(cell);
            }
            finally
            {
                if(range != null)
                {
                    ReleaseComObject(range);
                }
            }
        }

        /// <summary>
        /// Returns the number format as it is displayed, through DisplayFormat, which includes
        /// conditional formatting, in the user's local notation through NumberFormatLocal. Failures
        /// are retried 100 ms apart.
        /// </summary>
        public string GetNumberFormatValue(CellPointer cell)
        {
            Range range=null;
            try
            {
                lock (_mainExcelLock)
                {
                    var worksheet = _worksheetHandler.GetWorksheet(cell.WorksheetId);
                    if (worksheet == null)
                    {
                        throw new UnableToGetValueException("Unable to get number format value for cell", null);
                    }

                    range = worksheet.Cells[cell.Row, cell.Column];
                    _getNumberFormatValueRetries = 0;
                    var displayFormat = range.DisplayFormat;
                    return displayFormat.NumberFormatLocal;
                }
            }
            catch (Exception ex)
            {
                _getNumberFormatValueRetries++;
                _jalnoTix.Warning("GetNumberFormat failed with COMException. Retries left: " + (30 - _getNumberFormatValueRetries));
                if (_getNumberFormatValueRetries > 30)
                {
                    _getNumberFormatValueRetries = 0;
                    throw new UnableToGetValueException("Unable to getNumberFormat for current cellpointer", ex.InnerException);
                }
                System.Threading.Thread.CurrentThread.Join(100);
                return GetNumberFormatValue(cell);
            }
            finally
            {
                if(range != null)
                {
                    ReleaseComObject(range);
                }
            }
        }


        /// <summary>
        /// Returns the cell address without dollar signs: row 3, column 2 gives "B3". Unlike the
        /// other reads, the final exception wraps the failure itself rather than its inner
        /// exception.
        /// </summary>
        public string GetA1Notation(CellPointer cell)
        {
            Range range=null;
            try
            {
                lock (_mainExcelLock)
                {
                    var worksheet = _worksheetHandler.GetWorksheet(cell.WorksheetId);
                    if (worksheet == null)
                    {
                        throw new UnableToGetValueException("Unable to get A1 notation for cellpointer", null);
                    }

                    range = worksheet.Cells[cell.Row, cell.Column];
                    _retriesGetA1Notation = 0;
                    return range.Address[false, false, XlReferenceStyle.xlA1];
                }
            }
            catch (Exception ex)
            {
                _retriesGetA1Notation++;
                _jalnoTix.Warning("GetA1Notation failed with COMException. Retries left: " + (30 - _retriesGetA1Notation));
                if (_retriesGetA1Notation > 30)
                {
                    _retriesGetA1Notation = 0;
                    throw new UnableToGetA1NotationException("Unable to get A1 notation from Excel", ex);
                }
                System.Threading.Thread.CurrentThread.Join(100);
                return GetA1Notation(cell);
            }
            finally
            {
                if(range != null)
                {
                    ReleaseComObject(range);
                }
            }
        }

        /// <summary>
        /// Returns the cell's Formula as a string, and null only when Excel reports null. Failures
        /// are retried 10 ms apart, and the method gives up on the 16th consecutive failure.
        /// </summary>
        public string GetFormula(CellPointer cell)
        {
            Range range=null;
            try
            {
                lock (_mainExcelLock)
                {
                    var worksheet = _worksheetHandler.GetWorksheet(cell.WorksheetId);
                    if (worksheet == null)
                    {
                        throw new UnableToGetValueException("Unable to get formula for cell", null);
                    }

                    range = worksheet.Cells[cell.Row, cell.Column];
                    if (range.Formula == null)
                    {
                        return null;
                    }
                    _getFormulaRetries = 0;
                    return range.Formula.ToString();
                }
            }
            catch (Exception ex)
            {
                _getFormulaRetries++;
                _jalnoTix.Warning("GetFormula failed with COMException. Retries left: " + (16 - _getFormulaRetries));
                if (_getFormulaRetries > 15)
                {
                    _getFormulaRetries = 0;
                    throw new UnableToGetValueException("Unable to GetFormula for current cellpointer", ex.InnerException);
                }
                System.Threading.Thread.CurrentThread.Join(10);
                return GetFormula(cell);
            }
            finally
            {
                if(range != null)
                {
                    ReleaseComObject(range);
                }
            }
        }

        /// <summary>
        /// Delegates to the worksheet handler; GetCurrentCellPointer uses this to give a sheet
        /// without an ID property an id.
        /// </summary>
        public string EnsureCurrentWorksheetHasId()
        {
            return _worksheetHandler.EnsureCurrentWorksheetHasId();
        }

        public string EnsureCallerWorksheetHasId()
        {
            return _worksheetHandler.EnsureCallerWorksheetHasId();
        }

        /// <summary>
        /// Names the workbook and sheet of the cell that called the current worksheet function,
        /// through the C API. Excel gives a reference text such as "[Book1.xlsx]Sheet1", which the
        /// pattern splits into workbook "Book1.xlsx" and sheet "Sheet1". A text without the
        /// bracketed part does not match, and both names come back empty.
        /// </summary>
        public WorksheetInformation GetCallerWorksheetName()
        {
            var reference = XlCall.Excel(XlCall.xlSheetNm, XlCall.Excel(XlCall.xlfCaller)).ToString();
            var regex = new Regex(@"^\[(.+)\](.+)$");
            var match = regex.Match(reference);
            var workbookName = match.Groups[1].ToString();
            return new WorksheetInformation(match.Groups[2].ToString(), workbookName);
        }

        public bool HasActiveWorkbook()
        {
            // Counts open workbooks: the result is true when at least one is open, whether or not
            // one is active.
            _jalnoTix.Debug("XLL: Entering HasActiveWorkbook() function");
            if (_myApplication == null || _myApplication.Workbooks == null)
            {
                return false;
            }

            _jalnoTix.Info("XLL: Checking if a workbook is active: Workbooks.Count = " + _myApplication.Workbooks.Count);
            return _myApplication.Workbooks.Count > 0;
        }



        public void GoToSpecificCell(CellPointer activateCell)
        {
            // The target is named by "[workbook]sheet" text rather than by sheet id, with 0-based
            // row and column, and xlcFormulaGoto then moves the selection to it. It is a C API
            // command call, so it must run where Excel accepts commands.
            var excelReference = new ExcelReference(activateCell.Row - 1, activateCell.Row - 1, activateCell.Column - 1, activateCell.Column - 1, "[" + activateCell.WorkbookName + "]" + activateCell.WorksheetName);
            XlCall.Excel(XlCall.xlcFormulaGoto, excelReference);
        }

        /// <summary>
        /// Private, so code outside this class can only catch it as Exception.
        /// </summary>
        private class PointerNullException : Exception
        {
        }

        /// <summary>
        /// Stops new requests, the worker and the timer, forces finalizers to release leftover COM
        /// wrappers, then quits Excel and drops the last reference. Elements still queued are not
        /// handled.
        /// </summary>
        public void Dispose()
        {
            // Taking the main lock first waits for any running handler attempt or read to finish.
            lock (_mainExcelLock)
            {
                _jalnoTix.Info("ExcelProxy.Dispose begin");
                _worksheetHandler.Dispose();
                _runQueueHandler = false;
                _pollQueueTimer.Stop();
                // A blank element that wakes the worker if it is blocked on an empty queue. Since
                // _runQueueHandler is already false, the worker breaks on it, or on any earlier
                // element it takes first, without handling it.
                _excelQueue.Add(new ExcelQueueElement());
                // Collecting and running finalizers releases the COM wrappers that are no longer
                // referenced before Excel is told to quit.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                _myApplication.Quit();
                ReleaseComObject(_myApplication, true);
                _jalnoTix.Info("ExcelProxy.Dispose end");
            }
        }
    }
}
