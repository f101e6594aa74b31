/*
 * Holds the ribbon's on/off flags and notification texts as plain in-memory state, and the ribbon
 * reads them back through the Is* and Get* accessors. Each mutator first writes its flags, then
 * raises StateChanged so listeners read the new values. The mutators other than ShowForceButtons
 * raise the event even when nothing changed, and they let handler exceptions reach the caller. The
 * *Edit methods narrow the pickers to one. NoEdit and EnableContractPickers open all five, and
 * DisableContractPickers closes them.
 */
using System;
using JalnoTix.Interfaces;
using SOLRIMEX.ServiceLayer.Annotations;

namespace VelreVia.Ribbon
{
    /// <summary>
    /// Tracks which ribbon pickers and buttons are enabled; each setter raises StateChanged so the
    /// ribbon can refresh.
    /// </summary>
    [UsedImplicitly]
    public class RibbonState : IRibbonState
    {
        /// <summary>
        /// Used only to log exceptions caught in ShowForceButtons.
        /// </summary>
        private readonly IJalnoTix _jalnoTix;
        /// <summary>
        /// Starts false, and SetUpdateAvailable can only set it to true, since no member clears it.
        /// </summary>
        private bool _isUpdateAvailable;

        private bool QuoteEnabled { get; set; }
		private bool HistoryEnabled { get; set; }
		private bool SpotEnabled { get; set; }
		private bool TradeEnabled { get; set; }
		private bool FundaEnabled { get; set; }
		private bool VisualEnabled { get; set; }
        private bool ForceButtonsEnabled { get; set; }
        /// <summary>
        /// Assigning this public setter directly raises no StateChanged; only
        /// DisableColoringAndSetNotifyText does.
        /// </summary>
        public string NotifyText { get; set; }
        /// <summary>
        /// Likewise, setting this directly skips the event that SlowPerformanceNotifyText raises.
        /// </summary>
        public string SlowPerformanceNotifyTxt { get; set; }
        private bool ShowEnvironmentChooser { get; set; }

        public RibbonState(IJalnoTix jalnoTix)
        {
            _jalnoTix = jalnoTix;
            // Starts with all pickers off until EnableContractPickers or NoEdit is called.
            HistoryEnabled = false;
            QuoteEnabled = false;
            SpotEnabled = false;
            TradeEnabled = false;
            FundaEnabled = false; 
            ForceButtonsEnabled = false;
            // Coloring is the one flag that starts on.
            VisualEnabled = true;
            ShowEnvironmentChooser = false;
        }

        /// <summary>
        /// Carries empty EventArgs, so handlers must query the accessors to learn what changed.
        /// </summary>
        public event EventHandler StateChanged;

        /// <summary>
        /// Leaves ForceButtonsEnabled as it is, unlike DisableContractPickers and NoEdit, which
        /// turn it off.
        /// </summary>
        public void EnableContractPickers()
        {
            HistoryEnabled = true;
            QuoteEnabled = true;
            SpotEnabled = true;
            TradeEnabled = true;
            FundaEnabled = true;
            // Raised even if every picker was already enabled.
            StateChanged?.Invoke(this, new EventArgs());
        }

        public void DisableContractPickers()
        {
            HistoryEnabled = false;
            QuoteEnabled = false;
            SpotEnabled = false;
            TradeEnabled = false;
            FundaEnabled = false;
            // Clears the force buttons too, so a later EnableContractPickers still leaves them
            // off.
            ForceButtonsEnabled = false;
            StateChanged?.Invoke(this, new EventArgs());
            
        }

		/// <summary>
		/// Coloring cannot be switched back on here, since no member sets VisualEnabled to true
		/// after construction.
		/// </summary>
		public void DisableColoringAndSetNotifyText(string notifyText)
		{
			VisualEnabled = false;
            NotifyText = notifyText;
			StateChanged?.Invoke(this, new EventArgs());
		}

        public void SetEnvironmentChooser(bool visible)
        {
            // The chooser is only a visibility flag here; the value is read back through
            // GetShowEnvironmentChooser.
            ShowEnvironmentChooser = visible;
            StateChanged?.Invoke(this, new EventArgs());
        }
        public Boolean GetShowEnvironmentChooser()
        {
            return ShowEnvironmentChooser;
        }

