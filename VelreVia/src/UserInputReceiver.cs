/*
 * Turns contract-picker events into worksheet edits, range previews and saved preferences. New
 * requests switch the ribbon state, leave cell edit mode and insert formulas at the current
 * selection. Change requests find the request the monitor holds for the selected cell, clear its
 * formula, cells and subscription output, and then write the new parameters back in place.
 * Range-preview calls start a new thread each time, and only while the MarkSubscriptionCells
 * setting is on, so the caller does not wait for the marker.
 */
using ContractPickerWpf;
using static ContractPickerWpf.ContractPicker;
using ContractPickerWpf.Requests;
using ContractPickerWpf.Windows.Preferences;
using JalnoTix.Interfaces;
using VelreVia.Excel;
using VelreVia.ExcelStyling;
using VelreVia.Funda;
using VelreVia.Forecast;
using VelreVia.Ohlc;
using VelreVia.Quote;
using VelreVia.Requests;
using VelreVia.Ribbon;
using VelreVia.Spot;
using VelreVia.Trade;
using System;
using System.Collections.Generic;
using System.Linq;
using SOLRIMEX.ServiceLayer.Annotations;

namespace VelreVia
{
    /// <summary>
    /// Receives the contract-picker callbacks through IUserInputReceiver and hands the work to the
    /// injected Excel, monitor, marker, settings and logging services; it keeps no state of its own
    /// beyond these references.
    /// </summary>
    [UsedImplicitly]
    public class UserInputReceiver : IUserInputReceiver
    {
        private readonly IExcelProxy _excelProxy;
        private readonly IWriteToExcel _excelWriter;
        private readonly IReadFromExcel _excelReader;
        /// <summary>
        /// Looked up by cell path to find the request and the subscription that own the selected
        /// cell, and told to drop a request's linked cells before that request is rewritten.
        /// </summary>
        private readonly IExcelMonitor _excelMonitor;
        private readonly IRequestMap _requestMap;
        /// <summary>
        /// Draws or clears the range preview; each call to it below runs on its own newly started
        /// thread.
        /// </summary>
        private readonly ISelectionMarker _selectionMarker;
        private readonly IJalnoTix _jalnoTix;
        private readonly IRibbonState _ribbonState;
        private readonly ISettingsHandler _settingsHandler;
        /// <summary>
        /// Takes status text keyed by request id; here it reports a quote formula whose text could
        /// not be read.
        /// </summary>
        private readonly IObservableTextHandler _observableHandler;

        /// <summary>
        /// The ten collaborators are stored without null checks, so a null one fails only when a
        /// method first uses it.
        /// </summary>
        public UserInputReceiver(IExcelProxy excelProxy, IWriteToExcel excelWriter, IReadFromExcel excelReader, IExcelMonitor excelMonitor, IRequestMap requestMap,
            ISelectionMarker selectionMarker, IJalnoTix jalnoTix, IRibbonState ribbonState, ISettingsHandler settingsHandler, IObservableTextHandler observableHandler)
        {
            _excelProxy = excelProxy;
            _excelWriter = excelWriter;
            _excelReader = excelReader;
            _excelMonitor = excelMonitor;
            _requestMap = requestMap;
            _selectionMarker = selectionMarker;
            _jalnoTix = jalnoTix;
            _ribbonState = ribbonState;
            _settingsHandler = settingsHandler;
            _observableHandler = observableHandler;
        }

        /// <summary>
        /// The ribbon state is switched first, and ExitEditMode runs before the insert, the same
        /// order every edit method here keeps. The quote insert takes no anchor argument, unlike
        /// the other four inserts.
        /// </summary>
        public void NewDataRequest(QuoteDataContractPickerParameters request)
        {
            _ribbonState.QuoteEdit();
            _jalnoTix.Info("XLL: Adding new quote formula to current marker position");
            _excelWriter.ExitEditMode();
            _excelWriter.InsertQuoteFormulaAtCurrentSelection(request);
        }

        /// <summary>
        /// The null second argument fills the slot where ChangeRequest passes the old request's
        /// function cell, so a new formula has no existing anchor and goes to the current
        /// selection.
        /// </summary>
        public void NewDataRequest(HistoricDataContractPickerParameters historicParamters)
        {
            _ribbonState.HistoryEdit();
            _jalnoTix.Info("XLL: Adding new ohlc formula to current marker position");
            _excelWriter.ExitEditMode();
            _excelWriter.InsertHistoryFormulasAtCurrentSelection(historicParamters, null);
        }

