/*
 * Holds the symbol and field lists of a quote subscription and passes the subscription Guid on to
 * the DataEntity base.
 */
namespace SOLRIMEX.ServiceLayer.Quote
{
    using System;
    using System.Collections.Generic;

    public class QuoteEntity : DataEntity
    {
        public List<string> Symbols { get; set; }

        public List<string> Fields { get; set; }

        public QuoteEntity(Guid subscriptionGuid, List<string> symbols, List<string> fields) : base(subscriptionGuid)
        {
            Symbols = symbols;
            Fields = fields;
        }
    }
}