        public void SlowPerformanceNotifyText(string notifyText)
        {
            // Unlike DisableColoringAndSetNotifyText, this leaves VisualEnabled unchanged.
            SlowPerformanceNotifyTxt = notifyText;
            StateChanged?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Both return null until their setter or the matching method has run.
        /// </summary>
        public String GetNotifyText() {  return NotifyText; }
        public String GetSlowPerformanceNotifyTxt() { return SlowPerformanceNotifyTxt; } 

		public void SetUpdateAvailable()
        {
            // Raises StateChanged on every call, even when the flag is already true.
            _isUpdateAvailable = true;
            StateChanged?.Invoke(this, new EventArgs());
        }

		public bool IsUpdateAvailable()
        {
            return _isUpdateAvailable;
        }

        /// <summary>
        /// Each *Edit method leaves exactly one picker enabled and shows the force buttons.
        /// </summary>
        public void HistoryEdit()
        {
            // The picker flags are assigned in a different order in each *Edit method, but
            // listeners see only the final state because the event fires last.
            QuoteEnabled = false;
            HistoryEnabled = true;
            SpotEnabled = false;
            FundaEnabled = false;
            TradeEnabled = false;
            ForceButtonsEnabled = true;
            StateChanged?.Invoke(this, new EventArgs());
        }

		public void QuoteEdit()
        {
            QuoteEnabled = true;
            HistoryEnabled = false;
            SpotEnabled = false;
            TradeEnabled = false;
            FundaEnabled = false;
            ForceButtonsEnabled = true;
            StateChanged?.Invoke(this, new EventArgs());
        }

		public void SpotEdit()
		{
            SpotEnabled = true;
            QuoteEnabled = false;
            HistoryEnabled = false;
            TradeEnabled = false;
            FundaEnabled = false;
            ForceButtonsEnabled = true;
            StateChanged?.Invoke(this, new EventArgs());
		}


		public void FundaEdit()
		{
            SpotEnabled = false;
            QuoteEnabled = false;
            HistoryEnabled = false;
            TradeEnabled = false;
            FundaEnabled = true;
            ForceButtonsEnabled = true;
            StateChanged?.Invoke(this, new EventArgs());
		}

		public void TradeEdit()
        {
            SpotEnabled = false;
            QuoteEnabled = false;
            HistoryEnabled = false;
            TradeEnabled = true;
            FundaEnabled = false;
            ForceButtonsEnabled = true;
            StateChanged?.Invoke(this, new EventArgs());
        }

        public void NoEdit()
        {
            // Differs from EnableContractPickers only in also turning the force buttons off.
            QuoteEnabled = true;
            HistoryEnabled = true;
            SpotEnabled = true;
            TradeEnabled = true;
            FundaEnabled = true;
            ForceButtonsEnabled = false;
            StateChanged?.Invoke(this, new EventArgs());
        }

		public bool IsQuoteEnabled()
		{
			return QuoteEnabled;
		}

		public bool IsHistoryEnabled()
		{
			return HistoryEnabled;
		}

		public bool IsSpotEnabled()
		{
			return SpotEnabled;
		}

		public bool IsTradeEnabled()
		{
			return TradeEnabled;
		}

		public bool IsFundaEnabled()
		{
			return FundaEnabled;
		}

		/// <summary>
		/// True only after an *Edit method or ShowForceButtons(true), until NoEdit,
		/// DisableContractPickers or ShowForceButtons(false).
		/// </summary>
		public bool IsForceButtonEnabled()
		{
			return ForceButtonsEnabled;
		}

		public bool IsVisualEnabled()
		{
			return VisualEnabled;
		}

        /// <summary>
        /// Raises StateChanged only on a real change, and logs rather than rethrows exceptions from
        /// handlers.
        /// </summary>
        public void ShowForceButtons(bool enabled)
        {
            try
            {
                // For example, ShowForceButtons(true) right after QuoteEdit finds the flag already
                // true and raises nothing.
                if (ForceButtonsEnabled != enabled)
                {
                    ForceButtonsEnabled = enabled;
                    StateChanged?.Invoke(this, new EventArgs());
                }
            }
            catch (Exception e)
            {
                // The flag was assigned before the handler threw, so it keeps the new value even
                // when the exception is logged here.
                _jalnoTix.Exception(e);
            }
        }
    }
}
