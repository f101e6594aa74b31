/*
 * Builds an OHLC request from the cells of one worksheet formula: the function cell, a horizontal
 * run of field names, a symbol, from and to date cells, and optional sort order, missing-value
 * model and glue-relative parameters. GetAdditionalFormulaCells fills Fields and must run before
 * anything that reads Fields. ReadArgumentsAsStrings produces the strings that Validate and
 * ToSubscription take. ToSubscription parses dates as OLE Automation serials and may reread
 * existing output into an OhlcCache keyed by date. Output starts at InsertPosition, one row below
 * the fields, and the date column there drives ScanExcelSheetForValues,
 * GetLatestUpdateFromWorksheet and IsComplete.
 */
using VelreVia.Excel;
using VelreVia.Requests;
using System.Collections.Generic;
using SOLRIMEX.ServiceLayer.Ohlc;
using System;
using System.Linq;

namespace VelreVia.Ohlc
{
	/// <summary>
	/// Passes "OHLC" and a null second argument to the base. FunctionText and InsertPosition are
	/// not declared here and are set by the constructor.
	/// </summary>
	public class ExcelOhlcRequest : ExcelRequest
	{
		private readonly IReadFromExcel _excelReader;
		private readonly IOhlcRequestValidator _ohlcRequestValidator;
		/// <summary>
		/// Set only through the out parameter in GetAdditionalFormulaCells, then monitored as a
		/// BlankField element.
		/// </summary>
		private CellPointer _blankFieldCellPointer;

		public CellPointer FieldsStartCellPointer { get; private set; }
		public IExcelFunctionParameter SymbolParameter { get; private set; }
		public CellPointer DateFromCellPointer { get; private set; }
		public CellPointer DateToCellPointer { get; private set; }
		public IExcelFunctionParameter SortOrderParameter { get; private set; }
		public IExcelFunctionParameter MissingValueModelParameter { get; private set; }
		public IExcelFunctionParameter GlueRelativeParameter { get; private set; }

		/// <summary>
		/// Field-name cells in reading order, null until GetAdditionalFormulaCells runs. Index i
		/// maps to output column InsertPosition.Column + i, so this order fixes the column layout.
		/// </summary>
		public List<ExcelCellWithValue> Fields { get; set; }

		public ExcelOhlcRequest(
			int requestId,
			CellPointer functionCell,
			CellPointer fieldsStartCellPointer,
			IExcelFunctionParameter symbolParameter,
			CellPointer dateFromCellPointer,
			CellPointer dateToCellPointer,
			IExcelFunctionParameter sortOrderParameter,
			IExcelFunctionParameter missingValueModelParameter,
			IExcelFunctionParameter glueRelativeParameter,
			IReadFromExcel excelReader,
			IOhlcRequestValidator ohlcRequestValidator) : base(requestId, null, functionCell, "OHLC")
		{
			_excelReader = excelReader;
			_ohlcRequestValidator = ohlcRequestValidator;

			FieldsStartCellPointer = fieldsStartCellPointer;
			SymbolParameter = symbolParameter;
			DateFromCellPointer = dateFromCellPointer;
			DateToCellPointer = dateToCellPointer;
			SortOrderParameter = sortOrderParameter;
			MissingValueModelParameter = missingValueModelParameter;
			GlueRelativeParameter = glueRelativeParameter;

			// Reads the formula from Excel while constructing, so a failed read surfaces as a
			// constructor exception; the observables catch it and show "Fatal error".
			FunctionText = _excelReader.ReadCellFormula(FunctionCell);

			// Example: fields starting at row 5, column 3 give an insert position of row 6, column
			// 3. The worksheet identity comes from the function cell, not from the fields cell.
			InsertPosition = new CellPointer(FunctionCell.WorksheetId, FunctionCell.WorksheetName, FunctionCell.WorkbookName, FieldsStartCellPointer.Row + 1, FieldsStartCellPointer.Column); // Where excel will insert the content of the request
		}

		public override List<MonitorElement> GetAdditionalFormulaCells()
		{
			// Fields are mandatory
			Fields = _excelReader.ReadFieldsHorizontally(FieldsStartCellPointer, out _blankFieldCellPointer);

			// One Field element per field cell, plus the reader's blank-field cell as BlankField,
			// so three fields yield four elements.
			var monitorElements = Fields.ConvertAll<MonitorElement>(
				c => new MonitorElement(c.CellPointer, RequestId, MonitorElementType.Field));

			monitorElements.Add(new MonitorElement(_blankFieldCellPointer, RequestId, MonitorElementType.BlankField));

			return monitorElements;
		}

