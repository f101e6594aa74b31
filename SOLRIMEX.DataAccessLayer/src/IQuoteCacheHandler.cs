using System;
using System.Collections.Generic;
using IDataAccessLayer.Quote;

namespace SOLRIMEX.DataAccessLayer
{
    /// <exclude />
    public interface IQuoteCacheHandler
    {
        /// <exclude />
        void SetKeys(Guid subscriptionGuid, List<string> keys);

        /// <exclude />
        void UpdateElement(Guid subscriptionGuid, string symbol, string relativeSymbol, string periodSymbol, QuoteDataElement quoteDataElement);

        /// <exclude />
        List<QuoteDataElement> GetElements(Guid subscriptionGuid);
    }
}
