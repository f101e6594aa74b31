using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace SOLRIMEX.ServiceLayer.Ohlc;

/// <summary>
/// One cached price-bar row, keyed by its date.
/// </summary>
public class OhlcCacheElement
{
    public DateTime Date { get; set; }

    public object[] Values { get; set; }
}

/// <summary>
/// Holds price-bar rows keyed by date, so a later row for a date replaces the earlier one.
/// </summary>
public class OhlcCache
{
    private ConcurrentDictionary<DateTime, OhlcCacheElement> _ohlcCache = new ConcurrentDictionary<DateTime, OhlcCacheElement>();

    /// <summary>
    /// Adds a new element to the cache or updates an existing element. Should always be unique, we are calling it, but just in case
    /// </summary>
    /// <param name="date"></param>
    /// <param name="values"></param>
    public void AddOrUpdate(DateTime date, object[] values)
    {
        var ohlcCacheElement = new OhlcCacheElement 
        { 
            Date = date,
            Values = values
        };

        // If the date is already present, the existing row is overwritten.
        _ohlcCache.AddOrUpdate(date, ohlcCacheElement, (key, existingValue) => ohlcCacheElement);
    }

    /// <summary>
    /// Returns all elements ordered by date ascending
    /// </summary>
    /// <returns></returns>
    public object[,] GetAscending()
    {
        // Sorting happens on a snapshot of the values, so rows added concurrently may be left out.
        var values = _ohlcCache.Values.OrderBy(e => e.Date).Select(e => e.Values).ToList();
        if (values.Count > 0)
        {
            return CreateRectangularArray(values.ToList());
        }

        // An empty cache gives a 0 by 0 array, which avoids reading arrays[0].
        return new object[0, 0];
    }

    /// <summary>
    /// Returns all elements ordered by date descending
    /// </summary>
    /// <returns></returns>
    public object[,] GetDescending()
    {
        var values = _ohlcCache.Values.OrderByDescending(e => e.Date).Select(e => e.Values).ToList();
        if (values.Count > 0)
        {
            return CreateRectangularArray(values.ToList());
        }

        return new object[0, 0];
    }

    /// <summary>
    /// Throws if the rows differ in length from the first row.
    /// </summary>
    private T[,] CreateRectangularArray<T>(IList<T[]> arrays)
    {
        int minorLength = arrays[0].Length;
        T[,] ret = new T[arrays.Count, minorLength];
        for (int i = 0; i < arrays.Count; i++)
        {
            var array = arrays[i];
            if (array.Length != minorLength)
            {
                throw new ArgumentException
                    ("All arrays must be the same length");
            }
            for (int j = 0; j < minorLength; j++)
            {
                ret[i, j] = array[j];
            }
        }
        return ret;
    }
}
