/*
 * Checks a fundamentals formula's argument strings before a request is built. Symbol, from date
 * and sort order must be non-empty, and the from date, plus the to date when one is given, must
 * parse as a double and convert as an OLE Automation date. The first failed check returns false
 * with its own message, and any exception becomes the generic "Invalid parameters".
 */
using System;

namespace VelreVia.Funda
{
    public class FundaRequestValidator : IFundaRequestValidator
    {
        public bool Validate(FundaArgumentValueStrings fundaArgumentValueStrings, out string validateMessage)
        {
            try
            {
                if (string.IsNullOrEmpty(fundaArgumentValueStrings.Symbol))
                {
                    validateMessage = "Symbol paramter must contain a value";
                    return false;
                }

                if (string.IsNullOrEmpty(fundaArgumentValueStrings.FromDate))
                {
                    validateMessage = "From date parameter must contain a value";
                    return false;
                }

                if (string.IsNullOrEmpty(fundaArgumentValueStrings.SortOrder))
                {
                    validateMessage = "Sort order parameter must contain a value. Either 'descending' or 'ascending'";
                    return false;
                }

                // The converted dates are thrown away; the call only proves the text is a usable
                // serial date. For example, "45000" passes, while "2024-01-01" makes double.Parse
                // throw.
                DateTime.FromOADate(double.Parse(fundaArgumentValueStrings.FromDate));
                if (!string.IsNullOrEmpty(fundaArgumentValueStrings.ToDate))
                {
                    DateTime.FromOADate(double.Parse(fundaArgumentValueStrings.ToDate));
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
