/*
 * Lets the user browse metadata elements in a Telerik RadGridView, narrow them with a word search
 * and a filter control, and collect chosen rows into a list of selected symbols. That list,
 * together with a list of quote fields, is sent out through events to build a new request or
 * update an existing one. _editingExistingRequest picks which pair of symbol and field lists the
 * handlers read and write. NoRequestsSelected and EditExistingReqeust switch between the two
 * modes. The grid layout is stored in a file under the user's application data folder and loaded
 * once, on the first DataLoaded. The field choice is saved to the exe configuration under
 * FieldsQuote, and search text is applied one second after the last keystroke through a timer that
 * hands the work to the UI dispatcher.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using Telerik.Windows.Data;
using Telerik.Windows.Persistence;
using Telerik.Windows.Persistence.Services;
using ContractPickerWpf;
using ContractPickerWpf.GuiCollections;
using ContractPickerWpf.RadGridViewSettings;
using IDataAccessLayer.Metadata;
using Timer = System.Timers.Timer;

namespace ContractPickerWpf.Windows
{
    public partial class UcQuote : UserControl
    {
        /// <summary>
        /// Reads the field list before InitializeComponent and builds the XAML controls before
        /// SetLblFieldInfoText. That order matters because SetLblFieldInfoText reads
        /// _selectionOfFieldsForNewFormula and writes to the field chooser button, so both must
        /// exist by then.
        /// </summary>
        public UcQuote()
        {
            _automaticSearchTimer = new Timer();
            // With a 1000 ms interval, txtSearch_KeyUp restarts the timer on every key, so the
            // search runs only after a one-second pause in typing. System.Timers.Timer raises
            // Elapsed on a thread-pool thread, which is why the handler marshals to the
            // dispatcher.
            _automaticSearchTimer.Interval = 1000;
            _automaticSearchTimer.Elapsed += AutomaticSearchTimerOnElapsed;
            _selectionOfFieldsForNewFormula = ReadFieldSettings();
            InitializeComponent();  
            SetLblFieldInfoText();
  
            // Every change to the selected symbols goes through this collection, because the
            // listbox is bound to it and shows its contents directly.
            _selectedSymbolsCollection = new SmartCollection<SelectedSymbol>();
            lstSelectedSymbols.ItemsSource = _selectedSymbolsCollection;
            // Cancellation support is what lets HideIsBusyIndicator end the endless loop in
            // isBusyBackgroundWorker_DoWork through CancelAsync.
            _isBusyBackgroundWorker = new BackgroundWorker { WorkerSupportsCancellation = true };
            _isBusyBackgroundWorker.DoWork += isBusyBackgroundWorker_DoWork;
            // Registers GridViewCustomPropertyProvider with the Telerik persistence
            // ServiceProvider for RadGridView, before SaveSettings or LoadSettings run a
            // PersistenceManager on the grid.
            ServiceProvider.RegisterPersistenceProvider<ICustomPropertyProvider>(typeof(RadGridView), new GridViewCustomPropertyProvider());
            RadGridViewQuote.Filtered += RadGridViewQuote_Filtered;
            // The filter control is given this grid to work on and is placed in
            // filterControlHolder. Its change event only triggers the search-box blink animation.
            _contractPickerFilter = new ContractPickerFilter(RadGridViewQuote);
            filterControlHolder.Content = _contractPickerFilter;
            _contractPickerFilter.FilterPickerChangeEvent += FilterPickerChangeEvent;
            // Runs after every change to the visible items, such as filtering or a new
            // ItemsSource, so the count label stays current.
            RadGridViewQuote.Items.CollectionChanged += ItemsOnCollectionChanged;
        }



        private void ItemsOnCollectionChanged(object sender, NotifyCollectionChangedEventArgs notifyCollectionChangedEventArgs)
        {
            // With 35 rows left after filtering and 120 elements passed to SetMetadata, the label
            // reads "Symbols showing: 35/120". Before SetMetadata the total shows 0.
            lblMetaCount.Content = "Symbols showing: " + RadGridViewQuote.Items.Count + "/" + MetaDataCount;
        }

        /// <summary>
        /// Carries the current symbol lookup strings, the field list, 0, and true when an existing
        /// request is being edited or false for a new one.
        /// </summary>
        public event EventHandler<FieldAndSymbolChangeEventArgs> RaiseFieldAndSymbolChangeEvent;
        /// <summary>
        /// Raised with true just before the field chooser opens and with false when it closes.
        /// </summary>
        public event EventHandler<BlurEventArgs> RaiseBlurEvent;
        /// <summary>
        /// Raised by BtnUpdateExcelClick with the selected symbols, the fields, and whether an
        /// existing request is updated.
        /// </summary>
        public event EventHandler<UpdateExcelQuoteDataEventArgs> UpdateExcelButtonClicked;

        /// <summary>
        /// Writes the grid layout only when the grid has columns, so an empty grid never overwrites
        /// a stored layout. FileMode.Create replaces an existing file. The folder under application
        /// data must already exist, because FileStream does not create directories.
        /// </summary>
        public void SaveSettings()
        {
            if (RadGridViewQuote.Columns.Count > 0)
            {
                var persistenceManager = new PersistenceManager();

                var stream = new FileStream(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Tortatia\SOLRIMEX\QuoteGridviewSettingsV2.dat", FileMode.Create);
                // PersistenceManager.Save returns the serialized layout as a stream, and that
                // stream is copied into the file.
                persistenceManager.Save(RadGridViewQuote).CopyTo(stream);
                stream.Close();
            }
        }

        /// <summary>
        /// Called once, from the first radGridViewQuote_DataLoaded. A stored layout is used when
        /// present. A missing file or a load exception falls back to SetDefaultGridSettings.
        /// Grouping limits and filter labels are applied on every path.
        /// </summary>
        private void LoadSettings()
        {
            // Load only if the file exists

            var info = new FileInfo(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Tortatia\SOLRIMEX\QuoteGridviewSettingsV2.dat");
            if (info.Exists)
            {
                FileStream stream = null;
                try
                {
                    stream = new FileStream(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Tortatia\SOLRIMEX\QuoteGridviewSettingsV2.dat", FileMode.Open);
                    var provider = new PersistenceManager();
                    provider.Load(RadGridViewQuote, stream);
                }
                catch (Exception)
                {
                    // A load that throws part way can leave a mixed layout, so the defaults
                    // replace it entirely.
                    SetDefaultGridSettings();
                }
                finally
                {
                    if (stream != null)
                    {
                        stream.Close();
                    }
                }
                //Forces ! to "only" be shown above the first groupcolumn
                _contractPickerFilter.ForceAllBut_click();
            }
            else
            {
                SetDefaultGridSettings();
            }
            // Runs after a stored layout is loaded as well, so a saved layout cannot make these
            // columns groupable again.
            PreventColumnsToBeGroupable();
            _contractPickerFilter.SetLblFilters();
            
        }

        /// <summary>
        /// Clears sorting and grouping, freezes the first column, groups by MarketName, then
        /// ProviderCode, then PeriodType (each ascending), and sorts rows by TradingEnd ascending.
        /// An exception at any step is swallowed, and the steps before it stay applied.
        /// </summary>
        public void SetDefaultGridSettings()
        {
            try
            {
                RadGridViewQuote.SortDescriptors.Clear();
                RadGridViewQuote.GroupDescriptors.Clear();
                RadGridViewQuote.FrozenColumnCount = 1;
                //Grouping
                var marketDescriptor = new ColumnGroupDescriptor
                {
                    Column = RadGridViewQuote.Columns["MarketName"],
                    SortDirection = ListSortDirection.Ascending
                };
                // The order of adding sets the nesting: market groups are outermost, provider
                // groups sit inside them, and period groups sit innermost.
                RadGridViewQuote.GroupDescriptors.Add(marketDescriptor);
                var providerDescriptor = new ColumnGroupDescriptor
                {
                    Column = RadGridViewQuote.Columns["ProviderCode"],
                    SortDirection = ListSortDirection.Ascending
                };
                RadGridViewQuote.GroupDescriptors.Add(providerDescriptor);
                var periodDescriptor = new ColumnGroupDescriptor
                {
                    Column = RadGridViewQuote.Columns["PeriodType"],
                    SortDirection = ListSortDirection.Ascending
                };
                RadGridViewQuote.GroupDescriptors.Add(periodDescriptor);
                //Sort
                var dateDescriptor = new SortDescriptor
                {
                    Member = "TradingEnd",
                    SortDirection = ListSortDirection.Ascending
                };
                // Within the innermost groups, rows are ordered by TradingEnd, the earliest first.
                RadGridViewQuote.SortDescriptors.Add(dateDescriptor);
            }
            catch (Exception)
            {

            }
            
        }

        /// <summary>
        /// Stops the eight listed columns from being used for grouping. If one lookup throws, the
        /// columns set before it keep IsGroupable false and the rest are left unchanged.
        /// </summary>
        private void PreventColumnsToBeGroupable()
        {
            try
            {
                RadGridViewQuote.Columns["Symbol"].IsGroupable = false;
                RadGridViewQuote.Columns["RelativeSymbol"].IsGroupable = false;
                RadGridViewQuote.Columns["PeriodSymbol"].IsGroupable = false;
                RadGridViewQuote.Columns["ContractName"].IsGroupable = false;
                RadGridViewQuote.Columns["TradingStart"].IsGroupable = false;
                RadGridViewQuote.Columns["TradingEnd"].IsGroupable = false;
                RadGridViewQuote.Columns["DeliveryStart"].IsGroupable = false;
                RadGridViewQuote.Columns["DeliveryEnd"].IsGroupable = false;
            }
            catch (Exception)
            {
                
                
            }
            
        }


        /// <summary>
        /// Replaces the Liquidity column's distinct-value filter with the comma-separated values
        /// given. For example, "A,B" adds the two values "A" and "B". Parts are not trimmed, so "A,
        /// B" adds " B" with a leading space. IsFilterable false keeps the user from changing this
        /// filter on the column. Nothing happens if the column is absent.
        /// </summary>
        public void SetLiquidity(string liquidity)
        {
            var columnLiquidity = RadGridViewQuote.Columns["Liquidity"];
            if (columnLiquidity != null)
            {
                columnLiquidity.IsFilterable = false;
                var distinctFilter = columnLiquidity.ColumnFilterDescriptor.DistinctFilter;
                distinctFilter.Clear();
                var liquidityParts = liquidity.Split(',');
                foreach (var liquidityPart in liquidityParts)
                {
                    distinctFilter.AddDistinctValue(liquidityPart);
                }
            }
        }


        /// <summary>
        /// When true, a non-empty PeriodSymbol is preferred over Symbol whenever a static lookup
        /// string is chosen, both on adding symbols and in the static/relative context menu
        /// commands.
        /// </summary>
        bool TortatiaSymbols;
        public void setTortatiaSymbols(bool tortatiaSymbols)
        {
            TortatiaSymbols = tortatiaSymbols;
        }


        public void ClearColumnsFilter()
        {
            // Clears the grid's column filters through the filter control. The search descriptors
            // are removed separately, by ClearCompositeFilterDescriptor.
            _contractPickerFilter.ClearGridFilter();
        }

        /// <summary>
        /// Returns the FieldsQuote app setting split at commas, for example "Bid,Ask" gives ["Bid",
        /// "Ask"]. A missing or empty setting, or a configuration error, yields the same fourteen
        /// default fields. Parts are not trimmed.
        /// </summary>
        public List<string> ReadFieldSettings()
        {
            try
            {
                var fieldsSettings = ConfigurationManager.AppSettings["FieldsQuote"];
                if (string.IsNullOrEmpty(fieldsSettings))
                {
                    fieldsSettings =
                        "ContractName,BidSize,Bid,Ask,AskSize,Open,High,Low,Last,Change,PrevClose,LastVol,AccVol,UpdateTime";
                }

                return fieldsSettings.Split(',').ToList();
            }
            catch (ConfigurationErrorsException)
            {
            }
            // Reached only after a ConfigurationErrorsException. It holds the same fields, in the
            // same order, as the default string above.
            return new List<string>
            {
                "ContractName",
                "BidSize",
                "Bid",
                "Ask",
                "AskSize",
                "Open",
                "High",
                "Low",
                "Last",
                "Change",
                "PrevClose",
                "LastVol",
                "AccVol",
                "UpdateTime"
            };
        }

        /// <param name="key">Key to save</param>
        /// <param name="value">Value to save</param>
        private void SaveSettingToFile(string key, string value)
        {
            // Opens the exe configuration, adds the key or overwrites its value, and saves only
            // modified entries. Configuration errors are swallowed, so the in-memory field choice
            // still applies even when it cannot be stored.
            try
            {
                Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                var settings = config.AppSettings.Settings;

                if (settings[key] == null)
                {
                    settings.Add(key, value);
                }
                else
                {
                    settings[key].Value = value;
                }
                config.Save(ConfigurationSaveMode.Modified);
                // Without the refresh, ConfigurationManager.AppSettings would keep returning its
                // cached value, so a later ReadFieldSettings in this process would not see the
                // saved list.
                ConfigurationManager.RefreshSection(config.AppSettings.SectionInformation.Name);
            }
            catch (ConfigurationErrorsException)
            {
            }
        }


        public void SetStatus(string text)
        {
            lblStatus.Content = text;
            // The label stays visible until ClearStatus. Hidden there keeps its layout space, so
            // the surrounding controls do not shift.
            lblStatus.Visibility = Visibility.Visible;
        }


        public void ClearStatus()
        {
            lblStatus.Content = "";
            lblStatus.Visibility = Visibility.Hidden;
        }

        public void ShowIsBusyIndicator()
        {
            // A call while the worker is already running does nothing, so repeated calls never
            // start a second loop.
            if (!_isBusyBackgroundWorker.IsBusy)
                _isBusyBackgroundWorker.RunWorkerAsync();
        }
        internal void HideIsBusyIndicator()
        {
            // Only requests cancellation. The loop notices it after its current one-second wait,
            // so the indicator can stay up for about one more second.
            _isBusyBackgroundWorker.CancelAsync();
        }

        /// <summary>
        /// Sets BusyIndicator.IsBusy to true on the UI thread once per second until cancellation is
        /// requested, then sets it to false. Dispatcher.Invoke blocks until the UI thread has run
        /// each step.
        /// </summary>
        private void isBusyBackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            while (true)
            {
                Dispatcher.Invoke(new Action(() => { BusyIndicator.IsBusy = true; }));
                // A thread waiting to join itself cannot end, so this works as a one-second wait
                // between cancellation checks.
                Thread.CurrentThread.Join(1000);
                if (_isBusyBackgroundWorker.CancellationPending) break;
            }
            Dispatcher.Invoke(new Action(() => { BusyIndicator.IsBusy = false; }));
            // Marks the run as cancelled in the arguments passed to RunWorkerCompleted.
            e.Cancel = true;
        }

        /// <summary>
        /// Stops the timer so that one pause in typing triggers one search, then runs the search
        /// synchronously on the UI thread, which owns the grid's filter descriptors.
        /// </summary>
        private void AutomaticSearchTimerOnElapsed(object sender, System.Timers.ElapsedEventArgs elapsedEventArgs)
        {
            // Pool threads are reused, and a thread's name can be set only once, so the null check
            // avoids the exception a second assignment would raise.
            if (Thread.CurrentThread.Name == null)
                Thread.CurrentThread.Name = "AutomaticSearchTimerOnElapsed";
            _automaticSearchTimer.Stop();
            Dispatcher.Invoke(new Action(SearchForSymbolsInGridView));
        }


        /// <summary>
        /// False while building a new request, true while editing an existing one. Insert, field
        /// changes, adding, removing and the forced event all branch on it.
        /// </summary>
        private bool _editingExistingRequest;

        private SmartCollection<SelectedSymbol> _selectedSymbolsCollection;
        private List<SelectedSymbol> _selectionOfSymbolsForNewFormula = new List<SelectedSymbol>();
        /// <summary>
        /// Seeded from ReadFieldSettings in the constructor. GetSelectedFields returns this list
        /// itself.
        /// </summary>
        private List<string> _selectionOfFieldsForNewFormula = new List<string>();

        /// <summary>
        /// Holds the existing request's symbols as plain lookup strings, rebuilt from the listbox
        /// after each add or remove in edit mode.
        /// </summary>
        private List<string> _selectionOfSymbolsForExistingFormula = new List<string>();
        private List<string> _selectionOfFieldsForExistingFormula = new List<string>();

        private readonly BackgroundWorker _isBusyBackgroundWorker;

        public delegate void RequestExpiredSymbolsDelegate();

        /// <summary>
        /// Null until SetMetadata runs. In that case GetMetadataElement returns null and every
        /// looked-up string becomes a placeholder entry.
        /// </summary>
        private MetadataElement[] _metadataElements;

        private ContractPickerFilter _contractPickerFilter;
        /// <summary>
        /// The total shown after the slash in the count label, set by SetMetadata.
        /// </summary>
        private int MetaDataCount = 0;
        public void SetMetadata(List<MetadataElement> metadataElementList)
        {         
            // Stores a copy as an array, so later changes to the caller's list do not affect the
            // grid or lookups.
            _metadataElements = metadataElementList.ToArray();
            MetaDataCount = metadataElementList.Count;
            RadGridViewQuote.ItemsSource = _metadataElements;
        }

        private readonly Timer _automaticSearchTimer;

        public void HideUnwantedColumns()
        {
            // SearchSource is the text that SearchForSymbolsInGridView filters on. It stays usable
            // by filter descriptors while hidden. Called after every data load.
            RadGridViewQuote.Columns["SearchSource"].IsVisible = false;
            RadGridViewQuote.Columns["MaximumAllowdDayIntervalSizeForTrades"].IsVisible = false;
        }



        #region Event Handlers

        /// <summary>
        /// Disables the button while the handler runs and enables it at the end. In edit mode it
        /// raises UpdateExcelButtonClicked with the existing fields. Otherwise it turns the new
        /// request into the one being edited, raises the click with the new fields, and reports an
        /// empty symbol list.
        /// </summary>
        private void BtnUpdateExcelClick(object sender, RoutedEventArgs e)
        {
            BtnUpdateExcel.IsEnabled = false;                       
            // In both modes the symbols come from the listbox as it is now.
            var argument = new UpdateExcelQuoteDataEventArgs {Symbols = GetSelectedSymbols()};
     
            if (_editingExistingRequest)
            {
                argument.UpdateExistingRequest = true;
                argument.Fields = _selectionOfFieldsForExistingFormula;
                if (UpdateExcelButtonClicked != null)
                    UpdateExcelButtonClicked(this, argument);
            }
            else
            {
                // Snapshots the symbols and fields just inserted, so that later adds, removes and
                // field changes update this request.
                _selectionOfSymbolsForExistingFormula = _selectedSymbolsCollection.Select(symbol => symbol.LookupString).ToList();
                _selectionOfFieldsForExistingFormula = _selectionOfFieldsForNewFormula;
                _editingExistingRequest = true;
                BtnUpdateExcel.Content = "Update Request";
                argument.UpdateExistingRequest = false;
                argument.Fields = _selectionOfFieldsForNewFormula;

                // Clearing after the snapshot starts the next new request empty, while the listbox
                // keeps showing the symbols of the request now being edited.
                _selectionOfSymbolsForNewFormula.Clear();
                if (UpdateExcelButtonClicked != null)
                    UpdateExcelButtonClicked(this, argument);
                // Reports no symbols with the current fields and false.
                if (RaiseFieldAndSymbolChangeEvent != null) RaiseFieldAndSymbolChangeEvent(this, new FieldAndSymbolChangeEventArgs(new List<string>(), _selectionOfFieldsForNewFormula, 0, false));
            }

            BtnUpdateExcel.IsEnabled = true;
        }

        public IEnumerable<string> GetSelectedSymbols()
        {
            // Returns lookup strings in listbox order, as a new list.
            return _selectedSymbolsCollection.Select(symbol => symbol.LookupString).ToList();
        }

        /// <summary>
        /// Acts only when the double-click lands inside a row, not on headers or empty space. It
        /// then adds every selected row, not just the clicked one, without the OTC suffix.
        /// </summary>
        private void radGridView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var dependencyObject = e.OriginalSource as FrameworkElement;
            if (dependencyObject != null)
            {
                var row = dependencyObject.ParentOfType<GridViewRow>();
                if (row != null)
                {
                    AddSelectedGridViewItemsToSelectedItemsListbox(false);
                    if (!BtnUpdateExcel.IsEnabled) BtnUpdateExcel.IsEnabled = true;
                }

            }
        }




        
        private void txtSearch_GotMouseCapture(object sender, MouseEventArgs e)
        {
            // "Search..." is treated as placeholder text and cleared. Any other text is selected
            // so the next keystroke replaces it.
            if (TxtSearch.Text.Equals("Search..."))
            {
                TxtSearch.Text = "";
            }
            else
            {
                TxtSearch.SelectAll();
            }
        }


        /// <summary>
        /// In edit mode both field lists are set to the chooser's list, so a later new request
        /// starts with the same fields, and the event carries the existing symbols with true. In
        /// new mode only the new-request fields change. In both modes the list is saved
        /// comma-joined to FieldsQuote, for example ["Bid", "Ask"] is saved as "Bid,Ask", so the
        /// next start reads it back.
        /// </summary>
        private void FieldChooserFieldsModifed(object sender, CustomEventArgs customEventArgs)
        {
            if (_editingExistingRequest)
            {
                _selectionOfFieldsForExistingFormula = customEventArgs.List;
                _selectionOfFieldsForNewFormula = customEventArgs.List;
                if (RaiseFieldAndSymbolChangeEvent != null) RaiseFieldAndSymbolChangeEvent(this, new FieldAndSymbolChangeEventArgs(_selectionOfSymbolsForExistingFormula, customEventArgs.List, 0, true));
                SaveSettingToFile("FieldsQuote", string.Join(",", _selectionOfFieldsForExistingFormula.ToArray()));//Save settings
            }
            else
            {
                _selectionOfFieldsForNewFormula = customEventArgs.List;

                if (RaiseFieldAndSymbolChangeEvent != null) RaiseFieldAndSymbolChangeEvent(this, new FieldAndSymbolChangeEventArgs(_selectionOfSymbolsForNewFormula.ConvertAll<string>(input => input.LookupString), customEventArgs.List, 0, false));

                SaveSettingToFile("FieldsQuote", string.Join(",", _selectionOfFieldsForNewFormula.ToArray()));//Save settings
            }
            SetLblFieldInfoText();
        }


        /// <summary>
        /// Raises the blur event, then opens the chooser modally with the current mode's fields.
        /// ShowDialog blocks until it closes, and FieldChooserOnClosed then raises the blur event
        /// with false.
        /// </summary>
        private void btnFieldChooser_Click(object sender, RoutedEventArgs e)
        {
            if (RaiseBlurEvent != null)
            {
                RaiseBlurEvent(this, new BlurEventArgs(true));
            }
            // Setting Owner to this control's window is what CenterOwner centers the dialog on.
            var fieldChooser = new FieldChooser(_editingExistingRequest ? _selectionOfFieldsForExistingFormula : _selectionOfFieldsForNewFormula, FieldChooser.FieldChooserType.Quote)  { Owner = Window.GetWindow(this) };
            fieldChooser.RaiseCustomEvent += FieldChooserFieldsModifed;
            fieldChooser.Closed += FieldChooserOnClosed;
            fieldChooser.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            fieldChooser.ShowDialog();

        }

        private void FieldChooserOnClosed(object sender, EventArgs eventArgs)
        {
            if (RaiseBlurEvent != null)
            {
                RaiseBlurEvent(this, new BlurEventArgs(false));
            }
        }

        /// <summary>
        /// Builds the field chooser tooltip. Each field is followed by " ,", and the last two
        /// characters are then cut off. For example, ["Bid", "Ask"] becomes "Bid ,Ask ," and then
        /// "Bid ,Ask". An empty list shows only "Selected fields:".
        /// </summary>
        private void SetLblFieldInfoText()
        {
            var fields = new StringBuilder();
            if (_editingExistingRequest)
            {
                foreach (var field in _selectionOfFieldsForExistingFormula)
                {
                    fields.Append(field + " ,");
                }

            }
            else
            {
                foreach (var field in _selectionOfFieldsForNewFormula)
                {
                    fields.Append(field + " ,");
                }


            }
            if (fields.Length > 0)
            {
                BtnFieldChooser.ToolTip = "Selected fields: " + fields.ToString().Substring(0, fields.Length - 2);
            }
            else
            {
                BtnFieldChooser.ToolTip = "Selected fields:";
            }
        }

        /// <summary>
        /// Adds the grid's selected rows to the listbox, with "/OTC" appended when asOtc is true.
        /// It refuses the whole batch past 100 symbols, drops rows without access, picks each
        /// lookup string by mode and the TortatiaSymbols flag, then refreshes the mode's symbol
        /// list and raises the change event.
        /// </summary>
        private void AddSelectedGridViewItemsToSelectedItemsListbox(bool asOtc)
        {
            string otcString = "";
            if (asOtc)
            {
                otcString = "/OTC";
            }
            var selectedItems = RadGridViewQuote.SelectedItems.Cast<MetadataElement>().ToList();
            // For example, 95 listed plus 6 selected gives 101, so nothing is added, while 95 plus
            // 5 is allowed. The count is taken before rows without access are dropped, so those
            // rows still count toward the limit.
            if (_selectedSymbolsCollection.Count() + selectedItems.Count() > 100 || selectedItems.Count() > 100)
            {
                MessageBox.Show("Only 100 symbols can be added", "", MessageBoxButton.OK, MessageBoxImage.Hand);
                BtnUpdateExcel.IsEnabled = true;
                return;
            }
            if (selectedItems.Any(i => i.AccessLevel.Access == false))
            {
                // Names each rejected symbol, then leaves only the rows whose AccessLevel allows
                // access.
                MessageBox.Show("User has no access to following symbol(s): " + String.Join(", ", selectedItems.Where(i => i.AccessLevel.Access == false).Select(s => s.Symbol)));
                selectedItems.RemoveAll(symbol => symbol.AccessLevel.Access == false);
            }
            IEnumerable<SelectedSymbol> selection;
            // In Static mode PeriodSymbol is preferred over Symbol when TortatiaSymbols is set. In
            // Relative mode RelativeSymbol is preferred, falling back to the static choice when it
            // is empty. "/OTC" is appended to whichever string is chosen.
            if ((bool)RbStatic.IsChecked)
            {
                if (TortatiaSymbols)
                {
                    // An empty PeriodSymbol falls back to Symbol, so a row with Symbol "X1" and no
                    // period symbol, added as OTC, gives "X1/OTC".
                    selection =
                        selectedItems.ConvertAll(
                            input =>
                                new SelectedSymbol(input,
                                    input.PeriodSymbol == ""
                                        ? input.Symbol + otcString
                                        : input.PeriodSymbol + otcString));
                }
                else
                    selection = selectedItems.ConvertAll(input => new SelectedSymbol(input, input.Symbol + otcString));
            }
            else
            {
                if (TortatiaSymbols)
                {
                    // Takes the first non-empty of RelativeSymbol, PeriodSymbol and Symbol, then
                    // appends the OTC suffix if any.
                    selection = selectedItems.ConvertAll(input => new SelectedSymbol(input, input.RelativeSymbol == "" ? input.PeriodSymbol == "" ? input.Symbol + otcString : input.PeriodSymbol + otcString : input.RelativeSymbol + otcString));
                }
                else
                    selection = selectedItems.ConvertAll(input => new SelectedSymbol(input, input.RelativeSymbol == "" ? input.Symbol + otcString : input.RelativeSymbol + otcString));
            }

            // No duplicate check is made, so adding the same row twice lists it twice.
            _selectedSymbolsCollection.AddRange(selection);
            if (_editingExistingRequest)
            {
                // Rebuilt from the whole listbox rather than only the new rows, so entries toggled
                // between static and relative are taken up as they now read.
                _selectionOfSymbolsForExistingFormula = _selectedSymbolsCollection.Select(symbol => symbol.LookupString).ToList();
                if (RaiseFieldAndSymbolChangeEvent != null) RaiseFieldAndSymbolChangeEvent(this, new FieldAndSymbolChangeEventArgs(_selectionOfSymbolsForExistingFormula, _selectionOfFieldsForExistingFormula, 0, true));
            }
            else
            {
                // A copy holding the same SelectedSymbol objects, so later static/relative toggles
                // on listbox entries are seen through this list as well.
                _selectionOfSymbolsForNewFormula = _selectedSymbolsCollection.ToList();
                if (RaiseFieldAndSymbolChangeEvent != null) RaiseFieldAndSymbolChangeEvent(this, new FieldAndSymbolChangeEventArgs(_selectionOfSymbolsForNewFormula.ConvertAll<string>(input => input.LookupString), _selectionOfFieldsForNewFormula, 0, false));
            }

            BtnUpdateExcel.IsEnabled = true;
        }


        private void btnAddAll_Click(object sender, RoutedEventArgs e)
        {
            // Adds the grid's selected rows, not every row in the grid.
            AddSelectedGridViewItemsToSelectedItemsListbox(false);        
        }



        private void btnRemoveAll_Click(object sender, RoutedEventArgs e)
        {
            // Copies the selection first, because removing items while enumerating SelectedItems
            // would change that collection during the loop.
            var itemsToBeRemoved = lstSelectedSymbols.SelectedItems.Cast<SelectedSymbol>().ToList();

            itemsToBeRemoved.ForEach(RemoveItemFromSelectedSymbols);
        }

        #region ContextMenu lstSelectedTickers and mnuGrid (gridViewQuote)
        private void MenuItem_OnClick(object sender, RoutedEventArgs e)
        {
            AddSelectedGridViewItemsToSelectedItemsListbox(false);
        }

        private void MenuItemSelectAll_OnClick(object sender, RoutedEventArgs e)
        {
            // Selects every row in the grid. A following add is still limited to 100 symbols in
            // total.
            RadGridViewQuote.SelectAll();
        }



        private void lstSelectedSymbols_dblClick(object sender, MouseButtonEventArgs e)
        {
            // SelectedValue is null when nothing is selected, and RemoveItemFromSelectedSymbols
            // ignores null.
            var selectedItem = (SelectedSymbol)lstSelectedSymbols.SelectedValue;

            RemoveItemFromSelectedSymbols(selectedItem);
        }

        private void ContextMenuItemRemove_OnClick(object sender, RoutedEventArgs e)
        {
            var selectedItems = lstSelectedSymbols.SelectedItems.Cast<SelectedSymbol>().ToList();
            foreach (var selectedItem in selectedItems)
            {
                RemoveItemFromSelectedSymbols(selectedItem);
            }
        }

        /// <summary>
        /// Toggles one entry. If its lookup string equals the element's Symbol or PeriodSymbol, it
        /// switches to RelativeSymbol. Otherwise it switches to the static choice. A string ending
        /// in "/OTC" matches neither, so it becomes the static choice without the suffix.
        /// </summary>
        private void ContextMenuItemChangeStaticRelative_OnClick(object sender, RoutedEventArgs e)
        {
            var selectedItem = (SelectedSymbol)lstSelectedSymbols.SelectedValue;
            if (selectedItem == null)
                return;

            // Finds the first entry with the same Symbol, so when two entries share a Symbol, the
            // first one is toggled.
            var item = _selectedSymbolsCollection.First(symbol => symbol.MetadataElement.Symbol == selectedItem.MetadataElement.Symbol);
            if (item.LookupString == item.MetadataElement.Symbol || item.LookupString == item.MetadataElement.PeriodSymbol)
            {
                item.LookupString = item.MetadataElement.RelativeSymbol;
            }
            else
            {
                if (TortatiaSymbols)
                {
                    item.LookupString = item.MetadataElement.PeriodSymbol == "" ? item.MetadataElement.Symbol : item.MetadataElement.PeriodSymbol;
                }
                else
                    item.LookupString = item.MetadataElement.Symbol;
            }
        }


        private void ContextMenuItemChangeAllStatic_OnClick(object sender, RoutedEventArgs e)
        {
            // Changes only the listbox entries. No change event is raised here, and the
            // existing-request string list is refreshed only on the next add or remove.
            foreach (var item in _selectedSymbolsCollection)
            {
                if (TortatiaSymbols)
                {
                    item.LookupString = item.MetadataElement.PeriodSymbol == "" ? item.MetadataElement.Symbol : item.MetadataElement.PeriodSymbol;
                }
                else
                    item.LookupString = item.MetadataElement.Symbol;
            }
        }

        private void ContextMenuItemChangeAllRelative_OnClick(object sender, RoutedEventArgs e)
        {
            foreach (var item in _selectedSymbolsCollection)
            {
                // Sets every entry to its element's RelativeSymbol, whatever that string holds.
                item.LookupString = item.MetadataElement.RelativeSymbol;
            }
        }


        /// <summary>
        /// Removes one entry from the listbox, updates the current mode's symbol list, disables the
        /// Insert/Update button when that list is empty, and raises the change event. A null
        /// argument does nothing.
        /// </summary>
        private void RemoveItemFromSelectedSymbols(SelectedSymbol selectedSymbol)
        {
            if (selectedSymbol != null)
            {
                _selectedSymbolsCollection.Remove(selectedSymbol);
                if (_editingExistingRequest)
                {
                    // In edit mode the lookup strings are taken again from the list, so an entry
                    // toggled to static or relative goes too. The Insert button is disabled once
                    // no symbols remain.
                    _selectionOfSymbolsForExistingFormula = _selectedSymbolsCollection.Select(symbol => symbol.LookupString).ToList();
                    if (_selectionOfSymbolsForExistingFormula.Count == 0) BtnUpdateExcel.IsEnabled = false;

                    if (RaiseFieldAndSymbolChangeEvent != null) RaiseFieldAndSymbolChangeEvent(this, new FieldAndSymbolChangeEventArgs(_selectionOfSymbolsForExistingFormula, _selectionOfFieldsForExistingFormula, 0, true));
                }
                else
                {
                    _selectionOfSymbolsForNewFormula.Remove(selectedSymbol);
                    if (_selectionOfSymbolsForNewFormula.Count == 0) BtnUpdateExcel.IsEnabled = false;

                    if (RaiseFieldAndSymbolChangeEvent != null) RaiseFieldAndSymbolChangeEvent(this, new FieldAndSymbolChangeEventArgs(_selectionOfSymbolsForNewFormula.ConvertAll<string>(input => input.LookupString), _selectionOfFieldsForNewFormula, 0, false));
                }
            }
        }


        #endregion

        #endregion




        /// <summary>
        /// Returns to new-request mode. The button text goes back to Insert, the listbox is
        /// refilled from the stored new-request symbols, and the button is enabled only if at least
        /// one symbol is stored.
        /// </summary>
        public void NoRequestsSelected()
        {
            BtnUpdateExcel.Content = "Insert";
            _editingExistingRequest = false;
            UpdateSelectedSymbolsListbox(_selectionOfSymbolsForNewFormula);
            if (_selectionOfSymbolsForNewFormula.Count == 0)
                BtnUpdateExcel.IsEnabled = false;
            else
                BtnUpdateExcel.IsEnabled = true;
            SetLblFieldInfoText();
        }



        /// <summary>
        /// Switches to edit mode for a request given as lookup strings. The listbox is rebuilt by
        /// matching each string to metadata, the fields are replaced, and the tooltip is redrawn.
        /// </summary>
        internal void EditExistingReqeust(IEnumerable<string> currentSymbols, IEnumerable<string> currentFields)
        {
            BtnUpdateExcel.Content = "Update request";
            _editingExistingRequest = true;
            _selectionOfSymbolsForExistingFormula = currentSymbols.ToList();
            UpdateSelectedSymbolsListbox(_selectionOfSymbolsForExistingFormula);
            _selectionOfFieldsForExistingFormula = currentFields.ToList();
            BtnUpdateExcel.IsEnabled = true;
            SetLblFieldInfoText();
        }


        /// <summary>
        /// Rebuilds the listbox from strings. A string with no matching element gets a new
        /// MetadataElement whose Symbol is that string. A match keeps the element's own spelling of
        /// whichever of RelativeSymbol, PeriodSymbol or Symbol equals the string ignoring case,
        /// tried in that order, so "abc" matching Symbol "ABC" shows "ABC".
        /// </summary>
        private void UpdateSelectedSymbolsListbox(IEnumerable<string> existingSymbolStrings)
        {
            _selectedSymbolsCollection.Clear();
            foreach (var lookupName in existingSymbolStrings)
            {
                var tickerMetadataElement = GetMetadataElement(lookupName.ToUpper());
                if (tickerMetadataElement == null)
                {
                    tickerMetadataElement = new MetadataElement();
                    tickerMetadataElement.Symbol = lookupName;
                    _selectedSymbolsCollection.Add(new SelectedSymbol(tickerMetadataElement, lookupName));
                }
                else
                {
                    _selectedSymbolsCollection.Add(new SelectedSymbol(tickerMetadataElement, tickerMetadataElement.RelativeSymbol.ToUpper() == lookupName.ToUpper() ? tickerMetadataElement.RelativeSymbol : tickerMetadataElement.PeriodSymbol.ToUpper() == lookupName.ToUpper() ? tickerMetadataElement.PeriodSymbol : tickerMetadataElement.Symbol));
                }
            }
        }

        /// <summary>
        /// Reuses the given SelectedSymbol objects as they are, keeping their lookup strings.
        /// </summary>
        private void UpdateSelectedSymbolsListbox(IEnumerable<SelectedSymbol> selectedSymbols)
        {
            _selectedSymbolsCollection.Clear();
            _selectedSymbolsCollection.AddRange(selectedSymbols);
        }

        private MetadataElement GetMetadataElement(string lookupString)
        {
            // Returns the first element whose Symbol, PeriodSymbol or RelativeSymbol equals the
            // string. PeriodSymbol is compared with the string unchanged, so its match ignores
            // case only because the caller passes an upper-cased string. The result is null
            // without metadata or without a match.
            return _metadataElements?.FirstOrDefault(
                element =>
                    element.Symbol.ToUpper() == lookupString.ToUpper() ||
                    element.PeriodSymbol.ToUpper() == lookupString ||
                    element.RelativeSymbol.ToUpper() == lookupString.ToUpper());
        }


        internal List<string> GetSelectedFields()
        {
            // Returns the new-request list itself in either mode, so a caller's changes reach this
            // control.
            return _selectionOfFieldsForNewFormula;
        }

        internal bool IsContextMenusOpen()
        {
            // True while the listbox's or the grid's context menu is showing.
            return lstSelectedSymbols.ContextMenu.IsVisible || RadGridViewQuote.ContextMenu.IsVisible;
        }


        /// <summary>
        /// Set on the first DataLoaded, so later data loads, such as another SetMetadata, keep the
        /// layout the user has arranged.
        /// </summary>
        private bool SettingsIsLoaded;
        private Object IsLoadingSettings = new Object();

        private void radGridViewQuote_DataLoaded(object sender, EventArgs e)
        {
            // The lock makes the check and the set of SettingsIsLoaded one step, so LoadSettings
            // runs at most once.
            lock (IsLoadingSettings)
            {
                if (!SettingsIsLoaded)
                {
                    SettingsIsLoaded = true;
                    LoadSettings();

                }
            }

            // Runs on every data load, not just the first.
            HideUnwantedColumns();
        }






        private void RadGridViewQuote_Filtered(object sender, GridViewFilteredEventArgs e)
        {
            // Updates the filter control's labels after any grid filtering.
            _contractPickerFilter.SetLblFilters();
        }

        /// <summary>
        /// Removes the previous search, then, for non-empty text, splits it at spaces and requires
        /// SearchSource to contain every word, ignoring case. For example, "gas jan" keeps only
        /// rows whose SearchSource contains both "gas" and "jan". Empty text only clears the
        /// search.
        /// </summary>
        private void SearchForSymbolsInGridView()
        {
            ClearCompositeFilterDescriptor();
            if (TxtSearch.Text != "")
            {
                var compositeFilterDescriptor = new CompositeFilterDescriptor();
                var searchStrings = TxtSearch.Text.Split(' ');
                foreach (var s in searchStrings)
                {
                    var filterDescriptor = new FilterDescriptor("SearchSource", FilterOperator.Contains, s, false);
                    compositeFilterDescriptor.FilterDescriptors.Add(filterDescriptor);
                    compositeFilterDescriptor.LogicalOperator = FilterCompositionLogicalOperator.And;
                }
                RadGridViewQuote.FilterDescriptors.Add(compositeFilterDescriptor);
            }

        }

        /// <summary>
        /// Removes every CompositeFilterDescriptor, the kind the search adds. Other descriptor
        /// kinds stay. They are collected first because removing during the foreach would change
        /// the collection being enumerated.
        /// </summary>
        private void ClearCompositeFilterDescriptor()
        {
            var filterDescriptorsToRemove = new List<IFilterDescriptor>();
            foreach (var filterDescriptor in RadGridViewQuote.FilterDescriptors)
            {
                if (filterDescriptor is CompositeFilterDescriptor)
                {
                    filterDescriptorsToRemove.Add(filterDescriptor);
                }
            }
            foreach (var filterDescriptor in filterDescriptorsToRemove)
            {
                RadGridViewQuote.FilterDescriptors.Remove(filterDescriptor);
            }
        }

        private void txtSearch_KeyUp(object sender, KeyEventArgs e)
        {
            // Enter searches at once. Every key, Enter included, then restarts the one-second
            // timer, so the search runs again when the timer elapses.
            if (e.Key == Key.Return)
            {
                _automaticSearchTimer.Stop();
                Dispatcher.Invoke(new Action(SearchForSymbolsInGridView));
            }
            _automaticSearchTimer.Stop();
            _automaticSearchTimer.Start();
        }

        private void txtSearch_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Same placeholder handling as on mouse capture, for focus that arrives by keyboard.
            if (TxtSearch.Text.Equals("Search..."))
            {
                TxtSearch.Text = "";
            }
            else
            {
                TxtSearch.SelectAll();
            }
        }

        //AllowOTContexrmenu adding
        private void RadGridView_OnMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Right-clicking on cell text selects that row, so the context menu acts on the row
            // under the pointer.
            DependencyObject dependencyObject = e.OriginalSource as FrameworkElement;
            if (dependencyObject is TextBlock)
            {
                var filteredDependencyObject = dependencyObject.ParentOfType<GridViewRow>();
                if (filteredDependencyObject != null)
                {
                    filteredDependencyObject.IsSelected = true;
                    
                }
            }

            // The second context menu item is enabled only when the selected item is an Otc
            // element. With several rows selected, SelectedItem decides.
            if (RadGridViewQuote.SelectedItems.Count >= 1)
            {
                var selectedMetaDataElement = (MetadataElement)RadGridViewQuote.SelectedItem;
                if (selectedMetaDataElement.Otc)
                {
                    ((MenuItem)RadGridViewQuote.ContextMenu.Items[1]).IsEnabled = true;                  
                }
                else
                {
                    ((MenuItem)RadGridViewQuote.ContextMenu.Items[1]).IsEnabled = false;
                }
            }
        }


        /// <summary>
        /// Raises the field and symbol change event with the current selection.
        /// </summary>
        public void ForceSymbolAndFieldEvent()
        {
            // The flag in the event is true in edit mode and false for a new request, the same as
            // in the add and remove paths.
            if(_editingExistingRequest)
            {
                if (RaiseFieldAndSymbolChangeEvent != null) RaiseFieldAndSymbolChangeEvent(this, new FieldAndSymbolChangeEventArgs(_selectionOfSymbolsForExistingFormula, _selectionOfFieldsForExistingFormula, 0, true));
            }
            else
            {
                if (RaiseFieldAndSymbolChangeEvent != null) RaiseFieldAndSymbolChangeEvent(this, new FieldAndSymbolChangeEventArgs(_selectionOfSymbolsForNewFormula.ConvertAll<string>(input => input.LookupString), _selectionOfFieldsForNewFormula, 0, false));
            }


            
        }


        private void FilterPickerChangeEvent(object sender, EventArgs eventArgs)
        {
            // Plays the "blinkAnimation" storyboard, when that resource is found, only while
            // search text is also filtering the grid.
            if (TxtSearch.Text != "")
            {
                var storyboard = TryFindResource("blinkAnimation") as Storyboard;
                if (storyboard != null)
                {
                    storyboard.Begin();
                }
            }
        }

        private void btnClearSearch_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the text alone does not touch the grid. The restarted timer runs the search
            // one second later, and with empty text it only removes the search descriptors.
            TxtSearch.Text = "";
            _automaticSearchTimer.Stop();
            _automaticSearchTimer.Start();
        }

        private void ContextMenuItemCopyToClipBoard_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Joins the lookup strings with Environment.NewLine and none after the last, so
                // "A" and "B" become A, a line break, then B. Any exception, including a failing
                // clipboard call, shows a message instead.
                string symbols = "";
                for (int i = 0; i < _selectedSymbolsCollection.Count; i++)
                {
                    if (i == _selectedSymbolsCollection.Count - 1)
                    {
                        symbols += _selectedSymbolsCollection[i].LookupString;
                    }
                    else
                    {
                        symbols += _selectedSymbolsCollection[i].LookupString + Environment.NewLine;
                    }
                }
                Clipboard.SetText(symbols);
            }
            catch (Exception)
            {
                MessageBox.Show("Not able to add to clip board", "", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
 
        }

        private void on_Filtered(object sender, GridViewFilteredEventArgs e)
        {
            // Collapses all groups and hierarchy rows after each filter, so results start folded.
            RadGridViewQuote.CollapseAllHierarchyItems();
            RadGridViewQuote.CollapseAllGroups();

        }

        private void PreferencesOnResetGridviewSettings(object sender, RoutedEventArgs e)
        {
            try
            {
                // File.Delete does not throw when the file is missing, and other errors are
                // swallowed, so the column filters and default layout are applied in every case.
                File.Delete(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Tortatia\SOLRIMEX\QuoteGridviewSettingsV2.dat");
            }
            catch (Exception)
            {
            }
            ClearColumnsFilter();
            SetDefaultGridSettings();
        }

        private void RadGridViewQuote_DistinctValuesLoading(object sender, GridViewDistinctValuesLoadingEventArgs e)
        {
            // Fills a column's filter popup with what RadGridViewQuote.GetDistinctValues returns
            // for that column.
            e.ItemsSource = RadGridViewQuote.GetDistinctValues(e.Column, true, null);
        }

        private void MenuItem_OnOtcClick(object sender, RoutedEventArgs e)
        {
            // Adds the selected rows with "/OTC" appended to each lookup string. The menu item is
            // enabled only for an Otc row, by RadGridView_OnMouseRightButtonDown.
            AddSelectedGridViewItemsToSelectedItemsListbox(true);
        }
    }
}
