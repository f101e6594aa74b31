/*
 * Lays out live-data formulas on a worksheet: for each request type it writes the symbols, field
 * names, dates and option texts into cells around an anchor, then writes a formula into the anchor
 * that refers to those cells by A1 address. Every cell read, write, clear and resize goes through
 * the injected excel proxy, and failures are logged through the jalnoTix logger. The multi-symbol
 * inserts place one block per symbol, side by side on the same rows, and move the anchor right
 * after each block. All block positions are worked out from the anchor cell, so the order of
 * offsets inside a block matters more than the order of writes.
 */
using ContractPickerWpf.Requests;
using VelreVia.ExcelStyling;
using System;
using System.Globalization;
using System.Linq;
using JalnoTix.Interfaces;
using SOLRIMEX.ServiceLayer.Annotations;

namespace VelreVia.Excel
{
    /// <summary>
    /// Implements IWriteToExcel by turning requests into cell writes on the proxy; it holds no
    /// worksheet state of its own between calls.
    /// </summary>
    [UsedImplicitly]
    public class ExcelWriter : IWriteToExcel
    {
        #region Constructor

        /// <summary>
        /// All cell reads, writes, clears and resizes in this class are forwarded to this proxy.
        /// </summary>
        private readonly IExcelProxy _excelProxy;
        private readonly ITortatiaTracer _tortatiaTracer;
        /// <summary>
        /// Receives the debug, info and exception log entries written by the methods below.
        /// </summary>
        private readonly IJalnoTix _jalnoTix;

        /// <summary>
        /// Stores the three dependencies as given; nothing here checks them for null.
        /// </summary>
        public ExcelWriter(IExcelProxy excelProxy, ITortatiaTracer tortatiaTracer, IJalnoTix jalnoTix)
        {
            _excelProxy = excelProxy;
            _tortatiaTracer = tortatiaTracer;
            _jalnoTix = jalnoTix;
        }

        #endregion

        #region Write new formulas

        /// <summary>
        /// Creates and inserts a new formula for the JALL function.
        /// </summary>
        public void InsertQuoteFormulaAtCurrentSelection(QuoteDataContractPickerParameters request)
        {
            try
            {
                // The selected cell becomes the formula cell; the symbols go in the column below
                // it and the fields in the row to its right.
                var currentCell = _excelProxy.GetCurrentCellPointer();

                // The symbol list runs down from one row below the anchor, and the field list runs
                // right from one column past it, so the two lists only meet at the anchor.
                InsertSymbolsVertical(currentCell.Offset(rows: 1, columns: 0), request.Symbols.ToArray());
                InsertFieldsHorizontal(currentCell.Offset(rows: 0, columns: 1), request.Fields.ToArray());

                // Make range-references
                var symbolsReference = _excelProxy.GetA1Notation(currentCell.Offset(rows: 1, columns: 0));
                // Only the first symbol cell and the first field cell are turned into A1
                // addresses; the formula receives these single-cell references, not whole ranges.
                var fieldsReference = _excelProxy.GetA1Notation(currentCell.Offset(rows: 0, columns: 1));

                // Make formula
                _excelProxy.SetText(currentCell, FormulaBuilder.BuildQuoteFormula(symbolsReference, fieldsReference));
            }
            catch (Exception e)
            {
                // The failure is logged with the method name and then rethrown with `throw;`,
                // which keeps the original stack trace for the caller.
                _jalnoTix.Exception("Xll: ExcelWriter.InsertQuoteFormulaAtCurrentSelection() failed", e);
                throw;
            }
        }