        public void NewDataRequest(SpotDataContractPickerParameters spotParamters)
        {
            _ribbonState.SpotEdit();
            _jalnoTix.Info("XLL: Adding new Spot formula to current marker position");
            _excelWriter.ExitEditMode();
            _excelWriter.InsertSpotFormulasAtCurrentSelection(spotParamters, null);
        }

        /// <summary>
        /// For funda, ChangeRequest fills this second slot with the old header text cell rather
        /// than a function cell.
        /// </summary>
        public void NewDataRequest(FundaDataContractPickerParameters fundaParameters)
        {
            _ribbonState.FundaEdit();
            _jalnoTix.Info("XLL: Adding new funda formula to current marker position");
            _excelWriter.ExitEditMode();
            _excelWriter.InsertFundaFormulasAtCurrentSelection(fundaParameters, null);
        }

        public void NewDataRequest(TradeDataContractPickerParameters tradeParamters)
        {
            _ribbonState.TradeEdit();
            _jalnoTix.Info("XLL: Adding new ohlc formula to current marker position");
            _excelWriter.ExitEditMode();
            _excelWriter.InsertTradeFormulasAtCurrentSelection(tradeParamters, null);
        }


        /// <summary>
        /// Rewrites the quote request at the selected cell while keeping its formula text: the text
        /// is read first, every cell the request uses is cleared, the new symbols go down a column
        /// from SymbolStartCell and the new fields across a row from FieldsStartCell, and the saved
        /// text is written back last. Unlike the other ChangeRequest overloads, this one neither
        /// unlinks cells in the monitor nor calls an insert method.
        /// </summary>
        public void ChangeRequest(QuoteDataContractPickerParameters quoteDataContractPickerParameters)
        {
            try
            {
                _jalnoTix.Info("XLL: Changing quote formula at current marker position");
                _excelWriter.ExitEditMode();

                var pointer = _excelProxy.GetCurrentCellPointer();
                // The direct cast expects the request stored for this cell path to be a quote
                // request; a null lookup passes through the cast and is handled by the check
                // below.
                var excelQuoteRequest = (ExcelQuoteRequest)_excelMonitor.GetExcelRequest(pointer.GetCellPath());

                // A cell with no request in the monitor has nothing to change.
                if (excelQuoteRequest == null)
                {
                    _jalnoTix.Warning("XLL: Request for cell " + pointer.GetCellPath() + " not found in monitor");
                    return;
                }

                string functionText;
                try
                {
                    // Read before any clearing, since ClearCell below wipes the function cell and
                    // this text is the only copy used to restore it.
                    functionText = _excelReader.ReadCellFormula(excelQuoteRequest.FunctionCell);
                }
                catch (UnableToGetValueException e)
                {
                    _jalnoTix.Exception("Xll: UserInputReceiver.ChangeRequest() failed", e);
                    // Nothing has been cleared when this path returns, so the worksheet keeps the
                    // old formula and cells; only the status text for this request id changes.
                    _observableHandler.Set(excelQuoteRequest.RequestId, "Fatal error");
                    return;
                }


                _excelWriter.ClearCell(excelQuoteRequest.FunctionCell);

                // Both the formula's input ranges and the estimated value range are cleared before
                // new lists are written, so a shorter list leaves no stale entries: with 5 old
                // symbols and 3 new ones, the fourth and fifth symbol cells would otherwise keep
                // old symbols.
                foreach (var range in excelQuoteRequest.GetRangesUsedByFormula().GetRanges())
                    _excelWriter.ClearRange(range);
                _excelWriter.ClearRange(excelQuoteRequest.EstimateFullValueRange());

                _excelWriter.InsertSymbolsVertical(excelQuoteRequest.SymbolStartCell, quoteDataContractPickerParameters.Symbols.ToArray());
                _excelWriter.InsertFieldsHorizontal(excelQuoteRequest.FieldsStartCell, quoteDataContractPickerParameters.Fields.ToArray());
                _excelWriter.InsertText(excelQuoteRequest.FunctionCell, functionText); // Sätter funktionen i cellen, detta ska göras sist då andra processer kan ha studsat in så även ska formatet just skrivits in
            }
            catch (UnableToGetCellPointerException e)
            {
                _jalnoTix.Exception("Xll: UserInputReceiver.ChangeRequest(QuoteDatacntractPickerParameters)   failed", e);
            }
        }

