/*
 * Accepts forecast arguments only when the symbol is non-empty; fields, length and sort order are
 * not checked here.
 */
using System;

namespace VelreVia.Forecast
{
    public class ForecastRequestValidator : IForecastRequestValidator
    {
        public bool Validate(ForecastArgumentValueStrings forecastArgumentValueStrings, out string validateMessage)
        {
            try
            {
                if (string.IsNullOrEmpty(forecastArgumentValueStrings.Symbol))
                {
                    validateMessage = "Symbol paramter must contain a value";
                    return false;
                }

                validateMessage = "";
                return true;
            }
            catch (Exception)
            {
                // A null argument object throws on the symbol read and ends here with a generic
                // message.
                validateMessage = "Invalid parameters";
                return false;
            }
        }
    }
}
