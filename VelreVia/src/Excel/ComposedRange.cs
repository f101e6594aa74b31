/*
 * Collects range pointers in the order they are added, so one request can describe several
 * separate worksheet areas as a single range.
 */
using System.Collections.Generic;

namespace VelreVia.Excel
{
    public class ComposedRange
    {
        List<RangePointer> _rangeList;

        public ComposedRange()
        {
            _rangeList = new List<RangePointer>();
        }

        public void Add(RangePointer rangePointer)
        {
            _rangeList.Add(rangePointer);
        }

        /// <summary>
        /// Returns the live list, not a copy.
        /// </summary>
        public List<RangePointer> GetRanges()
        {
            return _rangeList;
        }
    }
}