        /// <summary>
        /// Rewrites the OHLC request at the selected cell by clearing it fully and inserting new
        /// history formulas anchored at its old function cell.
        /// </summary>
        public void ChangeRequest(HistoricDataContractPickerParameters historicDataContractPickerParameters)
        {
            try
            {
                _jalnoTix.Info("XLL: Changing OHLC formula at current marker position");
                _excelWriter.ExitEditMode();

                var pointer = _excelProxy.GetCurrentCellPointer();
                var excelOhlcRequest = (ExcelOhlcRequest)_excelMonitor.GetExcelRequest(pointer.GetCellPath());
                // The subscription is fetched before the request is null-checked, so it is looked
                // up even when the method returns early.
                var subscription = _excelMonitor.GetExistingSubscription(pointer.GetCellPath());
                if (excelOhlcRequest == null)
                {
                    _jalnoTix.Warning("XLL: Request for cell " + pointer.GetCellPath() + " not found in monitor");
                    return;
                }

                _excelWriter.ClearCell(excelOhlcRequest.FunctionCell);
                // Drops the monitor's record of every cell linked to the old request id, before
                // the data ranges themselves are cleared.
                _excelMonitor.RemoveAllCellsLinkedToARequestId(excelOhlcRequest.RequestId);
                // The full range may consist of several ranges; each one is cleared on its own.
                foreach (var range in excelOhlcRequest.GetFullRange().GetRanges())
                    _excelWriter.ClearRange(range);
                // The subscription's value range is cleared on top of the request's own ranges;
                // both null checks are needed because a cell may have a request but no
                // subscription, or a subscription with no value range.
                if (subscription != null && subscription.FullValueRange != null)
                {
                    _excelWriter.ClearRange(subscription.FullValueRange);
                }
                // Passing the old FunctionCell as the anchor puts the new formulas where the old
                // one was instead of at a new position.
                _excelWriter.InsertHistoryFormulasAtCurrentSelection(historicDataContractPickerParameters, excelOhlcRequest.FunctionCell);
            }
            catch (UnableToGetCellPointerException e)
            {
                _jalnoTix.Exception("Xll: UserInputReceiver.ChangeRequest() failed", e);
            }
        }

        /// <summary>
        /// Clears the spot request at the selected cell, including its fields row, its date cells
        /// and the name, sort order and denomination parameters held on the request object, and
        /// then inserts spot formulas anchored at the old function cell.
        /// </summary>
        public void ChangeRequest(SpotDataContractPickerParameters spotDataContractPickerParameters)
        {
            try
            {
                _jalnoTix.Info("XLL: Changing Spot formula at current marker position");
                _excelWriter.ExitEditMode();

                var pointer = _excelProxy.GetCurrentCellPointer();
                var subscription = _excelMonitor.GetExistingSubscription(pointer.GetCellPath());
                var excelSpotRequest = (ExcelSpotRequest)_excelMonitor.GetExcelRequest(pointer.GetCellPath());
                if (excelSpotRequest == null)
                {
                    _jalnoTix.Warning("XLL: Request for cell " + pointer.GetCellPath() + " not found in monitor");
                    return;
                }
                _excelWriter.ClearCell(excelSpotRequest.FunctionCell);
                _excelMonitor.RemoveAllCellsLinkedToARequestId(excelSpotRequest.RequestId);
                // The parameter clears act on the request object itself, not through the writer.
                excelSpotRequest.ClearSpotNameParameter();
                // Clears as many field cells as the old request had, starting at
                // FieldsStartCellPointer: with 4 old fields, four cells are cleared, whatever
                // count the new parameters carry.
                _excelWriter.ClearFields(excelSpotRequest.FieldsStartCellPointer, excelSpotRequest.Fields.Count());

                if (subscription != null && subscription.FullValueRange != null)
                {
                    _excelWriter.ClearRange(subscription.FullValueRange);
                }
                // The from and to dates sit in single cells, so each is cleared separately.
                _excelWriter.ClearCell(excelSpotRequest.DateFromCellPointer);
                _excelWriter.ClearCell(excelSpotRequest.DateToCellPointer);
                excelSpotRequest.ClearSortOrderParameter();
                excelSpotRequest.ClearDenominationParameter();

                _excelWriter.InsertSpotFormulasAtCurrentSelection(spotDataContractPickerParameters, excelSpotRequest.FunctionCell);
            }
            catch (UnableToGetCellPointerException e)
            {
                _jalnoTix.Exception("Xll: UserInputReceiver.ChangeRequest(SpotDataContractPickerParameters) failed", e);
            }
        }

