/*
 * An immutable row of values for one interval; FundaCache uses its start and end for keys,
 * ordering and date filtering.
 */
using System;

namespace SOLRIMEX.ServiceLayer.Funda
{
    public class FundaCacheElement
    {
        public FundaCacheElement(object[] values, DateTimeOffset valueFromTime, DateTimeOffset valueToTime)
        {
            Values = values;
            ValueFromTime = valueFromTime;
            ValueToTime = valueToTime;
        }

        public object[] Values { get; }

        public DateTimeOffset ValueFromTime { get; }

        public DateTimeOffset ValueToTime { get; }
    }
}