        /// <summary>
        /// Creates and inserts a new formula for a Jhist request on the current worksheet.
        /// </summary>
        public void InsertHistoryFormulasAtCurrentSelection(HistoricDataContractPickerParameters contractPickerParameters, CellPointer insertCellPointer)
        {
            try
            {
                // A null insertCellPointer means the block starts at the cell that is selected
                // now.
                var currentCellPointer = insertCellPointer ?? _excelProxy.GetCurrentCellPointer();
                // Number of empty columns left between one symbol's block and the next.
                var spaceBetweenFormulas = contractPickerParameters.SpaceBetweenFormulas;

                // Initial Vertical locations
                var jhistSymbolsVertical = currentCellPointer.Offset(rows: 1, columns: 0);
                // Fixed block layout in column 0 under the anchor: symbol in row 1, from date in
                // row 2, to date in row 3, sort type in row 4, missing value model in row 5 and
                // glue relative in row 6.
                var fromDateCell = currentCellPointer.Offset(rows: 2, columns: 0);
                var toDateCell = currentCellPointer.Offset(rows: 3, columns: 0);

                var sortTypeCell = currentCellPointer.Offset(rows: 4, columns: 0);
                var missingValueModelCell = currentCellPointer.Offset(rows: 5, columns: 0);
                var glueRelativeCell = currentCellPointer.Offset(rows: 6, columns: 0);

                //Vertical locations depends on number of symbols
                foreach (string symbol in contractPickerParameters.Symbols)
                {
                    // Each symbol gets its own block and formula, so only one symbol is written
                    // per pass.
                    InsertSymbolsVertical(jhistSymbolsVertical, new[] { symbol });
                    // The same field list is written again in each block, because each formula
                    // only refers to the cells of its own block.
                    InsertFieldsHorizontal(currentCellPointer.Offset(rows: 0, columns: 1), contractPickerParameters.Fields.ToArray());

                    // With no FromDate the cell still gets 1 January 1900, so the formula always
                    // finds a start date.
                    if (contractPickerParameters.FromDate.HasValue)
                        InsertDate(fromDateCell, contractPickerParameters.FromDate.Value);
                    else
                        InsertDate(fromDateCell, new DateTime(1900, 1, 1));

                    // With no ToDate the to-date cell is not written at all.
                    if (contractPickerParameters.ToDate.HasValue)
                        InsertDate(toDateCell, contractPickerParameters.ToDate.Value);


                    // The three option values are written as plain text, once per block.
                    _excelProxy.SetText(sortTypeCell, contractPickerParameters.SortType);
                    _excelProxy.SetText(missingValueModelCell, contractPickerParameters.MissingValueModel);
                    _excelProxy.SetText(glueRelativeCell, contractPickerParameters.GlueRelative);


                    // The references are built from the same offsets used for the writes above; if
                    // the layout changes, both sets of offsets must change together.
                    var jhistSymbolsReference = _excelProxy.GetA1Notation(currentCellPointer.Offset(rows: 1, columns: 0));
                    var jhistFieldsReference = _excelProxy.GetA1Notation(currentCellPointer.Offset(rows: 0, columns: 1));
                    var fromDateReference = _excelProxy.GetA1Notation(currentCellPointer.Offset(rows: 2, columns: 0));
                    var toDateReference = _excelProxy.GetA1Notation(currentCellPointer.Offset(rows: 3, columns: 0));

                    var sortTypeReference = _excelProxy.GetA1Notation(currentCellPointer.Offset(rows: 4, columns: 0));
                    var missingValueModelReference = _excelProxy.GetA1Notation(currentCellPointer.Offset(rows: 5, columns: 0));
                    var glueRelativeReference = _excelProxy.GetA1Notation(currentCellPointer.Offset(rows: 6, columns: 0));

                    // The formula goes into the anchor cell itself, at the top left corner of the
                    // block.
                    _excelProxy.SetText(currentCellPointer, FormulaBuilder.BuildHistoryFormula(jhistSymbolsReference,
                                                                                   jhistFieldsReference,
                                                                                   fromDateReference, toDateReference,
                                                                                   sortTypeReference, missingValueModelReference,
                                                                                   glueRelativeReference));

                    //Update values for next vertical location because the number of symbols has increased.
                    currentCellPointer = currentCellPointer.Offset(rows: 0, columns: contractPickerParameters.Fields.ToArray().Count() + spaceBetweenFormulas + 1);

                    // The anchor moves right by field count + spacing + 1: with 3 fields and
                    // spacing 1 a block at column A is followed by one at F, where the fields fill
                    // B to D and E stays empty.
                    jhistSymbolsVertical = currentCellPointer.Offset(rows: 1, columns: 0);
                    fromDateCell = currentCellPointer.Offset(rows: 2, columns: 0);
                    toDateCell = currentCellPointer.Offset(rows: 3, columns: 0);

                    sortTypeCell = currentCellPointer.Offset(rows: 4, columns: 0);
                    missingValueModelCell = currentCellPointer.Offset(rows: 5, columns: 0);
                    glueRelativeCell = currentCellPointer.Offset(rows: 6, columns: 0);
                }
            }
            catch (Exception e)
            {
                _jalnoTix.Exception("Xll: ExcelWriter.InsertHistoryFormulasAtCurrentSelection() failed", e);
                throw;
            }

        }

