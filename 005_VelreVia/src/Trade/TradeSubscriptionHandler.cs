using ExcelDna.Integration;
using Tortatia.ContractPicker.Logic.TortatiaSymbol;
using Tortatia.ContractPicker.Logic.TortatiaSymbol.Model;
using JalnoTix.Interfaces;
using VelreVia.Requests;
using VelreVia.Ui;
using VelreVia.Ui.RibbonAndMenu;
using VelreVia.Ui.Trade;
using SOLRIMEX.ServiceLayer;
using SOLRIMEX.ServiceLayer.Trade;

namespace VelreVia.Trade
{
    /// <summary>
    /// Empty type, with no members.
    /// </summary>
    internal class TradeSubscriptionHandler
    {
    }
}