		public override ArgumentValueStrings ReadArgumentsAsStrings()
		{
			#region Mandatory args

			// The symbol comes from its parameter, but both dates are read straight from their
			// cells and travel on as the cell's string form.
			var symbol = SymbolParameter.GetParameterValue();
			var dateFrom = _excelReader.ReadCellValue(DateFromCellPointer);

			var dateTo = _excelReader.ReadCellValue(DateToCellPointer);

			#endregion Mandatory args

			// Null or empty optional values all become "", so the ToLower calls below never see
			// null. Lowercasing lets ToSubscription compare GlueRelative with "none" exactly.
			var sortOrder = SortOrderParameter.GetParameterValue();
			var missingValueModel = MissingValueModelParameter.GetParameterValue();
			var glueRelative = GlueRelativeParameter.GetParameterValue();

			// go through all parameters and set to empty string instead of null to avoid test for null everywhere
			if (string.IsNullOrEmpty(missingValueModel))
			{
				missingValueModel = "";
			}
			if (string.IsNullOrEmpty(glueRelative))
			{
				glueRelative = "";
			}
			if (string.IsNullOrEmpty(sortOrder))
			{
				sortOrder = "";
			}

			// Fields is read here, so GetAdditionalFormulaCells must have run first. The symbol
			// and dates pass through unchanged, not lowercased.
			return new OhlcArgumentValueStrings()
			{
				Symbol = symbol,
				Fields = Fields.Select(value => value.Text).ToList(),
				FromDate = dateFrom,
				ToDate = dateTo,
				MissingValuesModel = missingValueModel.ToLower(),
				SortOrder = sortOrder.ToLower(),
				GlueRelative = glueRelative.ToLower()
			};
		}

		public override bool Validate(ArgumentValueStrings argumentValueStrings, out string invalidMessage)
		{
			// The cast expects the strings from ReadArgumentsAsStrings; any other
			// ArgumentValueStrings subtype throws InvalidCastException.
			var ohlcArguments = (OhlcArgumentValueStrings)argumentValueStrings;

			return _ohlcRequestValidator.Validate(ohlcArguments, out invalidMessage);
		}

		public override bool ValidateFormula()
		{
			// Rejects a formula that names its own cell as an argument, compared by cell path.
			// Parameters given as literals are not CellPointerParameter, so they skip the check.
			if (SymbolParameter is CellPointerParameter && FunctionCell.GetCellPath() == ((CellPointerParameter)SymbolParameter).GetCellPath())
				return false;

			if (SortOrderParameter is CellPointerParameter && FunctionCell.GetCellPath() == ((CellPointerParameter)SortOrderParameter).GetCellPath())
				return false;

			if (MissingValueModelParameter is CellPointerParameter && FunctionCell.GetCellPath() == ((CellPointerParameter)MissingValueModelParameter).GetCellPath())
				return false;

			if (GlueRelativeParameter is CellPointerParameter && FunctionCell.GetCellPath() == ((CellPointerParameter)GlueRelativeParameter).GetCellPath())
				return false;

			// The date and fields-start pointers are always cells, so they are compared without a
			// type test.
			if (FunctionCell.GetCellPath() == DateFromCellPointer.GetCellPath() || FunctionCell.GetCellPath() == DateToCellPointer.GetCellPath() || FunctionCell.GetCellPath() == FieldsStartCellPointer.GetCellPath())
				return false;

			return true;
		}

