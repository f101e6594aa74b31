/*
 * Highlights on the worksheet the cells that a market-data formula at the active cell fills, or
 * would fill. Each Mark method takes one shared lock, clears the previous colouring through the
 * Excel proxy, reads the active cell and asks the Excel monitor whether a formula is registered
 * there. For a registered formula of the expected request type, it colours the ranges the request
 * references and, for every type but Quote, the value range recorded on its live subscription. For
 * any other cell, it draws a preview from the sizes the caller passes: a single rectangle for
 * Quote, and one block per symbol side by side for OHLC, Trade, Spot and Funda. A failure to read
 * the active cell is logged and leaves the sheet uncoloured.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VelreVia.Excel;
using VelreVia.ExcelStyling;
using VelreVia.Forecast;
using VelreVia.Funda;
using VelreVia.Ohlc;
using VelreVia.Quote;
using VelreVia.Spot;
using VelreVia.Trade;
using ContractPickerWpf.Requests;
using JalnoTix.Interfaces;
namespace VelreVia.ExcelStyling
{
    /// <summary>
    /// Highlights the cells a formula in the active cell fills, or will fill. Every Mark method
    /// first clears the previous highlight, so only one formula's cells are highlighted at a time.
    /// </summary>
    public class ShapeSelectionMarker : ISelectionMarker
    {
        /// <summary>
        /// Consulted on every call to learn whether the active cell holds a registered formula,
        /// which request that formula is, and its live subscription.
        /// </summary>
        private readonly IExcelMonitor _excelMonitor;
        /// <summary>
        /// All reading of the active cell and all colouring go through this proxy. SetFunctionColor
        /// takes a start cell plus extra rows and extra columns, where 0, 0 colours only that cell;
        /// a second overload colours a whole range.
        /// </summary>
        private readonly IExcelProxy _excelProxy;
        private readonly IJalnoTix _jalnoTix;
        /// <summary>
        /// One lock is shared by every Mark method and by TurnOff, so a clear and the drawing that
        /// follows it always run as one unit.
        /// </summary>
        private readonly object _lockObject;
        
        public ShapeSelectionMarker(IExcelMonitor excelMonitor, IExcelProxy excelProxy, IJalnoTix jalnoTix)
        {
            _excelMonitor = excelMonitor;
            _excelProxy = excelProxy;
            _jalnoTix = jalnoTix;
            _lockObject = new object();
        }

        /// <summary>
        /// numberOfRows is the number of result rows, one per symbol, and numberOfColumns is the
        /// number of fields across.
        /// </summary>
        public void MarkRangeForQuote(int numberOfRows, int numberOfColumns)
        {
            // Serialises highlighting so that two callers cannot interleave clearing and
            // colouring.
            lock (_lockObject)
            {
                // Only a failure to read the active cell is caught and logged. Other exceptions
                // leave the method, and the lock is still released on the way out.
                try
                {
                    // Clearing comes before the active cell is read, so the old highlight is gone
                    // even when that read fails.
                    _excelProxy.RemoveFunctionColor();
                    var currentCellpointer = _excelProxy.GetCurrentCellPointer();
                    // The cell path is the key for every lookup in the monitor below.
                    var cellPath = currentCellpointer.GetCellPath();
                    // A monitored cell already holds a formula, so its real ranges are
                    // highlighted. Otherwise the size passed in is previewed from the active cell.
                    if (_excelMonitor.IsCellMonitored(cellPath))
                    {
                        if (_excelMonitor.GetExcelRequest(cellPath) is ExcelQuoteRequest)
                        {
                            // The request is fetched again and cast; the type test above
                            // guarantees that the cast succeeds.
                            var excelQuoteRequest = (ExcelQuoteRequest)_excelMonitor.GetExcelRequest(cellPath);
                            var symbolPointer = excelQuoteRequest.FunctionCell;
                            // A one-cell range whose two corners are both the function cell; only
                            // its upper-left cell is used below.
                            var rangePointerForSymbol = new RangePointer(symbolPointer, symbolPointer);
                            // With 0, 0 only the function cell itself is coloured.
                            _excelProxy.SetFunctionColor(rangePointerForSymbol.UpperLeftCell, 0, 0);

                            // The symbols and fields ranges are optional, so each is coloured only
                            // when present.
                            var symbolsRangePointer = excelQuoteRequest.GetSymbolsRangePointer();
                            if (symbolsRangePointer != null)
                            {
                                // The symbol list runs down one column, one row per result row;
                                // hence numberOfRows - 1.
                                _excelProxy.SetFunctionColor(symbolsRangePointer.UpperLeftCell, numberOfRows - 1, 0);
                            }

                            var fieldsRangePointer = excelQuoteRequest.GetFieldsRangePointer();
                            if (fieldsRangePointer != null)
                            {
                                // The field names run along one row, so the row reach is 0 and the
                                // column reach is numberOfColumns - 1. For 4 fields, that is the
                                // start cell plus 3 cells to its right.
                                _excelProxy.SetFunctionColor(fieldsRangePointer.UpperLeftCell, 0, numberOfColumns - 1);
                            }
                            // With no result rows there is no value area to colour, and
                            // numberOfRows - 1 would go negative.
                            if (numberOfRows > 0)
                            {
                                // Traced example: 3 rows and 4 columns colour from InsertPosition
                                // 2 rows down and 3 columns right, a 3 by 4 block.
                                _excelProxy.SetFunctionColor(excelQuoteRequest.InsertPosition, numberOfRows - 1, numberOfColumns - 1);
                            }
                        }
                        else
                        {
                            // The cell is monitored but holds another formula type, so nothing is
                            // coloured beyond the cleared state.
                            _jalnoTix.Warning("ShapeSelectionMarker.MarkRangeForQuote. The currentCellpath is not a Quote");
                        }
                    }
                    else
                    {
                        // Here the counts are passed as given, without the minus one used for a
                        // monitored quote. So 3 rows and 4 columns reach 3 down and 4 right from
                        // the active cell.
                        _excelProxy.SetFunctionColor(currentCellpointer, numberOfRows, numberOfColumns);
                    }
                }
                catch (UnableToGetCellPointerException ex)
                {
                    _jalnoTix.Exception("Xll: ShapeSelctionMarker.MarkRangeForQuote() failed", ex);
                }
            }
        }

        /// <summary>
        /// The sizes describe a horizontal row of symbol blocks: numberOfFields columns per symbol,
        /// with numberOfEmptyCellsBetweenSymbols blank columns between neighbouring blocks.
        /// </summary>
        public void MarkRangeForOhlc(int numberOfSymbols, int numberOfFields, int numberOfEmptyCellsBetweenSymbols)
        {
            // Without braces, the lock covers the whole try and catch statement that follows, the
            // same scope as the braced form in the other methods.
            lock (_lockObject)
            try
            {
                _excelProxy.RemoveFunctionColor();
                var currentCellpointer = _excelProxy.GetCurrentCellPointer();
                var cellPath = currentCellpointer.GetCellPath();
                if (_excelMonitor.IsCellMonitored(cellPath))
                {
                    if (_excelMonitor.GetExcelRequest(cellPath) is ExcelOhlcRequest)
                    {
                        // Used through the result type of GetExcelRequest, so GetFullRange can be
                        // called without a cast.
                        var symbolRequest = _excelMonitor.GetExcelRequest(cellPath);
                        var existingSubscription = _excelMonitor.GetExistingSubscription(cellPath);
                        // Without a live subscription there is no value range to show, so the
                        // highlight stays cleared.
                        if (existingSubscription == null)
                        {
                            // Returning here still releases the lock, and the earlier clear stays
                            // in effect.
                            return;
                        }

                        // Colours both the value area the subscription last filled and every range
                        // the request itself references.
                        var composedRange = symbolRequest.GetFullRange();
                        var rangePointerForSymbol = existingSubscription.FullValueRange;

                        if (rangePointerForSymbol != null)
                        {
                            // Colours the whole value range recorded on the subscription, as it
                            // stands.
                            _excelProxy.SetFunctionColor(rangePointerForSymbol);
                        }

                        // The request's full range can consist of several separate ranges, and
                        // each is coloured on its own.
                        foreach (var composedRangePointer in composedRange.GetRanges())
                        {
                            _excelProxy.SetFunctionColor(composedRangePointer);
                        }
                    }
                    else
                    {
                        _jalnoTix.Warning("ShapeSelectionMarker.MarkRangeForOhlc. The currentCellpath is not a OHLC");
                    }
                }
                else
                {
                    // Every preview block below is placed with Offset calls relative to the active
                    // cell pointer.
                    var currentPosition = currentCellpointer;
                    currentPosition.Offset(0, numberOfFields);

                    // Column offset of the current symbol block from the active cell. Each block
                    // is numberOfFields columns plus the gap plus one. For example, 3 fields with
                    // a gap of 1 start blocks at columns 0, 5 and 10.
                    var additionalFieldsToDie = 0;
                    // Header row of the first block: the active cell and numberOfFields cells to
                    // its right.
                    _excelProxy.SetFunctionColor(currentPosition, 0, numberOfFields);
                    // Previews five rows below each header, starting one row under it.
                    _excelProxy.SetFunctionColor(currentPosition.Offset(1, 0), 5, 0);
                    // The first symbol is drawn before the loop, so the loop starts at 1; zero or
                    // one symbol draws only the first block.
                    for (var sym = 1; sym < numberOfSymbols; sym++)
                    {
                        // Running total of the column offset. With 2 fields and a gap of 0, the
                        // second and third blocks start 3 and 6 columns to the right.
                        additionalFieldsToDie += (numberOfFields + numberOfEmptyCellsBetweenSymbols + 1);
                        // Each further block gets the same header row and preview rows as the
                        // first.
                        _excelProxy.SetFunctionColor(currentPosition.Offset(0, additionalFieldsToDie), 0, numberOfFields);
                        _excelProxy.SetFunctionColor(currentPosition.Offset(1, additionalFieldsToDie), 5, 0);
                    }
                }
            }
            catch (UnableToGetCellPointerException ex)
            {
                // The exception is logged and swallowed, so the caller gets no signal that nothing
                // was drawn.
                _jalnoTix.Exception("Xll: ShapeSelctionMarker.MarkRangeForOhlc() failed", ex);
            }
        }

        /// <summary>
        /// Takes the same inputs and uses the same layout as MarkRangeForOhlc. Only the number of
        /// preview rows and the colouring order for a monitored formula differ.
        /// </summary>
        public void MarkRangeForTrade(int numberOfSymbols, int numberOfFields, int numberOfEmptyCellsBetweenSymbols)
        {
            lock (_lockObject)
            {
                try
                {
                    _excelProxy.RemoveFunctionColor();
                    var currentCellpointer = _excelProxy.GetCurrentCellPointer();
                    var cellPath = currentCellpointer.GetCellPath();
                    if (_excelMonitor.IsCellMonitored(cellPath))
                    {
                        if (_excelMonitor.GetExcelRequest(cellPath) is ExcelTradeRequest)
                        {
                            var symbolRequest = _excelMonitor.GetExcelRequest(cellPath);
                            var existingSubscription = _excelMonitor.GetExistingSubscription(cellPath);
                            // As for OHLC, a registered trade formula with no live subscription is
                            // left uncoloured.
                            if (existingSubscription == null)
                            {
                              return;
                            }

                            var composedRange = symbolRequest.GetFullRange();
                            // Here the request ranges are coloured before the value range, the
                            // reverse of the OHLC and Spot order.
                            foreach (var composedRangePointer in composedRange.GetRanges())
                            {
                                _excelProxy.SetFunctionColor(composedRangePointer);
                            }

                            var rangePointerForSymbol = existingSubscription.FullValueRange;
                            if (rangePointerForSymbol != null)
                            {
                                _excelProxy.SetFunctionColor(rangePointerForSymbol);
                            }
                        }
                        else
                        {
                            _jalnoTix.Warning("ShapeSelectionMarker.MarkRangeForTrade. The currentCellpath is not a Trade");
                        }
                    }
                    else
                    {
                        var currentPosition = currentCellpointer;
                        currentPosition.Offset(0, numberOfFields);

                        var additionalFieldsToDie = 0;

                        // Header row from the active cell, reaching numberOfFields cells to its
                        // right.
                        _excelProxy.SetFunctionColor(currentPosition, 0, numberOfFields);
                        // Trade previews four rows below each header.
                        _excelProxy.SetFunctionColor(currentPosition.Offset(1, 0), 4, 0);
                        for (var sym = 1; sym < numberOfSymbols; sym++)
                        {
                            // Example: 4 fields with a gap of 2 put the second block 7 columns
                            // right and the third 14.
                            additionalFieldsToDie += (numberOfFields + numberOfEmptyCellsBetweenSymbols + 1);
                            _excelProxy.SetFunctionColor(currentPosition.Offset(0, additionalFieldsToDie), 0, numberOfFields);
                            _excelProxy.SetFunctionColor(currentPosition.Offset(1, additionalFieldsToDie), 4, 0);
                        }
                    }
                }
                catch (UnableToGetCellPointerException ex)
                {
                    _jalnoTix.Exception("Xll: ShapeSelctionMarker.MarkRangeForTrade() failed", ex);
                }
            }
        }

        /// <summary>
        /// spaceBetweenFormulas plays the same role here as numberOfEmptyCellsBetweenSymbols does
        /// in OHLC and Trade.
        /// </summary>
        public void MarkRangeForSpot(int numberOfSymbols, int numberOfFields, int spaceBetweenFormulas)
        {
            lock (_lockObject)
            {
                try
                {
                    _excelProxy.RemoveFunctionColor();
                    var currentCellpointer = _excelProxy.GetCurrentCellPointer();
                    var cellPath = currentCellpointer.GetCellPath();
                    if (_excelMonitor.IsCellMonitored(cellPath))
                    {
                        if (_excelMonitor.GetExcelRequest(cellPath) is ExcelSpotRequest)
                        {
                            var symbolRequest = _excelMonitor.GetExcelRequest(cellPath);
                            var existingSubscription = _excelMonitor.GetExistingSubscription(cellPath);
                            if (existingSubscription == null)
                            {
                                // A registered spot formula without a live subscription is left
                                // uncoloured, as in the other symbol-block methods.
                                return;
                            }

                            var composedRange = symbolRequest.GetFullRange();
                            var rangePointerForSymbol = existingSubscription.FullValueRange;

                            if (rangePointerForSymbol != null)
                            {
                                _excelProxy.SetFunctionColor(rangePointerForSymbol);
                            }

                            foreach (var composedRangePointer in composedRange.GetRanges())
                            {
                                _excelProxy.SetFunctionColor(composedRangePointer);
                            }
                        }
                        else
                        {
                            _jalnoTix.Warning("ShapeSelectionMarker.MarkRangeForSpot. The currentCellpath is not a Spot");
                        }
                    }
                    else
                    {
                        var currentPosition = currentCellpointer;
                        currentPosition.Offset(0, numberOfFields);

                        var additionalFieldsToDie = 0;

                        // Header row of the first block, starting at the active cell.
                        _excelProxy.SetFunctionColor(currentPosition, 0, numberOfFields);
                        // Spot previews four rows below each header.
                        _excelProxy.SetFunctionColor(currentPosition.Offset(1, 0), 4, 0);
                        for (var sym = 1; sym < numberOfSymbols; sym++)
                        {
                            // Same stride as OHLC, with spaceBetweenFormulas as the gap.
                            additionalFieldsToDie += (numberOfFields + spaceBetweenFormulas + 1);
                            _excelProxy.SetFunctionColor(currentPosition.Offset(0, additionalFieldsToDie), 0, numberOfFields);
                            _excelProxy.SetFunctionColor(currentPosition.Offset(1, additionalFieldsToDie), 4, 0);
                        }
                    }
                }
                catch (UnableToGetCellPointerException ex)
                {
                    _jalnoTix.Exception("Xll: ShapeSelctionMarker.MarkRangeForSpot() failed", ex);
                }
            }
        }

        /// <summary>
        /// Each SymbolMetadata gives one symbol's own field list and its historic and forecast
        /// flags, so the blocks can differ in width and in depth.
        /// </summary>
        public void MarkRangeForFunda(List<SymbolMetadata> symbolFieldParameters, int spaceBetweenFormulas)
        {
            lock (_lockObject)
            {
                try
                {
                    _excelProxy.RemoveFunctionColor();
                    var currentCellpointer = _excelProxy.GetCurrentCellPointer();
                    var cellPath = currentCellpointer.GetCellPath();
                    if (_excelMonitor.IsCellMonitored(cellPath))
                    {
                        // Fundamental and forecast formulas share this layout.
                        if (_excelMonitor.GetExcelRequest(cellPath) is ExcelFundaRequest || _excelMonitor.GetExcelRequest(cellPath) is ExcelForecastRequest)
                        {
                            var symbolRequest = _excelMonitor.GetExcelRequest(cellPath);
                            var existingSubscription = _excelMonitor.GetExistingSubscription(cellPath);
                            if (existingSubscription == null)
                            {
                                return;
                            }

                            // The request ranges and the subscription's value range are coloured
                            // in the same order as for OHLC and Spot.
                            var composedRange = symbolRequest.GetFullRange();
                            var rangePointerForSymbol = existingSubscription.FullValueRange;

                            if (rangePointerForSymbol != null)
                            {
                                _excelProxy.SetFunctionColor(rangePointerForSymbol);
                            }

                            foreach (var composedRangePointer in composedRange.GetRanges())
                            {
                                _excelProxy.SetFunctionColor(composedRangePointer);
                            }
                        }
                        else
                        {
                            _jalnoTix.Warning("ShapeSelectionMarker.MarkRangeForFunda. The currentCellpath is not a Funda");
                        }
                    }
                    else
                    {
                        // Each symbol may carry a different number of fields, so the stride comes
                        // from the previous symbol's field count. For example, counts 2 then 4
                        // with space 1 put the second block 2 + 1 + 1 = 4 columns right.
                        var currentPosition = currentCellpointer;

                        var additionalFieldsToDie = 0;
                        // Marks the first symbol, which sits at offset zero and needs no stride.
                        var firstRun = true;
                        // Field count of the symbol just drawn, which the next iteration uses for
                        // its stride.
                        var fieldsOnPrevSym = 0;

                        foreach (var symbolFieldParameter in symbolFieldParameters)
                        {
                            if (firstRun)
                            {
                                // The symbol cell itself; its fields row sits one row below.
                                _excelProxy.SetFunctionColor(currentPosition, 0, 0);
                                // The fields row starts under the symbol cell and reaches
                                // Fields.Count() columns to its right.
                                _excelProxy.SetFunctionColor(currentPosition.Offset(1, 0), 0, symbolFieldParameter.Fields.Count());
                                // Historic or non-forecast symbols preview four rows, forecast
                                // symbols three.
                                if (symbolFieldParameter.AddedAsHistoric || !symbolFieldParameter.Forecast)
                                {
                                    _excelProxy.SetFunctionColor(currentPosition.Offset(1, 0), 4, 0);
                                }
                                else
                                {
                                    _excelProxy.SetFunctionColor(currentPosition.Offset(1, 0), 3, 0);
                                }
                                firstRun = false;
                            }
                            else
                            {
                                // Continuing the example above, a third symbol after counts 2 and
                                // 4 with space 1 starts at 4 + (4 + 1 + 1) = 10 columns right.
                                additionalFieldsToDie += (fieldsOnPrevSym + spaceBetweenFormulas + 1);
                                // The symbol cell of this block, on the same row as the active
                                // cell.
                                _excelProxy.SetFunctionColor(currentPosition.Offset(0, additionalFieldsToDie), 0, 0);
                                _excelProxy.SetFunctionColor(currentPosition.Offset(1, additionalFieldsToDie), 0, symbolFieldParameter.Fields.Count());
                                if (symbolFieldParameter.AddedAsHistoric || !symbolFieldParameter.Forecast)
                                {
                                    _excelProxy.SetFunctionColor(currentPosition.Offset(1, additionalFieldsToDie), 4, 0);
                                }
                                else
                                {
                                    _excelProxy.SetFunctionColor(currentPosition.Offset(1, additionalFieldsToDie), 3, 0);
                                }
                            }

                            // An empty list colours nothing.
                            fieldsOnPrevSym = symbolFieldParameter.Fields.Count();
                        }
                    }
                }
                catch (UnableToGetCellPointerException ex)
                {
                    // As in the other methods, the failure is only logged, and the sheet is left
                    // with the highlight already cleared.
                    _jalnoTix.Exception("Xll: ShapeSelctionMarker.MarkRangeForFunda() failed", ex);
                }
            }
        }

        /// <summary>
        /// Clears any highlight without drawing a new one.
        /// </summary>
        public void TurnOff()
        {
            // Takes the same lock, so a clear cannot land in the middle of a Mark method's
            // drawing.
            lock (_lockObject)
            {
                _excelProxy.RemoveFunctionColor();
            }
        }
    }
}
