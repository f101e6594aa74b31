/*
 * Reads cell values, formulas and column layouts through the Excel proxy, and reports problems
 * through the logger. Horizontal reads walk right and vertical reads walk down until a blank. Each
 * returns cells paired with their text, plus an out pointer just past the data. The date methods
 * treat a column as OA date numbers. They locate a row for a given day either by stepping cell by
 * cell or by scanning one bulk read that runs from the first cell to the proxy's last filled cell.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalnoTix.Interfaces;

namespace VelreVia.Excel
{
    public class ExcelReader : IReadFromExcel
    {
        private readonly IExcelProxy _excelProxy;
        private readonly IJalnoTix _jalnoTix;

        public ExcelReader(IExcelProxy excelProxy, IJalnoTix jalnoTix)
        {
            _excelProxy = excelProxy;
            _jalnoTix = jalnoTix;
        }

        /// <summary>
        /// Fetches the run of values to the right of the start as a 2-D array and pairs each
        /// non-null element with a pointer. The pointer moves one column only per non-null element,
        /// so pointers follow the order in which values are found, not their array positions.
        /// </summary>
        private List<ExcelCellWithValue> ReadValuesHorizontallyUntilBlank(CellPointer cellPointer)
        {
            var list = new List<ExcelCellWithValue>();
            var values = _excelProxy.GetValuesRightUntilBlank(cellPointer);

            var maxNumberOfRows = values.GetUpperBound(0);
            var maxNumberOfColumns = values.GetUpperBound(1);

            // The bounds are read from the array rather than assumed to start at 0 or 1.
            for (var row = values.GetLowerBound(0); row <= maxNumberOfRows; row++)
            {
                for (var column = values.GetLowerBound(1); column <= maxNumberOfColumns; column++)
                {
                    var element = values[row, column];
                    if (element != null)
                    {
                        list.Add(new ExcelCellWithValue(cellPointer, element.ToString()));
                        cellPointer = cellPointer.Offset(0, 1);
                    }
                }
            }

            return list;
        }

        public List<ExcelCellWithValue> ReadFieldsHorizontally(CellPointer startCellPointer, out CellPointer blankCellPointer)
        {
            var list = ReadValuesHorizontallyUntilBlank(startCellPointer);
            // With no values, the blank cell is the start itself; otherwise it is one column right
            // of the last value. Example: values in B2 and C2 give D2.
            if (list.Count == 0)
                blankCellPointer = startCellPointer;
            else
                blankCellPointer = list.Last().CellPointer.Offset(0, 1);

            return list;
        }

        /// <summary>
        /// A formula beginning with "=Tortatia" ends the read early. The cells read before it are
        /// still returned, and blankCellPointer lands on the conflicting cell.
        /// </summary>
        public List<ExcelCellWithValue> ReadSymbolsVerticallyUntilBlank(CellPointer startCellPointer, out CellPointer blankCellPointer)
        {
            // Set first so that the out parameter already holds the start if the conflict path
            // leaves it untouched.
            blankCellPointer = startCellPointer;
            List<ExcelCellWithValue> list;
            try
            {
                list = ReadValuesVerticalUntilBlank(startCellPointer);
                if (list.Count == 0)
                {
                    blankCellPointer = startCellPointer;
                }
                else
                {
                    // Example: symbols in A1 to A3 put the blank pointer at A4.
                    blankCellPointer = list.Last().CellPointer.Offset(1, 0);
                }
            }
            catch (ConflictException e)
            {
                _jalnoTix.Debug("XLL: Symbols are in conflict with another formula");
                list = e.ExcelCellWithValues;
                // If the very first cell conflicts, the list is empty and blankCellPointer stays
                // the start cell.
                if (list.Any())
                {
                    blankCellPointer = list.Last().CellPointer.Offset(1, 0);
                }
            }


            return list;


        }

        /// <summary>
        /// Reads formulas, not values, so that cells holding another "=Tortatia" formula can be
        /// recognised. The read stops at the first empty formula.
        /// </summary>
        private List<ExcelCellWithValue> ReadValuesVerticalUntilBlank(CellPointer cellPointer)
        {
            var list = new List<ExcelCellWithValue>();
            while (true)
            {
                var value = _excelProxy.GetFormula(cellPointer);
                if (string.IsNullOrEmpty(value))
                    break;

                // The exception carries the cells already read, so the caller keeps them. Example:
                // A1 "x", A2 "y" and A3 a Tortatia formula give two cells, and the caller points
                // at A3.
                if (value.StartsWith("=Tortatia"))
                    throw new ConflictException(list);
                list.Add(new ExcelCellWithValue(cellPointer, value));
                cellPointer = cellPointer.Offset(1, 0);
            }

            return list;
        }

        /// <summary>
        /// Passes straight through to the proxy; ReadCellFormula below does the same for formulas.
        /// </summary>
        public string ReadCellValue(CellPointer cellPointer)
        {
            return _excelProxy.GetValue(cellPointer);
        }

        public string ReadCellFormula(CellPointer cellPointer)
        {
            return _excelProxy.GetFormula(cellPointer);
        }

        /// <summary>
        /// Only the first and last filled cells are compared, so this is the highest value only
        /// when the column is sorted.
        /// </summary>
        public ExcelCellWithValue ReadHighestValueInColumn(CellPointer firstCellPointer)
        {
            var lastCellPointer = GetLastCellWithValueInColumn(firstCellPointer);

            // Example: first 5 and last 9 give the last cell with "9"; first 9 and last 5 give the
            // first cell, and ties also favour the first. Null comes back when the first cell is
            // empty or either value isn't numeric. The returned text is rewritten from the parsed
            // double.
            var firstValue = _excelProxy.GetValue(firstCellPointer);
            var lastValue = _excelProxy.GetValue(lastCellPointer);

            if (string.IsNullOrEmpty(firstValue))
                return null;

            if (!double.TryParse(firstValue, out var firstValueDouble))
                return null;

            if (!double.TryParse(lastValue, out var lastValueDouble))
                return null;

            if (firstValueDouble >= lastValueDouble)
                return new ExcelCellWithValue(firstCellPointer, firstValueDouble.ToString());

            return new ExcelCellWithValue(lastCellPointer, lastValueDouble.ToString());
        }

        /// <summary>
        /// Walks down from the first cell while each value is a number greater than the one before
        /// it. It returns the last cell of that rising run with its number. Null comes back when
        /// the first cell is empty or not numeric.
        /// </summary>
        public ExcelCellWithValue ReadNewestDateCellOld(CellPointer firstDateCellPointer)
        {
            var newestDateCellPointer = new CellPointer(firstDateCellPointer.WorksheetId, firstDateCellPointer.WorksheetName, firstDateCellPointer.WorkbookName, firstDateCellPointer.Row, firstDateCellPointer.Column);

            var value = _excelProxy.GetValue(newestDateCellPointer);
            if (string.IsNullOrEmpty(value))
                return null;

            if (!double.TryParse(value, out _))
                return null;

            // -1.0 marks that no value has been accepted yet, so the first number always passes
            // the rising check.
            var newestDate = -1.0;
            while (true)
            {
                if (string.IsNullOrEmpty(value)
                    || !double.TryParse(value, out var valueDouble)
                    || newestDate != -1.0 && valueDouble <= newestDate)
                    break;
                newestDate = valueDouble;
                newestDateCellPointer = newestDateCellPointer.Offset(1, 0);
                value = _excelProxy.GetValue(newestDateCellPointer);
            }

            // The loop stops one row past the last accepted value, hence the step back. Example:
            // 100, 101, 103, 102 stops on 102 and returns the 103 cell.
            return new ExcelCellWithValue(newestDateCellPointer.Offset(-1, 0),newestDate.ToString());
        }

        /// <summary>
        /// Returns the row that holds dateToSearchFor, or where it would be inserted, in an
        /// ascending column of OA dates. dateExistFromBefore is set on an exact match. Only the day
        /// part of the search date is used.
        /// </summary>
        public int GetRowIndexForDateAscending(CellPointer firstDateCellPointer, DateTime dateToSearchFor, out bool dateExistFromBefore)
        {
            dateExistFromBefore = false;
            var searchDateAsOaDate = dateToSearchFor.Date.ToOADate();
            // This copy carries the sheet handle, unlike the copy in the descending variant.
            var dateCellPointer = new CellPointer(firstDateCellPointer.WorksheetId, firstDateCellPointer.WorksheetName,
                firstDateCellPointer.WorkbookName, firstDateCellPointer.Row, firstDateCellPointer.Column)
            {
                SheetIntPtr = firstDateCellPointer.SheetIntPtr
            };


            var value = _excelProxy.GetValue(dateCellPointer);
            // An empty or non-numeric first cell is logged and gives the first row, as if
            // inserting at the top.
            if (string.IsNullOrEmpty(value))
            {
                _jalnoTix.Warning(
                    $"XLL: Workbook: {firstDateCellPointer.WorkbookName}. Worksheet {firstDateCellPointer.WorksheetName}. First date cellpointer was empty. Returning {firstDateCellPointer.Row} as row index. Trying to read:{dateCellPointer.GetFullCoordinates()}");
                return firstDateCellPointer.Row;
            }

            if (!double.TryParse(value, out var valueAsOaDate))
            {
                _jalnoTix.Warning(
                    $"XLL: Workbook: {firstDateCellPointer.WorkbookName}. Worksheet {firstDateCellPointer.WorksheetName}. First date cellpointer does not contain a valid excel date: {value}. Returning {firstDateCellPointer.Row} as row index");
                return firstDateCellPointer.Row;
            }

            var lastCellPointer = GetLastCellWithValueInColumn(dateCellPointer);

            var excelRange = new RangePointer(dateCellPointer, lastCellPointer);
            // This is a single-cell column, so its one date is compared here.
            if (Equals(firstDateCellPointer, lastCellPointer))
            {
                dateExistFromBefore = searchDateAsOaDate == valueAsOaDate;
                // A later date goes one row below the cell; an equal or earlier date keeps the
                // first row.
                return searchDateAsOaDate > valueAsOaDate ? firstDateCellPointer.Row + 1 : firstDateCellPointer.Row;
            }
            // One bulk read covers the whole range, and the loop indexes it from 1 in both
            // dimensions.
            var dates = _excelProxy.GetValues(excelRange);
            // Example: starting at row 5 with 45000, 45002, 45004, searching 45003 returns row 7
            // at i = 3. Searching 45002 returns row 6 with the flag set, and searching 45010 falls
            // through to row 8.
            for (var i = 1; i <= dates.GetLength(0); i++)
            {
                if (!double.TryParse(dates[i, 1].ToString(), out valueAsOaDate))
                    break;

                // A zero absolute difference is an exact equality test on the two doubles.
                if (Math.Abs(searchDateAsOaDate - valueAsOaDate) == 0)
                {
                    dateExistFromBefore = true;
                    return dateCellPointer.Row + i - 1;
                }

                if (searchDateAsOaDate - valueAsOaDate < 0)
                    return dateCellPointer.Row + i - 1;
            }
            return dateCellPointer.Row + dates.GetLength(0);
        }

        /// <summary>
        /// Returns the row where dateToSearchFor sits, or would be inserted, in a descending column
        /// of OA dates. Example: first row 3 holding 45005 and 45003, searched for 45003, gives
        /// row 4. Empty or non-numeric first cells give 0.
        /// </summary>
        public int GetRowIndexForDateDescending(CellPointer firstDateCellPointer, DateTime dateToSearchFor, out bool dateExistFromBefore)
        {
            dateExistFromBefore = false;
            var searchDateAsOaDate = dateToSearchFor.Date.ToOADate();
            var dateCellPointer = new CellPointer(firstDateCellPointer.WorksheetId, firstDateCellPointer.WorksheetName,
                firstDateCellPointer.WorkbookName, firstDateCellPointer.Row, firstDateCellPointer.Column);
            var value = _excelProxy.GetValue(dateCellPointer);
            // Unlike the ascending variant, no warning is logged here.
            if (string.IsNullOrEmpty(value))
                return 0;

            if (!double.TryParse(value, out var valueAsOaDate))
                return 0;

            var lastCellPointer = GetLastCellWithValueInColumn(dateCellPointer);

            var excelRange = new RangePointer(dateCellPointer, lastCellPointer);
            var dates = _excelProxy.GetValues(excelRange);
            for (var i = 1; i <= dates.GetLength(0); i++)
            {
                if (!double.TryParse(dates[i, 1].ToString(), out valueAsOaDate))
                    break;

                if (Math.Abs(searchDateAsOaDate - valueAsOaDate) == 0)
                {
                    dateExistFromBefore = true;
                    return dateCellPointer.Row + i - 1;
                }

                // The scan stops at the first date older than the search date, which is where that
                // date belongs in descending order. A search date newer than all entries gives the
                // first row; one older than all gives the row after the last.
                if (searchDateAsOaDate - valueAsOaDate > 0)
                    return dateCellPointer.Row + i - 1;
            }

            return dateCellPointer.Row + dates.GetLength(0);
        }

        /// <summary>
        /// Returns the 0-based offset from the first date to the matching date. It returns -1 when
        /// the first cell is empty or not a number, or when no match is found before a blank.
        /// </summary>
        public int GetRowNumberInValueRangeForDate(CellPointer firstDateCellPointer, DateTime dateToSearchFor)
        {
            var dateToSearchForOaDate = dateToSearchFor.Date.ToOADate();
            var dateCellPointer = new CellPointer(firstDateCellPointer.WorksheetId, firstDateCellPointer.WorksheetName,
                firstDateCellPointer.WorkbookName, firstDateCellPointer.Row, firstDateCellPointer.Column);


            var value = _excelProxy.GetValue(dateCellPointer);
            if (string.IsNullOrEmpty(value))
                return -1;

            if (!double.TryParse(value, out var valueAsOaDate))
                return -1;

            // Starts at -1 and counts each date checked, so a match in the first row gives 0.
            // Example: 45000, 45001, 45002 searched for 45002 returns 2.
            var rowNumberOfDate = -1;
            while (true)
            {
                if (string.IsNullOrEmpty(value)
                    || !double.TryParse(value, out valueAsOaDate))
                    break;

                if (Math.Abs(valueAsOaDate - dateToSearchForOaDate) == 0)
                {
                    rowNumberOfDate++;
                    return rowNumberOfDate;
                }

                rowNumberOfDate++;
                dateCellPointer = dateCellPointer.Offset(1, 0);
                value = _excelProxy.GetValue(dateCellPointer);
            }

            return -1;
        }

        public string GetNumberFormat(CellPointer dateFromCellPointer)
        {
            return _excelProxy.GetNumberFormatValue(dateFromCellPointer);
        }

        public object[,] GetValues(RangePointer range)
        {
            return _excelProxy.GetValues(range);
        }

        /// <summary>
        /// The proxy decides which cell is last. Both date-row searches and
        /// ReadHighestValueInColumn bound their ranges with this cell.
        /// </summary>
        public CellPointer GetLastCellWithValueInColumn(CellPointer firstDateCellPointer)
        {
            return _excelProxy.GetLastCellWithValueInColumn(firstDateCellPointer);
        }

        /// <summary>
        /// Carries the cells read before a conflicting formula from ReadValuesVerticalUntilBlank
        /// back to ReadSymbolsVerticallyUntilBlank.
        /// </summary>
        public class ConflictException : Exception
        {
            public List<ExcelCellWithValue> ExcelCellWithValues { get; set; }

            public ConflictException(List<ExcelCellWithValue> excelCellWithValues)
            {
                ExcelCellWithValues = excelCellWithValues;
            }
        }
    }
}
