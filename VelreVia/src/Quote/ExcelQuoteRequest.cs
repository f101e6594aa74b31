/*
 * Describes one quote request on a worksheet: a formula cell, a column of symbols read downward
 * from one start cell, and a row of fields read rightward from another. GetAdditionalFormulaCells
 * must run first, because it loads both lists into fields that the range, dimension, argument and
 * subscription methods all read. ReadArgumentsAsStrings then turns the lists into uppercased
 * symbols and raw field texts. It also sets the insert position where the symbol row meets the
 * field column. Validate checks those strings, and ToSubscription wraps them in a quote entity,
 * while the range methods size a symbols-by-fields grid from the two start cells.
 */
using JalnoTix.Interfaces;
using VelreVia.Excel;
using VelreVia.Properties;
using VelreVia.Requests;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using SOLRIMEX.ServiceLayer;
using SOLRIMEX.ServiceLayer.Quote;

namespace VelreVia.Quote
{
    public class ExcelQuoteRequest : ExcelRequest
    {
        private readonly IReadFromExcel _excelReader;
        private readonly IJalnoTix _jalnoTix;
        /// <summary>
        /// Set by the reader as an out value in GetAdditionalFormulaCells to the blank cell it
        /// reports after the symbol column; the blank field pointer works the same way for the
        /// field row.
        /// </summary>
        private CellPointer _blankSymbolCellPointer;
        private CellPointer _blankFieldCellPointer;
        /// <summary>
        /// Null until GetAdditionalFormulaCells runs; every later method that reads Count on these
        /// lists depends on that call.
        /// </summary>
        private List<ExcelCellWithValue> _symbols;
        private List<ExcelCellWithValue> _fields;

        public CellPointer SymbolStartCell { get; private set; }
        public CellPointer FieldsStartCell { get; private set; }


        public ExcelQuoteRequest(int requestId, CellPointer functionCellPointer, CellPointer symbolCellPointer, CellPointer fieldCellPointer, IReadFromExcel excelReader, IJalnoTix jalnoTix)
            : base(requestId, null, functionCellPointer, "")
        {
            _excelReader = excelReader;
            _jalnoTix = jalnoTix;
            SymbolStartCell = symbolCellPointer;
            FieldsStartCell = fieldCellPointer;
            // The formula text is read once, here, so the reader must already be able to access
            // the function cell when the request is built.
            FunctionText = _excelReader.ReadCellFormula(FunctionCell);
        }

        public override List<MonitorElement> GetAdditionalFormulaCells()
        {
            // Both lists are re-read on every call, so ranges and dimensions computed earlier go
            // stale if the cells changed in between.
            _symbols = _excelReader.ReadSymbolsVerticallyUntilBlank(SymbolStartCell, out _blankSymbolCellPointer);
            _fields = _excelReader.ReadFieldsHorizontally(FieldsStartCell, out _blankFieldCellPointer);

            var fields = _fields.ConvertAll(c => new MonitorElement(c.CellPointer, RequestId, MonitorElementType.Field));
            // The result order is symbols, then fields, then the blank field cell and the blank
            // symbol cell, each tagged with this request's id and its element type.
            var symbols = _symbols.ConvertAll(c => new MonitorElement(c.CellPointer, RequestId, MonitorElementType.Symbol)).Concat(fields).ToList();
            symbols.Add(new MonitorElement(_blankFieldCellPointer, RequestId, MonitorElementType.BlankField));
            symbols.Add(new MonitorElement(_blankSymbolCellPointer, RequestId, MonitorElementType.BlankSymbol));
            return symbols;
        }

        public RangePointer GetSymbolsRangePointer()
        {
            // With no symbols, null is returned rather than a one-cell range, so callers must
            // handle null; the fields version below behaves the same.
            if (_symbols.Count == 0)
            {
                return null;
            }

            var firstSymbol = _symbols.First().CellPointer;
            var lastSymbol = _symbols.Last().CellPointer;
            return new RangePointer(firstSymbol, lastSymbol);
        }