        //New formula type zelus, copied from history
        public void InsertSpotFormulasAtCurrentSelection(SpotDataContractPickerParameters contractPickerParameters, CellPointer insertCellPointer)
        {
            try
            {
                // Same flow as the history insert, but each symbol brings its own field list and
                // denomination.
                var currentCellPointer = insertCellPointer ?? _excelProxy.GetCurrentCellPointer();
                var spaceBetweenFormulas = contractPickerParameters.SpaceBetweenFormulas;

                // Initial Vertical locations
                var zelusSymbolsVertical = currentCellPointer.Offset(rows: 1, columns: 0);
                var fromDateCell = currentCellPointer.Offset(rows: 2, columns: 0);
                var toDateCell = currentCellPointer.Offset(rows: 3, columns: 0);
                var sortTypeCell = currentCellPointer.Offset(rows: 4, columns: 0);
                // This layout stops at row 5: denomination takes the place of the missing value
                // model and there is no glue relative row.
                var denominationCell = currentCellPointer.Offset(rows: 5, columns: 0);

            
                //Vertical locations depends on number of symbols
                foreach (var symbolSpecificData in contractPickerParameters.ListOfSymbolSpecificData)
                {
                    // One block per entry of ListOfSymbolSpecificData.
                    InsertSymbolsVertical(zelusSymbolsVertical, new[] { symbolSpecificData.Symbol });
                    // Fields come from the current entry, so neighbouring blocks can have
                    // different field counts and widths.
                    InsertFieldsHorizontal(currentCellPointer.Offset(rows: 0, columns: 1), symbolSpecificData.Fields.ToArray());

                    if (contractPickerParameters.FromDate.HasValue)
                        InsertDate(fromDateCell, contractPickerParameters.FromDate.Value);
                    else
                        InsertDate(fromDateCell, new DateTime(1900, 1, 1));

                    if (contractPickerParameters.ToDate.HasValue)
                        InsertDate(toDateCell, contractPickerParameters.ToDate.Value);

                    _excelProxy.SetText(sortTypeCell, contractPickerParameters.SortType);
                    // Denomination is taken per symbol, while the dates and the sort type are
                    // shared by all blocks.
                    _excelProxy.SetText(denominationCell, symbolSpecificData.Denomination);

                    var zelusReferenceSymbols = _excelProxy.GetA1Notation(currentCellPointer.Offset(rows: 1, columns: 0));
                    var zelusReferenceFields = _excelProxy.GetA1Notation(currentCellPointer.Offset(rows: 0, columns: 1));
                    var fromDateReference = _excelProxy.GetA1Notation(currentCellPointer.Offset(rows: 2, columns: 0));
                    var toDateReference = _excelProxy.GetA1Notation(currentCellPointer.Offset(rows: 3, columns: 0));
                    var sortTypeReference = _excelProxy.GetA1Notation(currentCellPointer.Offset(rows: 4, columns: 0));
                    var denominationReference = _excelProxy.GetA1Notation(currentCellPointer.Offset(rows: 5, columns: 0));

                    // The six references are passed in the same order as the cell offsets above:
                    // symbols, fields, from, to, sort type, denomination.
                    _excelProxy.SetText(currentCellPointer, FormulaBuilder.BuildSpotFormula(zelusReferenceSymbols, 
                                                                                                 zelusReferenceFields,
                                                                                             fromDateReference, toDateReference,
                                                                                             sortTypeReference, denominationReference));

                    //Update values for next vertical location because the number of symbols has increased.
                    currentCellPointer = currentCellPointer.Offset(rows: 0, columns: symbolSpecificData.Fields.ToArray().Count() + spaceBetweenFormulas + 1);

                    // The step uses this symbol's own field count, so the next block starts right
                    // after this block's last field plus the spacing.
                    zelusSymbolsVertical = currentCellPointer.Offset(rows: 1, columns: 0);
                    fromDateCell = currentCellPointer.Offset(rows: 2, columns: 0);
                    toDateCell = currentCellPointer.Offset(rows: 3, columns: 0);
                    sortTypeCell = currentCellPointer.Offset(rows: 4, columns: 0);
                    denominationCell = currentCellPointer.Offset(rows: 5, columns: 0);
                }
            }
            catch (Exception e)
            {
                _jalnoTix.Exception("Xll: ExcelWriter.InsertSpotFormulasAtCurrentSelection() failed", e);
                throw;
            }

        }


