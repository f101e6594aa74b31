/*
 * Keeps one row of values per value interval and returns all rows as a rectangular object[,]
 * sorted up or down by interval. Each row is keyed by the interval's start and end, both formatted
 * with their UTC offsets. AddOrUpdate replaces the row for an interval and Remove drops one.
 * RenewInternalDictionaryToMatchDateInterval swaps in a filtered dictionary and reports whether
 * any row fell out. CacheLock is exposed for callers to lock on, but the cache itself never takes
 * it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace SOLRIMEX.ServiceLayer.Funda
{
    public class FundaCache
    {
        private ConcurrentDictionary<string, FundaCacheElement> _fundaDictionary = new ConcurrentDictionary<string, FundaCacheElement>();

        public bool HasBeenPolled { get; set; }
        public object CacheLock { get; set; }

        public FundaCache()
        {
            HasBeenPolled = true;
            CacheLock = new object();
        }

        public void AddOrUpdate(DateTime asOfDate, DateTimeOffset valueDateFrom, DateTimeOffset valueDateTo,
            object[] values)
        {
            // Each half is 14 digits plus an offset such as +01:00, so a key is 40 characters.
            // Because the offset is part of the key, the repeated autumn hour at +02:00 and +01:00
            // gives two keys. asOfDate is not part of the key, so a later value for the same
            // interval replaces the earlier one.
            var key = valueDateFrom.ToString("yyyyMMddHHmmsszzz") + valueDateTo.ToString("yyyyMMddHHmmsszzz");
            var fundaCacheElement = new FundaCacheElement(values, valueDateFrom, valueDateTo);
            _fundaDictionary.AddOrUpdate(key, fundaCacheElement,
                (existingKey, existingVal) => fundaCacheElement);
        }

        public void Remove(DateTime asOfDate, DateTime valueDateFrom, DateTime valueDateTo)
        {
            // These are DateTime values, so zzz renders the host's local offset rather than a
            // stored one. The key matches one built by AddOrUpdate only when those offsets agree.
            var key = valueDateFrom.ToString("yyyyMMddHHmmsszzz") + valueDateTo.ToString("yyyyMMddHHmmsszzz");
            FundaCacheElement fundaCacheElement;
            _fundaDictionary.TryRemove(key, out fundaCacheElement);
        }

        /// <summary>
        /// Returns an empty 0x0 array when nothing is cached, so callers need no null check. Rows
        /// are ordered by their intervals' instants, so the repeated autumn hour keeps time order.
        /// </summary>
        public object[,] GetAscending()
        {
            var listOfArrays = _fundaDictionary.OrderBy(e => e.Value.ValueFromTime).ThenBy(e => e.Value.ValueToTime).Select(e => e.Value.Values).ToList();
            if (listOfArrays.Count > 0)
                return CreateRectangularArray(listOfArrays.ToList());
            return new object[0, 0];
        }

        public object[,] GetDescending()
        {
            // Mirrors GetAscending with the newest start first; when two starts are equal, the
            // later end comes first.
            var listOfArrays = _fundaDictionary.OrderByDescending(e => e.Value.ValueFromTime).ThenByDescending(e => e.Value.ValueToTime).Select(e => e.Value.Values).ToList();
            if (listOfArrays.Count > 0)
                return CreateRectangularArray(listOfArrays.ToList());
            return new object[0, 0];
        }

        /// <summary>
        /// Copies the jagged rows into a rows-by-columns array, taking the column count from the
        /// first row. Callers pass at least one row, since arrays[0] would throw on an empty list.
        /// </summary>
        private T[,] CreateRectangularArray<T>(IList<T[]> arrays) {
            int minorLength = arrays[0].Length;
            T[,] ret = new T[arrays.Count, minorLength];
            for (var i = 0; i < arrays.Count; i++) {
                var array = arrays[i];
                // One row of a different length, for example rows of 3 and 4 values, aborts the
                // whole copy.
                if (array.Length != minorLength) {
                    throw new ArgumentException("All arrays must be the same length");
                }
                for (var j = 0; j < minorLength; j++) {
                    ret[i, j] = array[j];
                }
            }
            return ret;
        }
        
        /// <summary>
        /// fromDate and toDate are converted to DateTimeOffset using the local offset before being
        /// compared with the stored instants.
        /// </summary>
        public bool RenewInternalDictionaryToMatchDateInterval(DateTime fromDate, DateTime? toDate) {
            var beforeCount = _fundaDictionary.Count;
            // With toDate, an entry survives only if its whole interval lies inside
            // fromDate..toDate. Without toDate, it only has to start at or after fromDate.
            if (toDate != null)
                _fundaDictionary = new ConcurrentDictionary<string, FundaCacheElement>(_fundaDictionary.Where(pair =>
                        pair.Value.ValueFromTime >= fromDate && pair.Value.ValueToTime <= toDate.Value)
                    .ToDictionary(pair => pair.Key, pair => pair.Value));
            else
                _fundaDictionary = new ConcurrentDictionary<string, FundaCacheElement>(_fundaDictionary.Where(pair =>
                        pair.Value.ValueFromTime >= fromDate)
                    .ToDictionary(pair => pair.Key, pair => pair.Value));
            
            // The new dictionary is a subset of the old one, so a different count means at least
            // one entry was dropped.
            return !(beforeCount == _fundaDictionary.Count);
        }

    }
}