        /// <summary>
        /// Handles both funda and forecast requests, which are both edited with funda parameters;
        /// the request is type-tested rather than cast, so a cell holding neither kind, or no
        /// request, is left unchanged and nothing is logged.
        /// </summary>
        public void ChangeRequest(FundaDataContractPickerParameters fundaDataRequest)
        {
            try
            {
                _jalnoTix.Info("XLL: Changing Funda formula at current marker position");
                _excelWriter.ExitEditMode();
                var pointer = _excelProxy.GetCurrentCellPointer();
                var subscription = _excelMonitor.GetExistingSubscription(pointer.GetCellPath());
                var excelRequest = _excelMonitor.GetExcelRequest(pointer.GetCellPath());
                if (excelRequest is ExcelFundaRequest)
                {
                    var excelFundaRequest = (ExcelFundaRequest)excelRequest;
                    _excelWriter.ClearCell(excelFundaRequest.FunctionCell);
                    _excelMonitor.RemoveAllCellsLinkedToARequestId(excelFundaRequest.RequestId);
                    excelFundaRequest.ClearSymbolParameter();
                    _excelWriter.ClearFields(excelFundaRequest.FieldsStartCellPointer, excelFundaRequest.Fields.Count());
                    if (subscription != null && subscription.FullValueRange != null)
                    {
                        _excelWriter.ClearRange(subscription.FullValueRange);
                    }
                    _excelWriter.ClearCell(excelFundaRequest.DateFromCellPointer);
                    _excelWriter.ClearCell(excelFundaRequest.DateToCellPointer);
                    // Funda requests also clear the header text cell, and that cell, not the
                    // function cell, is the anchor for reinsertion.
                    _excelWriter.ClearCell(excelFundaRequest.HeaderTextCellPointer);
                    excelFundaRequest.ClearSortOrderParameter();
                    _excelWriter.InsertFundaFormulasAtCurrentSelection(fundaDataRequest, excelFundaRequest.HeaderTextCellPointer);
                }
                else if (excelRequest is ExcelForecastRequest)
                {
                    var excelForecastRequest = (ExcelForecastRequest)excelRequest;
                    _excelWriter.ClearCell(excelForecastRequest.FunctionCell);
                    _excelMonitor.RemoveAllCellsLinkedToARequestId(excelForecastRequest.RequestId);
                    excelForecastRequest.ClearSymbolParameter();
                    _excelWriter.ClearFields(excelForecastRequest.FieldsStartCellPointer, excelForecastRequest.Fields.Count());
                    if (subscription != null && subscription.FullValueRange != null)
                    {
                        _excelWriter.ClearRange(subscription.FullValueRange);
                    }
                    _excelWriter.ClearCell(excelForecastRequest.HeaderTextCellPointer);
                    _excelWriter.ClearCell(excelForecastRequest.ForecastLengthCellPointer);
                    excelForecastRequest.ClearSortOrderParameter();
                    _excelWriter.InsertFundaFormulasAtCurrentSelection(fundaDataRequest, excelForecastRequest.HeaderTextCellPointer);
                }
            }
            catch (UnableToGetCellPointerException e)
            {
                _jalnoTix.Exception("Xll: UserInputReceiver.ChangeRequest(FundaDataContractPickerParameters) failed", e);
            }
        }