        //New formula type Funda, copied from zelus
        public void InsertFundaFormulasAtCurrentSelection(FundaDataContractPickerParameters contractPickerParameters, CellPointer insertCellPointer)
        {
            try
            {
                // Funda blocks are written first and forecast blocks after them, both moving the
                // same anchor to the right.
                var currentCellPointer = insertCellPointer ?? _excelProxy.GetCurrentCellPointer();
                var spaceBetweenFormulas = contractPickerParameters.SpaceBetweenFormulas;


                //Funda Formulas
                if (contractPickerParameters.FundaSymbols.Count > 0)
                {
                    // Initial Vertical locations
                    var fundaHeaderText = currentCellPointer.Offset(rows: 0, columns: 0);
                    // The funda layout is one row lower than the other types: header text in row
                    // 0, formula in row 1, fields in row 1 from column 1, symbol in row 2, dates
                    // in rows 3 and 4, sort type in row 5.
                    var fundaSymbolsVertical = currentCellPointer.Offset(rows: 2, columns: 0);
                    var fundaFieldsHorizontal = currentCellPointer.Offset(rows: 1, columns: 1);
                    var fromDateCell = currentCellPointer.Offset(rows: 3, columns: 0);
                    var toDateCell = currentCellPointer.Offset(rows: 4, columns: 0);
                    var sortTypeCell = currentCellPointer.Offset(rows: 5, columns: 0);

                    //Vertical locations depends on number of symbols

                    foreach (var fundaSymbols in contractPickerParameters.FundaSymbols)
                    {
                        // The header cell sits above the formula; its address is also passed to
                        // the formula as its first argument.
                        InsertHeader(fundaHeaderText, fundaSymbols.HeaderText);
                        InsertSymbolsVertical(fundaSymbolsVertical, new[] { fundaSymbols.Symbol });
                        InsertFieldsHorizontal(fundaFieldsHorizontal, fundaSymbols.Fields.ToArray());

                        if (contractPickerParameters.FromDate.HasValue)
                            InsertDate(fromDateCell, contractPickerParameters.FromDate.Value);
                        else
                            InsertDate(fromDateCell, new DateTime(1900, 1, 1));

                        if (contractPickerParameters.ToDate.HasValue)
                            InsertDate(toDateCell, contractPickerParameters.ToDate.Value);

                        _excelProxy.SetText(sortTypeCell, contractPickerParameters.SortType);

                        // The header reference is the anchor cell itself, because the formula in
                        // this layout sits one row lower.
                        var fundaHeaderTextA1 = _excelProxy.GetA1Notation(currentCellPointer.Offset(rows: 0, columns: 0));
                        var fundaFormulaCPathCellSymbols = _excelProxy.GetA1Notation(currentCellPointer.Offset(rows: 2, columns: 0));
                        var fundaFieldsReference = _excelProxy.GetA1Notation(currentCellPointer.Offset(rows: 1, columns: 1));
                        var fromDateReference = _excelProxy.GetA1Notation(currentCellPointer.Offset(rows: 3, columns: 0));
                        var toDateReference = _excelProxy.GetA1Notation(currentCellPointer.Offset(rows: 4, columns: 0));
                        var sortTypeReference = _excelProxy.GetA1Notation(currentCellPointer.Offset(rows: 5, columns: 0));

                        // The formula is written one row below the anchor, to the left of the
                        // field list in the same row.
                        _excelProxy.SetText(currentCellPointer.Offset(rows: 1, columns: 0),
                            FormulaBuilder.BuildFundaFormula(fundaHeaderTextA1, fundaFormulaCPathCellSymbols, fundaFieldsReference, fromDateReference, toDateReference, sortTypeReference));

                        //Update values for next vertical location because the number of symbols has increased.
                        currentCellPointer = currentCellPointer.Offset(rows: 0, columns: fundaSymbols.Fields.ToArray().Count() + spaceBetweenFormulas + 1);
                        // Same rightward step as in the other inserts, using this entry's field
                        // count.
                        fundaHeaderText = currentCellPointer.Offset(rows: 0, columns: 0);
                        fundaSymbolsVertical = currentCellPointer.Offset(rows: 2, columns: 0);
                        fundaFieldsHorizontal = currentCellPointer.Offset(rows: 1, columns: 1);
                        fromDateCell = currentCellPointer.Offset(rows: 3, columns: 0);
                        toDateCell = currentCellPointer.Offset(rows: 4, columns: 0);
                        sortTypeCell = currentCellPointer.Offset(rows: 5, columns: 0);
                    }
                }

                //Forecast formulas
                if (contractPickerParameters.ForecastSymbols.Count > 0)
                {
                    // Vertical locations
                    var fundaHeaderText = currentCellPointer.Offset(rows: 0, columns: 0);
                    // Forecast blocks start at whatever anchor the funda loop left behind, so they
                    // follow the last funda block on the same rows; with no funda symbols they
                    // start at the original anchor.
                    var fundaSymbolsVertical = currentCellPointer.Offset(rows: 2, columns: 0);
                    var fundaFieldsHorizontal = currentCellPointer.Offset(rows: 1, columns: 1);
                    // Forecast blocks hold a forecast length in row 3 and the sort type in row 4
                    // in place of the two date cells.
                    var fundaForecastLength = currentCellPointer.Offset(rows: 3, columns: 0);
                    var sortTypeCell = currentCellPointer.Offset(rows: 4, columns: 0);

                    //Vertical locations depends on number of Forecast symbols
                    foreach (var forecastSymbols in contractPickerParameters.ForecastSymbols)
                    {
                        // Header, symbol and fields are placed exactly as in a funda block.
                        InsertHeader(fundaHeaderText, forecastSymbols.HeaderText);
                        InsertSymbolsVertical(fundaSymbolsVertical, new[] { forecastSymbols.Symbol });
                        InsertFieldsHorizontal(fundaFieldsHorizontal, forecastSymbols.Fields.ToArray());

                        //ForecastLength cancBe null, but control shoould not allow it.
                        if (contractPickerParameters.ForecastLength != null)
                            _excelProxy.SetText(fundaForecastLength, contractPickerParameters.ForecastLength.Value.ToString());

                        // Sort type moves up to row 4 because this layout has only one value row
                        // between the symbol and the sort type.
                        _excelProxy.SetText(sortTypeCell, contractPickerParameters.SortType);

                        var fundaHeaderTextA1 = _excelProxy.GetA1Notation(currentCellPointer.Offset(rows: 0, columns: 0));
                        var forecastFormulaCPathCellSymbols = _excelProxy.GetA1Notation(currentCellPointer.Offset(rows: 2, columns: 0));
                        var forecastFieldsReference = _excelProxy.GetA1Notation(currentCellPointer.Offset(rows: 1, columns: 1));
                        var forecastLengthReference = _excelProxy.GetA1Notation(currentCellPointer.Offset(rows: 3, columns: 0));
                        var sortTypeReference = _excelProxy.GetA1Notation(currentCellPointer.Offset(rows: 4, columns: 0));


                        // Forecast formula, like the funda formula, goes one row below the anchor
                        // and receives the header address as its first argument.
                        _excelProxy.SetText(currentCellPointer.Offset(rows: 1, columns: 0),
                            FormulaBuilder.BuildForecastFormula(fundaHeaderTextA1, forecastFormulaCPathCellSymbols, forecastFieldsReference, forecastLengthReference, sortTypeReference));

                        //Update values for next vertical location because the number of symbols has increased.
                        currentCellPointer = currentCellPointer.Offset(rows: 0, columns: forecastSymbols.Fields.ToArray().Count() + spaceBetweenFormulas + 1);
                        fundaHeaderText = currentCellPointer.Offset(rows: 0, columns: 0);
                        fundaSymbolsVertical = currentCellPointer.Offset(rows: 2, columns: 0);
                        fundaFieldsHorizontal = currentCellPointer.Offset(rows: 1, columns: 1);
                        fundaForecastLength = currentCellPointer.Offset(rows: 3, columns: 0);
                        sortTypeCell = currentCellPointer.Offset(rows: 4, columns: 0);
                    }
                }
            }
            catch (Exception e)
            {
                _jalnoTix.Exception("Xll: ExcelWriter.InsertFundaFormulasAtCurrentSelection() failed", e);
                throw;
            }

        }

