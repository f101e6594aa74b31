/*
 * Turns the cells around a fundamentals formula into a FundaSubscription. The constructor reads
 * the formula text and sets the insert position one row below the first field.
 * GetAdditionalFormulaCells must be called before ReadArgumentsAsStrings, GetFullRange,
 * ValidateMandatoryFields and ScanExcelSheetForValues, because it fills Fields, which those
 * methods dereference and which is null until then. Arguments are read as text, checked by
 * ValidateFormula and by the funda validator through Validate, and parsed in ToSubscription.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VelreVia.Excel;
using VelreVia.Requests;
using SOLRIMEX.ServiceLayer.Funda;

namespace VelreVia.Funda
{
    /// <summary>
    /// Request built from a fundamentals formula: the header text above the formula, the fields to
    /// its right, and below the header the symbol, the from and to dates and the sort order. The
    /// values are written from the row below the fields and are replaced whole on each update.
    /// </summary>
    public class ExcelFundaRequest : ExcelRequest
    {
        private readonly IReadFromExcel _excelReader;
        private readonly IFundaRequestValidator _fundaRequestValidator;
        /// <summary>
        /// The first empty cell after the fields, set by GetAdditionalFormulaCells through the
        /// reader's out parameter and returned there as the request's BlankField element.
        /// </summary>
        private CellPointer _blankFieldCellPointer;

        public CellPointer FieldsStartCellPointer { get; private set; }
        public IExcelFunctionParameter SymbolParameter { get; private set; }
        public CellPointer DateFromCellPointer { get; private set; }
        public CellPointer DateToCellPointer { get; private set; }
        public CellPointer HeaderTextCellPointer { get; private set; }
        public IExcelFunctionParameter SortOrderParameter { get; private set; }
        public List<ExcelCellWithValue> Fields { get; private set; }

        public ExcelFundaRequest(int requestId,
            CellPointer functionCell,
            IExcelFunctionParameter symbolParameter,
            CellPointer fieldsStartCellPointer,
            CellPointer dateFromCellPointer,
            CellPointer dateToCellPointer,
            CellPointer headerTextCellPointer,
            IExcelFunctionParameter sortOrderParameter,
            IReadFromExcel excelReader,
            IFundaRequestValidator fundaRequestValidator) : base(requestId, null, functionCell, "")
        {
            _excelReader = excelReader;
            _fundaRequestValidator = fundaRequestValidator;
            FieldsStartCellPointer = fieldsStartCellPointer;
            SymbolParameter = symbolParameter;
            DateFromCellPointer = dateFromCellPointer;
            DateToCellPointer = dateToCellPointer;
            HeaderTextCellPointer = headerTextCellPointer;
            SortOrderParameter = sortOrderParameter;
            FunctionText = _excelReader.ReadCellFormula(FunctionCell);
            // Same column as the first field, one row lower: fields starting at C5 put the first
            // value row at C6. The worksheet and workbook details come from the formula's cell.
            InsertPosition = new CellPointer(FunctionCell.WorksheetId, FunctionCell.WorksheetName, FunctionCell.WorkbookName,
                FieldsStartCellPointer.Row + 1, FieldsStartCellPointer.Column);
        }

        public override List<MonitorElement> GetAdditionalFormulaCells()
        {
            // Re-read on each call, so fields typed or removed since the last call are picked up.
            Fields = _excelReader.ReadFieldsHorizontally(FieldsStartCellPointer, out _blankFieldCellPointer);
            var monitorElements = Fields.ConvertAll(c => new MonitorElement(c.CellPointer, RequestId, MonitorElementType.Field));
            monitorElements.Add(new MonitorElement(_blankFieldCellPointer, RequestId, MonitorElementType.BlankField));
            return monitorElements;
        }

        public override ArgumentValueStrings ReadArgumentsAsStrings()
        {
            var symbol = SymbolParameter.GetParameterValue();
            // A null symbol stays null here instead of throwing.
            symbol = symbol?.ToUpper();
            var from = _excelReader.ReadCellValue(DateFromCellPointer);
            var to = _excelReader.ReadCellValue(DateToCellPointer);
            var sortOrder = SortOrderParameter.GetParameterValue();
            // Null or empty becomes "" so that the ToLower below cannot throw; the sort order is
            // passed on lower-cased, so "DESC" becomes "desc".
            if (string.IsNullOrEmpty(sortOrder))
            {
                sortOrder = "";
            }

            // Uses Fields as set by the last GetAdditionalFormulaCells call and passes on only the
            // field texts.
            return new FundaArgumentValueStrings
            {
                Symbol = symbol,
                Fields = Fields.Select(value => value.Text).ToList(),
                FromDate = from,
                ToDate = to,
                SortOrder = sortOrder.ToLower()
            };
        }

        public override bool Validate(ArgumentValueStrings argumentValueStrings, out string invalidMessage)
        {
            // The cast assumes the strings came from this class's ReadArgumentsAsStrings; any
            // other ArgumentValueStrings subtype throws InvalidCastException.
            return _fundaRequestValidator.Validate((FundaArgumentValueStrings) argumentValueStrings, out invalidMessage);
        }

        /// <summary>
        /// A formula that reads its own cell for any input would depend on itself.
        /// </summary>
        public override bool ValidateFormula()
        {
            // Only a cell-reference parameter has a path to compare; a literal typed in the
            // formula cannot point at the formula's own cell.
            if (SymbolParameter is CellPointerParameter && FunctionCell.GetCellPath() == ((CellPointerParameter) SymbolParameter).GetCellPath())
            {
                return false;
            }

            if (SortOrderParameter is CellPointerParameter && FunctionCell.GetCellPath() == ((CellPointerParameter) SortOrderParameter).GetCellPath())
            {
                return false;
            }

            if (FunctionCell.GetCellPath() == DateFromCellPointer.GetCellPath() ||
                FunctionCell.GetCellPath() == DateToCellPointer.GetCellPath() ||
                FunctionCell.GetCellPath() == FieldsStartCellPointer.GetCellPath() ||
                FunctionCell.GetCellPath() == HeaderTextCellPointer.GetCellPath())
            {
                return false;
            }

            return true;
        }

        public override Subscription ToSubscription(ArgumentValueStrings argumentValueStrings, DateTime? latestUpdateInWorksheet,
            RangePointer fullValueRange, bool newRequest)
        {
            var fundaArgumentValueStrings = (FundaArgumentValueStrings) argumentValueStrings;

            // The from text is the cell's serial date number, which FromOADate turns back into a
            // DateTime with the fractional part as the time of day, so a value ending in .5 is
            // noon. double.Parse uses the current culture and throws on empty or non-numeric text.
            DateTime from = DateTime.FromOADate(double.Parse(fundaArgumentValueStrings.FromDate));
            // An empty To leaves the end open as null.
            DateTime? to = null;
            if (!string.IsNullOrEmpty(fundaArgumentValueStrings.ToDate))
            {
                to = DateTime.FromOADate(double.Parse(fundaArgumentValueStrings.ToDate));
            }

            // A new id on each call, so every subscription built here has its own, and each gets
            // its own empty FundaCache.
            var subscriptionGuid = Guid.NewGuid();
            var fundaEntity = new FundaEntity(subscriptionGuid, fundaArgumentValueStrings.Symbol, fundaArgumentValueStrings.Fields,
                from, to, null, fundaArgumentValueStrings.SortOrder, false, new FundaCache());
            return new FundaSubscription(RequestId, subscriptionGuid, FunctionCell, InsertPosition, fundaEntity, fullValueRange, false);
        }

        /// <summary>
        /// Formula, header and both date cells are always listed. Symbol and sort order are listed
        /// only when they are cell references, since a literal in the formula has no cell. The
        /// field cells come from GetAdditionalFormulaCells instead.
        /// </summary>
        public override List<MonitorElement> GetUsedCells()
        {
            var list = new List<MonitorElement>();
            list.Add(new MonitorElement(FunctionCell, RequestId, MonitorElementType.Formula));

            if (SymbolParameter is CellPointerParameter)
            {
                list.Add(new MonitorElement(((CellPointerParameter) SymbolParameter).GetCellPointer(), RequestId, MonitorElementType.Symbol));
            }

            list.Add(new MonitorElement(HeaderTextCellPointer, RequestId, MonitorElementType.HeaderText));
            list.Add(new MonitorElement(DateFromCellPointer, RequestId, MonitorElementType.FromDate));
            list.Add(new MonitorElement(DateToCellPointer, RequestId, MonitorElementType.ToDate));

            if (SortOrderParameter is CellPointerParameter)
            {
                list.Add(new MonitorElement(((CellPointerParameter) SortOrderParameter).GetCellPointer(), RequestId, MonitorElementType.SortOrder));
            }

            return list;
        }

        public override ComposedRange GetFullRange()
        {
            var composedRange = new ComposedRange();
            if (SymbolParameter is CellPointerParameter)
            {
                composedRange.Add(((CellPointerParameter) SymbolParameter).GetRangePointer());
            }

            composedRange.Add(new RangePointer(HeaderTextCellPointer, HeaderTextCellPointer));
            composedRange.Add(new RangePointer(FunctionCell, FunctionCell));
            // First and Last throw on an empty list, so the field span is added only when there
            // are fields.
            if (Fields.Count > 0)
            {
                composedRange.Add(new RangePointer(Fields.First().CellPointer, Fields.Last().CellPointer));
            }
            composedRange.Add(new RangePointer(DateFromCellPointer, DateFromCellPointer));
            composedRange.Add(new RangePointer(DateToCellPointer, DateToCellPointer));
            if (SortOrderParameter is CellPointerParameter)
            {
                composedRange.Add(((CellPointerParameter) SortOrderParameter).GetRangePointer());
            }

            return composedRange;
        }

        public override RangePointer EstimateFullValueRange()
        {
            return null;
        }

        /// <summary>
        /// Either a Date field alone, or all three of FromTime, ToTime and AsOfDate, as for
        /// forecasts, which share the funda picker and layout.
        /// </summary>
        public override bool ValidateMandatoryFields(out string missingFields)
        {
            // Each search ignores case through ToLower and gives -1 when the field is missing, so
            // "DATE" and "Date" both count.
            var dateFieldIndex = Fields.FindIndex(value => value.Text.ToLower() == "date");
            var fromTimeFieldIndex = Fields.FindIndex(value => value.Text.ToLower() == "fromtime");
            var toTimeFieldIndex = Fields.FindIndex(value => value.Text.ToLower() == "totime");
            var asOfDateFieldIndex = Fields.FindIndex(value => value.Text.ToLower() == "asofdate");

            // Example: fields Date and Value pass on Date alone; FromTime, ToTime and Value fail,
            // because AsOfDate is missing and there is no Date.
            if ((fromTimeFieldIndex > -1 && toTimeFieldIndex > -1 && asOfDateFieldIndex > -1) || dateFieldIndex > -1)
            {
                missingFields = "";
                return true;
            }

            missingFields = "Date or AsOfDate/FromTime/ToTime";
            return false;
        }

        /// <summary>
        /// The values are replaced whole on each update, so no earlier rows are kept and the
        /// request is never complete.
        /// </summary>
        public override DateTime? GetLatestUpdateFromWorksheet()
        {
            return null;
        }

        public override bool IsComplete(ArgumentValueStrings argumentValueStrings, DateTime latestUpdateInWorksheet)
        {
            return false;
        }

        /// <summary>
        /// Spans from the insert position down to the last filled row of the first field's column
        /// and across all field columns.
        /// </summary>
        public override RangePointer ScanExcelSheetForValues()
        {
            // Without fields there are no columns to span, so no value range is reported.
            if (Fields.Count == 0)
            {
                return null;
            }

            // The first value cell, rebuilt with the formula cell's sheet details and carrying
            // over its SheetIntPtr.
            var firstCell = new CellPointer(FunctionCell.WorksheetId, FunctionCell.WorksheetName, FunctionCell.WorkbookName,
                InsertPosition.Row, InsertPosition.Column) { SheetIntPtr = FunctionCell.SheetIntPtr };
            var lastCell = _excelReader.GetLastCellWithValueInColumn(firstCell);
            // No filled cell in the column below means there is no value range.
            if (lastCell == null)
            {
                return null;
            }

            // Spans the field columns: with the insert position at C6, three fields and the last
            // filled cell in row 20, toCell is E6 and the range is C6:E20. Only the first field's
            // column sets the bottom row.
            var toCell = InsertPosition.Offset(0, Fields.Count - 1);
            return new RangePointer(InsertPosition, new CellPointer(FunctionCell.WorksheetId, FunctionCell.WorksheetName,
                FunctionCell.WorkbookName, lastCell.Row, toCell.Column));
        }

        public void ClearSymbolParameter()
        {
            SymbolParameter.Clear();
        }

        public void ClearSortOrderParameter()
        {
            SortOrderParameter.Clear();
        }
    }
}
