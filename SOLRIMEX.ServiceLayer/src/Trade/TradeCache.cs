/*
 * Caches trade rows by trade id and returns them as a rectangular array sorted by trade time. With
 * a fixed size, an add past the size evicts the oldest trade, and reads pad the result with empty
 * rows up to that size. Filter replaces the dictionary with the trades inside a date range and
 * reports whether any were dropped. HasBeenPolled and CacheLock are state for callers; this class
 * only sets them in its constructors.
 */
namespace SOLRIMEX.ServiceLayer.Trade
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;

    public class TradeCacheElement
    {
        public DateTime TradeTime { get; set; }
        public object[] Values { get; set; }
    }

    public class TradeCache
    {
        private readonly int? _fixedSize;
        /// <summary>
        /// Not readonly because Filter swaps in a new dictionary instead of removing entries in
        /// place.
        /// </summary>
        private ConcurrentDictionary<long, TradeCacheElement> _tradesById = new ConcurrentDictionary<long, TradeCacheElement>();

        public bool HasBeenPolled { get; set; }

        public object CacheLock { get; set; }

        public bool HasValues()
        {
            return !_tradesById.IsEmpty;
        }

        public TradeCache()
        {
            HasBeenPolled = true;
            CacheLock = new object();
        }

        public TradeCache(int fixedSize)
        {
            HasBeenPolled = true;
            CacheLock = new object();
            _fixedSize = fixedSize;
        }

        /// <summary>
        /// Adding an existing id replaces its element, both trade time and values.
        /// </summary>
        public void AddOrUpdate(long tradeId, DateTime tradeTime, object[] values)
        {
            if (!_fixedSize.HasValue)
            {
                AddOrUpdateWithoutLimit(tradeId, tradeTime, values);
            }
            else
            {
                AddOrUpdateWithFixedSize(tradeId, tradeTime, values);
            }
        }

        private void AddOrUpdateWithoutLimit(long tradeId, DateTime tradeTime, object[] values)
        {
            var tradeCacheElement = new TradeCacheElement { TradeTime = tradeTime, Values = values };

            _tradesById.AddOrUpdate(tradeId, tradeCacheElement, (key, existingValue) => tradeCacheElement);
        }

        private void AddOrUpdateWithFixedSize(long tradeId, DateTime tradeTime, object[] values)
        {
            var tradeCacheElement = new TradeCacheElement { TradeTime = tradeTime, Values = values };

            _tradesById.AddOrUpdate(tradeId, tradeCacheElement, (key, existingValue) => tradeCacheElement);

            // Only one element is evicted per add: the one with the earliest TradeTime, which can
            // be the trade just added. For example, at size 2 holding 10:00 and 11:00, adding a
            // 09:00 trade evicts that 09:00 trade.
            if (_tradesById.Count > _fixedSize)
            {
                var tempTradeCacheElement = _tradesById.OrderBy(t => t.Value.TradeTime).First();
                TradeCacheElement removedTradeCacheElement;
                _tradesById.TryRemove(tempTradeCacheElement.Key, out removedTradeCacheElement);
            }
        }

        public void Remove(long tradeId)
        {
            TradeCacheElement temp;
            _tradesById.TryRemove(tradeId, out temp);
        }

        public object[,] GetAscending()
        {
            var orderedList = _tradesById.Values.OrderBy(e => e.TradeTime).Select(e => e.Values).ToList();

            // Padding rows take the first row's width and hold only nulls. For example, size 5
            // with 3 trades gives 3 trade rows then 2 empty rows. An empty cache returns a 0x0
            // array with no padding.
            if (_fixedSize.HasValue && orderedList.Count > 0)
            {
                while (orderedList.Count < _fixedSize.Value)
                {
                    var length = orderedList.First().Length;
                    orderedList.Add(new object[length]);
                }
            }

            return orderedList.Count > 0 ? CreateRectangularArray(orderedList.ToList()) : new object[0, 0];
        }

        public object[,] GetDescending()
        {
            // Newest trade first. Padding rows still go after the trades.
            var orderedList = _tradesById.Values.OrderByDescending(e => e.TradeTime).Select(e => e.Values).ToList();

            if (_fixedSize.HasValue && orderedList.Count > 0)
            {
                while (orderedList.Count < _fixedSize.Value)
                {
                    var length = orderedList.First().Length;
                    orderedList.Add(new object[length]);
                }
            }

            return orderedList.Count > 0 ? CreateRectangularArray(orderedList.ToList()) : new object[0, 0];
        }

        /// <summary>
        /// Takes the first array's length as the width and throws ArgumentException when any row
        /// differs, so all cached Values arrays must share one length.
        /// </summary>
        private T[,] CreateRectangularArray<T>(IList<T[]> arrays)
        {
            var minorLength = arrays[0].Length;
            T[,] ret = new T[arrays.Count, minorLength];
            for (var i = 0; i < arrays.Count; i++)
            {
                var array = arrays[i];
                if (array.Length != minorLength)
                {
                    throw new ArgumentException
                        ("All arrays must be the same length");
                }
                for (var j = 0; j < minorLength; j++)
                {
                    ret[i, j] = array[j];
                }
            }
            return ret;
        }

        public bool Filter(DateTime fromDate, DateTime? toDate)
        {
            // The count is taken before the swap, so a different count afterwards means trades
            // fell outside the range. Both bounds are inclusive, and with no toDate only fromDate
            // applies.
            int currentCount = _tradesById.Count;
            if (toDate.HasValue)
            {
                _tradesById = new ConcurrentDictionary<long, TradeCacheElement>(_tradesById.Where(pair => pair.Value.TradeTime >= fromDate && pair.Value.TradeTime <= toDate.Value).ToDictionary(pair => pair.Key, pair => pair.Value));
            }
            else
            {
                _tradesById = new ConcurrentDictionary<long, TradeCacheElement>(_tradesById.Where(pair => pair.Value.TradeTime >= fromDate).ToDictionary(pair => pair.Key, pair => pair.Value));
            }
            return currentCount != _tradesById.Count;
        }
    }
}
