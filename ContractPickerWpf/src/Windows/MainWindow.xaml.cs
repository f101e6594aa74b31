/*
 * Hosts five formula tabs (quote, historic, spot, trade and funda) and connects them with the
 * host's IUserInputReceiver. Events raised by the tabs become either request sends, where Send
 * picks change or new, or calls that mark cells. Public methods called by the host go through
 * OnWindowThread, so they run on the window's dispatcher. The selected tab is the shared state:
 * TabOf and GetContractPickerTypeForNewRequest map it to a ContractPickerType, and Edit loads a
 * formula into a tab before selecting that tab, so the tab change re-raises the tab's selection.
 * Closing saves the grid layouts and then hides the window, unless Dispose has run.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Effects;
using ContractPickerWpf.Requests;
using ContractPickerWpf.Windows.Preferences;
using JalnoTix.Interfaces;
using Telerik.Windows.Controls;
using ContractPickerType = ContractPickerWpf.ContractPicker.ContractPickerType;

namespace ContractPickerWpf.Windows
{
    /// <summary>
    /// The picker window, one tab per kind of formula. It lives on a thread of its own, so what the
    /// host calls runs on the window's dispatcher. Closing only hides it; Dispose closes it.
    /// </summary>
    public partial class MainWindow : Window, IDisposable
    {
        /// <summary>
        /// Receives every request send and every marking call; each of these calls is made inside
        /// Try.
        /// </summary>
        private readonly IUserInputReceiver _userInputReceiver;
        /// <summary>
        /// Used only to log the exceptions that Try catches.
        /// </summary>
        private readonly IJalnoTix _jalnoTix;
        /// <summary>
        /// Holds the last preferences set and is handed to the preference window as its starting
        /// values; it stays null until SetPreferences runs.
        /// </summary>
        private PreferenceCustomEventArgs _preferences;
        /// <summary>
        /// Set by Dispose before it calls Close, so that MainWindow_Closing lets the close go
        /// through instead of hiding the window.
        /// </summary>
        private bool _disposed;

        public event EventHandler RequestExpiredSymbols;
        /// <summary>
        /// Raised after a close has been turned into a hide.
        /// </summary>
        public event EventHandler WindowHidden;

        public MainWindow(IUserInputReceiver userInputReceiver, IJalnoTix jalnoTix)
        {
            _userInputReceiver = userInputReceiver;
            _jalnoTix = jalnoTix;
            InitializeComponent();

            // Each tab's insert or update button maps its own event args onto that formula kind's
            // parameter type, and e.UpdateExistingRequest chooses ChangeRequest or NewDataRequest.
            ucQuote.UpdateExcelButtonClicked += (sender, e) => Send(new QuoteDataContractPickerParameters { Symbols = e.Symbols, Fields = e.Fields },
                e.UpdateExistingRequest, _userInputReceiver.ChangeRequest, _userInputReceiver.NewDataRequest);
            ucHistoric.UpdateExcelButtonClicked += (sender, e) => Send(new HistoricDataContractPickerParameters
            {
                Symbols = e.Symbols, Fields = e.Fields, FromDate = e.FromDate, ToDate = e.ToDate, SortType = e.SortType,
                MissingValueModel = e.MissingValueModel, SpaceBetweenFormulas = e.SpaceBetweenFormulas, GlueRelative = e.GlueRelative
            }, e.UpdateExistingRequest, _userInputReceiver.ChangeRequest, _userInputReceiver.NewDataRequest);
            ucSpot.UpdateExcelButtonClicked += (sender, e) => Send(new SpotDataContractPickerParameters
            {
                ListOfSymbolSpecificData = e.ListOfSymbolData, FromDate = e.FromDate, ToDate = e.ToDate, SortType = e.SortType,
                SpaceBetweenFormulas = e.SpaceBetweenFormulas
            }, e.UpdateExistingRequest, _userInputReceiver.ChangeRequest, _userInputReceiver.NewDataRequest);
            ucTrade.UpdateExcelButtonClicked += (sender, e) => Send(new TradeDataContractPickerParameters
            {
                Symbols = e.Symbols, Fields = e.Fields, From = e.From, ToDate = e.ToDate, SortType = e.SortType, SpaceBetweenFormulas = e.SpaceBetweenFormulas
            }, e.UpdateExistingRequest, _userInputReceiver.ChangeRequest, _userInputReceiver.NewDataRequest);
            ucFunda.UpdateExcelButtonClicked += (sender, e) => Send(new FundaDataContractPickerParameters
            {
                FundaSymbols = e.FundaSymbols, ForecastSymbols = e.ForecastSymbols, FromDate = e.FromDate, ToDate = e.ToDate, SortType = e.SortType,
                SpaceBetweenFormulas = e.SpaceBetweenFormulas, ForecastLength = e.ForecastLength
            }, e.UpdateExistingRequest, _userInputReceiver.ChangeRequest, _userInputReceiver.NewDataRequest);

            // Quote and trade raise RaiseFieldAndSymbolChangeEvent and the other tabs raise
            // FieldAndSymbolChanged; each handler passes along the kind of its own tab.
            ucQuote.RaiseFieldAndSymbolChangeEvent += (sender, e) => SymbolsAndFieldsChanged(e, ContractPickerType.Quote);
            ucHistoric.FieldAndSymbolChanged += (sender, e) => SymbolsAndFieldsChanged(e, ContractPickerType.Ohlc);
            ucSpot.FieldAndSymbolChanged += (sender, e) => SymbolsAndFieldsChanged(e, ContractPickerType.Spot);
            ucTrade.RaiseFieldAndSymbolChangeEvent += (sender, e) => SymbolsAndFieldsChanged(e, ContractPickerType.Trade);
            // The funda tab reports each symbol together with its fields rather than counts, so it
            // goes to the funda marking calls; an empty list still clears the marks, as on the
            // other tabs.
            ucFunda.FieldAndSymbolChanged += (sender, e) => Try("mark the funda cells", () =>
            {
                if (!e.SymbolWithFields.Any())
                    _userInputReceiver.removeMarkersInExcel();
                else if (e.ExistingFormula)
                    _userInputReceiver.FundaExistingFormulaSymbolsAndFieldsChanged(e.SymbolWithFields);
                else
                    _userInputReceiver.FundaNewFormulaSymbolsAndFieldsChanged(e.SymbolWithFields, e.spaceBetweenFormulas);
            });

            // While the quote tab asks for it, the tab is blurred and drawn at half opacity; when
            // it stops asking, the effect is removed.
            ucQuote.RaiseBlurEvent += (sender, e) =>
            {
                ucQuote.Opacity = e.Blur ? 0.5 : 1;
                ucQuote.Effect = e.Blur ? new BlurEffect() : null;
            };
            // The sender must be this window: the host reads the selected tab from it.
            ucHistoric.RequestExpiredSymbols += (sender, e) => RequestExpiredSymbols?.Invoke(this, EventArgs.Empty);
            ucTrade.RequestExpiredSymbols += (sender, e) => RequestExpiredSymbols?.Invoke(this, EventArgs.Empty);
            RadTabControl.SelectionChanged += RadTabControl_SelectionChanged;
            Closing += MainWindow_Closing;
        }

        /// <summary>
        /// For example, Send(p, true, ChangeRequest, NewDataRequest) calls ChangeRequest(p), and a
        /// failure is logged with "send the " followed by the parameter type's name.
        /// </summary>
        private void Send<T>(T parameters, bool existingRequest, Action<T> changeRequest, Action<T> newDataRequest)
        {
            Try("send the " + typeof(T).Name, () => (existingRequest ? changeRequest : newDataRequest)(parameters));
        }

        /// <summary>
        /// No symbols left, as after an insert, means nothing to preview: the marks go.
        /// </summary>
        private void SymbolsAndFieldsChanged(FieldAndSymbolChangeEventArgs e, ContractPickerType contractPickerType)
        {
            // The host receives only the numbers of symbols and fields plus the tab's kind, never
            // the names themselves.
            Try("mark the cells", () =>
            {
                if (!e.Symbols.Any())
                    _userInputReceiver.removeMarkersInExcel();
                else if (e.ExistingFormula)
                    _userInputReceiver.ExistingFormulaSymbolsAndFieldsChanged(e.Symbols.Count(), e.Fields.Count(), contractPickerType);
                else
                    _userInputReceiver.NewFormulaSymbolsAndFieldsChanged(e.Symbols.Count(), e.Fields.Count(), e.spaceBetweenFormulas, contractPickerType);
            });
        }

        /// <summary>
        /// The tab shown marks its own selection in place of the marks of the tab left.
        /// </summary>
        private void RadTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The selectors inside the tabs raise this event too.
            if (e.OriginalSource != RadTabControl)
            {
                return;
            }
            // Going through Try means a failing tab cannot let an exception escape the selection
            // event.
            Try("show the tab", RaiseFieldAndSymbolEventOfShownTab);
        }

        /// <summary>
        /// The selected tab decides which tab re-raises its selection; the quote tab's method for
        /// this has a different name.
        /// </summary>
        private void RaiseFieldAndSymbolEventOfShownTab()
        {
            switch (GetContractPickerTypeForNewRequest())
            {
                case ContractPickerType.Ohlc: ucHistoric.RaiseFieldAndSymbolEvent(); break;
                case ContractPickerType.Spot: ucSpot.RaiseFieldAndSymbolEvent(); break;
                case ContractPickerType.Trade: ucTrade.RaiseFieldAndSymbolEvent(); break;
                case ContractPickerType.Funda: ucFunda.RaiseFieldAndSymbolEvent(); break;
                default: ucQuote.ForceSymbolAndFieldEvent(); break;
            }
        }

        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            // The spot tab has no entry here, so only four grid layouts are saved. Each save runs
            // in its own Try, so one failure does not stop the rest, and the saves also run on the
            // real close started by Dispose.
            foreach (Action saveSettings in new Action[] { ucQuote.SaveSettings, ucHistoric.SaveSettings, ucTrade.SaveSettings, ucFunda.SaveSettings })
            {
                Try("save the grid layout", saveSettings);
            }
            if (_disposed)
            {
                return;
            }
            // Cancelling keeps the window alive, so SetContractPicker can show it again later.
            e.Cancel = true;
            Hide();
            WindowHidden?.Invoke(this, EventArgs.Empty);
        }

        private void BtnPreferences_Click(object sender, RoutedEventArgs e)
        {
            Try("show the preferences", () =>
            {
                // Owner ties the dialog to this window, and ShowDialog blocks here until the
                // dialog closes; the save event can fire while the dialog is still open.
                var preferenceWindow = new PreferenceWindow(_preferences) { Owner = this };
                preferenceWindow.RaisePreferenceCustomEventArgs += (s, preferences) => Try("save the preferences", () =>
                {
                    // This is already on the window thread, so OnWindowThread inside
                    // SetPreferences runs it directly before the host is told.
                    SetPreferences(preferences);
                    _userInputReceiver.GeneralPreferencesSaved(preferences);
                });
                preferenceWindow.ShowDialog();
            });
        }

        /// <summary>
        /// Any type not listed, including Quote, maps to the quote tab.
        /// </summary>
        private RadTabItem TabOf(ContractPickerType contractPickerType)
        {
            switch (contractPickerType)
            {
                case ContractPickerType.Ohlc: return RadTabItemHistoric;
                case ContractPickerType.Spot: return RadTabItemSpot;
                case ContractPickerType.Trade: return RadTabItemTrade;
                case ContractPickerType.Funda: return RadTabItemFunda;
                default: return RadTabItemQuote;
            }
        }

        /// <summary>
        /// Shows the tab; the window itself is shown once the dispatcher runs, after the host has
        /// made it its own.
        /// </summary>
        public void SetContractPicker(ContractPickerType contractPickerType)
        {
            OnWindowThread("show the picker", () =>
            {
                RadTabControl.SelectedItem = TabOf(contractPickerType);
                // BeginInvoke queues the showing, so this call returns before the window appears.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    Show();
                    Activate();
                }));
            });
        }

        public void SetPreferences(PreferenceCustomEventArgs preferenceCustomEventArgs)
        {
            OnWindowThread("set the preferences", () =>
            {
                // Kept so that the next preference window opens with these values.
                _preferences = preferenceCustomEventArgs;
                // Only the quote, historic and trade tabs take tortatia symbols and liquidity; the
                // spot and funda tabs are left unchanged.
                ucQuote.setTortatiaSymbols(preferenceCustomEventArgs.TortatiaSymbols);
                ucHistoric.SetTortatiaSymbols(preferenceCustomEventArgs.TortatiaSymbols);
                ucTrade.setTortatiaSymbols(preferenceCustomEventArgs.TortatiaSymbols);
                ucQuote.SetLiquidity(preferenceCustomEventArgs.Liquidity);
                ucHistoric.SetLiquidity(preferenceCustomEventArgs.Liquidity);
                ucTrade.SetLiquidity(preferenceCustomEventArgs.Liquidity);
            });
        }

        public void SetOwnerProcess(IntPtr ownerWindowHandle)
        {
            // WindowInteropHelper sets a Win32 owner handle, so the window follows that native
            // owner window rather than a WPF one.
            OnWindowThread("set the owner", () => new WindowInteropHelper(this).Owner = ownerWindowHandle);
        }

        public void ShowIsBusyIndicator()
        {
            OnWindowThread("show the busy indicator", () =>
            {
                ucQuote.ShowIsBusyIndicator();
                ucHistoric.ShowIsBusyIndicator();
                ucTrade.ShowIsBusyIndicator();
                ucFunda.ShowIsBusyIndicator();
            });
        }

        public void HideIsBusyIndicator()
        {
            OnWindowThread("hide the busy indicator", () =>
            {
                ucQuote.HideIsBusyIndicator();
                ucHistoric.HideIsBusyIndicator();
                ucTrade.HideIsBusyIndicator();
                ucFunda.HideIsBusyIndicator();
            });
        }

        public void ShowLoadingMetadata()
        {
            // Metadata loading uses the same busy indicator as the tabs, so HideIsBusyIndicator
            // ends it too.
            ShowIsBusyIndicator();
        }

        public void HideSearchSourceColumn()
        {
            // Each tab is hidden in its own dispatcher call and its own Try, so one failing tab
            // does not stop the others; the spot tab is not included.
            foreach (Action hideUnwantedColumns in new Action[] { ucQuote.HideUnwantedColumns, ucHistoric.HideUnwantedColumns, ucTrade.HideUnwantedColumns, ucFunda.HideUnwantedColumns })
            {
                OnWindowThread("hide the search column", hideUnwantedColumns);
            }
        }

        public bool IsExpriedSymbolSelectedOnHisoric()
        {
            // The generic OnWindowThread has no Try, so an exception from the tab reaches the host
            // that called this.
            return OnWindowThread(() => ucHistoric.IsExpriedSymbolSelected());
        }

        public bool IsExpriedSymbolSelectedOnTrade()
        {
            return OnWindowThread(() => ucTrade.IsExpriedSymbolSelected());
        }

        public ContractPickerType GetContractPickerTypeForNewRequest()
        {
            // Returns the type whose tab is selected; if no tab matches, FirstOrDefault gives the
            // enum's default value. Calls made from code already on the window thread run inline.
            return OnWindowThread(() => new[] { ContractPickerType.Quote, ContractPickerType.Ohlc, ContractPickerType.Spot, ContractPickerType.Trade, ContractPickerType.Funda }
                .FirstOrDefault(contractPickerType => TabOf(contractPickerType) == RadTabControl.SelectedItem));
        }

        public IEnumerable<string> GetSelectedSymbolsForNewFormula()
        {
            return OnWindowThread(() =>
            {
                // Already on the window thread, so the nested call runs inline.
                switch (GetContractPickerTypeForNewRequest())
                {
                    case ContractPickerType.Ohlc: return ucHistoric.GetSelectedSymbols();
                    case ContractPickerType.Spot: return ucSpot.GetSelectedSymbols();
                    case ContractPickerType.Trade: return ucTrade.GetSelectedSymbols();
                    case ContractPickerType.Funda: return ucFunda.GetSelectedSymbols();
                    default: return ucQuote.GetSelectedSymbols();
                }
            });
        }

        /// <summary>
        /// A funda series carries its own fields, so the funda tab has none of its own.
        /// </summary>
        public IEnumerable<string> GetSelectedFieldsForNewFormula()
        {
            return OnWindowThread(() =>
            {
                switch (GetContractPickerTypeForNewRequest())
                {
                    case ContractPickerType.Ohlc: return ucHistoric.GetSelectedFields();
                    case ContractPickerType.Spot: return ucSpot.GetSelectedFields();
                    case ContractPickerType.Trade: return ucTrade.GetSelectedFields();
                    // A new empty list is returned on each call.
                    case ContractPickerType.Funda: return new List<string>();
                    default: return ucQuote.GetSelectedFields();
                }
            });
        }

        /// <summary>
        /// The default fields are the fields of the new formula on the shown tab.
        /// </summary>
        public List<string> GetDefaultFields()
        {
            return GetSelectedFieldsForNewFormula().ToList();
        }

        /// <summary>
        /// This reads the slider on the shown tab, and Convert.ToInt32 rounds to even, so 2.5 gives
        /// 2 and 3.5 gives 4; the quote and spot tabs give 0.
        /// </summary>
        public int GetSpaceBetweenFormulasWhileWindowClosed()
        {
            return OnWindowThread(() =>
            {
                switch (GetContractPickerTypeForNewRequest())
                {
                    case ContractPickerType.Ohlc: return Convert.ToInt32(ucHistoric.slValue.Value);
                    case ContractPickerType.Trade: return Convert.ToInt32(ucTrade.slValue.Value);
                    case ContractPickerType.Funda: return Convert.ToInt32(ucFunda.slValue.Value);
                    default: return 0;
                }
            });
        }

        /// <summary>
        /// Ends editing on the named tab, whichever tab is currently shown.
        /// </summary>
        public void NoRequestsSelected(ContractPickerType contractPickerType)
        {
            OnWindowThread("leave the edited formula", () =>
            {
                switch (contractPickerType)
                {
                    case ContractPickerType.Ohlc: ucHistoric.NoRequestsSelected(); break;
                    case ContractPickerType.Spot: ucSpot.NoRequestsSelected(); break;
                    case ContractPickerType.Trade: ucTrade.NoRequestsSelected(); break;
                    case ContractPickerType.Funda: ucFunda.NoRequestsSelected(); break;
                    default: ucQuote.NoRequestsSelected(); break;
                }
            });
        }

        public void EditExistingQuoteReqeust(List<string> currentSymbols, List<string> currentFields)
        {
            // Each EditExisting method hands its arguments to the tab of its kind, and Edit then
            // brings that tab to the front.
            Edit(ContractPickerType.Quote, () => ucQuote.EditExistingReqeust(currentSymbols, currentFields));
        }

        public void EditExistingHistoryReqeust(string currentSymbol, List<string> currentFields, DateTime fromDate, DateTime? toDate, string sortType, string missingValueModel, string glued)
        {
            Edit(ContractPickerType.Ohlc, () => ucHistoric.EditExistingReqeust(currentSymbol, currentFields, fromDate, toDate, sortType, missingValueModel, glued));
        }

        public void EditExistingSpotReqeust(string spotName, List<string> fields, DateTime fromDate, DateTime? toDate, string sortType, string denomination)
        {
            Edit(ContractPickerType.Spot, () => ucSpot.EditExistingReqeust(spotName, fields, fromDate, toDate, sortType, denomination));
        }

        public void EditExistingTradeReqeust(string currentSymbol, List<string> currentFields, object from, DateTime? toDate, string sortType, string glued)
        {
            Edit(ContractPickerType.Trade, () => ucTrade.EditExistingReqeust(currentSymbol, currentFields, from, toDate, sortType, glued));
        }

        public void EditExistingFundaReqeust(string currentSymbol, List<string> fields, DateTime fromDate, DateTime? toDate, string sortType)
        {
            Edit(ContractPickerType.Funda, () => ucFunda.EditExistingReqeust(currentSymbol, fields, fromDate, toDate, sortType));
        }

        public void EditExistingFundaReqeustForecast(string currentSymbol, List<string> fields, string sortOrder, int? forecastLength)
        {
            Edit(ContractPickerType.Funda, () => ucFunda.EditExistingForecastReqeust(currentSymbol, fields, sortOrder, forecastLength));
        }

        /// <summary>
        /// The edited formula is shown on its own tab.
        /// </summary>
        private void Edit(ContractPickerType contractPickerType, Action editExistingRequest)
        {
            OnWindowThread("edit the formula", () =>
            {
                // The formula is loaded first, so that the tab reports its selection: on the tab
                // change, or here when the tab is already shown.
                editExistingRequest();
                // Setting SelectedItem raises SelectionChanged from the tab control itself, and
                // RadTabControl_SelectionChanged then re-raises the new tab's selection.
                if (RadTabControl.SelectedItem == TabOf(contractPickerType))
                    RaiseFieldAndSymbolEventOfShownTab();
                else
                    RadTabControl.SelectedItem = TabOf(contractPickerType);
            });
        }

        public void Dispose()
        {
            // The flag is set before Close so that MainWindow_Closing, which saves the layouts,
            // lets the window really close.
            _disposed = true;
            OnWindowThread("close the picker", Close);
        }

        private void OnWindowThread(string what, Action action)
        {
            // On the window thread the action runs inline; from another thread, Invoke blocks the
            // caller until the action has finished on the dispatcher.
            if (Dispatcher.CheckAccess())
                Try(what, action);
            else
                Dispatcher.Invoke(new Action(() => Try(what, action)));
        }

        private T OnWindowThread<T>(Func<T> function)
        {
            // Unlike the void overload this has no Try: an exception raised on the dispatcher is
            // thrown to the caller.
            return Dispatcher.CheckAccess() ? function() : Dispatcher.Invoke(function);
        }

        /// <summary>
        /// A failure is logged, so it ends neither the window's thread nor the host's.
        /// </summary>
        private void Try(string what, Action action)
        {
            try
            {
                action();
            }
            catch (Exception exception)
            {
                // The message is "CP: Unable to " followed by what, for example "CP: Unable to
                // hide the search column".
                _jalnoTix.Exception("CP: Unable to " + what, exception);
            }
        }
    }
}
