using System;

namespace VelreVia.ContractPicker
{
    /// <summary>
    /// Opens the contract pickers and the request overview, and keeps the picker in step with the
    /// selected request.
    /// </summary>
    public interface IGuiLoader : IDisposable
    {
        void ShowQuoteWindow();
        void ShowHistoryWindow();
        void ShowSpotWindow();
        void ShowTradeWindow();
        void ShowFundaWindow();
        void ShowRequestOverviewWindow();
        void SelectedRequest(int requestId, ArgumentValueStrings argumentValueStrings);
        void NoRequestsSelected();
        void HideMainWindow();
        void GetMetadataAfterReconnect();
    }
}
