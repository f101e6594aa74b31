/*
 * Validates forecast argument strings, returning success and a message through out.
 */
namespace VelreVia.Forecast
{
    public interface IForecastRequestValidator
    {
        bool Validate(ForecastArgumentValueStrings forecastArgumentValueStrings, out string validateMessage);
    }
}
