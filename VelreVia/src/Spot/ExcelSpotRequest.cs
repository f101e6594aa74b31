/*
 * Models one spot worksheet formula. It holds pointers to the cells that supply the symbol, field
 * headers, date range, sort order and denomination, and turns them into a SpotSubscription.
 * GetAdditionalFormulaCells is the only place Fields is assigned, so it must run before the
 * methods that read Fields; until then Fields is null. Results are written from one row below the
 * first field header, and the position of the "date" header gives the date column within that
 * output. Dates travel as OLE Automation serial-number strings and are converted with
 * DateTime.FromOADate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VelreVia.Excel;
using VelreVia.Requests;
using SOLRIMEX.ServiceLayer.Spot;

namespace VelreVia.Spot
{
    public class ExcelSpotRequest : ExcelRequest
    {
        private readonly IReadFromExcel _excelReader;
        /// <summary>
        /// Filled by ReadFieldsHorizontally through its out parameter and reported as a BlankField
        /// monitor element next to the field headers.
        /// </summary>
        private CellPointer _blankFieldCellPointer;
        private readonly ISpotRequestValidator _spotRequestValidator;
    
        public CellPointer FieldsStartCellPointer { get; private set; }
        public IExcelFunctionParameter SpotNameParameter { get; private set; }
        public CellPointer DateFromCellPointer { get; private set; }
        public CellPointer DateToCellPointer { get; private set; }
        public IExcelFunctionParameter SortOrderParameter { get; private set; }
        public IExcelFunctionParameter DenominationParameter { get; private set; }
        /// <summary>
        /// Header cells read horizontally from FieldsStartCellPointer; null until
        /// GetAdditionalFormulaCells runs, and replaced on each call to it.
        /// </summary>
        public List<ExcelCellWithValue> Fields { get; private set; }

        public ExcelSpotRequest(int requestId, CellPointer functionCell,
            IExcelFunctionParameter spotNameArgument, CellPointer fieldsStartCellPointer, 
            CellPointer dateFromCellPointer, CellPointer dateToCellPointer, 
            IExcelFunctionParameter sortOrderParameter, IExcelFunctionParameter denominationParameter,
            IReadFromExcel excelReader, ISpotRequestValidator spotRequestValidator)
            : base(requestId, null, functionCell, "")
        {
            _excelReader = excelReader;
            _spotRequestValidator = spotRequestValidator;
            FieldsStartCellPointer = fieldsStartCellPointer;
            SpotNameParameter = spotNameArgument;
            DateFromCellPointer = dateFromCellPointer;
            DateToCellPointer = dateToCellPointer;
            SortOrderParameter = sortOrderParameter;
            DenominationParameter = denominationParameter;
            // The function text is passed to the base as "" and filled here from the cell's actual
            // formula.
            FunctionText = _excelReader.ReadCellFormula(FunctionCell);
            // Output starts directly below the first header, on the function cell's sheet and
            // workbook; with headers starting at C5, results go from C6.
            InsertPosition = new CellPointer(FunctionCell.WorksheetId, FunctionCell.WorksheetName, 
                FunctionCell.WorkbookName, FieldsStartCellPointer.Row + 1, FieldsStartCellPointer.Column);

        }

        public override List<MonitorElement> GetAdditionalFormulaCells()
        {
            Fields = _excelReader.ReadFieldsHorizontally(FieldsStartCellPointer, out _blankFieldCellPointer);
            var list = Fields.ConvertAll(c => new MonitorElement(c.CellPointer, RequestId, MonitorElementType.Field));
            // The blank cell is appended after all field cells, so it is always the last element.
            list.Add(new MonitorElement(_blankFieldCellPointer, RequestId, MonitorElementType.BlankField));
            return list;
        }

        public override ArgumentValueStrings ReadArgumentsAsStrings()
        {
            // A null symbol stays null through the ?. call and is then rejected by the validator
            // as an invalid symbol.
            string symbol = SpotNameParameter.GetParameterValue();
            symbol = symbol?.ToUpper();
            string from = _excelReader.ReadCellValue(DateFromCellPointer);
            string to = _excelReader.ReadCellValue(DateToCellPointer);
            var sortOrder = SortOrderParameter.GetParameterValue();
            var denomination = DenominationParameter.GetParameterValue();

            // Null becomes "" so the ToLower calls below cannot throw; the validator still rejects
            // the empty value.
            if (string.IsNullOrEmpty(sortOrder)) sortOrder = "";
            if (string.IsNullOrEmpty(denomination)) denomination = "";

            return new SpotArgumentValueStrings
            {
                SpotName = symbol,
                Fields = Fields.Select(value => value.Text).ToList(),
                FromDate = from,
                ToDate = to,
                SortOrder = sortOrder.ToLower(),
                Denomination = denomination.ToLower()
            };
        }

        public override bool Validate(ArgumentValueStrings argumentValueStrings, out string invalidMessage)
        {
            // The cast assumes the argument was built by ReadArgumentsAsStrings; any other subtype
            // throws InvalidCastException.
            return _spotRequestValidator.Validate((SpotArgumentValueStrings) argumentValueStrings, out invalidMessage);
        }

        public override bool ValidateFormula()
        {
            // A formula is invalid when any input cell is the formula's own cell, compared by cell
            // path; literal parameters are skipped because only CellPointerParameter has a path.
            if (SpotNameParameter is CellPointerParameter && FunctionCell.GetCellPath() == ((CellPointerParameter) SpotNameParameter).GetCellPath())
            {
                return false;
            }

            if (SortOrderParameter is CellPointerParameter && FunctionCell.GetCellPath() == ((CellPointerParameter) SortOrderParameter).GetCellPath())
            {
                return false;
            }

            if (DenominationParameter is CellPointerParameter && FunctionCell.GetCellPath() == ((CellPointerParameter) DenominationParameter).GetCellPath())
            {
                return false;
            }

            if (FunctionCell.GetCellPath() == DateFromCellPointer.GetCellPath() ||
                FunctionCell.GetCellPath() == DateToCellPointer.GetCellPath() ||
                FunctionCell.GetCellPath() == FieldsStartCellPointer.GetCellPath())
            {
                return false;
            }

            return true;
        }
        
        public override Subscription ToSubscription(ArgumentValueStrings argumentValueStrings, DateTime? latestUpdateInWorksheet,
            RangePointer fullValueRange, bool newRequest)
        {
            var spotArgumentValueStrings = (SpotArgumentValueStrings)argumentValueStrings;

            // FromDate is an OLE Automation serial, so "1.5" means noon one day after the base
            // date; a non-numeric string throws FormatException.
            DateTime from = DateTime.FromOADate(double.Parse(spotArgumentValueStrings.FromDate));
            DateTime? to = null;
            DateTime? latestUpdateInWorksheetDateTime = null;
            // An empty ToDate leaves to as null, giving an open-ended request.
            if (!string.IsNullOrEmpty(spotArgumentValueStrings.ToDate))
            {
                to = DateTime.FromOADate(double.Parse(spotArgumentValueStrings.ToDate));
            }

            if (latestUpdateInWorksheet != null)
            {
                latestUpdateInWorksheetDateTime = latestUpdateInWorksheet.Value;
            }

            CellPointer currentInsertCellPointer = InsertPosition;

            var spotCache = new SpotCache();
            // Existing rows are only cached when the worksheet already holds a latest date, so a
            // first request starts with an empty cache.
            if (latestUpdateInWorksheet != null)
            {
                var fullRange = ScanExcelSheetForValues();
                var values = _excelReader.GetValues(fullRange);

                if (values != null)
                {
                    // The +1 converts FindIndex's 0-based result to the array's 1-based column:
                    // with headers "Price, Date", FindIndex gives 1 and the date is read from
                    // column 2.
                    int dateOffset = Fields.FindIndex(value => value.Text.ToLower() == "date") + 1;

                    // The values array is indexed from 1 in both dimensions, so loops run 1 to
                    // GetLength inclusive.
                    for (int i = 1; i <= values.GetLength(0); i++)
                    {
                        var dateObj = values[i,dateOffset];
                        // Rows with an empty or non-numeric date cell are skipped rather than cached.
                        if (dateObj != null && double.TryParse(dateObj.ToString(), out var oaDate))
                        {
                            var date = DateTime.FromOADate(oaDate);
                            // Each worksheet row is copied into a 0-based array; j-1 shifts the
                            // index.
                            var array = new object[values.GetLength(1)];
                            for (int j = 1; j <= values.GetLength(1); j++)
                            {
                                array[j-1] = values[i, j];
                            }
                            // The cache is keyed by the row's date, so rows sharing a date map to
                            // a single key.
                            spotCache.AddOrUpdate(date, array);
                        }
                    }
                }
            }

            // The same guid is given to the entity and the subscription, linking the two.
            var subscriptionGuid = Guid.NewGuid();
            var spotEntity = new SpotEntity(subscriptionGuid, spotArgumentValueStrings.SpotName, spotArgumentValueStrings.Fields, 
                from, to, latestUpdateInWorksheetDateTime, spotArgumentValueStrings.SortOrder, spotArgumentValueStrings.Denomination, spotCache);
            // The scope flag is always false here; output position is InsertPosition.
            return new SpotSubscription(RequestId, subscriptionGuid, FunctionCell, currentInsertCellPointer, spotEntity, fullValueRange, false);
        }

        /// <summary>
        /// Collects every range the request depends on; a parameter given as a literal rather than
        /// a cell reference adds nothing.
        /// </summary>
        public override ComposedRange GetFullRange()
        {
            var composedRange = new ComposedRange();
            if (SpotNameParameter is CellPointerParameter)
            {
                composedRange.Add(((CellPointerParameter)SpotNameParameter).GetRangePointer());
            }

            composedRange.Add(new RangePointer(FunctionCell, FunctionCell));

            if (GetFieldsRangePointer() != null)
            {
                composedRange.Add(GetFieldsRangePointer());
            }
            composedRange.Add(GetFromDateRangePointer());
            composedRange.Add(GetToDateRangePointer());
            if (SortOrderParameter is CellPointerParameter)
            {
                composedRange.Add(((CellPointerParameter)SortOrderParameter).GetRangePointer());
            }

            if (DenominationParameter is CellPointerParameter)
            {
                composedRange.Add(((CellPointerParameter) DenominationParameter).GetRangePointer());
            }

            return composedRange;
        }

        private RangePointer GetFieldsRangePointer()
        {
            // No headers gives null, which GetFullRange skips rather than adding.
            if (Fields.Count == 0)
            {
                return null;
            }
            // The range spans the first to the last header, relying on ReadFieldsHorizontally
            // having read one contiguous row.
            var first = Fields.First().CellPointer;
            var last = Fields.Last().CellPointer;
            return new RangePointer(first, last);
        }
        
        private RangePointer GetFromDateRangePointer()
        {          
            return new RangePointer(DateFromCellPointer, DateFromCellPointer);
        }
        
        private RangePointer GetToDateRangePointer()
        {
            return new RangePointer(DateToCellPointer, DateToCellPointer);
        }

        /// <summary>
        /// The two date cells and the formula are always listed; the symbol, sort order and
        /// denomination only when given as cell references.
        /// </summary>
        public override List<MonitorElement> GetUsedCells()
        {
            var list = new List<MonitorElement>();
            list.Add(new MonitorElement(FunctionCell, RequestId, MonitorElementType.Formula));

            if (SpotNameParameter is CellPointerParameter)
            {
                var cellPointerParameter = (CellPointerParameter)SpotNameParameter;
                list.Add(new MonitorElement(cellPointerParameter.GetCellPointer(), RequestId, MonitorElementType.Symbol));    
            }

            list.Add(new MonitorElement(DateFromCellPointer, RequestId, MonitorElementType.FromDate));
            list.Add(new MonitorElement(DateToCellPointer, RequestId, MonitorElementType.ToDate));

            if (SortOrderParameter is CellPointerParameter)
            {
                var cellPointerParameter = (CellPointerParameter)SortOrderParameter;
                list.Add(new MonitorElement(cellPointerParameter.GetCellPointer(), RequestId, MonitorElementType.SortOrder));    
            }
            if (DenominationParameter is CellPointerParameter)
            {
                var cellPointerParameter = (CellPointerParameter)DenominationParameter;
                list.Add(new MonitorElement(cellPointerParameter.GetCellPointer(), RequestId, MonitorElementType.Denomination));    
            }

            return list;
        }

        public override RangePointer EstimateFullValueRange()
        {
            // No estimate is made here; callers receive null.
            return null;
        }

        public void ClearSpotNameParameter()
        {
            SpotNameParameter.Clear();
        }

        public void ClearSortOrderParameter()
        {
            SortOrderParameter.Clear();
        }

        public void ClearDenominationParameter()
        {
            DenominationParameter.Clear();
        }
        
        public override bool ValidateMandatoryFields(out string missingFields)
        {
            // The match ignores case; "date" is the only field required, because the date column
            // drives caching, scanning and completion checks.
            if (Fields.FindIndex(value => value.Text.ToLower() == "date") == -1)
            {
                missingFields = "date";
                return false;
            }

            missingFields = "";
            return true;
        }

        public override DateTime? GetLatestUpdateFromWorksheet()
        {
            // Reads the highest value in the date column below the headers: with InsertPosition at
            // C6 and "date" as the third header (index 2), the column is E from row 6.
            int dateOffset = Fields.FindIndex(value => value.Text.ToLower() == "date");
            var cell = new CellPointer(FunctionCell.WorksheetId, FunctionCell.WorksheetName, FunctionCell.WorkbookName, 
                InsertPosition.Row, InsertPosition.Column+dateOffset);
            // The CellPointer constructor doesn't take SheetIntPtr, so it is copied from the
            // function cell.
            cell.SheetIntPtr = FunctionCell.SheetIntPtr;

            var excelCellWithValue = _excelReader.ReadHighestValueInColumn(cell);
            if (excelCellWithValue != null)
            {
                DateTime? latestUpdateInWorksheet = null;
                // A highest value that isn't a numeric serial yields null instead of throwing.
                try
                {
                    latestUpdateInWorksheet =
                        DateTime.FromOADate(double.Parse(excelCellWithValue.Text));
                }
                catch
                {
                    // ignored
                }
                return latestUpdateInWorksheet;
            }
            return null;
        }

        /// <summary>
        /// Complete only once the worksheet's latest date reaches or passes ToDate, e.g. latest
        /// 20.0 against ToDate "20" is complete; an empty ToDate never completes.
        /// </summary>
        public override bool IsComplete(ArgumentValueStrings argumentValueStrings, DateTime latestUpdateInWorksheet)
        {
            var spotArgumentValueStrings = (SpotArgumentValueStrings) argumentValueStrings;
            if (!string.IsNullOrEmpty(spotArgumentValueStrings.ToDate))
            {
                DateTime? to = DateTime.FromOADate(double.Parse(spotArgumentValueStrings.ToDate));
                if (latestUpdateInWorksheet >= to)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the range from InsertPosition to the last filled row of the date column, as wide
        /// as the headers: InsertPosition C6, three fields and data down to row 20 give C6:E20.
        /// Null when there is no "date" header or the date column is empty.
        /// </summary>
        public override RangePointer ScanExcelSheetForValues()
        {
            var fromCell = GetFirstDateCellPointer();
            if (fromCell != null)
            {

                // Only its column is used: the last header's column, Fields.Count - 1 columns
                // right of InsertPosition.
                var toCell = InsertPosition.Offset(0, Fields.Count - 1);
                var inclusiveToCell = _excelReader.GetLastCellWithValueInColumn(fromCell);
                if (inclusiveToCell != null)
                {
                    var endCell =
                        new CellPointer(fromCell.WorksheetId, fromCell.WorksheetName,
                            fromCell.WorkbookName, inclusiveToCell.Row, toCell.Column);

                    return new RangePointer(InsertPosition,
                        endCell);
                }
            }
            
            return null;
        }

        /// <summary>
        /// Returns the first output cell under the "date" header, or null when no header matches
        /// "date" ignoring case.
        /// </summary>
        public CellPointer GetFirstDateCellPointer()
        {
            int dateOffset = Fields.FindIndex(value => value.Text.ToLower() == "date");
            if (dateOffset > -1)
            {
                var cell = new CellPointer(FunctionCell.WorksheetId, FunctionCell.WorksheetName,
                    FunctionCell.WorkbookName, InsertPosition.Row, InsertPosition.Column + dateOffset);
                cell.SheetIntPtr = FunctionCell.SheetIntPtr;
                return cell;
            }

            return null;
        }
    }
}
