/*
 * Validates trade argument strings, returning success and a message through out.
 */
namespace VelreVia.Trade
{
    public interface ITradeRequestValidator
    {
        bool Validate(TradeArgumentValueStrings tradeArgumentValueStrings, out string validateMessage);
    }
}
