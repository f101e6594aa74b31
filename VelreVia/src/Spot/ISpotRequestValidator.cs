/*
 * Validates spot argument strings, returning success and a message through out.
 */
namespace VelreVia.Spot
{
    public interface ISpotRequestValidator
    {
        bool Validate(SpotArgumentValueStrings spotArgumentValueStrings, out string validateMessage);
    }
}