        public RangePointer GetFieldsRangePointer()
        {
            if (_fields.Count == 0)
            {
                return null;
            }

            var firstField = _fields.First().CellPointer;
            var lastField = _fields.Last().CellPointer;
            return new RangePointer(firstField, lastField);
        }

        public override ArgumentValueStrings ReadArgumentsAsStrings()
        {
            var argumentValueStrings = new QuoteArgumentValueStrings();
            // Row comes from the symbol start and column from the field start: symbols from row 3,
            // column 1 and fields from row 2, column 2 give row 3, column 2, the top-left value
            // cell.
            InsertPosition = new CellPointer(SymbolStartCell.WorksheetId, SymbolStartCell.WorksheetName, SymbolStartCell.WorkbookName, SymbolStartCell.Row, FieldsStartCell.Column);

            argumentValueStrings.Symbols = _symbols.Select(value => value.Text.ToUpper()).ToList();
            argumentValueStrings.Fields = _fields.Select(value => value.Text).ToList();
            // Fields must sit on a row above the first symbol; an equal or lower row sets Error,
            // which Validate reports before any other check.
            if (SymbolStartCell.Row <= FieldsStartCell.Row)
            {
                argumentValueStrings.Error = "Error: Fields must be placed higher than symbols";
            }

            return argumentValueStrings;
        }


        public override bool Validate(ArgumentValueStrings argumentValueStrings, out string invalidMessage)
        {
            if (!string.IsNullOrEmpty(argumentValueStrings.Error))
            {
                invalidMessage = argumentValueStrings.Error;
                return false;
            }

            // The cast runs only after the Error check, and it throws if another
            // ArgumentValueStrings subtype is passed.
            var quoteArgumentValueStrings = (QuoteArgumentValueStrings)argumentValueStrings;
            // Checks run in order: the stored error, then either list empty, then more than 100
            // symbols; the field count has no upper limit here.
            if (quoteArgumentValueStrings.Symbols.Count <= 0 || quoteArgumentValueStrings.Fields.Count <= 0)
            {
                invalidMessage = "Fields and symbol can not be empty";
                return false;
            }

            if (quoteArgumentValueStrings.Symbols.Count() > 100)
            {
                invalidMessage = "Exceeded maximum number of symbols of 100";
                return false;
            }

            invalidMessage = "";
            return true;
        }

        public override bool ValidateFormula()
        {
            // Fails when any two of the formula, symbol start and field start cells share a cell
            // path.
            if (FunctionCell.GetCellPath() == SymbolStartCell.GetCellPath() ||
                FunctionCell.GetCellPath() == FieldsStartCell.GetCellPath() ||
                SymbolStartCell.GetCellPath() == FieldsStartCell.GetCellPath())
            {
                return false;
            }
            return true;
        }

        public override Subscription ToSubscription(ArgumentValueStrings argumentValueStrings, DateTime? latestUpdateInWorksheet, RangePointer fullValueRange, bool newRequest) //quote
        {
            var qArgumentValueStrings = (QuoteArgumentValueStrings)argumentValueStrings;
            // A new Guid is made on each call and given to both the quote entity and the
            // subscription.
            var subscriptionGuid = Guid.NewGuid();
            var quoteEntity = new QuoteEntity(subscriptionGuid, qArgumentValueStrings.Symbols, qArgumentValueStrings.Fields);
            return new QuoteSubscription(RequestId, subscriptionGuid, FunctionCell, InsertPosition, quoteEntity, fullValueRange, false);
        }

        public override List<MonitorElement> GetUsedCells()
        {
            // Only the formula cell is reported here; the symbol and field cells come from
            // GetAdditionalFormulaCells.
            return new List<MonitorElement> {new MonitorElement(FunctionCell, RequestId, MonitorElementType.Formula)};
        }