        //new formula type = trade
        /// <summary>
        /// Creates and inserts a new formula for a Trade request on the current worksheet.
        /// </summary>
        public void InsertTradeFormulasAtCurrentSelection(TradeDataContractPickerParameters contractPickerParameters, CellPointer insertCellPointer)
        {
            try
            {
                // Trade layout: symbol in row 1, from in row 2, to in row 3 and sort type in row
                // 4, all in the anchor's column.
                var currentCellPointer = insertCellPointer ?? _excelProxy.GetCurrentCellPointer();
                var spaceBetweenFormulas = contractPickerParameters.SpaceBetweenFormulas;

                // Initial Vertical locations
                var tradeSymbolsVertical = currentCellPointer.Offset(rows: 1, columns: 0);
                var fromDateCell = currentCellPointer.Offset(rows: 2, columns: 0);
                var toDateCell = currentCellPointer.Offset(rows: 3, columns: 0);
                var sortTypeCell = currentCellPointer.Offset(rows: 4, columns: 0);

                //Vertical locations depends on number of symbols
                foreach (string symbol in contractPickerParameters.Symbols)
                {
                    InsertSymbolsVertical(tradeSymbolsVertical, new[] { symbol });
                    InsertFieldsHorizontal(currentCellPointer.Offset(rows: 0, columns: 1), contractPickerParameters.Fields.ToArray());

                    // With From null the from cell is not written.
                    if (contractPickerParameters.From != null)
                    {
                        // From is handled through its string form: if that parses as a date in the
                        // current culture it is written as an invariant-culture date, otherwise
                        // the string goes into the cell unchanged.
                        if (DateTime.TryParse(contractPickerParameters.From.ToString(), out DateTime foundDateTime))
                            InsertDate(fromDateCell, foundDateTime);
                        else
                            _excelProxy.SetText(fromDateCell, contractPickerParameters.From.ToString());
                    }

                    // ToDate works as in the history insert: written only when it has a value.
                    if (contractPickerParameters.ToDate.HasValue)
                        InsertDate(toDateCell, contractPickerParameters.ToDate.Value);

                    _excelProxy.SetText(sortTypeCell, contractPickerParameters.SortType);


                    var tradeSymbolsReference = _excelProxy.GetA1Notation(currentCellPointer.Offset(rows: 1, columns: 0));
                    var tradeFieldsReference = _excelProxy.GetA1Notation(currentCellPointer.Offset(rows: 0, columns: 1));
                    var fromDateReference = _excelProxy.GetA1Notation(currentCellPointer.Offset(rows: 2, columns: 0));
                    var toDateReference = _excelProxy.GetA1Notation(currentCellPointer.Offset(rows: 3, columns: 0));
                    var sortTypeReference = _excelProxy.GetA1Notation(currentCellPointer.Offset(rows: 4, columns: 0));

                    // Trade formula takes five references, symbols first and sort type last, and
                    // is written into the anchor cell.
                    _excelProxy.SetText(currentCellPointer, FormulaBuilder.BuildTradeFormula(tradeSymbolsReference,
                                                                                   tradeFieldsReference,
                                                                                   fromDateReference, toDateReference,
                                                                                   sortTypeReference));

                    //Update values for next vertical location because the number of symbols has increased.
                    currentCellPointer = currentCellPointer.Offset(rows: 0, columns: contractPickerParameters.Fields.ToArray().Count() + spaceBetweenFormulas + 1);

                    // Advances by the shared field count plus spacing plus one, so each trade
                    // block has the same width.
                    tradeSymbolsVertical = currentCellPointer.Offset(rows: 1, columns: 0);
                    fromDateCell = currentCellPointer.Offset(rows: 2, columns: 0);
                    toDateCell = currentCellPointer.Offset(rows: 3, columns: 0);
                    sortTypeCell = currentCellPointer.Offset(rows: 4, columns: 0);

                }
            }
            catch (Exception e)
            {
                _jalnoTix.Exception("Xll: ExcelWriter.InsertTradeFormulasAtCurrentSelection() failed", e);
                throw;
            }

        }