		public override Subscription ToSubscription(ArgumentValueStrings argumentValueStrings, DateTime? latestUpdateInWorksheet, RangePointer fullValueRange, bool newRequest)
		{
			OhlcArgumentValueStrings ohlcArguments = (OhlcArgumentValueStrings)argumentValueStrings;
			// Dates arrive as OLE Automation serial numbers in text, e.g. "45000.5" becomes noon
			// of serial day 45000. FromDate is required: double.Parse throws on empty or
			// non-numeric text.
			DateTime fromDate = DateTime.FromOADate(double.Parse(ohlcArguments.FromDate));

			DateTime? toDate = null;
			DateTime? latestInWorksheetDate = null;

			// ToDate is optional; when empty, toDate stays null and goes to the entity as null.
			if (string.IsNullOrEmpty(ohlcArguments.ToDate) == false)
			{
				toDate = DateTime.FromOADate(double.Parse(ohlcArguments.ToDate));
			}

			// The worksheet's latest date is passed on only when data already exists and
			// glue-relative is anything but "none", which was lowercased earlier.
			if (latestUpdateInWorksheet != null && ((OhlcArgumentValueStrings)argumentValueStrings).GlueRelative != "none")
			{
				latestInWorksheetDate = latestUpdateInWorksheet.Value;
			}

			CellPointer fullValueRangeTopLeft = InsertPosition;

			var ohlcCache = new OhlcCache();

			// Same condition as above: existing rows are loaded into the cache only in that case,
			// so with "none" the cache stays empty.
			if (latestUpdateInWorksheet != null && ((OhlcArgumentValueStrings)argumentValueStrings).GlueRelative != "none")
			{
				RangePointer dataColumns = ScanExcelSheetForValues(); // Cells may have been deleted since last update - so we need to reread from Excel

				// The loops below treat the returned array as 1-based in both dimensions. A null
				// result leaves the cache empty.
				var cachedata = _excelReader.GetValues(dataColumns);
				if (cachedata != null)
				{
					// FindIndex is 0-based and the array is read 1-based, hence the +1. With
					// fields Open, Date, Close, dates are read from column 2.
					var dateField = this.Fields.FindIndex(value => value.Text.ToLower() == "date") + 1;

					for (var row = 1; row <= cachedata.GetLength(0); row++)
					{
						// create cache key consisting of date
						var dateobj = cachedata[row, dateField];
						// Rows with an empty date cell are skipped. A non-empty date cell must
						// parse as a number, or double.Parse throws.
						if (dateobj != null)
						{
							var date = DateTime.FromOADate(double.Parse(dateobj.ToString()));

							// Copies the whole row into a 0-based array, so array column c lands
							// at index c - 1. The row is then stored under its date.
							var data = new object[cachedata.GetLength(1)];

							for (var column = 1; column <= cachedata.GetLength(1); column++)
							{
								data[column - 1] = cachedata[row, column];
							}

							ohlcCache.AddOrUpdate(date, data);
						}
					}
				}
			}

			// A new GUID on every call, shared by the entity and the subscription built from it.
			var newSubscriptionGuid = Guid.NewGuid();
			var ohlcEntity = new OhlcEntity(newSubscriptionGuid, ohlcArguments.Symbol, ohlcArguments.Fields, fromDate, toDate, latestInWorksheetDate, ohlcArguments.SortOrder, ohlcArguments.MissingValuesModel, ohlcArguments.GlueRelative, ohlcCache);

			return new OhlcSubscription(RequestId, newSubscriptionGuid, FunctionCell, fullValueRangeTopLeft, ohlcEntity, fullValueRange, false);
		}

		public override ComposedRange GetFullRange()
		{
			// Gathers every range the request reads: the function cell, the field run, both date
			// cells, and each parameter that is a cell reference. GetFieldsRangePointer makes an
			// empty Fields list throw.
			var requestRange = new ComposedRange();
			if (SymbolParameter is CellPointerParameter)
				requestRange.Add(((CellPointerParameter)SymbolParameter).GetRangePointer());
			requestRange.Add(new RangePointer(FunctionCell, FunctionCell));
			requestRange.Add(GetFieldsRangePointer());
			requestRange.Add(GetFromDateRangePointer());
			requestRange.Add(GetToDateRangePointer());
			if (SortOrderParameter is CellPointerParameter)
				requestRange.Add(((CellPointerParameter)SortOrderParameter).GetRangePointer());
			if (MissingValueModelParameter is CellPointerParameter)
				requestRange.Add(((CellPointerParameter)MissingValueModelParameter).GetRangePointer());
			if (GlueRelativeParameter is CellPointerParameter)
				requestRange.Add(((CellPointerParameter)GlueRelativeParameter).GetRangePointer());

			return requestRange;
		}

