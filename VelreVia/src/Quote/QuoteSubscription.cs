/*
 * Holds quote arguments as symbol and field text lists, plus a subscription that exposes a quote
 * entity as its data entity and passes identity, cell and range values to the base subscription.
 */
using VelreVia.Excel;
using System;
using VelreVia.ContractPicker;
using SOLRIMEX.ServiceLayer;
using SOLRIMEX.ServiceLayer.Quote;

namespace VelreVia.Quote
{
    public class QuoteArgumentValueStrings : ArgumentValueStrings
    {
        public System.Collections.Generic.List<string> Symbols { get; set; }
        public System.Collections.Generic.List<string> Fields { get; set; }
    }

    public class QuoteSubscription : Subscription
    {
        private readonly QuoteEntity _quoteEntity;

        public QuoteSubscription(int requestId, Guid subscriptionGuid, CellPointer formulaCellPointer,
            CellPointer currentInsertCellPointer, QuoteEntity quoteEntity, RangePointer fullValueRange,
            bool valuesOutOfFromToDateScope)
            : base(requestId, formulaCellPointer, currentInsertCellPointer, fullValueRange, subscriptionGuid,
                valuesOutOfFromToDateScope)
        {
            _quoteEntity = quoteEntity;
        }

        /// <summary>
        /// Returns the entity given at construction; it is never replaced.
        /// </summary>
        public override DataEntity Entity
        {
            get { return _quoteEntity; }
        }
    }
}