        #endregion

        #region Insert new formula

        /// <summary>
        /// Writes the symbols down one column from firstCell in a single SetValue call, as an n by
        /// 1 value array.
        /// </summary>
        public void InsertSymbolsVertical(CellPointer firstCell, string[] symbols)
        {
            // Rows match the number of symbols and there is one column: for symbols X and Y the
            // array is X in [0,0] and Y in [1,0].
            var data = new object[symbols.Length, 1];

            for (var i = 0; i < symbols.Length; i++)
            {
                data[i, 0] = symbols[i];
            }

            // Last cell is on the same sheet, n-1 rows below firstCell: from row 10 with 3 symbols
            // the range is rows 10 to 12.
            var lastCell = new CellPointer(firstCell.WorksheetId, firstCell.WorksheetName, firstCell.WorkbookName,
                                           firstCell.Row + symbols.Length - 1, firstCell.Column);

            var symbolRange = new RangePointer(firstCell, lastCell);
            // A null subscription id is passed because these cells are static labels, not output
            // for a data subscription.
            DoTheFill(null, symbolRange, data);
        }

        /// <summary>
        /// Horizontal counterpart of InsertSymbolsVertical: a 1 by n array written across one row.
        /// </summary>
        public void InsertFieldsHorizontal(CellPointer firstCell, string[] fields)
        {
            var data = new object[1, fields.Length];

            for (var i = 0; i < fields.Length; i++)
            {
                data[0, i] = fields[i];
            }

            // Last cell is n-1 columns to the right: from column 2 with 4 fields the range covers
            // columns 2 to 5.
            var lastCell = new CellPointer(firstCell.WorksheetId, firstCell.WorksheetName, firstCell.WorkbookName,
                                           firstCell.Row, firstCell.Column + fields.Length - 1);

            var fieldRange = new RangePointer(firstCell, lastCell);
            // Written with a null subscription id, like the symbol list.
            DoTheFill(null, fieldRange, data);
        }

