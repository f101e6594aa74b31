/*
 * Each subscription maps its requested keys to the latest quote seen for them. SetKeys starts or
 * resets the map with empty slots, UpdateElement fills the slots a pushed quote matches, and
 * GetElements returns the filled ones. Updates for an unknown subscription are dropped. The outer
 * map is concurrent, and each inner map is locked on itself while it is read or written.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using IDataAccessLayer.Quote;

namespace SOLRIMEX.DataAccessLayer
{
    /// <summary>
    /// The latest quote per requested symbol of each subscription; a quote is kept under whichever
    /// of its symbol, relative symbol or period symbol was requested.
    /// </summary>
    public class QuoteCacheHandler : IQuoteCacheHandler
    {
        private readonly ConcurrentDictionary<Guid, Dictionary<string, QuoteDataElement>> _elements = new ConcurrentDictionary<Guid, Dictionary<string, QuoteDataElement>>();

        public void SetKeys(Guid subscriptionGuid, List<string> keys)
        {
            // Replaces the whole map, so earlier quotes are dropped; duplicate keys collapse into
            // one slot, and an empty list leaves a map that matches nothing.
            var elements = new Dictionary<string, QuoteDataElement>();
            foreach (var key in keys)
            {
                elements[key] = null;
            }
            _elements[subscriptionGuid] = elements;
        }

        public void UpdateElement(Guid subscriptionGuid, string symbol, string relativeSymbol, string periodSymbol, QuoteDataElement quoteDataElement)
        {
            if (!_elements.TryGetValue(subscriptionGuid, out var elements))
            {
                return;
            }
            lock (elements)
            {
                // Example: with keys B and C, a quote with symbol A, relative symbol B and no
                // period symbol is stored under B only; null names are skipped because ContainsKey
                // throws on a null key.
                foreach (var key in new[] { symbol, relativeSymbol, periodSymbol })
                {
                    if (key != null && elements.ContainsKey(key))
                    {
                        elements[key] = quoteDataElement;
                    }
                }
            }
        }

        public List<QuoteDataElement> GetElements(Guid subscriptionGuid)
        {
            if (!_elements.TryGetValue(subscriptionGuid, out var elements))
            {
                return new List<QuoteDataElement>();
            }
            lock (elements)
            {
                // Empty slots are left out, and Distinct drops the same element when it is stored
                // under two requested keys.
                return elements.Values.Where(e => e != null).Distinct().ToList();
            }
        }
    }
}
