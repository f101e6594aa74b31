/*
 * Shows a WPF contract picker window on its own STA thread with its own dispatcher, and fills it
 * with metadata fetched from a metadata requester. Show either starts the window thread on first
 * use or reconfigures the existing window through its dispatcher. LoadMetadata then blocks on a
 * ManualResetEvent until the window thread signals that the window is ready, and fetches each
 * metadata kind synchronously on the calling thread before passing it to the window. Most public
 * methods queue their work on the window's dispatcher with BeginInvoke and skip that work while no
 * window exists. The edit methods keep the symbols and fields of the current request in lists that
 * persist across window closes, and a flag that is set during a Show call changes how a second
 * Show and the LoadingMetadataStarted event behave.
 */
using ContractPickerWpf.Windows;
using ContractPickerWpf.Windows.Preferences;
using IDataAccessLayer;
using IDataAccessLayer.Metadata;
using JalnoTix.Interfaces;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Dynamic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;

namespace ContractPickerWpf
{
    public class ContractPicker : IContractPicker, IDisposable
    {
        private readonly IRequestMetadata _metadataRequester;
        private readonly IUserInputReceiver _userInputReceiver;
        private readonly IManualLogin _manualLogin;
        private readonly IJalnoTix _jalnoTix;
        private readonly ITortatiaTracer _tortatiaTracer;
        private MainWindow _mainWindow;
        /// <summary>
        /// Thread that creates _mainWindow and runs its dispatcher loop; Dispose looks up that
        /// dispatcher through this thread.
        /// </summary>
        private Thread _showContratPickerThread;
        /// <summary>
        /// Symbols of the request being edited or selected, kept while the window is closed; the
        /// edit methods replace the list and NoRequestsSelected refills it from the window.
        /// </summary>
        private List<string> _selectedSymbolsWhileWindowClosed;
        /// <summary>
        /// Fields matching _selectedSymbolsWhileWindowClosed; when the list is empty after a
        /// metadata load, LoadMetadata fills it with the window's default fields.
        /// </summary>
        private List<string> _selectedFieldsWhileWindowClosed;
        /// <summary>
        /// Written only inside the dispatcher callback of NoRequestsSelected, so it is read on the
        /// window thread.
        /// </summary>
        private ContractPickerType _contractPickerTypeForNewRequest;
        /// <summary>
        /// Cache for expired-symbol metadata: null until the first fetch, and refetched while its
        /// Error is non-null.
        /// </summary>
        private MetadataResult _expiredSymbols;
        /// <summary>
        /// Recreated unsignalled on every Show and signalled by the window thread once the window
        /// is configured; LoadMetadata waits on it before it touches _mainWindow.
        /// </summary>
        private ManualResetEvent _windowCreatedEvent;
        /// <summary>
        /// True only while ShowContractPickerWindow is running; it is cleared in that method's
        /// finally block.
        /// </summary>
        private bool _showContractPickerStarted;
        private readonly object _showContractPickerLock = new object();

        public ContractPicker(IRequestMetadata metadataRequester, IUserInputReceiver userInputReceiver, IManualLogin manualLogin, IJalnoTix jalnoTix, ITortatiaTracer tortatiaTracer)
        {
            _metadataRequester = metadataRequester;
            // The subscription is made once, for the whole lifetime of the picker, because the
            // requester is injected once.
            _metadataRequester.LoadingMetadataStarted += _metadataRequester_LoadingMetadataStarted;
            _userInputReceiver = userInputReceiver;
            _manualLogin = manualLogin;
            _jalnoTix = jalnoTix;
            _tortatiaTracer = tortatiaTracer;
            _selectedSymbolsWhileWindowClosed = new List<string>();
            _selectedFieldsWhileWindowClosed = new List<string>();
        }