        /// <summary>
        /// The date is written as text in invariant format, so 1 January 1900 becomes 01/01/1900
        /// 00:00:00 whatever the user's locale is.
        /// </summary>
        public void InsertDate(CellPointer cellPointer, DateTime dateTime)
        {
            _excelProxy.SetText(cellPointer, dateTime.ToString(CultureInfo.InvariantCulture));
        }

        // Insert header for a specific part of the funda formula
        public void InsertHeader(CellPointer cellPointer, string headerText)
        {
            // Header text is written into the cell unchanged.
            _excelProxy.SetText(cellPointer, headerText);
        }

        #endregion

        #region Fill range with data

        /// <summary>
        /// Updates the referenced range with the given data
        /// </summary>
        public void FillExcelReferenceWithData(Guid subscriptionId, RangePointer rangePointer, object[,] data)
        {
            // Public entry point for subscription data; it passes the caller's subscription id on
            // to the shared fill.
            DoTheFill(subscriptionId, rangePointer, data);
        }

        /// <summary>
        /// Shared by the static label writes, which pass null, and by subscription fills, which
        /// pass an id.
        /// </summary>
        private void DoTheFill(Guid? subscriptionId, RangePointer range, object[,] data)
        {
            _jalnoTix.Debug("DEBUG: FILL: " + range + ". Worksheet ID: " + range.UpperLeftCell.WorksheetId);
            // Array shape and range size both come from the caller; nothing here checks that they
            // match.
            _excelProxy.SetValue(subscriptionId, range, data);
        }

        #endregion

        #region Clear range cells

