/*
 * Validates Funda argument strings, returning success and a message through out.
 */
namespace VelreVia.Funda
{
    public interface IFundaRequestValidator
    {
        bool Validate(FundaArgumentValueStrings fundaArgumentValueStrings, out string validateMessage);
    }
}
