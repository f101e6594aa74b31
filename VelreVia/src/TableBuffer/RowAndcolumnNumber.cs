/*
 * Holds the row and column index of one changed buffer cell.
 */
namespace VelreVia.TableBuffer
{
    public class RowAndcolumnNumber
    {
        public int RowNumber { get; set; }
        public int ColNumber { get; set; }
    }
}
