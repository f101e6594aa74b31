/*
 * Checks the raw string arguments of an OHLC request before they are used. The first failed check
 * sets its own message and returns false. Any exception in the checks, including a null argument
 * object, becomes the message "Invalid parameters" and false.
 */
using System;

namespace VelreVia.Ohlc
{
    public class OhlcRequestValidator : IOhlcRequestValidator
    {
        public bool Validate(OhlcArgumentValueStrings ohlcArgumentValueStrings, out string validateMessage)
        {
            try
            {
                // The checks run in a fixed order, so when several fields are empty the caller
                // sees only the message for the first one.
                if (string.IsNullOrEmpty(ohlcArgumentValueStrings.Symbol))
                {
                    validateMessage = "Symbol paramter must contain a value";
                    return false;
                }

                if (string.IsNullOrEmpty(ohlcArgumentValueStrings.SortOrder))
                {
                    validateMessage = "Sort order parameter must contain a value. Either 'descending' or 'ascending'";
                    return false;
                }

                if (string.IsNullOrEmpty(ohlcArgumentValueStrings.MissingValuesModel))
                {
                    validateMessage = "Missing value model paramter must contain a value. Either 'alldays', 'skipdays' or 'allweekdays'";
                    return false;
                }

                if (string.IsNullOrEmpty(ohlcArgumentValueStrings.GlueRelative))
                {
                    validateMessage = "Missing glue relatie paramter must contain a value. Either 'glued' or 'none'";
                    return false;
                }

                if (string.IsNullOrEmpty(ohlcArgumentValueStrings.FromDate))
                {
                    validateMessage = "From date parameter must contain a value";
                    return false;
                }

                // The result is discarded, because the parse only needs to throw on bad input. For
                // example, "45000" passes, while "abc" throws FormatException and out-of-range
                // numbers throw ArgumentException.
                DateTime.FromOADate(double.Parse(ohlcArgumentValueStrings.FromDate));

                // ToDate is optional: it is checked only when present.
                if (!string.IsNullOrEmpty(ohlcArgumentValueStrings.ToDate))
                {
                    DateTime.FromOADate(double.Parse(ohlcArgumentValueStrings.ToDate));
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
    }
}