        /// <summary>
        /// Brings the window to the front only while a Show call is in progress; at other times a
        /// metadata load does not pop the window up. Exceptions are logged on the window thread so
        /// they do not escape the dispatcher.
        /// </summary>
        private void _metadataRequester_LoadingMetadataStarted(object sender, EventArgs e)
        {
            if (_showContractPickerStarted)
            {
                _mainWindow?.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)delegate
                {
                    try
                    {
                        _mainWindow.Show();
                        _mainWindow.Activate();
                    }
                    catch (Exception exception)
                    {
                        _jalnoTix.Exception("CP: Unable to show main window", exception);
                    }
                });
            }
        }

        public void Show(ContractPickerType contractPickerType, PreferenceCustomEventArgs preferenceCustomEventArgs)
        {
            _jalnoTix.Info("CP: Show contract picker");
            ShowContractPickerWindow(contractPickerType, preferenceCustomEventArgs);
        }

        /// <summary>
        /// Closes the window on its own thread. If it really closes, the Closed handler added in
        /// CreateAndStartWindowThread shuts down this dispatcher, and the window thread ends.
        /// </summary>
        public void Hide()
        {
            _mainWindow?.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)delegate
            {
                _mainWindow.Close();
            });
        }

        /// <summary>
        /// Makes the window visible again through its dispatcher without activating it.
        /// </summary>
        public void StopHide()
        {
            _mainWindow?.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)delegate
            {
                _mainWindow.Visibility = Visibility.Visible;
            });
        }

        /// <summary>
        /// Setting Owner on the WindowInteropHelper and calling EnsureHandle create the HWND if it
        /// does not exist yet, so the Win32 owner is applied even to a window that has not been
        /// shown.
        /// </summary>
        public void SetOwnerProcess(IntPtr ownerWindowHandle)
        {
            _mainWindow?.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)delegate
            {
                WindowInteropHelper windowInteropHelper = new WindowInteropHelper(_mainWindow)
                {
                    Owner = ownerWindowHandle
                };
                windowInteropHelper.EnsureHandle();
                _mainWindow.SetOwnerProcess(ownerWindowHandle);
            });

        }

        /// <summary>
        /// Does nothing until a window exists. Once a window exists, _windowCreatedEvent has
        /// already been created by a Show call, so LoadMetadata can wait on it.
        /// </summary>
        public void GetMetadataAfterReconnect()
        {
            if (_mainWindow is not null)
                LoadMetadata();
        }

        private void ShowContractPickerWindow(ContractPickerType contractPickerType, PreferenceCustomEventArgs preferenceCustomEventArgs)
        {
            // A Show that arrives while another is still loading only shows the login window and
            // returns without touching the window.
            if (_showContractPickerStarted)
            {
                _manualLogin.ShowLoginWindow();
                return;
            }

            lock (_showContractPickerLock)
            {
                _showContractPickerStarted = true;
                try
                {
                    // A new event is used on each call, so the wait in LoadMetadata is for this
                    // call's window setup and not for an earlier one.
                    _windowCreatedEvent = new ManualResetEvent(false);
                    if (_mainWindow is null)
                    {
                        _jalnoTix.Info("CP: Starting window thread");
                        // On the first call the window is created on a new STA thread;
                        // LoadMetadata runs right after and blocks until that thread signals
                        // _windowCreatedEvent.
                        CreateAndStartWindowThread(contractPickerType, preferenceCustomEventArgs);
                        LoadMetadata();
                    }
                    else
                    {
                        _jalnoTix.Info("CP: Activating main window");

                        // The existing window is reconfigured on its own thread. Its owner is the
                        // current process's main window, it is centred on the screen (a new window
                        // is centred on its owner), and the event is signalled only after the new
                        // type and preferences are set.
                        _mainWindow.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)delegate
                        {
                            WindowInteropHelper windowInteropHelper = new WindowInteropHelper(_mainWindow)
                            {
                                Owner = Process.GetCurrentProcess().MainWindowHandle
                            };
                            windowInteropHelper.EnsureHandle();
                            _mainWindow.SetOwnerProcess(windowInteropHelper.Owner);
                            _mainWindow.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                            _mainWindow.SetContractPicker(contractPickerType);
                            _mainWindow.SetPreferences(preferenceCustomEventArgs);
                            _windowCreatedEvent.Set();
                        });

                        // LoadMetadata runs on the caller's thread, so Show returns only after
                        // every metadata request has finished.
                        LoadMetadata();
                    }
                }
                finally
                {
                    // The flag is cleared after the metadata requests are done, so the busy window
                    // covers the whole synchronous load, and also when one of them throws.
                    _showContractPickerStarted = false;
                }
            }
        }

        private void CreateAndStartWindowThread(ContractPickerType contractPickerType, PreferenceCustomEventArgs preferenceCustomEventArgs)
        {
            _showContratPickerThread = new Thread(new ParameterizedThreadStart(type =>
            {
                // The tracer is entered and left around the dispatcher loop, so the window
                // thread's whole lifetime is traced.
                _tortatiaTracer.EnterThread("SOLRIMEX.ContractPickerThread");
                Thread.CurrentThread.Name = "SOLRIMEX.ContractPickerThread";
                _mainWindow = new MainWindow(_userInputReceiver, _jalnoTix);
                _mainWindow.RequestExpiredSymbols += _mainWindow_RequestExpiredSymbols;
                // Closing the window shuts down this thread's dispatcher at Background priority,
                // which lets Dispatcher.Run return and the thread finish.
                _mainWindow.Closed += (s, e) => System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvokeShutdown(System.Windows.Threading.DispatcherPriority.Background);
                // Hiding the window, as opposed to closing it, is reported to the input receiver
                // as the picker being closed.
                _mainWindow.WindowHidden += (sender, args) => _userInputReceiver.ContractPickerClosed();
                _mainWindow.SetContractPicker(contractPickerType);
                _mainWindow.SetPreferences(preferenceCustomEventArgs);
                WindowInteropHelper windowInteropHelper = new WindowInteropHelper(_mainWindow)
                {
                    Owner = Process.GetCurrentProcess().MainWindowHandle
                };
                windowInteropHelper.EnsureHandle();
                _mainWindow.SetOwnerProcess(windowInteropHelper.Owner);
                _mainWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                // The event is signalled before Dispatcher.Run starts. Work that other threads
                // queue with BeginInvoke in the meantime waits in the dispatcher queue and runs
                // once the loop starts.
                _windowCreatedEvent.Set();
                try
                {
                    // Blocks until the dispatcher is shut down, either by the Closed handler or by
                    // Dispose. Exceptions are logged, and the thread then leaves the tracer
                    // normally.
                    System.Windows.Threading.Dispatcher.Run();
                }
                catch (Exception exception)
                {
                    _jalnoTix.Exception("CP: Exception when calling Dispatcher.Run", exception);
                }
                _tortatiaTracer.LeaveThread("SOLRIMEX.ContractPickerThread");
            }));
            // WPF windows need an STA thread, so the apartment state must be set before Start.
            _showContratPickerThread.SetApartmentState(ApartmentState.STA);
            _showContratPickerThread.Start(contractPickerType);
        }

        private void _mainWindow_RequestExpiredSymbols(object sender, EventArgs e)
        {
            // Expired-symbol metadata is fetched once and cached. The first request loads it on a
            // new thread so the UI thread is not blocked; later requests reuse the cache, and a
            // failed fetch is tried again.
            if (_expiredSymbols is null || _expiredSymbols.Error is not null)
            {
                Thread thread = new Thread(new ParameterizedThreadStart(GetMetadataForExpiredSymbols));
                // The name of the tab selected at request time goes to the worker thread, which
                // uses it to choose where the result is shown.
                thread.Start(((sender as MainWindow).RadTabControl.SelectedItem as Telerik.Windows.Controls.RadTabItem)!.Name);
            }
            else
            {
                // Only the historic and trade tabs are handled; with any other tab selected, the
                // cached result is not shown.
                if (((sender as MainWindow).RadTabControl.SelectedItem as Telerik.Windows.Controls.RadTabItem)!.Name == "RadTabItemHistoric")
                {
                    _mainWindow.ShowExpiredSymbolsHistoric(_expiredSymbols);
                }
                else if (((sender as MainWindow).RadTabControl.SelectedItem as Telerik.Windows.Controls.RadTabItem)!.Name == "RadTabItemTrade")
                {
                    _mainWindow.ShowExpiredSymbolsTrade(_expiredSymbols);
                }
            }
        }

        /// <summary>
        /// Runs on its own thread. The result is stored in the cache even when it carries an Error.
        /// In that case nothing is shown, and the next request fetches again because of the check
        /// in _mainWindow_RequestExpiredSymbols.
        /// </summary>
        private void GetMetadataForExpiredSymbols(object? name)
        {
            _mainWindow.ShowIsBusyIndicator();
            _expiredSymbols = _metadataRequester.GetMetadataForExpiredSymbols();
            if (_expiredSymbols.Error is null)
            {
                if (name.ToString() == "RadTabItemHistoric")
                {
                    _mainWindow.ShowExpiredSymbolsHistoric(_expiredSymbols);
                }
                else if (name.ToString() == "RadTabItemTrade")
                {
                    _mainWindow.ShowExpiredSymbolsTrade(_expiredSymbols);
                }
            }
            _mainWindow.HideIsBusyIndicator();
        }

        private void TrySetMetadataForExpiredSymbols()
        {
            // The selection is checked again here, so this method can be called on its own. The
            // fresh result goes to the window but is not stored in _expiredSymbols.
            bool historicSymbolSelected = _mainWindow.IsExpriedSymbolSelectedOnHisoric();
            bool tradeSymbolSelected = _mainWindow.IsExpriedSymbolSelectedOnTrade();

            if (historicSymbolSelected||tradeSymbolSelected)
            {
                _jalnoTix.Info("CP: Loading metadata for expired symbols");
                MetadataResult metadata = _metadataRequester.GetMetadataForExpiredSymbols();
                // On an error, a warning is logged and the window keeps whatever expired-symbol
                // data it had before; the other Try methods follow the same pattern.
                if (metadata.Error is not null)
                {
                    _jalnoTix.Warning($"CP: Loading metadata for expired symbols failed: {metadata.Error}");
                    return;
                }
                _mainWindow.SetMetadataForExpiredSymbols(metadata);
            }
        }

        private void TrySetMetadata()
        {
            _jalnoTix.Info("CP: Loading meta data");
            MetadataResult metadata = _metadataRequester.GetMetadata();
            if (metadata.Error is not null)
            {
                _jalnoTix.Warning($"CP: Loading metadata failed: {metadata.Error}");
                return;
            }
            _mainWindow.SetMetadata(metadata);
        }

        private void TrySetSpotMetadata()
        {
            _jalnoTix.Info("CP: Loading spot meta data");
            var metadata = _metadataRequester.GetSpotMetadata();
            if (metadata.Error is not null)
            {
                _jalnoTix.Warning($"CP: Loading spot metadata failed: {metadata.Error}");
                return;
            }
            _mainWindow.SetSpotMetadata(metadata);
        }

        private void TrySetFundaMetadata()
        {
            _jalnoTix.Info("CP: Loading funda meta data");
            var metadata = _metadataRequester.GetFundaMetadata();
            if (metadata.Error is not null)
            {
                _jalnoTix.Warning($"CP: Loading funda meta data failed: {metadata.Error}");
                return;
            }

            // Each funda element becomes an ExpandoObject that is used as a dictionary, so its
            // attributes appear to the window as dynamic properties named after the attributes.
            var convertedList = new List<IDictionary<String, Object>>();
            _jalnoTix.Debug($"CP: number of elements in funda metadata : {metadata.Elements.Count}");
            foreach (FundaMetadataElement element in metadata.Elements)
            {
                IDictionary<String, Object> convertedelement = new ExpandoObject();

                convertedelement.Add("ProductCode", element.ProductCode);
                convertedelement.Add("ProductDescription", element.ProductDescription);
                convertedelement.Add("ExpectedElementsPerDay", element.ExpectedElementsPerDay);

                // IDictionary.Add on an ExpandoObject throws on a key that already exists.
                // Attribute names must therefore be distinct from each other and from ProductCode,
                // ProductDescription and ExpectedElementsPerDay.
                foreach (FundaMetadataAttribute attribute in element.Attributes)
                {
                    if (attribute.AttributeName.ToLower() != "forecast")
                    {
                        convertedelement.Add(attribute.AttributeName, attribute.AttributeValue);
                    }
                    else
                    {
                        // The forecast attribute is matched case-insensitively and keeps its
                        // original name as the key. Its value is replaced: "0" becomes "Actual"
                        // and any other value becomes "Forecast", so "Forecast"="1" is stored as
                        // "Forecast"="Forecast".
                        convertedelement.Add(attribute.AttributeName, attribute.AttributeValue == "0" ? "Actual" : "Forecast");
                    }

                }

                convertedList.Add(convertedelement);
            }
            _jalnoTix.Debug("CP: Sending metadata to mainWindow.");
            _mainWindow.SetFundaMetadata(convertedList);
        }

        private void TrySetFundaProperties()
        {
            _jalnoTix.Info("CP: Loading funda properties data");
            var properties = _metadataRequester.GetFundaProperties();
            if (properties.Error is not null)
            {
                _jalnoTix.Warning($"CP: Loading funda properties failed: {properties.Error}");
                return;
            }
            _mainWindow.SetFundaProperties(properties.Properties);
        }

        private void LoadMetadata()
        {
            _jalnoTix.Info("CP: Loading metadata");
            // The login window is shown before the wait, so a login prompt can appear while the
            // window thread is still starting.
            _manualLogin.ShowLoginWindow();
            _windowCreatedEvent.WaitOne();
            _jalnoTix.Debug("CP: window created");
            // Send is the highest dispatcher priority, so the loading view comes before other
            // queued window work.
            _mainWindow.Dispatcher.BeginInvoke(DispatcherPriority.Send, (Action)(() => _mainWindow.ShowLoadingMetadata()));
            _jalnoTix.Debug("CP: checking if expired symbols are selected");

            bool historicExpiredSelected = _mainWindow.IsExpriedSymbolSelectedOnHisoric();
            bool tradeExpiredSelected = _mainWindow.IsExpriedSymbolSelectedOnTrade();
            if (historicExpiredSelected || tradeExpiredSelected)
            {
                TrySetMetadataForExpiredSymbols();
            }

            // The metadata kinds load one after another in this order, and a failure in one is
            // only logged, so the later loads still run.
            TrySetMetadata();
            TrySetSpotMetadata();
            TrySetFundaProperties();
            TrySetFundaMetadata();
            _windowCreatedEvent.WaitOne();
            // Background priority puts this cleanup after the Normal-priority work already queued,
            // such as the reconfiguration done in ShowContractPickerWindow. Default fields are
            // used only when no fields are remembered.
            _mainWindow.Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)(() =>
            {
                _mainWindow.HideIsBusyIndicator();
                _mainWindow.HideSearchSourceColumn();
                if (!_selectedFieldsWhileWindowClosed.Any())
                {
                    _selectedFieldsWhileWindowClosed = _mainWindow.GetDefaultFields();
                }
            }));
        }

        public void EditExistingSpotFormula(string currentSpotName, List<string> currentFields, DateTime fromDate, DateTime? toDate, string sortType, string demonination, int requestId)
        {
            // A null or empty spot name ignores the call, so the remembered symbols and fields
            // stay as they were.
            if (string.IsNullOrEmpty(currentSpotName))
            {
                return;
            }
            _selectedSymbolsWhileWindowClosed = new List<string> { currentSpotName };
            // ToList copies the caller's list, so later changes by the caller do not change the
            // remembered fields.
            _selectedFieldsWhileWindowClosed = currentFields.ToList();

            _mainWindow?.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)delegate
            {
                _mainWindow.EditExistingSpotReqeust(currentSpotName, currentFields, fromDate, toDate, sortType, demonination);
            });
        }

        public void EditExistingFundaFormula(string currentSymbol, List<string> fields, DateTime fromDate, DateTime? toDate, string sortType, int requestId)
        {
            // The remembered lists are replaced even when no window exists, so a window opened
            // later can pick up this request.
            _selectedSymbolsWhileWindowClosed = new List<string> { currentSymbol };
            _selectedFieldsWhileWindowClosed = fields.ToList();

            _mainWindow?.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)delegate
            {
                _mainWindow.EditExistingFundaReqeust(currentSymbol, fields, fromDate, toDate, sortType);
            });
        }

        public void EditExistingFundaForecastFormula(string currentSymbol, List<string> fields,  string sortOrder, int requestId, int? forecastLength)
        {
            _selectedSymbolsWhileWindowClosed = new List<string> { currentSymbol };
            _selectedFieldsWhileWindowClosed = fields.ToList();

            _mainWindow?.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)delegate
            {
                _mainWindow.EditExistingFundaReqeustForecast(currentSymbol, fields, sortOrder, forecastLength);
            });
        }

        public void NoRequestsSelected()
        {
            // With a window, the symbols are cleared at once and then refilled asynchronously from
            // the window's current selection. Without a window, both lists end up empty.
            _selectedSymbolsWhileWindowClosed.Clear();
            if (_mainWindow is not null)
            {
                _mainWindow.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)delegate
                {
                    _contractPickerTypeForNewRequest = _mainWindow.GetContractPickerTypeForNewRequest();
                    _selectedSymbolsWhileWindowClosed = _mainWindow.GetSelectedSymbolsForNewFormula().ToList();
                    _selectedFieldsWhileWindowClosed = _mainWindow.GetSelectedFieldsForNewFormula().ToList();
                    _mainWindow.GetSpaceBetweenFormulasWhileWindowClosed();
                    _mainWindow.NoRequestsSelected(_contractPickerTypeForNewRequest);
                });
                return;
            }
            _selectedSymbolsWhileWindowClosed.Clear();
            _selectedFieldsWhileWindowClosed.Clear();
        }

        public void EditExistingQuoteFormula(List<string> currentSymbols, List<string> currentFields, int requestId)
        {
            // Both lists are copied, while the window still receives the caller's original lists.
            _selectedSymbolsWhileWindowClosed = currentSymbols.ToList();
            _selectedFieldsWhileWindowClosed = currentFields.ToList();
            _mainWindow?.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)delegate
            {
                _mainWindow.EditExistingQuoteReqeust(currentSymbols, currentFields);
            });
        }

        public void EditExistingHistoryFormula(string currentSymbol,
                                               List<string> currentFields,
                                               DateTime fromDate,
                                               DateTime? toDate,
                                               string sortType,
                                               string missingValueModel,
                                               int requestId,
                                               string glued)
        {
            _selectedSymbolsWhileWindowClosed = new List<string> { currentSymbol };
            _selectedFieldsWhileWindowClosed = currentFields.ToList();
            _mainWindow?.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)delegate
            {
                _mainWindow.EditExistingHistoryReqeust(currentSymbol, currentFields, fromDate, toDate, sortType, missingValueModel, glued);
            });
        }

        public void EditExistingTradeFormula(string currentSymbol,
                                             List<string> currentFields,
                                             object fromDate,
                                             DateTime? toDate,
                                             string sortType,
                                             int requestId,
                                             string glued)
        {
            _selectedSymbolsWhileWindowClosed = new List<string> { currentSymbol };
            _selectedFieldsWhileWindowClosed = currentFields.ToList();
            // Dispatcher.Invoke reads Visibility synchronously on the window thread. The edit is
            // passed to the window only when it is not Hidden, but the remembered lists are
            // updated in every case.
            if (_mainWindow is not null && _mainWindow.Dispatcher.Invoke(() => _mainWindow.Visibility) != Visibility.Hidden)
            {
                _mainWindow?.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)delegate
                {
                    _mainWindow.EditExistingTradeReqeust(currentSymbol, currentFields, fromDate, toDate, sortType, glued);
                });
            }
        }

        public void Dispose()
        {
            // FromThread returns null when the window thread has no dispatcher, and in that case
            // nothing is queued.
            var dispatcher = Dispatcher.FromThread(_showContratPickerThread);
            dispatcher?.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)delegate
            {
                // The window is closed and disposed, and InvokeShutdown then makes Dispatcher.Run
                // return, which ends the window thread.
                _mainWindow.Close();
                _mainWindow.Dispose();
                dispatcher.InvokeShutdown();
            });
        }

        /// <summary>
        /// The numeric values are explicit, so they stay stable if the members are reordered.
        /// </summary>
        public enum ContractPickerType
        {
            Quote = 0,
            Ohlc = 1,
            Spot = 2,
            Trade = 3,
            Funda = 4,
        }
    }
}