        /// <summary>
        /// Clears the symbol cells starting at the given cell
        /// </summary>
        public void ClearSymbols(CellPointer symbolsStartCell, int numberOfSymbols)
        {
            // Logs the start cell path and the count before clearing.
            _jalnoTix.Debug("XLL: ClearSymbols() symbol cellpath: " + symbolsStartCell.GetCellPath() +
                ", numberOfSymbols: " + numberOfSymbols);

            // Last cell is numberOfSymbols rows below the start cell: from row 5 with 3 symbols it
            // is row 8, so the cleared range spans rows 5 to 8.
            var lastCell = symbolsStartCell.Offset(numberOfSymbols, 0);

            var symbolRange = new RangePointer(symbolsStartCell, lastCell);

            _excelProxy.ClearRange(symbolRange);
        }

        public void ClearFields(CellPointer fieldsStartCell, int numberOfFields)
        {
            _jalnoTix.Debug("XLL: ClearFields() fields startcell: " + fieldsStartCell.GetCellPath() +
                ", number of fields: " + numberOfFields);

            // Offset is in columns: from column 3 with 2 fields the last cell is column 5, so
            // columns 3 to 5 are cleared.
            var lastCell = fieldsStartCell.Offset(0, numberOfFields);

            var fieldRange = new RangePointer(fieldsStartCell, lastCell);

            // Clearing goes through the proxy's range clear, as in ClearRange and ClearCell.
            _excelProxy.ClearRange(fieldRange);
        }

        public void ClearRange(RangePointer rangePointer)
        {
            _excelProxy.ClearRange(rangePointer);
        }

        public void ClearCell(CellPointer cellPointer)
        {
            // A single cell is cleared as a range whose two corners are the same cell.
            _excelProxy.ClearRange(new RangePointer(cellPointer, cellPointer));
        }

        #endregion

        #region Text cells

        public void InsertText(CellPointer cellPointer, string text)
        {
            _excelProxy.SetText(cellPointer, text);
        }

        #endregion

        #region Autofit

        /// <summary>
        /// Auto fits cell
        /// </summary>
        public void Autofit(CellPointer cellPointer)
        {
            _excelProxy.Autofit(cellPointer);
        }

        /// <summary>
        /// Auto fits range
        /// </summary>
        public void Autofit(RangePointer rangePointer)
        {
            _excelProxy.Autofit(rangePointer);
        }

        #endregion

        #region Clear Cells

        /// <summary>
        /// Unlike ClearRange, the proxy here also moves the cells below the range upward.
        /// </summary>
        public void ClearRangeAndShiftUp(RangePointer rangeToClear)
        {
            _jalnoTix.Debug("XLL: ExcelWriter ClearRangeAndShiftUp " + rangeToClear);
            // The debug lines before and after the call show in the log whether the proxy call
            // returned.
            _excelProxy.ClearRangeAndShiftUp(rangeToClear);
            _jalnoTix.Debug("XLL: ExcelWriter clear range and shift up done");
        }

        #endregion

        #region Exit edit mode

        /// <summary>
        /// Force exit the Excel edit mode.
        /// </summary>
        public void ExitEditMode()
        {
            // Forwarded straight to the proxy; the cell's edit mode is ended there.
            _excelProxy.ExitEditMode();
        }

        #endregion

        #region Insert "extra rows" one by one

        /// <summary>
        /// Inserts rows and columns and shifts empty cells downwards
        /// </summary>
        public void InsertEmptyCellsAndShiftDown(CellPointer leftCellPointer, int numberOfRows, int numberOfColumns)
        {
            // Info log entries before and after the insert show the row and column counts and
            // whether the insert finished.
            _jalnoTix.Info("XLL: ExcelWriter Inserting " + numberOfRows + " new row(s) and " + numberOfColumns + " column(s) to " + leftCellPointer);
            _excelProxy.InsertEmptyCellsAndShiftDown(leftCellPointer, numberOfRows, numberOfColumns);
            _jalnoTix.Info("XLL: ExcelWriter row insert done");
        }

        #endregion

        #region Stopping subscriptions

        public void StopSubscription(CellPointer formaulaCellPointer)
        {
            // The formula cell's current value is read and written back as text, so the cell keeps
            // its last value and the formula is replaced.
            var cellValue = _excelProxy.GetValue(formaulaCellPointer);
            _excelProxy.SetText(formaulaCellPointer, cellValue);
        }

        #endregion
    }
}