        public TableDimensions CalculateTableDimensions()
        {
            return new TableDimensions(_symbols.Count, _fields.Count);
        }

        public override ComposedRange GetFullRange()
        {
            // Counts become offsets from the start cells: n items reach n-1 cells past the start,
            // and an empty list counts like one item. With the formula at row 1, column 1, symbols
            // from row 3, fields from column 2, 3 symbols and 2 fields, the corner is row 5,
            // column 3.
            int symbolCount = _symbols.Count > 0 ? _symbols.Count-1 : 0;
            int fieldCount = _fields.Count > 0 ? _fields.Count-1 : 0;
            var bottomRight = new CellPointer(FunctionCell.WorksheetId, FunctionCell.WorksheetName, FunctionCell.WorkbookName, SymbolStartCell.Row + symbolCount, FieldsStartCell.Column + fieldCount);
            var fullRange = new RangePointer(FunctionCell, bottomRight);
            _jalnoTix.Debug("FullRange for request " + RequestId + ": " + fullRange);
            var composedRange = new ComposedRange();
            composedRange.Add(fullRange);
            return composedRange;
        }

        public ComposedRange GetRangesUsedByFormula()
        {
            ComposedRange result = new ComposedRange();
            var topRightSymbol = SymbolStartCell;
            int amountSymbols = _symbols.Count > 0 ? _symbols.Count-1 : 0;
            int amountfields = _fields.Count > 0 ? _fields.Count-1 : 0;
            // Builds two ranges with the same n-1 rule: the symbol column downward from its start
            // cell, and the field row rightward from its start cell.
            var bottomLeft = new CellPointer(SymbolStartCell.WorksheetId, SymbolStartCell.WorksheetName, SymbolStartCell.WorkbookName, SymbolStartCell.Row + amountSymbols, SymbolStartCell.Column);
            var rangeSymbols = new RangePointer(topRightSymbol, bottomLeft);
            
            var topRightFields = FieldsStartCell;
            var bottomLeftFields = new CellPointer(FieldsStartCell.WorksheetId, FieldsStartCell.WorksheetName, FieldsStartCell.WorkbookName, FieldsStartCell.Row, FieldsStartCell.Column+amountfields);
            var rangeFields = new RangePointer(topRightFields, bottomLeftFields);
            
            result.Add(rangeSymbols);
            result.Add(rangeFields);
            return result;

        }

        public override RangePointer EstimateFullValueRange()
        {
            int amountSymbols = _symbols.Count > 0 ? _symbols.Count - 1 : 0;
            int amountfields = _fields.Count > 0 ? _fields.Count - 1 : 0;
            var lastValueCell = new CellPointer(FunctionCell.WorksheetId, FunctionCell.WorksheetName, FunctionCell.WorkbookName,
                    SymbolStartCell.Row + amountSymbols, FieldsStartCell.Column + amountfields);
            // Starts at InsertPosition, which ReadArgumentsAsStrings sets; with the GetFullRange
            // example this covers row 3, column 2 to row 5, column 3, a 3 by 2 value grid.
            RangePointer estimatedRange = new RangePointer(InsertPosition, lastValueCell);

            _jalnoTix.Debug("Estimated value range for request " + RequestId + ": " + estimatedRange);
            return estimatedRange;
        }

        public override bool ValidateMandatoryFields(out string missingFields)
        {
            // Always passes with an empty message; quote requests rely on Validate alone.
            missingFields = "";
            return true;
        }

        public override DateTime? GetLatestUpdateFromWorksheet()
        {
            return null;
        }

        public override bool IsComplete(ArgumentValueStrings argumentValueStrings, DateTime latestUpdateInWorksheet)
        {
            // Always false, so this check never reports a quote request as complete.
            return false;
        }

        public override RangePointer ScanExcelSheetForValues()
        {
            // No sheet scan happens; the range estimated from the start cells and list counts is
            // returned instead.
            return EstimateFullValueRange();
        }
    }
}