        /// <summary>
        /// Follows the same order as the OHLC overload: look up the request and subscription, clear
        /// the function cell, unlink the request id, clear all ranges and the subscription's value
        /// range, and then insert trade formulas anchored at the old function cell.
        /// </summary>
        public void ChangeRequest(TradeDataContractPickerParameters tradeDataContractPickerParameters)
        {
            try
            {
                _jalnoTix.Info("XLL: Changing Trade formula at current marker position");
                _excelWriter.ExitEditMode();

                var pointer = _excelProxy.GetCurrentCellPointer();
                var excelTradeRequest = (ExcelTradeRequest)_excelMonitor.GetExcelRequest(pointer.GetCellPath());
                var subscription = _excelMonitor.GetExistingSubscription(pointer.GetCellPath());
                if (excelTradeRequest == null)
                {
                    _jalnoTix.Warning("XLL: Request for cell " + pointer.GetCellPath() + " not found in monitor");
                    return;
                }

                _excelWriter.ClearCell(excelTradeRequest.FunctionCell);
                _excelMonitor.RemoveAllCellsLinkedToARequestId(excelTradeRequest.RequestId);
                foreach (var range in excelTradeRequest.GetFullRange().GetRanges())
                    _excelWriter.ClearRange(range);
                if (subscription != null && subscription.FullValueRange != null)
                {
                    _excelWriter.ClearRange(subscription.FullValueRange);
                }
                _excelWriter.InsertTradeFormulasAtCurrentSelection(tradeDataContractPickerParameters, excelTradeRequest.FunctionCell);
            }
            catch (UnableToGetCellPointerException e)
            {
                _jalnoTix.Exception("Xll: UserInputReceiver.ChangeRequest(TradeDataContractPickerParameters) failed", e);
            }
        }

        /// <summary>
        /// Removes the range preview when the picker closes; the work runs on a new thread and the
        /// method returns at once, so the marker may still be changing when the caller continues.
        /// </summary>
        public void ContractPickerClosed()
        {
            if (_settingsHandler.GetSettings().MarkSubscriptionCells)
            {
                var th = new System.Threading.Thread(() => _selectionMarker.TurnOff()){Name=" ContractPickerClosed"};
                th.Start();
            }
        }

        /// <summary>
        /// Previews the range a new formula would take up as the picker's symbol and field counts
        /// change; the quote call does not get spaceBetweenFormulas, and a picker type other than
        /// the four tested draws nothing.
        /// </summary>
        public void NewFormulaSymbolsAndFieldsChanged(int numberOfSymbols, int numberOfFields, int spaceBetweenFormulas, ContractPickerType contractPickerType)
        {
            if (_settingsHandler.GetSettings().MarkSubscriptionCells)
            {
                if (contractPickerType == ContractPickerType.Quote)
                {
                    // Each change starts a fresh thread, so quick successive changes can run
                    // several marker calls at the same time; nothing waits for them or orders
                    // them.
                    var th = new System.Threading.Thread(() => _selectionMarker.MarkRangeForQuote(numberOfSymbols, numberOfFields)){Name="NewFormulaMarkRangeForQuote"};
                    th.Start();
                }
                else if (contractPickerType == ContractPickerType.Ohlc)
                {
                    var th = new System.Threading.Thread(() => _selectionMarker.MarkRangeForOhlc(numberOfSymbols, numberOfFields, spaceBetweenFormulas)){Name="NewFormulaMarkRangeForOhlc"};
                    th.Start();
                }
                else if (contractPickerType == ContractPickerType.Spot)
                {
                    var th = new System.Threading.Thread(() => _selectionMarker.MarkRangeForSpot(numberOfSymbols, numberOfFields, spaceBetweenFormulas))
                    {Name="NewFormulaMarkRangeForSpot"};
                    th.Start();
                }
                else if (contractPickerType == ContractPickerType.Trade)
                {
                    var th = new System.Threading.Thread(() => _selectionMarker.MarkRangeForTrade(numberOfSymbols, numberOfFields, spaceBetweenFormulas)){Name="NewFormulaMarkRangeForTrade"};
                    th.Start();
                }
            }
        }

        /// <summary>
        /// Funda marking gets the SymbolMetadata list itself rather than counts; the thread reads
        /// that list after this method may already have returned.
        /// </summary>
        public void FundaNewFormulaSymbolsAndFieldsChanged(List<SymbolMetadata> symbolFieldParameters, int spaceBetweenFormulas)
        {
            if (_settingsHandler.GetSettings().MarkSubscriptionCells)
            {
                var th = new System.Threading.Thread(() => _selectionMarker.MarkRangeForFunda(symbolFieldParameters, spaceBetweenFormulas))
                {Name="NewFormulaMarkRangeForFunda"};
                th.Start();
            }
        }

