/*
 * Checks trade arguments in a fixed order and returns the first failing message: an error already
 * set while reading, then symbol, sort order, From and to-date. Any exception during the checks,
 * such as one from parsing, becomes 'Invalid parameters' instead of leaving the method.
 */
using System;
using System.Text.RegularExpressions;

namespace VelreVia.Trade
{
    public class TradeRequestValidator : ITradeRequestValidator
    {
        public bool Validate(TradeArgumentValueStrings tradeArgumentValueStrings, out string validateMessage)
        {
            try
            {
                if (!string.IsNullOrEmpty(tradeArgumentValueStrings.Error))
                {
                    validateMessage = tradeArgumentValueStrings.Error; // Use the validation message from the read arguments.
                    return false;
                }

                if (string.IsNullOrEmpty(tradeArgumentValueStrings.Symbol))
                {
                    validateMessage = "Invalid symbol";
                    return false;
                }

                // Only emptiness is checked here; TradeSubscription treats any value other than
                // 'descending' as ascending.
                if (string.IsNullOrEmpty(tradeArgumentValueStrings.SortOrder))
                {
                    validateMessage = "Sort order parameter must contain a value. Either 'descending' or 'ascending'";
                    return false;
                }

                if (string.IsNullOrEmpty(tradeArgumentValueStrings.From))
                {
                    validateMessage = "From date/number of trades must contain a value";
                    return false;
                }
                
                // Try to parse from to see if it is a valid date
                if (!DateTime.TryParse(tradeArgumentValueStrings.From, out _))
                {
                    // A From that is not a date has to be a count from 1 to 100000 after
                    // stripping: 'T250' passes, 'T0' and 'T-5' fail, and 'T200000' is over the
                    // limit.
                    if (CleanStringOfNonDigits(tradeArgumentValueStrings.From) <= 0)
                    {
                        validateMessage = "Invalid from date/number of trades value";
                        return false;
                    }

                    if (CleanStringOfNonDigits(tradeArgumentValueStrings.From) > 100000)
                    {
                        validateMessage = "Number of trades cannot exceed 100000";
                        return false;
                    }
                }

                if (!string.IsNullOrEmpty(tradeArgumentValueStrings.ToDate))
                {
                    // The to-date is parsed only so that non-numeric text throws and falls to the
                    // catch; the result is discarded.
                    DateTime.FromOADate(double.Parse(tradeArgumentValueStrings.ToDate));
                }

                validateMessage = "";
                return true;

            }
            catch (Exception)
            {
                validateMessage = "Invalid parameters";
                return false;
            }
        }

        /// <summary>
        /// Keeps digits, '.' and '-', so 'T-5' gives -5, while 'T1.5' makes Convert.ToInt32 throw,
        /// which Validate turns into 'Invalid parameters'.
        /// </summary>
        private static int CleanStringOfNonDigits(string s)
        {
            var rgx = new Regex("[^\\d.-]+");
            var value = rgx.Replace(s, "");
            if (string.IsNullOrEmpty(value))
                return 0;
            return Convert.ToInt32(value);
        }
    }
}
