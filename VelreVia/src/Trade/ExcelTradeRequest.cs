/*
 * Turns a trade formula in a worksheet cell into a trade subscription. The constructor records the
 * cells that hold the symbol, the field-name row, the From value, the to-date and the sort order,
 * and places the output block one row under the field names. GetAdditionalFormulaCells has to run
 * first, because it fills Fields, which the argument, range and field checks all read.
 * ReadArgumentsAsStrings then sets _fixedNumberLimit, which decides whether From means a start
 * date or a fixed number of trades, and so shapes GetFullRange, EstimateFullValueRange and
 * ScanExcelSheetForValues. ToSubscription seeds a TradeCache from rows already on the sheet before
 * it builds the TradeEntity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using VelreVia.Excel;
using VelreVia.Requests;
using SOLRIMEX.ServiceLayer.Trade;

namespace VelreVia.Trade
{
    public class ExcelTradeRequest : ExcelRequest
    {
        private readonly IReadFromExcel _excelReader;
        private readonly ITradeRequestValidator _tradeRequestValidator;

        public CellPointer FieldsStartCellPointer { get; private set; }
        public IExcelFunctionParameter SymbolParameter { get; private set; }
        public CellPointer FromCellPointer { get; private set; }
        public CellPointer DateToCellPointer { get; private set; }
        public IExcelFunctionParameter SortOrderParameter { get; private set; }

        public List<ExcelCellWithValue> Fields { get; set; }
        /// <summary>
        /// -1 while From holds a date; otherwise the count taken from the digits of a 'T' value, so
        /// 'T15' gives 15. Only ReadArgumentsAsStrings sets it, so the range methods see -1 until
        /// that method has run.
        /// </summary>
        private int _fixedNumberLimit = -1;

        /// <summary>
        /// The base receives null and empty function text; FunctionText and InsertPosition are then
        /// filled in from the worksheet and the field row.
        /// </summary>
        public ExcelTradeRequest(int requestId, CellPointer functionCell, CellPointer fieldsStartCellPointer,
            IExcelFunctionParameter symbolParameter, CellPointer fromCellPointer, CellPointer dateToCellPointer,
            IExcelFunctionParameter sortOrderParameter, IReadFromExcel excelReader, ITradeRequestValidator tradeRequestValidator) 
            : base(requestId, null,functionCell, "")
        {
            _excelReader = excelReader;
            _tradeRequestValidator = tradeRequestValidator;
            FieldsStartCellPointer = fieldsStartCellPointer;
            SymbolParameter = symbolParameter;
            FromCellPointer = fromCellPointer;
            DateToCellPointer = dateToCellPointer;
            SortOrderParameter = sortOrderParameter;

            // Reads the formula from the sheet, so this constructor can throw when the cell cannot
            // be read.
            FunctionText = _excelReader.ReadCellFormula(FunctionCell);
            // The output starts one row under the field-name row, in its first column: field names
            // in row 5 put the first trade row in row 6.
            InsertPosition = new CellPointer(FunctionCell.WorksheetId, FunctionCell.WorksheetName,
                FunctionCell.WorkbookName, FieldsStartCellPointer.Row + 1,FieldsStartCellPointer.Column);
        }

        public override List<MonitorElement> GetAdditionalFormulaCells()
        {
            // Field names are read rightward from FieldsStartCellPointer. The reader also reports
            // one extra cell, which is returned as a BlankField element after one Field element
            // per field cell.
            Fields = _excelReader.ReadFieldsHorizontally(FieldsStartCellPointer, out var blankableField);
            var monitorElements = Fields.ConvertAll(c => new MonitorElement(c.CellPointer, RequestId, MonitorElementType.Field));
            monitorElements.Add(new MonitorElement(blankableField, RequestId, MonitorElementType.BlankField));
            return monitorElements;
        }
        
        /// <summary>
        /// Reads the symbol, the fields, the from value, the to date and the sort order from the worksheet
        /// </summary>
        /// <returns></returns>
        public override ArgumentValueStrings ReadArgumentsAsStrings()
        {

            var symbol = SymbolParameter.GetParameterValue();

            // Validate 3rd value
            string from;
            // The From cell is first read as an OLE Automation date number and rewritten as a date
            // string in the current culture, which DateTime.TryParse reads back later. A bare
            // number such as 15 is taken as a date serial, so a trade count needs the 'T' prefix.
            try
            {
                from = DateTime.FromOADate(double.Parse(_excelReader.ReadCellValue(FromCellPointer)))
                    .ToString(System.Globalization.CultureInfo.CurrentCulture);
                _fixedNumberLimit = -1;
            }
            catch (Exception)
            {
                from = _excelReader.ReadCellValue(FromCellPointer);
                // The prefix check is case-sensitive: 'T25' is a count of 25, while 't25' or '25x'
                // return an error result instead of arguments.
                if (!from.StartsWith("T"))
                {
                    return new TradeArgumentValueStrings { Error = "Error: Third parameter must either contain a valid date or an interger starting with the letter 'T'" };
                }
                // 'T1,500' becomes 1500; a lone 'T' gives 0.
                _fixedNumberLimit = CleanStringOfNonDigits(from);
            }
            var to = _excelReader.ReadCellValue(DateToCellPointer);
            var sortOrder = SortOrderParameter.GetParameterValue();
            // A missing sort order becomes empty text, which the validator rejects. Any other
            // value is lowercased here.
            if (string.IsNullOrEmpty(sortOrder))
            {
                sortOrder = "";
            }
            // Fields must already have been set by GetAdditionalFormulaCells. From carries either
            // the culture date string or the raw 'T' text, while ToDate stays the raw cell text.
            return new TradeArgumentValueStrings{Symbol = symbol, Fields = Fields.Select(value => value.Text).ToList(),
                From = from, ToDate = to, SortOrder = sortOrder.ToLower()};

        }

        /// <summary>
        /// Strips every non-digit and parses what is left. Null, empty or digit-free input gives 0,
        /// and so does a digit string too large for int, because TryParse leaves 0 when it fails.
        /// </summary>
        private int CleanStringOfNonDigits(string s)
        {
            if (string.IsNullOrEmpty(s))
                return 0;

            var rgx = new Regex("[^\\d]+");
            var value = rgx.Replace(s, "");
            if (string.IsNullOrEmpty(value))
                return 0;

            int.TryParse(value, out var beforeComma);
            return beforeComma;
        }

        /// <summary>
        /// The cast expects the TradeArgumentValueStrings produced by ReadArgumentsAsStrings.
        /// </summary>
        public override bool Validate(ArgumentValueStrings argumentValueStrings, out string invalidMessage)
        {
            return _tradeRequestValidator.Validate((TradeArgumentValueStrings) argumentValueStrings, out invalidMessage);
        }

        /// <summary>
        /// Determine if the formula is behaved correctly
        /// </summary>
        /// <returns></returns>
        public override bool ValidateFormula()
        {
            // A formula whose own cell is also one of its input cells is rejected. Symbol and sort
            // order are compared only when they are CellPointerParameter instances.
            if (SymbolParameter is CellPointerParameter && FunctionCell.GetCellPath() == ((CellPointerParameter)SymbolParameter).GetCellPath())
                return false;
            if (SortOrderParameter is CellPointerParameter && FunctionCell.GetCellPath() == ((CellPointerParameter)SortOrderParameter).GetCellPath())
                return false;
            if (FunctionCell.GetCellPath() == FromCellPointer.GetCellPath()
                || FunctionCell.GetCellPath() == DateToCellPointer.GetCellPath() || FunctionCell.GetCellPath() == FieldsStartCellPointer.GetCellPath())
                return false;
            return true;
        }

        public override Subscription ToSubscription(ArgumentValueStrings argumentValueStrings, DateTime? latestUpdateInWorksheet, RangePointer fullValueRange, bool newRequest)
        {
            var tradeArgumentValueStrings = (TradeArgumentValueStrings) argumentValueStrings;
            

            object from = tradeArgumentValueStrings.From;
            DateTime? to = null;
            TradeCache tradeCache;
            DateTime fromTime = default(DateTime);
            var isDate = false;
            // From is tried as a date in the current culture. A date starts an empty TradeCache,
            // while the 'T' form sizes the cache from its digits, so 'T15' gives new
            // TradeCache(15).
            if (from != null && DateTime.TryParse(from.ToString(), out fromTime))
            {
                isDate = true;
                tradeCache = new TradeCache();
            }
            else
            {
                tradeCache = new TradeCache(CleanNonDigitCharacters(from)); 
            }

            DateTime? latestModified = null;
            // The latest-modified time is read from the sheet only for a new request; otherwise
            // latestModified stays null in the TradeEntity.
            if (newRequest)
            {
                latestModified = GetLatestModifiedTimeFromWorksheet();
            }
            

            if (!string.IsNullOrEmpty(tradeArgumentValueStrings.ToDate))
            {
                // ToDate is still the raw OADate text of the to-date cell, so it is parsed as a
                // number, not as a date string.
                to = DateTime.FromOADate(double.Parse(tradeArgumentValueStrings.ToDate));
            }

            var valuesOutOfFromToDateScope = false;
            var insertPosition = InsertPosition;
            // When a latest update is known, the rows already written under the fields are read
            // back into the cache before the subscription starts.
            if (latestUpdateInWorksheet != null)
            {
                // The request already exists on the worksheet, so lets read the values and updated the trade cache
                var selectValuesRangePointer = ScanExcelSheetForValues();
                var values = _excelReader.GetValues(selectValuesRangePointer);
                if (values != null)
                {
                    // The values array is indexed from 1 in both dimensions, as the loops below
                    // show, so each zero-based field index is shifted by one: tradeid as the third
                    // field reads column 3.
                    var tradeIdIndex = Fields.FindIndex(value => value.Text.ToLower() == "tradeid") + 1; // Start at 1
                    var tradingTimeIndex = Fields.FindIndex(value => value.Text.ToLower() == "tradingtime") + 1; // Start at 1

                    for (var row = 1; row <= values.GetLength(0); row++)
                    {
                        var tradeIdValue = values[row, tradeIdIndex];
                        // Rows that lack either the trade id or the trading time are skipped and
                        // never reach the cache.
                        if (tradeIdValue == null)
                            continue;

                        var tradingTimeValue = values[row, tradingTimeIndex];
                        if (tradingTimeValue == null)
                            continue;

                        // Decimal point and exponent are allowed, so '1.5E+3' parses to 1500,
                        // while an id with a fractional part such as '12.5' throws.
                        var tradeId = long.Parse(tradeIdValue.ToString(), System.Globalization.NumberStyles.AllowDecimalPoint | System.Globalization.NumberStyles.AllowExponent);
                        var tradingTime = DateTime.FromOADate(double.Parse(tradingTimeValue.ToString()));
                        // Each row is copied into a zero-based array of all its columns, so
                        // values[2,1..4] becomes temp[0..3].
                        var temp = new object[values.GetLength(1)];
                        for (var column = 1; column <= values.GetLength(1); column++)
                        {
                            temp[column - 1] = values[row, column];
                        }
                        // Update or add with a list of valiues of each parameter
                        tradeCache.AddOrUpdate(tradeId, tradingTime, temp);
                    }
                }

                // The cache is filtered by the from and to dates only in date mode. The flag that
                // Filter returns goes to the subscription as valuesOutOfFromToDateScope.
                if (isDate)
                {
                    valuesOutOfFromToDateScope = tradeCache.Filter(fromTime, to);
                }
            }
            // One new Guid identifies both the TradeEntity and the TradeSubscription.
            var subscriptionGuid = Guid.NewGuid();
            var tradeEntity = new TradeEntity(subscriptionGuid, tradeArgumentValueStrings.Symbol, tradeArgumentValueStrings.Fields, from, to, tradeArgumentValueStrings.SortOrder, latestModified, tradeCache);
            return new TradeSubscription(RequestId, subscriptionGuid, FunctionCell, insertPosition,
                tradeEntity, fullValueRange, valuesOutOfFromToDateScope);
        }

        /// <summary>
        /// Unlike CleanStringOfNonDigits, this uses Convert.ToInt32, so digits beyond int range
        /// throw OverflowException instead of giving 0; digit-free text gives 0.
        /// </summary>
        private int CleanNonDigitCharacters(object value)
        {
            var rgx = new Regex("[^\\d]+");
            var digitValue = rgx.Replace(value.ToString(), "");
            if (string.IsNullOrEmpty(digitValue))
                return 0;
            return Convert.ToInt32(digitValue);
        }

        public override ComposedRange GetFullRange()
        {
            // Add all the components that occupies the function
            var composedRange = new ComposedRange();
            // Symbol and sort-order cells are part of the range only when they are
            // CellPointerParameter instances.
            if (SymbolParameter is CellPointerParameter)
                composedRange.Add(((CellPointerParameter) SymbolParameter).GetRangePointer());
            composedRange.Add(new RangePointer(FunctionCell, FunctionCell));
            composedRange.Add(GetFieldsRangePointer());
            composedRange.Add(GetFromDateRangePointer());
            composedRange.Add(GetToDateRangePointer());
            if (SortOrderParameter is CellPointerParameter)
                composedRange.Add(((CellPointerParameter) SortOrderParameter).GetRangePointer());

            // Add fullvaluerange if we're in fixed tradecount mode
            var fullValueRange = EstimateFullValueRange();
            if (fullValueRange != null)
                composedRange.Add(fullValueRange);

            return composedRange;

        }
        
        /// <summary>
        /// Spans the first to the last field cell; Enumerable.First throws when Fields is empty.
        /// </summary>
        private RangePointer GetFieldsRangePointer()
        {
            var start = Fields.First().CellPointer;
            var end = Fields.Last().CellPointer;
            return new RangePointer(start, end);
        }

        private RangePointer GetFromDateRangePointer()
        {

            return new RangePointer(FromCellPointer, FromCellPointer);
        }

        private RangePointer GetToDateRangePointer()
        {
            return new RangePointer(DateToCellPointer, DateToCellPointer);
        }

        /// <summary>
        /// Returns a list containing all the cellpointer related to this request
        /// </summary>
        /// <returns></returns>
        public override List<MonitorElement> GetUsedCells()
        {
            // Field-name cells are not included here; GetAdditionalFormulaCells supplies them.
            var usedCells = new List<MonitorElement>();
            usedCells.Add(new MonitorElement(FunctionCell, RequestId, MonitorElementType.Formula));

            if (SymbolParameter is CellPointerParameter)
            {
                var p = (CellPointerParameter) SymbolParameter;
                usedCells.Add(new MonitorElement(p.GetCellPointer(), RequestId, MonitorElementType.Symbol));
            }
            usedCells.Add(new MonitorElement(FromCellPointer, RequestId, MonitorElementType.FromDate));
            usedCells.Add(new MonitorElement(DateToCellPointer, RequestId, MonitorElementType.ToDate));

            if (SortOrderParameter is CellPointerParameter)
            {
                var p = (CellPointerParameter) SortOrderParameter;
                usedCells.Add(new MonitorElement(p.GetCellPointer(), RequestId, MonitorElementType.SortOrder));
            }

            return usedCells;
        }

        public override RangePointer EstimateFullValueRange()
        {
            // E.g: #tradecount = 15
            if (_fixedNumberLimit > 0)
            {
                return new RangePointer(InsertPosition,
                    InsertPosition.Offset(_fixedNumberLimit - 1, Fields.Count - 1));
            }
            return null;
        }

        public override bool ValidateMandatoryFields(out string missingFields)
        {
            // get index for tradingtime, tradeid and latestmodified
            var trandingTimeIndex = Fields.FindIndex(value => value.Text.ToLower() == "tradingtime");
            var tradeIdIndex = Fields.FindIndex(value => value.Text.ToLower() == "tradeid");
            var latestModifiedTimeIdIndex = Fields.FindIndex(value => value.Text.ToLower() == "latestmodified");

            if (trandingTimeIndex == -1)
            {
                missingFields = "tradingtime";
                return false;
            }

            if (tradeIdIndex == -1)
            {
                missingFields = "tradeid";
                return false;
            }

            if (latestModifiedTimeIdIndex == -1)
            {
                missingFields = "latestmodified";
                return false;
            }

            missingFields = "";
            return true;
        }

        public override DateTime? GetLatestUpdateFromWorksheet()
        {
            // Looks in the tradingtime column from the first output row and returns its highest
            // value converted from an OLE Automation date. Text that does not parse as a number
            // yields null instead of an exception.
            var tradingTimeIndex = Fields.FindIndex(value => value.Text.ToLower() == "tradingtime");
            var tradingTimeCellPointer = new CellPointer(FunctionCell.WorksheetId,FunctionCell.WorksheetName,FunctionCell.WorkbookName,InsertPosition.Row,InsertPosition.Column + tradingTimeIndex);
            tradingTimeCellPointer.SheetIntPtr = FunctionCell.SheetIntPtr; // Needs this, else we need to find it somewhere else

            var value = _excelReader.ReadHighestValueInColumn(tradingTimeCellPointer);

            if (value != null)
            {
                DateTime? time = null;
                try
                {
                    time = DateTime.FromOADate(double.Parse(value.Text));
                }
                catch
                {

                }
                return time;
            }
            return null;
        }

        private DateTime? GetLatestModifiedTimeFromWorksheet()
        {
            // Works the same way as GetLatestUpdateFromWorksheet, but on the latestmodified
            // column; ToSubscription calls it only for new requests.
            var latestModifiedTimeIndex = Fields.FindIndex(value => value.Text.ToLower() == "latestmodified");
            var latestModifiedTimeCellPointer = new CellPointer(FunctionCell.WorksheetId, FunctionCell.WorksheetName,
                FunctionCell.WorkbookName, InsertPosition.Row, InsertPosition.Column + latestModifiedTimeIndex);
            latestModifiedTimeCellPointer.SheetIntPtr =
                FunctionCell.SheetIntPtr; // Needs this, else we need to find it somewhere else

            var value = _excelReader.ReadHighestValueInColumn(latestModifiedTimeCellPointer);

            if (value != null)
            {
                DateTime? time = null;
                try
                {
                    time = DateTime.FromOADate(double.Parse(value.Text));
                }
                catch (Exception)
                {

                }

                return time;
            }
            return null;
        }

        public override bool IsComplete(ArgumentValueStrings argumentValueStrings, DateTime latestUpdateInWorksheet)
        {
            var tradeArgumentValueStrings = (TradeArgumentValueStrings) argumentValueStrings;
            // A request counts as complete only when a to-date is given and the sheet's latest
            // update has reached it; without a to-date it is never complete.
            if (!string.IsNullOrEmpty(tradeArgumentValueStrings.ToDate))
            {
                var toDate = DateTime.FromOADate(double.Parse(tradeArgumentValueStrings.ToDate));
                if (latestUpdateInWorksheet >= toDate)
                    return true;
            }

            return false;
        }

        public override RangePointer ScanExcelSheetForValues()
        {
            // With a fixed number of trades that many rows are selected, else the rows down to the last tradingtime value
            if (_fixedNumberLimit == -1)
            {
                // In date mode, the range runs from InsertPosition down to the last filled
                // tradingtime cell and across to the last field column. It is null when no field
                // is named tradingtime or the reader finds no last cell.
                var firstCellPointer = GetFirstTradingTimeCellPointer();
                if (firstCellPointer != null)
                {
                    var fieldsLastCellPointer = InsertPosition.Offset(0, Fields.Count - 1);
                    var endCellpointer = _excelReader.GetLastCellWithValueInColumn(firstCellPointer);
                    if (endCellpointer != null)
                    {
                        var to = new CellPointer(firstCellPointer.WorksheetId, firstCellPointer.WorksheetName, firstCellPointer.WorkbookName, endCellpointer.Row, fieldsLastCellPointer.Column);
                        return new RangePointer(InsertPosition, to);
                    }
                    
                }
            }
            else
            {
                // 'T15' with 4 fields selects 15 rows by 4 columns, the same block that
                // EstimateFullValueRange gives.
                return new RangePointer(InsertPosition, InsertPosition.Offset(_fixedNumberLimit - 1, Fields.Count - 1));    
            }
           
            return null;
        }

        private CellPointer GetFirstTradingTimeCellPointer()
        {
            // Returns the first output-row cell under the tradingtime field, or null when no field
            // has that name (case-insensitive).
            var index = Fields.FindIndex(value => value.Text.ToLower() == "tradingtime");
            if (index > -1)
                return new CellPointer(FunctionCell.WorksheetId, FunctionCell.WorksheetName,FunctionCell.WorkbookName,InsertPosition.Row, InsertPosition.Column + index);
            return null;
        }
    }
}
