/*
 * Pairs a cell pointer with a text string; both are set once at construction and exposed
 * read-only.
 */
using VelreVia.Excel;

namespace VelreVia
{
    public class ExcelCellWithValue
    {
        public CellPointer CellPointer { get; }
        public string Text { get; }

        public ExcelCellWithValue(CellPointer managedCellPointer, string text)
        {
            CellPointer = managedCellPointer;
            managedCellPointer.GetCellPath();
            Text = text;
        }
    }
}
