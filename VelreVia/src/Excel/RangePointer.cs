/*
 * Describes a rectangular block of cells by its two corner pointers and enumerates its cells row
 * by row, left to right. Each step builds a new pointer with Offset, so every enumerated cell
 * keeps the upper-left corner's id, names and handle.
 */
using System.Collections;
using System.Collections.Generic;

namespace VelreVia.Excel
{
    public class RangePointerEnumerator : IEnumerator<CellPointer>
    {
        private readonly CellPointer _upperLeftCell;
        private readonly CellPointer _bottomRightCell;
        private readonly int _numberOfColumns;
        private CellPointer _currentCellIterator;

        public RangePointerEnumerator(CellPointer upperLeftCell, CellPointer bottomRightCell)
        {
            _upperLeftCell = upperLeftCell;
            _bottomRightCell = bottomRightCell;
            // Starts one column left of the corner, so the first MoveNext lands on the corner
            // itself.
            _currentCellIterator = _upperLeftCell.Offset(0, -1);
            // This is the width minus one, so stepping down a row and back this many columns
            // returns to the left edge.
            _numberOfColumns = _bottomRightCell.Column - _upperLeftCell.Column;
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Example: B2:C3 yields B2, C2, B3, C3, then false once the bottom row is finished. A
        /// single-cell range yields just that cell.
        /// </summary>
        public bool MoveNext()
        {
            if (_currentCellIterator.Column < _bottomRightCell.Column)
            {
                _currentCellIterator = _currentCellIterator.Offset(0, 1);
                if (_currentCellIterator.Row == _bottomRightCell.Row &&
                    _currentCellIterator.Column > _bottomRightCell.Column)
                    return false;
                return true;
            }
            if (_currentCellIterator.Row >= _bottomRightCell.Row)
                return false;
            _currentCellIterator = _currentCellIterator.Offset(1, -_numberOfColumns);
            return true;
        }

        public void Reset()
        {
            _currentCellIterator = _upperLeftCell.Offset(0, -1);
        }

        public CellPointer Current => _currentCellIterator;

        object IEnumerator.Current => Current;
    }

    public class RangePointer : IEnumerable<CellPointer>
    {
        public CellPointer UpperLeftCell { get; }
        public CellPointer BottomRightCell { get; }

        public RangePointer(CellPointer upperLeftCell, CellPointer bottomRightCell)
        {
            UpperLeftCell = upperLeftCell;
            BottomRightCell = bottomRightCell;
        }

        public IEnumerator<CellPointer> GetEnumerator()
        {
            return new RangePointerEnumerator(UpperLeftCell, BottomRightCell);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public override string ToString()
        {
            // Names come from the upper-left corner only, and the bottom-right corner adds just
            // its coordinates, as in "Book!Sheet!B2-C3".
            return UpperLeftCell.WorkbookName + "!" + UpperLeftCell.WorksheetName + "!" + UpperLeftCell.GetCoordinates() + "-" + BottomRightCell.GetCoordinates();
        }
    }


}