        /// <summary>
        /// Uses the same dispatch as for new formulas, but spacing is fixed at 0 for OHLC, spot and
        /// trade instead of coming from the caller.
        /// </summary>
        public void ExistingFormulaSymbolsAndFieldsChanged(int numberOfSymbols, int numberOfFields, ContractPickerType contractPickerType)
        {
            if (_settingsHandler.GetSettings().MarkSubscriptionCells)
            {
                if (contractPickerType == ContractPickerType.Quote)
                {
                    var th = new System.Threading.Thread(() => _selectionMarker.MarkRangeForQuote(numberOfSymbols, numberOfFields)){Name=" ExistingFormulaMarkRangeForQuote"};
                    th.Start();
                }
                else if (contractPickerType == ContractPickerType.Ohlc)
                {
                    var th = new System.Threading.Thread(() => _selectionMarker.MarkRangeForOhlc(numberOfSymbols, numberOfFields, 0)){Name=" ExistingFormulaMarkRangeForOHLC"};

                    th.Start();
                }
                else if (contractPickerType == ContractPickerType.Spot)
                {
                    var th = new System.Threading.Thread(() => _selectionMarker.MarkRangeForSpot(numberOfSymbols, numberOfFields, 0))
                    {Name=" ExistingFormulaMarkRangeForSpot"};
                    th.Start();
                }
                else if (contractPickerType == ContractPickerType.Trade)
                {
                    var th = new System.Threading.Thread(() => _selectionMarker.MarkRangeForTrade(numberOfSymbols, numberOfFields, 0)){Name=" ExistingFormulaMarkRangeForTrade"};
                    th.Start();
                }
            }
        }

        /// <summary>
        /// Uses a spacing of 2 where the new-formula path passes the picker's spaceBetweenFormulas.
        /// </summary>
        public void FundaExistingFormulaSymbolsAndFieldsChanged(List<SymbolMetadata> symbolFieldParameters)
        {
            if (_settingsHandler.GetSettings().MarkSubscriptionCells)
            {
                var th = new System.Threading.Thread(() => _selectionMarker.MarkRangeForFunda(symbolFieldParameters, 2)){Name="ExistingFormulaMarkRangeForFunda"};
                th.Start(); // the spacebetween rows for funda is set to 2 while editing an existing formula.
            }
        }

        /// <summary>
        /// Does the same work as ContractPickerClosed, including the setting check, so if marking
        /// was switched off while markers were drawn, this call leaves them in place.
        /// </summary>
        public void removeMarkersInExcel()
        {
            if (_settingsHandler.GetSettings().MarkSubscriptionCells)
            {
                var th = new System.Threading.Thread(() => _selectionMarker.TurnOff()){Name=" removeMarkersInExcel"};
                th.Start();
            }
        }

        public void GeneralPreferencesSaved(PreferenceCustomEventArgs generalPrefCustomEventArgs)
        {
            var settings = new SolrimexSettings();
            settings.Autofit = generalPrefCustomEventArgs.Autofit;
            settings.MarkSubscriptionCells = generalPrefCustomEventArgs.MarkSubscriptionCells;
            settings.BlinkColor = generalPrefCustomEventArgs.Color;
            settings.BlinkOnUpdate = generalPrefCustomEventArgs.BlinkOnUpdate;
            settings.LogToFile = generalPrefCustomEventArgs.LogToFile;
            settings.TortatiaSymbols = generalPrefCustomEventArgs.TortatiaSymbols;
            settings.Liquidity = generalPrefCustomEventArgs.Liquidity;
            // The seven values are passed by position, so their order must match SetSettings'
            // parameters; the marker methods read MarkSubscriptionCells again on each call, so a
            // change takes effect from the next picker event.
            _settingsHandler.SetSettings(generalPrefCustomEventArgs.Autofit,
                generalPrefCustomEventArgs.MarkSubscriptionCells, generalPrefCustomEventArgs.Color,
                generalPrefCustomEventArgs.BlinkOnUpdate, generalPrefCustomEventArgs.LogToFile,
                generalPrefCustomEventArgs.TortatiaSymbols, generalPrefCustomEventArgs.Liquidity);
        }
    }
}
