/*
 * Holds a row count and a column count, each nullable and settable after construction.
 */
namespace VelreVia
{
    public class TableDimensions
    {
        public TableDimensions(int? rows, int? columns)
        {
            Rows = rows;
            Columns = columns;
        }

        public int? Rows { get; set; }
        public int? Columns { get; set; }
    }
}
