/*
 * Identifies one worksheet cell by worksheet id, 1-based row and column, and carries workbook and
 * sheet names for display plus an optional sheet handle. Offset derives new pointers from it.
 * Equality and hashing use only the id, row and column, so two pointers with different display
 * names still match.
 */
using System;

namespace VelreVia.Excel
{
    public class CellPointer
    {
        public string WorksheetId { get; set; }
        public int Row { get; set; }
        public int Column { get; set; }

        public string WorksheetName { get; set; }
        public string WorkbookName { get; set; }

        public IntPtr? SheetIntPtr { get; set; }

        public CellPointer(string worksheetId, string woksheetName, string workbookName, int row, int column)
        {
            WorksheetId = worksheetId;
            Row = row;
            Column = column;
            WorksheetName = woksheetName;
            WorkbookName = workbookName;
        }

        public string GetCellPath()
        {
            // Example: id "S1", row 3, column 2 gives "S1!3!2".
            return WorksheetId + "!" + Row + "!" + Column;
        }

        public string GetFullCoordinates()
        {
            return WorkbookName + "!" + WorksheetName + "!" + GetCoordinates();
        }

        public string GetCoordinates()
        {
            return ColumnNumberToLetter(Column) + Row;
        }

        /// <summary>
        /// Turns a 1-based column number into one or two letters, covering A to ZZ, and gives "?"
        /// above 702. Example: 52 gives quotient 2 and remainder 0, which are adjusted to 1 and 26,
        /// so "AZ"; 27 gives "AA".
        /// </summary>
        private string ColumnNumberToLetter(int columnNumber)
        {
            if (columnNumber > 702)
                return "?";

            var firstLetterNumber = columnNumber / 26;
            if (columnNumber > 26)
            {
                var secondLetterNumber = columnNumber % 26;
                if (secondLetterNumber == 0)
                {
                    firstLetterNumber -= 1;
                    secondLetterNumber = 26;
                }

                var firstLetter = Convert.ToChar(64 + firstLetterNumber);
                var secondLetter = Convert.ToChar(64 + secondLetterNumber);
                return $"{firstLetter}{secondLetter}";
            }
            return Convert.ToChar(64 +columnNumber).ToString();
        }

        public CellPointer Offset(int rows, int columns)
        {
            // Builds a new pointer rather than moving this one, and carries the sheet handle
            // across when it is set.
            var cellpointer = new CellPointer(WorksheetId, WorksheetName, WorkbookName, Row + rows, Column + columns);
            if (SheetIntPtr != null)
                cellpointer.SheetIntPtr = SheetIntPtr.Value;
            return cellpointer;
        }

        public override bool Equals(object obj)
        {
            if (!(obj is CellPointer))
                return false;

            var cellPointer = (CellPointer) obj;
            return WorksheetId == cellPointer.WorksheetId && Row == cellPointer.Row && Column == cellPointer.Column;
        }

        public override int GetHashCode()
        {
            // Hashes the same three fields that Equals compares, so equal pointers always produce
            // equal hashes.
            return GetCellPath().GetHashCode();
        }

        public override string ToString()
        {
            return GetFullCoordinates();
        }
    }
}
