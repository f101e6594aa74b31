/*
 * Holds an OHLC subscription's request parameters, which are fixed after construction. Only two
 * parts stay mutable: the last received date and the OhlcCache.
 */
using System;
using System.Collections.Generic;

namespace SOLRIMEX.ServiceLayer.Ohlc {
    public class OhlcEntity : DataEntity {

        public string Symbol { get; private set; }
        public List<string> Fields { get; private set; }
        public DateTime DateFrom { get; private set; }
        public DateTime? DateTo { get; private set; }
        /// <summary>
        /// OhlcRequestHandler resumes requests one day after this date, and treats the series as
        /// complete once this reaches DateTo.
        /// </summary>
        public DateTime? LastReceivedDate { get; set; }
        public string SortType { get; private set; }
        public string MissingValueModel { get; private set; }
        public string GlueRelative { get; private set; }
        public OhlcCache Cache { get; set; }
        
        public OhlcEntity(Guid subscriptionGuid, string symbol, List<string> ohlcFields, DateTime fromDate, DateTime? toDate,
            DateTime? lastReceivedDate, string sortType, string missingValueModel, string glueRelativ, OhlcCache ohlcCache) : base(subscriptionGuid) {

            Symbol = symbol;
            Fields = ohlcFields;
            DateFrom = fromDate;
            DateTo = toDate;
            LastReceivedDate = lastReceivedDate;
            SortType = sortType;
            MissingValueModel = missingValueModel;
            GlueRelative = glueRelativ;
            Cache = ohlcCache;

        }

        /// <summary>
        /// Same effect as the public setter, but it cannot clear the date because it takes a
        /// non-nullable value.
        /// </summary>
        public void UpdateLastReceivedDate(DateTime newDateTime) {
            LastReceivedDate = newDateTime;
        }
    }
}
