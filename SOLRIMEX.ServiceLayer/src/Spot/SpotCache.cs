using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace SOLRIMEX.ServiceLayer.Spot;

/// <summary>
/// One cached spot row, keyed by its date.
/// </summary>
public class SpotCacheElement
{
    public DateTime Date { get; set; }

    public object[] Values { get; set; }
}

/// <summary>
/// Holds spot rows keyed by date, so a second row for the same date replaces the first.
/// </summary>
public class SpotCache
{
    private ConcurrentDictionary<DateTime, SpotCacheElement> _spotCache = new ConcurrentDictionary<DateTime, SpotCacheElement>();

    /// <summary>
    /// Adds a new element to the cache or updates an existing element. Should always be unique, we are calling it, but just in case
    /// </summary>
    /// <param name="date"></param>
    /// <param name="values"></param>
    public void AddOrUpdate(DateTime date, object[] values)
    {
        var spotCacheElement = new SpotCacheElement 
        { 
            Date = date,
            Values = values
        };

        // If the date is already present, the existing row is overwritten with the new one.
        _spotCache.AddOrUpdate(date, spotCacheElement, (key, existingValue) => spotCacheElement);
    }

    /// <summary>
    /// Returns all elements ordered by date ascending
    /// </summary>
    /// <returns></returns>
    public object[,] GetAscending()
    {
        // Sorting happens on a snapshot of the dictionary values, so rows added during the call
        // may be missing.
        var values = _spotCache.Values.OrderBy(e => e.Date).Select(e => e.Values).ToList();
        if (values.Count > 0)
        {
            return CreateRectangularArray(values.ToList());
        }

        // An empty cache gives a 0 by 0 array instead of going into CreateRectangularArray, which
        // reads arrays[0].
        return new object[0, 0];
    }

    /// <summary>
    /// Returns all elements ordered by date descending
    /// </summary>
    /// <returns></returns>
    public object[,] GetDescending()
    {
        var values = _spotCache.Values.OrderByDescending(e => e.Date).Select(e => e.Values).ToList();
        if (values.Count > 0)
        {
            return CreateRectangularArray(values.ToList());
        }

        return new object[0, 0];
    }

    /// <summary>
    /// Copies jagged rows into a two-dimensional array. Throws if any row's length differs from the
    /// first row's.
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
