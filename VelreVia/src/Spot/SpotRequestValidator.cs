/*
 * Checks a spot request's argument strings in a fixed order and reports the first failure: symbol,
 * from date, denomination and sort order must be non-empty, then the dates must parse as OLE
 * Automation serials. Any exception during the checks becomes the generic "Invalid parameters"
 * message.
 */
using System;

namespace VelreVia.Spot
{
    public class SpotRequestValidator : ISpotRequestValidator
    {
        public bool Validate(SpotArgumentValueStrings spotArgumentValueStrings, out string validateMessage)
        {
            try
            {
                if (string.IsNullOrEmpty(spotArgumentValueStrings.SpotName))
                {
                    validateMessage = "Invalid symbol";
                    return false;
                }

                if (string.IsNullOrEmpty(spotArgumentValueStrings.FromDate))
                {
                    validateMessage = "From date parameter must contain a value";
                    return false;
                }

                if (string.IsNullOrEmpty(spotArgumentValueStrings.Denomination))
                {
                    validateMessage = "Denomination parameter must contain a value, e.g. 'EUR'";
                    return false;
                }

                if (string.IsNullOrEmpty(spotArgumentValueStrings.SortOrder))
                {
                    validateMessage = "Sort order parameter must contain a value. Either 'descending' or 'ascending'";
                    return false;
                }

                // The parsed dates are discarded; parsing only forces a FormatException for
                // non-numeric text, handled by the catch below. An empty ToDate is allowed.
                DateTime.FromOADate(double.Parse(spotArgumentValueStrings.FromDate));
                if (!string.IsNullOrEmpty(spotArgumentValueStrings.ToDate))
                {
                    DateTime.FromOADate(double.Parse(spotArgumentValueStrings.ToDate));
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
