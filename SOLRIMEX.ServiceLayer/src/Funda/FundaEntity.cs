/*
 * Bundles a fundamental-data subscription: symbol, fields, a date range that is open-ended when
 * DateTo is null, the last date already received, the sort type, a flag for unknown fields, and
 * the FundaCache holding received rows.
 */
using System;
using System.Collections.Generic;

namespace SOLRIMEX.ServiceLayer.Funda
{
    public class FundaEntity : DataEntity
    {
        public string Symbol { get; set; }

        public List<string> Fields { get; set; }

        public DateTime DateFrom { get; set; }

        public DateTime? DateTo { get; set; }

        /// <summary>
        /// FundaRequestHandler treats the series as complete once this reaches DateTo, and then
        /// starts no request thread.
        /// </summary>
        public DateTime? LastReceivedDate { get; set; }

        public string SortType { get; set; }

        public bool FieldsAreUnknown { get; set; }

        public FundaCache Cache { get; set; }

        public FundaEntity(Guid subscriptionGuid, string symbol, List<string> fields, DateTime fromDate, DateTime? toDate,
                            DateTime? lastReceivedDate, string sortType, bool fieldsAreUnknown, FundaCache fundaCache) : base(subscriptionGuid) {

            Symbol = symbol;
            Fields = fields;
            DateFrom = fromDate;
            DateTo = toDate;
            LastReceivedDate = lastReceivedDate;
            SortType = sortType;
            FieldsAreUnknown = fieldsAreUnknown;
            Cache = fundaCache;
        }
    }
}
