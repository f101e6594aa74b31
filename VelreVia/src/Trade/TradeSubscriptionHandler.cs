/*
 * Declares an internal class with no members or behavior.
 */
using ExcelDna.Integration;
using JalnoTix.Interfaces;
using VelreVia.Requests;
using SOLRIMEX.ServiceLayer;
using SOLRIMEX.ServiceLayer.Trade;

namespace VelreVia.Trade
{
    internal class TradeSubscriptionHandler
    {
    }
}
