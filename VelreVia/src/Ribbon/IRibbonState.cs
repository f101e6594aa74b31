/*
 * Declares the ribbon's state: which contract picker edit is active and whether each picker and
 * the force and visual buttons are enabled. It also covers the notify and slow-performance texts,
 * update availability and environment chooser visibility. Listeners learn of changes through
 * StateChanged.
 */
using System;

namespace VelreVia.Ribbon
{
    public interface IRibbonState
    {
        void HistoryEdit();
        void SpotEdit();
        void QuoteEdit();
        void TradeEdit();
        void FundaEdit();

        /// <summary>
        /// Set state to no active button
        /// </summary>
        void NoEdit();

        void ShowForceButtons(bool enabled);
        bool IsQuoteEnabled();
        bool IsHistoryEnabled();
        bool IsSpotEnabled();
        bool IsFundaEnabled();
        bool IsTradeEnabled();

        bool IsForceButtonEnabled();
        bool IsVisualEnabled();

        event EventHandler StateChanged;

        /// <summary>
        /// Enable and disable act on all contract pickers together, separately from the per-kind
        /// edit state.
        /// </summary>
        void EnableContractPickers();

        void DisableContractPickers();

        void DisableColoringAndSetNotifyText(string notifyText);

        void SlowPerformanceNotifyText(string notifyText);

        string GetNotifyText();

        string GetSlowPerformanceNotifyTxt();

        void SetUpdateAvailable();

        bool IsUpdateAvailable();

        bool GetShowEnvironmentChooser();
        void SetEnvironmentChooser(bool visible);
    }
}
