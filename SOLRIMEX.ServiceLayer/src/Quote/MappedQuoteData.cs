/*
 * Holds one mapped row of quote data tagged with its subscription.
 */
using System;

namespace SOLRIMEX.ServiceLayer.Quote
{
    public class MappedQuoteData
    {
        public Guid SubscriptionGuid { get; set; }
        public int RowNumber { get; set; }
        public object[,] Data { get; set; }
    }
}
