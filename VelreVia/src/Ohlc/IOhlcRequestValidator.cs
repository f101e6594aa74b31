/*
 * Validates Ohlc argument strings, returning success and a message through out.
 */
namespace VelreVia.Ohlc
{
    public interface IOhlcRequestValidator
    {
        bool Validate(OhlcArgumentValueStrings ohlcArgumentValueStrings, out string validateMessage);
    }
}