		private RangePointer GetFieldsRangePointer()
		{
			// Spans from the first to the last field cell. With no fields, First throws
			// InvalidOperationException.
			CellPointer first = Fields.First().CellPointer;
			CellPointer last = Fields.Last().CellPointer;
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

		public override List<MonitorElement> GetUsedCells()
		{
			// Field cells are not listed here; GetAdditionalFormulaCells returns them. Both dates
			// are always added, and the other parameters only when they are cell references.
			var monitorElementsForCurrentRequest = new List<MonitorElement>();

			// Formula
			monitorElementsForCurrentRequest.Add(new MonitorElement(FunctionCell, RequestId, MonitorElementType.Formula));
			// Symbol
			if (SymbolParameter is CellPointerParameter)
			{
				CellPointerParameter cellPointerParameter = (CellPointerParameter)SymbolParameter;
				monitorElementsForCurrentRequest.Add(new MonitorElement(cellPointerParameter.GetCellPointer(), RequestId, MonitorElementType.Symbol)); // Mandatory
			}
			monitorElementsForCurrentRequest.Add(new MonitorElement(DateFromCellPointer, RequestId, MonitorElementType.FromDate)); // Mandatory
			monitorElementsForCurrentRequest.Add(new MonitorElement(DateToCellPointer, RequestId, MonitorElementType.ToDate)); // Mandatory

			// SortOrder
			if (SortOrderParameter is CellPointerParameter)
			{
				CellPointerParameter cellPointerParameter = (CellPointerParameter)SortOrderParameter;
				monitorElementsForCurrentRequest.Add(new MonitorElement(cellPointerParameter.GetCellPointer(), RequestId, MonitorElementType.SortOrder));
			}

			if (MissingValueModelParameter is CellPointerParameter)
			{
				CellPointerParameter cellPointerParameter = (CellPointerParameter)MissingValueModelParameter;
				monitorElementsForCurrentRequest.Add(new MonitorElement(cellPointerParameter.GetCellPointer(), RequestId, MonitorElementType.MissingValueModel));
			}

			if (GlueRelativeParameter is CellPointerParameter)
			{
				CellPointerParameter cellPointerParameter = (CellPointerParameter)GlueRelativeParameter;
				monitorElementsForCurrentRequest.Add(new MonitorElement(cellPointerParameter.GetCellPointer(), RequestId, MonitorElementType.GlueRelative));
			}

			return monitorElementsForCurrentRequest;
		}

		public override RangePointer EstimateFullValueRange()
		{
			return null;
		}

		public override bool ValidateMandatoryFields(out string missingFields)
		{
			// A field named "date", in any letter case, is required because the date column keys
			// the cache and gives the sheet's latest update. On failure the missing name reported
			// is "date".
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
			// Targets the output column under the date field. Example: with the insert position at
			// column 3 and date as field index 1, column 4 is read.
			var fieldNr = Fields.FindIndex(value => value.Text.ToLower() == "date");
			var cellpointer = new CellPointer(FunctionCell.WorksheetId, FunctionCell.WorksheetName, FunctionCell.WorkbookName, InsertPosition.Row, InsertPosition.Column + fieldNr);
			// The CellPointer constructor takes no sheet handle, so it is copied from the function
			// cell before the read.
			cellpointer.SheetIntPtr = FunctionCell.SheetIntPtr;
			var cell = _excelReader.ReadHighestValueInColumn(cellpointer);

			if (cell != null)
			{
				DateTime? date = null;
				// Cell text that is not a number is swallowed and gives null, the same result as
				// finding no cell.
				try
				{
					date = DateTime.FromOADate(double.Parse(cell.Text));
				}
				catch
				{
				}
				return date;
			}

			return null;
		}

		public override bool IsComplete(ArgumentValueStrings argumentValueStrings, DateTime latestUpdateInWorksheet)
		{
			OhlcArgumentValueStrings ohlcArguments = (OhlcArgumentValueStrings)argumentValueStrings;
			// Complete only when a ToDate is given and the sheet's latest date has reached it.
			// Example: ToDate "45000" with latest date at serial 45000 or later returns true;
			// without a ToDate it is never complete.
			if (string.IsNullOrEmpty(ohlcArguments.ToDate) == false)
			{
				DateTime? toDate = DateTime.FromOADate(double.Parse(ohlcArguments.ToDate));

				if (latestUpdateInWorksheet >= toDate)
					return true;
			}
			return false;
		}

		/// <summary>
		/// Scans the excel sheet and returns the updated full value range of the history request
		/// </summary>
		/// <returns></returns>
		public override RangePointer ScanExcelSheetForValues()
		{
			// Rows run from InsertPosition down to the last filled cell of the date column, and
			// columns span all fields. Example: insert at row 6, column 3 with 4 fields and dates
			// ending at row 20 gives row 6, column 3 to row 20, column 6.
			CellPointer firstCellPointer = GetFirstDateCellPointer();
			if (firstCellPointer != null)
			{
				CellPointer fieldsLastCellPointer = InsertPosition.Offset(0, this.Fields.Count - 1);
				CellPointer lastCellPointer = _excelReader.GetLastCellWithValueInColumn(firstCellPointer);
				if (lastCellPointer != null)
				{
					CellPointer endPointer = new CellPointer(firstCellPointer.WorksheetId, firstCellPointer.WorksheetName, firstCellPointer.WorkbookName, lastCellPointer.Row, fieldsLastCellPointer.Column);
					return new RangePointer(InsertPosition, endPointer);
				}
			}

			return null;
		}

		private CellPointer GetFirstDateCellPointer()
		{
			var fieldNr = Fields.FindIndex(value => value.Text.ToLower() == "date");
			if (fieldNr > -1) // we must have a date field
			{
				// Same column rule as GetLatestUpdateFromWorksheet. Returns null when no date
				// field exists, which makes ScanExcelSheetForValues return null too.
				return new CellPointer(FunctionCell.WorksheetId, FunctionCell.WorksheetName, FunctionCell.WorkbookName, InsertPosition.Row, InsertPosition.Column + fieldNr);
			}

			return null;
		}
	}
}
