/*
 * Contract for mapping one subscription's quote elements into an array of quote tables.
 */
using IDataAccessLayer.Quote;
using System;
using System.Collections.Generic;

namespace SOLRIMEX.ServiceLayer.Quote
{
    public interface IQuoteMapper
    {
        MappedQuoteData[] MapResultToTables(Guid subscriptionGuid, List<QuoteDataElement> elements);
    }
}
