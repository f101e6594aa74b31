/*
 * Describes one forecast formula on a worksheet: which cells hold the symbol, field names, header
 * text, forecast length and sort order, and where the results go. The constructor reads the
 * formula text and places the insert position one row below the first field cell. Calls depend on
 * order: GetAdditionalFormulaCells fills Fields and ReadArgumentsAsStrings sets the parsed
 * forecast length, and the range, validation and table-size methods read both. ToSubscription
 * turns the argument strings into a ForecastSubscription with a fresh guid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalnoTix.Interfaces;
using VelreVia.Excel;
using VelreVia.Requests;
using SOLRIMEX.ServiceLayer.Forecast;


namespace VelreVia.Forecast
{
    public class ExcelForecastRequest : ExcelRequest
    {
        readonly IReadFromExcel _excelReader;
        readonly IJalnoTix _jalnoTix;
        readonly IForecastRequestValidator _forecastRequestValidator;

        /// <summary>
        /// Parsed forecast length, set by ReadArgumentsAsStrings; it stays 0 until then, or when
        /// the cell text is not an integer.
        /// </summary>
        int _forecastLength;
        public CellPointer FieldsStartCellPointer { get; private set; }
        public IExcelFunctionParameter SymbolParameter { get; private set; }
        public IExcelFunctionParameter SortOrderParameter { get; private set; }
        public CellPointer HeaderTextCellPointer { get; private set; }
        public CellPointer ForecastLengthCellPointer { get; private set; }
        /// <summary>
        /// Header field cells read left to right from FieldsStartCellPointer; null until
        /// GetAdditionalFormulaCells runs.
        /// </summary>
        public List<ExcelCellWithValue> Fields { get; private set; }

        public ExcelForecastRequest(int requestId, 
            CellPointer functionCell, 
            IExcelFunctionParameter symbolArgument, 
            CellPointer fieldsStartCellPointer,
            CellPointer headerTextCellPointer,
            CellPointer forecastLengthCellPointer,
            IExcelFunctionParameter sortOrderParameter,
            IReadFromExcel excelReader,
            IJalnoTix jalnoTix, 
            IForecastRequestValidator forecastRequestValidator) : base(requestId, null, functionCell, "")
        {
            _excelReader = excelReader;
            _jalnoTix = jalnoTix;
            _forecastRequestValidator = forecastRequestValidator;
            FieldsStartCellPointer = fieldsStartCellPointer;
            SymbolParameter = symbolArgument;
            SortOrderParameter = sortOrderParameter;
            HeaderTextCellPointer = headerTextCellPointer;
            ForecastLengthCellPointer = forecastLengthCellPointer;
            FunctionText = _excelReader.ReadCellFormula(FunctionCell);
            // Results start directly below the first field, in the same column, on the formula's
            // worksheet: e.g. fields in row 5, column 3 put the insert position at row 6, column
            // 3.
            InsertPosition = new CellPointer(FunctionCell.WorksheetId, FunctionCell.WorksheetName, FunctionCell.WorkbookName,
                FieldsStartCellPointer.Row + 1, FieldsStartCellPointer.Column);
        }

        public override List<MonitorElement> GetAdditionalFormulaCells()
        {
            CellPointer blankFieldCellPointer;
            // The reader also returns the blank cell after the last field, and that cell is
            // monitored as a BlankField alongside each field cell.
            Fields = _excelReader.ReadFieldsHorizontally(FieldsStartCellPointer, out blankFieldCellPointer);
            var fieldMonitorElements = Fields.ConvertAll(c => new MonitorElement(c.CellPointer, RequestId, MonitorElementType.Field));
            fieldMonitorElements.Add(new MonitorElement(blankFieldCellPointer, RequestId, MonitorElementType.BlankField));

            return fieldMonitorElements;
        }

        public override ArgumentValueStrings ReadArgumentsAsStrings()
        {
            // Symbol is upper-cased and sort order lower-cased; a null symbol stays null, while a
            // null or empty sort order becomes an empty string.
            var symbol = SymbolParameter.GetParameterValue();
            symbol = symbol?.ToUpper();
            var sortOrder = SortOrderParameter.GetParameterValue();
            if (string.IsNullOrEmpty(sortOrder))
            {
                sortOrder = "";
            }

            // The raw text goes into the result unchanged, while the parsed value feeds
            // _forecastLength: e.g. "12" gives 12 and "abc" gives 0.
            var forecastLength = _excelReader.ReadCellValue(ForecastLengthCellPointer);
            if (!int.TryParse(forecastLength, out _forecastLength))
            {
                _forecastLength = 0;
            }

            return new ForecastArgumentValueStrings
            {
                Symbol = symbol,
                Fields = Fields.Select(value => value.Text).ToList(),
                SortOrder = sortOrder.ToLower(),
                ForecastLength = forecastLength
            };
        }

        public override bool Validate(ArgumentValueStrings argumentValueStrings, out string invalidMessage)
        {
            // The cast expects strings produced by ReadArgumentsAsStrings of a forecast request.
            return _forecastRequestValidator.Validate((ForecastArgumentValueStrings) argumentValueStrings, out invalidMessage);
        }

        public override bool ValidateFormula()
        {
            // Rejects a formula whose own cell is also one of its input cells, compared by cell
            // path: the symbol and sort order only when they are cell references, plus the field
            // start, header text and forecast length cells.
            if (SymbolParameter is CellPointerParameter && (FunctionCell.GetCellPath() == ((CellPointerParameter) SymbolParameter).GetCellPath()))
            {
                return false;
            }

            if (SortOrderParameter is CellPointerParameter && (FunctionCell.GetCellPath() == ((CellPointerParameter) SortOrderParameter).GetCellPath()))
            {
                return false;
            }

            if (FunctionCell.GetCellPath() == FieldsStartCellPointer.GetCellPath())
            {
                return false;
            }

            if (FunctionCell.GetCellPath() == HeaderTextCellPointer.GetCellPath() || FunctionCell.GetCellPath() == ForecastLengthCellPointer.GetCellPath())
            {
                return false;
            }

            return true;
        }

        public override Subscription ToSubscription(ArgumentValueStrings argumentValueStrings, DateTime? latestUpdateInWorksheet,
            RangePointer fullValueRange, bool newRequest)
        {
            var forecastArgumentValueStrings = (ForecastArgumentValueStrings) argumentValueStrings;

            // The length is parsed again from the strings; empty or non-numeric text leaves 0.
            var forecastLength = 0;
            if (!string.IsNullOrEmpty(forecastArgumentValueStrings.ForecastLength))
            {
                if (int.TryParse(forecastArgumentValueStrings.ForecastLength, out var forecastLengthAsInteger))
                {
                    forecastLength = forecastLengthAsInteger;
                }
            }
            
            // The same new guid identifies both the forecast entity and the subscription.
            var guid = Guid.NewGuid();
            var forecastEntity = new ForecastEntity(guid,forecastArgumentValueStrings.Symbol,
                forecastArgumentValueStrings.Fields, forecastArgumentValueStrings.SortOrder, forecastLength);

            // The subscription starts at InsertPosition and is created here with the
            // out-of-date-scope flag set to false.
            return new ForecastSubscription(RequestId, guid, FunctionCell, InsertPosition, forecastEntity, fullValueRange, false);       
        }
        

        public override List<MonitorElement> GetUsedCells()
        {
            // Lists the cells whose edits concern this request; the field cells are not included
            // here and come from GetAdditionalFormulaCells instead.
            var monitorElementList = new List<MonitorElement>();

            monitorElementList.Add(new MonitorElement(FunctionCell, RequestId, MonitorElementType.Formula));
            if (SymbolParameter is CellPointerParameter)
            {
                var symbolCellParameter = (CellPointerParameter) SymbolParameter;
                monitorElementList.Add(new MonitorElement(symbolCellParameter.GetCellPointer(), RequestId, MonitorElementType.Symbol));
            }

            monitorElementList.Add(new MonitorElement(HeaderTextCellPointer, RequestId, MonitorElementType.HeaderText));
            monitorElementList.Add(new MonitorElement(ForecastLengthCellPointer, RequestId,
                MonitorElementType.ForecastLength));
            if (SortOrderParameter is CellPointerParameter)
            {
                var sortOrderCellParameter = (CellPointerParameter) SortOrderParameter;
                monitorElementList.Add(new MonitorElement(sortOrderCellParameter.GetCellPointer(), RequestId, MonitorElementType.SortOrder));
            }

            return monitorElementList;
        }

        public override ComposedRange GetFullRange()
        {
            // Joins every area the request touches: the input cells, the formula cell, the field
            // row and the estimated result block.
            var composedRange = new ComposedRange();
            if (SymbolParameter is CellPointerParameter)
            {
                composedRange.Add(((CellPointerParameter)SymbolParameter).GetRangePointer());
            }

            composedRange.Add(new RangePointer(HeaderTextCellPointer, HeaderTextCellPointer));
            composedRange.Add(new RangePointer(FunctionCell, FunctionCell));
            composedRange.Add(GetFieldsRangePointer());
            composedRange.Add(new RangePointer(ForecastLengthCellPointer, ForecastLengthCellPointer));
            if (SortOrderParameter is CellPointerParameter)
            {
                composedRange.Add(((CellPointerParameter)SortOrderParameter).GetRangePointer());
            }

            var fullValueRange = EstimateFullValueRange();
            if (fullValueRange != null)
            {
                composedRange.Add(fullValueRange);
            }

            return composedRange;
        }

        private RangePointer GetFieldsRangePointer()
        {
            // Spans the first to the last field cell; First and Last throw when Fields is empty.
            var startPointer = Fields.First().CellPointer;
            var endPointer = Fields.Last().CellPointer;
            return new RangePointer(startPointer, endPointer);
        }

        public override RangePointer EstimateFullValueRange()
        {
            CellPointer endCellPointer;
            int numHorizontalCells;

            // Width is one column per field: e.g. 4 fields starting at column 3 end at column 6,
            // and no fields give a single column.
            if (Fields.Count > 0)
            {
                numHorizontalCells = Fields.Count - 1;
            }
            else
            {
                numHorizontalCells = 0;
            }

            // The end row is InsertPosition.Row plus the length minus one, so e.g. length 10 from
            // row 6 ends at row 15; a length of 0 keeps the one row at InsertPosition.
            endCellPointer = new CellPointer(FunctionCell.WorksheetId, FunctionCell.WorksheetName, FunctionCell.WorkbookName,
                row: InsertPosition.Row + Math.Max(_forecastLength - 1, 0),
                column:
                FieldsStartCellPointer.Column + numHorizontalCells);

            var rangePointer = new RangePointer(InsertPosition, endCellPointer);
            _jalnoTix.Debug("Estimated value range for forecast request " + RequestId + ": " + rangePointer);
            return rangePointer;
        }

        public override bool ValidateMandatoryFields(out string missingFields)
        {
            // Field names match case-insensitively but must equal the whole text, so " Date" with
            // a leading space does not count.
            var dateFieldIndex = Fields.FindIndex(value => value.Text.ToLower() == "date");
            var fromTimeFieldIndex = Fields.FindIndex(value => value.Text.ToLower() == "fromtime");
            var toTimeFieldIndex = Fields.FindIndex(value => value.Text.ToLower() == "totime");
            var asOfDateFieldIndex = Fields.FindIndex(value => value.Text.ToLower() == "asofdate");

            // Length is checked first, so a zero length is reported even when the date fields are
            // also missing.
            if (_forecastLength == 0)
            {
                missingFields = "Forecast length";
                return false;
            }
            // A Date field alone is enough; otherwise all three of FromTime, ToTime and AsOfDate
            // are needed, so FromTime and ToTime without AsOfDate fail.
            if ((fromTimeFieldIndex > -1 && toTimeFieldIndex > -1 && asOfDateFieldIndex > -1) || dateFieldIndex > -1)
            {
                missingFields = "";
                return true;
            }

            missingFields = "Date or AsOfDate/FromTime/ToTime";
            return false;
        }

        public override DateTime? GetLatestUpdateFromWorksheet()
        {
            // No worksheet update time is read for forecasts, and IsComplete below always reports
            // false.
            return null;
        }

        public override bool IsComplete(ArgumentValueStrings argumentValueStrings, DateTime latestUpdateInWorksheet)
        {
            return false;
        }

        public override RangePointer ScanExcelSheetForValues()
        {
            // No scan is done; the estimate built from the field count and forecast length is
            // returned.
            return EstimateFullValueRange();
        }

        public void ClearSymbolParameter()
        {
            SymbolParameter.Clear();
        }

        public void ClearSortOrderParameter()
        {
            SortOrderParameter.Clear();
        }

        public TableDimensions CalculateTableDimensions()
        {
            // Built from the forecast length and the field count, e.g. 10 and 4 for a length of 10
            // with four fields.
            return new TableDimensions(_forecastLength, Fields.Count);
        }

        public CellPointer GetFirstDateCellPointer()
        {
            // The date column is offset from InsertPosition by the Date field's index; with no
            // Date field the index is -1, which gives the column one to the left.
            var dateFieldIndex = Fields.FindIndex(value => value.Text.ToLower() == "date");

            return new CellPointer
            (
                FunctionCell.WorksheetId, FunctionCell.WorksheetName, FunctionCell.WorkbookName,
                InsertPosition.Row,
                InsertPosition.Column + dateFieldIndex
            );
        }
    }
}
