/*
 * Shows metadata rows in a Telerik grid, lets the user move rows into two list boxes (regular and
 * forecast symbols), and raises events that describe the request built from them. SetMetadata
 * loads the rows and gives each one a SearchSource string, which the delayed text search filters
 * on; button and column filters narrow the grid further. The control has two modes. In new-request
 * mode the symbols, dates, sort type and forecast length are kept in fields so NoRequestsSelected
 * can restore them. Edit mode is entered through EditExistingReqeust, EditExistingForecastReqeust
 * or after an insert, and holds one symbol. Selection changes raise FieldAndSymbolChanged, and the
 * update button raises UpdateExcelButtonClicked. The grid layout is saved to a file under AppData
 * and the slider value to the exe configuration.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using ContractPickerWpf.GuiCollections;
using ContractPickerWpf.RadGridViewSettings;
using ContractPickerWpf.Requests;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using Telerik.Windows.Data;
using Telerik.Windows.Persistence;
using Telerik.Windows.Persistence.Services;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using CompositeFilterDescriptor = Telerik.Windows.Data.CompositeFilterDescriptor;
using GridViewColumn = Telerik.Windows.Controls.GridViewColumn;
using Label = Telerik.Windows.Controls.Label;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;
using SelectionChangedEventArgs = System.Windows.Controls.SelectionChangedEventArgs;
using Slider = System.Windows.Controls.Slider;
using TextBox = System.Windows.Controls.TextBox;
using Timer = System.Timers.Timer;



namespace ContractPickerWpf.Windows
{
    /// <summary>
    /// Interaction logic for UcFunda.xaml
    /// </summary>
    public partial class UcFunda : UserControl
    {
        /// <summary>
        /// Raised only from BtnUpdateExcelClick. Its args carry the symbol lists, sort type,
        /// spacing, forecast length and date range.
        /// </summary>
        public event EventHandler<UpdateExcelFundaDataEventArgs> UpdateExcelButtonClicked;
        /// <summary>
        /// Raised whenever the chosen symbols or the spacing change. The last constructor argument
        /// is true when the list describes an existing request and false when it describes a new
        /// one.
        /// </summary>
        public event EventHandler<FundaFieldAndSymbolChangeEventArgs> FieldAndSymbolChanged;

        /// <summary>
        /// In edit mode this holds the one symbol being edited. BtnUpdateExcelClick reads element
        /// 0, so it must not be empty when the button is clicked. The removal paths disable the
        /// button when it empties.
        /// </summary>
        private List<SymbolMetadata> _symbolFieldParametersForExistingFormula = new List<SymbolMetadata>();
        /// <summary>
        /// Regular and historic symbols chosen for a new request, in list box order. DropEvent
        /// replaces it after a drag.
        /// </summary>
        private List<SymbolMetadata> _symbolFieldParametersForNewFormula = new List<SymbolMetadata>();
        /// <summary>
        /// Forecast symbols chosen for a new request. The 'ForNewFormula' fields below are only
        /// written while _editingExistingRequest is false, so editing a request leaves them intact
        /// for NoRequestsSelected.
        /// </summary>
        private List<SymbolMetadata> _symbolFieldParametersForNewFormulaForecast = new List<SymbolMetadata>();
        /// <summary>
        /// Debounces the search box. Each key press restarts it, so the filter runs 500 ms after
        /// the last key.
        /// </summary>
        private readonly Timer _automaticSearchTimer;

        private SmartCollection<SelectedSymbol> _selectedSymbolsCollection;
        private SmartCollection<SelectedSymbol> _selectedSymbolsCollectionForecast;
        /// <summary>
        /// Keeps BusyIndicator raised from a worker thread until HideIsBusyIndicator cancels it.
        /// </summary>
        private readonly BackgroundWorker _isBusyBackgroundWorker;

        /// <summary>
        /// Same dictionaries as the grid rows. GetMetadataElement searches them by ProductCode.
        /// </summary>
        private List<IDictionary<string, object>> _metadataElements;

        private bool _editingExistingRequest;

        /// <summary>
        /// 1990-01-01 is used throughout as the 'use contract start' value. The pickers display
        /// that text for it instead of the date.
        /// </summary>
        private DateTime _dateTimeFromForNewFormula = new DateTime(1990, 1, 1);
        /// <summary>
        /// Null means 'use contract end'.
        /// </summary>
        private DateTime? _dateTimeToForNewFormula = null;
        private int? _forecastLengthForNewRequest = null;
        private string _sortTypeForNewFormula;
        /// <summary>
        /// Total row count from SetMetadata. It is the denominator in the 'Symbols showing' label.
        /// </summary>
        private int _metaDataCount;
        private object IsLoadingSettings = new object();

        public UcFunda()
        {
            // Timer events arrive on a thread-pool thread, which is why
            // AutomaticSearchTimerOnElapsed marshals the search to the dispatcher.
            _automaticSearchTimer = new Timer();
            _automaticSearchTimer.Interval = 500;
            _automaticSearchTimer.Elapsed += AutomaticSearchTimerOnElapsed;

            InitializeComponent();

            _selectedSymbolsCollection = new SmartCollection<SelectedSymbol>();
            lstSelectedSymbols.ItemsSource = _selectedSymbolsCollection;

            _selectedSymbolsCollectionForecast = new SmartCollection<SelectedSymbol>();
            lstSelectedSymbolsForecast.ItemsSource = _selectedSymbolsCollectionForecast;

            _isBusyBackgroundWorker = new BackgroundWorker();
            _isBusyBackgroundWorker.WorkerSupportsCancellation = true;
            _isBusyBackgroundWorker.DoWork += isBusyBackgroundWorker_DoWork;

            // Filtering changes which rows are in Items, so the check for empty columns runs again
            // on every filter change.
            RadGridViewFunda.Filtered += RadGridViewFunda_Filtered;

            HideShowSlider();

            // Registers the custom property provider for RadGridView, so PersistenceManager in
            // SaveSettings and LoadSettings uses it when storing and restoring the grid.
            ServiceProvider.RegisterPersistenceProvider<ICustomPropertyProvider>(typeof(RadGridView),
                new GridViewCustomPropertyProvider());

            RadGridViewFunda.Items.CollectionChanged += ItemsOnCollectionChanged;

            // If the picker raises its selection-changed event here, the handler also records this
            // date as the new-request start, because the control begins outside edit mode.
            dtPickerFrom.SelectedDate = DateTime.Now.AddYears(-1);

            // One behavior instance serves both list boxes. A drop on either one runs DropEvent,
            // which rebuilds both symbol lists.
            var dragDropBehavior = new FundaListBoxDragDropBehavior();
            dragDropBehavior.DropEvent += DropEvent;
            lstSelectedSymbols.DragDropBehavior = dragDropBehavior;
            lstSelectedSymbolsForecast.DragDropBehavior = dragDropBehavior;


            // Starts empty, so a SetMetadata call made before SetFundaColunlistFromFundaProperties
            // adds no padding and gives every row an empty SearchSource.
            ColumnList = new List<string>();

        }

        private void RadGridViewFunda_Filtered(object sender, GridViewFilteredEventArgs e)
        {
            HideEmptyColumns();
        }

        private void radGridViewFunda_DataLoaded(object sender, EventArgs e)
        {
            // The flag is set before loading, so the saved layout is applied only on the first
            // data load. Later ItemsSource changes keep whatever the user has changed since.
            if (!SettingsIsLoaded)
            {
                SettingsIsLoaded = true;
                LoadSettings();
            }
            HideEmptyColumns();
            HideUnwantedColumns();
        }

        /// <summary>
        /// A column counts as empty when no row in the current, filtered Items view has a non-null,
        /// non-blank value under the key equal to its header text. Example: if filtering leaves
        /// only rows whose 'Unit' entry is "" or missing, the Unit column hides. Clearing the
        /// filter shows it again.
        /// </summary>
        private void HideEmptyColumns()
        {
            foreach (GridViewColumn column in RadGridViewFunda.Columns)
            {
                bool valueIsEmpty = true;
                foreach (IDictionary<string, object> item in RadGridViewFunda.Items)
                {
                    // Rows are dictionaries keyed by header text. A row that lacks the key counts
                    // as empty for that column.
                    if (item.ContainsKey(column.Header.ToString()))
                    {
                        object valueAsObj = item[column.Header.ToString()];
                        if (valueAsObj != null && !string.IsNullOrEmpty(valueAsObj.ToString()))
                        {
                            valueIsEmpty = false;
                            break;
                        }
                    }
                }

                if (valueIsEmpty)
                {
                    column.IsVisible = false;
                }
                else
                {
                    column.IsVisible = true;
                }
            }
        }

        private void ItemsOnCollectionChanged(object sender,
            System.Collections.Specialized.NotifyCollectionChangedEventArgs notifyCollectionChangedEventArgs)
        {
            // Items is the filtered view, so a search that leaves 12 of 340 rows shows 'Symbols
            // showing: 12/340'.
            lblMetaCount.Content = "Symbols showing: " + RadGridViewFunda.Items.Count + "/" + _metaDataCount;

        }


        /// <summary>
        /// The layout is written only when the grid has columns. Saving before any data loads would
        /// replace a good file with an empty layout. FileMode.Create truncates an existing file.
        /// The Tortatia\SOLRIMEX folder under AppData must already exist.
        /// </summary>
        public void SaveSettings()
        {
            if (RadGridViewFunda.Columns.Count > 0)
            {
                Telerik.Windows.Persistence.PersistenceManager manager = new PersistenceManager();
                var fileStream = new FileStream(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) +
                                                 @"\Tortatia\SOLRIMEX\FundaGridviewSettings.dat", FileMode.Create);
                manager.Save(RadGridViewFunda).CopyTo(fileStream);
                fileStream.Close();
            }
        }

        /// <summary>
        /// Restores the layout saved by SaveSettings. If the file is missing, or if loading throws
        /// for any reason, the default grouping is applied instead. The stream is closed in finally
        /// on both paths.
        /// </summary>
        private void LoadSettings()
        {
            if (new FileInfo(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) +
                             @"\Tortatia\SOLRIMEX\FundaGridviewSettings.dat").Exists)
            {
                FileStream fileStream = null;

                try
                {
                    fileStream = new FileStream(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) +
                        @"\Tortatia\SOLRIMEX\FundaGridviewSettings.dat", FileMode.Open);

                    PersistenceManager manager = new PersistenceManager();
                    manager.Load(RadGridViewFunda, fileStream);
                }
                catch (Exception ex)
                {
                    SetDefaultGridSettings();
                }
                finally
                {
                    if (fileStream != null)
                    {
                        fileStream.Close();                       
                    }
                }
            }
            else
            {
                SetDefaultGridSettings();
            }
            PreventColumnsToBeGroupable();
        }

        /// <summary>
        /// Defaults: the first column is frozen, and rows are grouped by ProductCountry and then
        /// ProductSource, both ascending. Any exception is ignored, which leaves the steps that ran
        /// before it in place.
        /// </summary>
        public void SetDefaultGridSettings()
        {
            try
            {
                // Existing sort and group descriptors are cleared first, so a reset does not stack
                // groupings on top of a restored layout.
                RadGridViewFunda.SortDescriptors.Clear();
                RadGridViewFunda.GroupDescriptors.Clear();
                RadGridViewFunda.FrozenColumnCount = 1;
               
                var countryDescriptor = new ColumnGroupDescriptor();
                countryDescriptor.Column = RadGridViewFunda.Columns["ProductCountry"];
                countryDescriptor.SortDirection = System.ComponentModel.ListSortDirection.Ascending;
                RadGridViewFunda.GroupDescriptors.Add(countryDescriptor);

                var sourceDescriptor = new ColumnGroupDescriptor();
                sourceDescriptor.Column = RadGridViewFunda.Columns["ProductSource"];
                sourceDescriptor.SortDirection = System.ComponentModel.ListSortDirection.Ascending;
                RadGridViewFunda.GroupDescriptors.Add(sourceDescriptor);

            }
            catch (Exception ex)
            {
            }
        }

        private void PreventColumnsToBeGroupable()
        {

        }

        /// <summary>
        /// Reads the slider value that saveSettingToFile stored, or uses 2 when the key is missing
        /// or empty. Double.Parse uses the current culture. A non-numeric value throws
        /// FormatException, which this catch does not handle.
        /// </summary>
        private void ReadSliderSettings()
        {
            try
            {
                string sliderStartValue = ConfigurationManager.AppSettings["SliderStartValueFunda"];
                if (string.IsNullOrEmpty(sliderStartValue))
                {
                    sliderStartValue = "2"; //default value 
                }
                slValue.Value = Double.Parse(sliderStartValue);
            }
            catch (ConfigurationErrorsException e)
            {
            }
        }

        /// <summary>
        /// Adds the key or overwrites it in the exe configuration. RefreshSection makes the next
        /// AppSettings read, as in ReadSliderSettings, see the new value instead of the cached one.
        /// Configuration errors are ignored and the value is simply not stored.
        /// </summary>
        private void saveSettingToFile(String key, String value)
        {
            try
            {
                var configFile = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

                var settings = configFile.AppSettings.Settings;

                if (settings[key] == null)
                {
                    settings.Add(key, value);
                }
                else
                {
                    settings[key].Value = value;
                }
                configFile.Save(ConfigurationSaveMode.Modified);
                ConfigurationManager.RefreshSection(configFile.AppSettings.SectionInformation.Name);
            }
            catch (ConfigurationErrorsException)
            {
            }
        }

        internal void ShowIsBusyIndicator()
        {
            // RunWorkerAsync throws InvalidOperationException while the worker runs, so repeated
            // show calls are ignored until it finishes.
            if (!_isBusyBackgroundWorker.IsBusy)
            {
                _isBusyBackgroundWorker.RunWorkerAsync();
            }
        }

        internal void HideIsBusyIndicator()
        {
            // Only requests cancellation. The DoWork loop notices it at its next check, up to
            // about a second later, and then lowers the indicator.
            _isBusyBackgroundWorker.CancelAsync();
        }

        /// <summary>
        /// Runs on a worker thread, so every change to BusyIndicator goes through
        /// Dispatcher.Invoke. It sets IsBusy to true once a second until cancellation is requested.
        /// Joining the current thread with a timeout never completes early, so it acts as a 1000 ms
        /// sleep.
        /// </summary>
        private void isBusyBackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            do
            {
                this.Dispatcher.Invoke(() => { BusyIndicator.IsBusy = true; });
                Thread.CurrentThread.Join(1000);


            } while (!_isBusyBackgroundWorker.CancellationPending);
            this.Dispatcher.Invoke(() => { BusyIndicator.IsBusy = false; });
            e.Cancel = true;
        }

        /// <summary>
        /// ColumnList must be set first. Each row gets "" for every listed column it lacks, and a
        /// SearchSource string made from the values it has, in ColumnList order. Example: columns
        /// [ProductCode, ProductCountry] and row {ProductCode: "ABC", ProductCountry: "DE"} give
        /// SearchSource "ABCDE". Add throws if a row already has a SearchSource key, so the same
        /// dictionaries cannot be passed in twice.
        /// </summary>
        public void SetMetadata(List<IDictionary<string, object>> metadataElementList)
        {
            _metadataElements = metadataElementList;
            // The rows are modified in place, so callers that keep the list will also see the
            // padding and the SearchSource entries.
            _metaDataCount = metadataElementList.Count;
            foreach (var meta in metadataElementList)
            {
                StringBuilder searchSource = new StringBuilder();
                foreach (var col in ColumnList)
                {
                    if (!meta.ContainsKey(col))
                    {
                        meta.Add(col, "");
                    }
                    else
                    {
                        searchSource.Append(meta[col]);

                    }

                }
                meta.Add("SearchSource",searchSource.ToString());
            }
            // A DataGrid binds to a list, so we need to transform the datarow to an
            // intermediate list in order to bind to the datagrid.


            RadGridViewFunda.ItemsSource = metadataElementList.ConvertAll<dynamic>
                (input =>
                {
                    return input;
                }).ToArray();
        }



        /// <summary>
        /// The button is disabled while the request is built and re-enabled at the end. In edit
        /// mode the single symbol goes to FundaSymbols or ForecastSymbols according to its Forecast
        /// flag. In new mode both lists are sent and the control then switches to edit mode,
        /// keeping only the first symbol. Convert.ToInt32 on the forecast text or watermark throws
        /// if it is not numeric.
        /// </summary>
        private void BtnUpdateExcelClick(object sender, RoutedEventArgs e)
        {
            BtnUpdateExcel.IsEnabled = false;
            var data = new UpdateExcelFundaDataEventArgs();

            if (_editingExistingRequest)
            {
                if (!_symbolFieldParametersForExistingFormula[0].Forecast)
                {
                    data.FundaSymbols = _symbolFieldParametersForExistingFormula;
                }
                else
                {
                    data.ForecastSymbols = _symbolFieldParametersForExistingFormula;
                }
            }
            else
            {
                data.FundaSymbols = _symbolFieldParametersForNewFormula;
                data.ForecastSymbols = _symbolFieldParametersForNewFormulaForecast;
            }

            // Sends the Name of the chosen ComboBoxItem, not its displayed text.
            data.SortType = ((ComboBoxItem)comboBoxSortType.SelectedItem).Name;
            data.SpaceBetweenFormulas = Convert.ToInt32(slValue.Value);

            //if txtbox visible and not empty use value from txtBox else get watermarktext
            if (txtBoxForeCastValue.Visibility == Visibility.Visible && txtBoxForeCastValue.Text != "")
            {
                data.ForecastLength = Convert.ToInt32(txtBoxForeCastValue.Text);
            }
            else
            {
                data.ForecastLength = Convert.ToInt32(txtBoxForeCastValue.WatermarkContent);
            }


            // An empty start picker is sent as 1990-01-01, which means use contract start. An
            // empty end picker leaves ToDate unset, which means use contract end.
            if (dtPickerFrom.SelectedDate.HasValue)
            {
                data.FromDate = dtPickerFrom.SelectedDate.GetValueOrDefault();
            }
            else
            {
                data.FromDate = new DateTime(1990, 1, 1);
            }

            if (dtPickerTo.SelectedDate.HasValue)
            {
                data.ToDate = dtPickerTo.SelectedDate.GetValueOrDefault();
            }

            if (_editingExistingRequest)
            {
                data.UpdateExistingRequest = true;

                if (UpdateExcelButtonClicked != null)
                {
                    UpdateExcelButtonClicked(this, data);
                }
            }
            else
            {
                // After an insert the control edits what it just inserted, so only the first entry
                // stays. Example: regular [A, B, C] and forecast [F] leave A in the list box,
                // clear the forecast box and set the edited symbol to A. With no regular symbols,
                // the first forecast symbol stays instead.
                BtnUpdateExcel.Content = "Update";

                if (_selectedSymbolsCollection.Count > 0)
                {
                    RemoveAllButFirstSymbolAfterUpdateButtonClicked(_selectedSymbolsCollection.Count);
                    _selectedSymbolsCollectionForecast.Clear();
                }
                else
                {
                    RemoveAllButFirstForecastSymbolAfterUpdateButtonClicked(_selectedSymbolsCollectionForecast.Count);
                }

                _symbolFieldParametersForExistingFormula.Clear();
                if (_symbolFieldParametersForNewFormula.Count > 0)
                {
                    _symbolFieldParametersForExistingFormula.Add(_symbolFieldParametersForNewFormula[0]);
                }
                else
                {
                    // Requires at least one symbol in one of the lists. NoRequestsSelected and the
                    // removal paths disable the button when both are empty.
                    _symbolFieldParametersForExistingFormula.Add(_symbolFieldParametersForNewFormulaForecast[0]);
                }

                if (UpdateExcelButtonClicked != null)
                {
                    UpdateExcelButtonClicked(this, data);
                }

                // data.FundaSymbols and data.ForecastSymbols are the same list objects that are
                // cleared below. These reads must stay before the clears, and handlers that keep
                // the lists will see them empty afterwards.
                if (FieldAndSymbolChanged != null)
                {
                    if (data.FundaSymbols.Count > 0)
                    {
                        FieldAndSymbolChanged(this,
                            new FundaFieldAndSymbolChangeEventArgs(
                                new List<SymbolMetadata>
                                {
                                    new SymbolMetadata(data.FundaSymbols[0].Symbol, data.FundaSymbols[0].Fields, data.FundaSymbols[0].HeaderText, data.FundaSymbols[0].Forecast, data.FundaSymbols[0].AddedAsHistoric)
                                },
                                (Convert.ToInt32(slValue.Value)), false));
                    }
                    else
                    {
                        FieldAndSymbolChanged(this,
                            new FundaFieldAndSymbolChangeEventArgs(
                                new List<SymbolMetadata>
                                {
                                    new SymbolMetadata(data.ForecastSymbols[0].Symbol, data.ForecastSymbols[0].Fields, data.ForecastSymbols[0].HeaderText, data.ForecastSymbols[0].Forecast, false)
                                },
                                (Convert.ToInt32(slValue.Value)), false));
                    }

                }

                // Clearing the new-request lists means a later NoRequestsSelected starts with an
                // empty selection.
                _symbolFieldParametersForNewFormula.Clear();
                _symbolFieldParametersForNewFormulaForecast.Clear();
                _editingExistingRequest = true;
                RadGridViewFunda.SelectionMode = SelectionMode.Single;

            }
            _editingExistingRequest = true;
            HideShowSlider();

            BtnUpdateExcel.IsEnabled = true;
            // Math.Round rounds halves to even, so a slider at 2.5 is stored as "2" and one at 3.6
            // as "4".
            saveSettingToFile("SliderStartValueFunda", Math.Round(slValue.Value).ToString());
        }

        private void radGridView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Only double-clicks that start inside a row add symbols. Double-clicks on headers,
            // group rows outside a row, or empty space are ignored.
            if (e.OriginalSource is FrameworkElement element && element.ParentOfType<GridViewRow>() != null)
            {
                var selectedElements = RadGridViewFunda.SelectedItems.Cast<dynamic>().ToList();
                AddSelectedGridViewItemsToSelectedItemsListbox(selectedElements, false);
                if (!BtnUpdateExcel.IsEnabled)
                {
                    BtnUpdateExcel.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Routing depends only on the first row's Forecast value. Forecast rows go to the forecast
        /// box unless addAsHistoric is true; all other rows go to the regular box, which includes
        /// historic forecast rows. In edit mode any existing selection must be replaced after
        /// confirmation. The parameter lists are updated afterwards and FieldAndSymbolChanged is
        /// raised.
        /// </summary>
        private void AddSelectedGridViewItemsToSelectedItemsListbox(List<dynamic> newItem, bool addAsHistoric)
        {
            if (newItem.Count == 0)
            {
                return;
            }
            string message = "Only one element can be added/changed on an existing request.\nDo you want to replace the current element?";
            if (_selectedSymbolsCollection.Count > 0 || _selectedSymbolsCollectionForecast.Count > 0)
            {
                // In edit mode only one symbol is allowed, so a Yes answer empties both boxes
                // before the new rows are added.
                if (_editingExistingRequest && newItem.Count > 0)
                {
                    var infoResult = MessageBox.Show(message, "", MessageBoxButton.YesNo, MessageBoxImage.Hand);
                    if (infoResult == MessageBoxResult.Cancel || infoResult == MessageBoxResult.No)
                    {
                        return;
                    }
                    _selectedSymbolsCollection.Clear();
                    _selectedSymbolsCollectionForecast.Clear();
                }
            }

            bool forecast = newItem[0].Forecast == "Forecast";
            if (!forecast || addAsHistoric)
            {
                // The rows being added count toward the limit, so a multi-row add cannot go above
                // five.
                if (_selectedSymbolsCollection.Count() + newItem.Count > 5)
                {
                    string messageLimit = "Only 5 symbols can be added";
                    MessageBox.Show(messageLimit, "", MessageBoxButton.OK, MessageBoxImage.Hand);
                    return;
                }
            }
            // A forecast add is refused while the forecast box already holds five, even when the
            // rows are being added as historic. For regular forecast adds the new rows also count:
            // 4 in the box plus 2 new is refused.
            if (forecast)
            {
                if (_selectedSymbolsCollectionForecast.Count() >= 5 || (!addAsHistoric && _selectedSymbolsCollectionForecast.Count() + newItem.Count > 5))
                {
                    string messageLimit = "Only 5 forcast can be added";
                    MessageBox.Show(messageLimit, "", MessageBoxButton.OK, MessageBoxImage.Hand);
                    return;
                }
            }

            // Both lists are built in the same order. IndexOf pairs each metadata entry with the
            // SelectedSymbol at the same position, and GenerateFields supplies its field names.
            var newItemsAsSelectedSymbols = newItem.ConvertAll<SelectedSymbol>(input => new SelectedSymbol(input, input.ProductCode));
            var newItemsAsSymbolWithFields = newItem.ConvertAll<SymbolMetadata>(input =>
                new SymbolMetadata(newItemsAsSelectedSymbols[newItem.IndexOf(input)].FundaMetadataElement.ProductCode,
                                   GenerateFields(input.ExpectedElementsPerDay, input.ExpectedElementNames),
                                   newItemsAsSelectedSymbols[newItem.IndexOf(input)].FundaMetadataElement.HeaderText,
                                   newItemsAsSelectedSymbols[newItem.IndexOf(input)].FundaMetadataElement.Forecast,
                                   addAsHistoric));

            if (!forecast || addAsHistoric)
            {
                _selectedSymbolsCollection.AddRange(newItemsAsSelectedSymbols);
            }
            else
            {
                _selectedSymbolsCollectionForecast.AddRange(newItemsAsSelectedSymbols);
            }

            
    

            if (_editingExistingRequest)
            {
                // Only the first new item's Symbol is checked. If it is already present, the whole
                // batch is left out of the parameter list, although the list box above has already
                // received the rows.
                if (!_symbolFieldParametersForExistingFormula.Exists(x =>
                    x.Symbol == newItemsAsSymbolWithFields[0].Symbol))
                {
                    _symbolFieldParametersForExistingFormula = newItemsAsSymbolWithFields.ToList();
                }
            }
            else
            {
                if (!forecast || addAsHistoric)
                {
                    if (!_symbolFieldParametersForNewFormula.Exists(x =>
                        x.Symbol == newItemsAsSymbolWithFields[0].Symbol))
                    {
                        _symbolFieldParametersForNewFormula =
                            _symbolFieldParametersForNewFormula.Union(newItemsAsSymbolWithFields).ToList();
                    }
                }
                else
                {
                    if (!_symbolFieldParametersForNewFormulaForecast.Exists(x =>
                        x.Symbol == newItemsAsSymbolWithFields[0].Symbol))
                    {
                        _symbolFieldParametersForNewFormulaForecast =
                            _symbolFieldParametersForNewFormulaForecast.Union(newItemsAsSymbolWithFields).ToList();
                    }
                }

            }


            RaiseFieldAndSymbolEvent();

            if (!BtnUpdateExcel.IsEnabled)
            {
                BtnUpdateExcel.IsEnabled = true;
            }
            HideShowSlider();
        }

        /// <summary>
        /// Derives the field names from the row's expected elements per day. Null, or a count that
        /// does not divide 86400 seconds, gives four generic fields. Otherwise the result is
        /// AsOfDate, Date, then DLS columns (four for 15-minute steps, two for 30-minute steps, one
        /// otherwise), followed by one label per interval or by the ';'-separated names. A count of
        /// 0 makes the modulo throw DivideByZeroException.
        /// </summary>
        private IEnumerable<string> GenerateFields(dynamic expectedElementsPerDayAsObj, dynamic expectedElementsNamesObj)
        {
            int? expectedElementsPerDay = expectedElementsPerDayAsObj;
            string expectedElementNames = "";
            if (expectedElementsNamesObj != null)
            {
                expectedElementNames = (string)expectedElementsNamesObj;
            }

            if (expectedElementsPerDay == null)
            {
                return new List<string>
                {
                    "AsOfDate",
                    "FromTime",
                    "ToTime",
                    "Value"
                };
            }

            if (((24 * 60 * 60) % expectedElementsPerDay.Value) != 0)
            {
                return new List<string>
                {
                    "AsOfDate",
                    "FromTime",
                    "ToTime",
                    "Value"
                };
            }

            // Example: 24 per day gives 3600 seconds, which is neither 900 nor 1800, so the base
            // is [AsOfDate, Date, DLS]. 96 per day gives 900 seconds and the four DLS:00 to DLS:45
            // fields.
            int secondsPerElement = (24 * 60 * 60) / expectedElementsPerDay.Value;
            var fields = new List<string>();
            if (secondsPerElement == 15 * 60)
            {
                fields = new List<string>
                {
                    "AsOfDate",
                    "Date",
                    "DLS:00",
                    "DLS:15",
                    "DLS:30",
                    "DLS:45"
                };
            }
            else if (secondsPerElement == 30 * 60)
            {
                fields = new List<string>
                {
                    "AsOfDate",
                    "Date",
                    "DLS:00",
                    "DLS:30"
                };
            }
            else
            {
                fields = new List<string>
                {
                    "AsOfDate",
                    "Date",
                    "DLS"
                };
            }



            // Only the time of day is used, so starting at today's midnight makes the labels begin
            // at 00:00. InvariantCulture keeps HH:mm identical on every locale.
            var now = DateTime.Now.Date;
            if (String.IsNullOrEmpty(expectedElementNames))
            {
                for (var i = 0; i < expectedElementsPerDay.Value; i++)
                {
                    var tm = now.AddSeconds(secondsPerElement);
                    // The last interval rolls over to the next midnight. It is written as 24:00
                    // instead of 00:00, so with 24 per day the labels run 00:00-01:00 through
                    // 23:00-24:00.
                    if (tm.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture) != "00:00")
                    {
                        fields.Add(now.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture) + "-" + tm.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        fields.Add(now.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture) + "-24:00");
                    }

                    now = tm;
                }
            }
            else
            {
                // Example: names "Peak;Base" append Peak and Base after the base fields, and no
                // interval labels are made.
                foreach (var el in expectedElementNames.Split(';'))
                {
                    fields.Add(el);
                }
            }

            return fields;
        }


        /// <summary>
        /// In edit mode it sends the existing-request list and raises nothing if that list is
        /// empty. In new mode it sends the union of regular and forecast symbols. In both cases the
        /// spacing comes from TxtBoxSpaceBetweenFormulas, and Convert.ToInt32 throws if that text
        /// is empty or not numeric.
        /// </summary>
        public void RaiseFieldAndSymbolEvent()
        {
            if (_editingExistingRequest)
            {
                if (!_symbolFieldParametersForExistingFormula.Any())
                {
                    return;
                }
                if (FieldAndSymbolChanged != null)
                {
                    FieldAndSymbolChanged(this,
                        new FundaFieldAndSymbolChangeEventArgs(_symbolFieldParametersForExistingFormula,
                            Convert.ToInt32(TxtBoxSpaceBetweenFormulas.Text), true));
                }

                return;
            }

            if (FieldAndSymbolChanged != null)
            {
                FieldAndSymbolChanged(this,
                    new FundaFieldAndSymbolChangeEventArgs(GetCompleteListOfSelectedSymbolsNewFormula(),
                        Convert.ToInt32(TxtBoxSpaceBetweenFormulas.Text), false));
            }
        }

        private List<SymbolMetadata> GetCompleteListOfSelectedSymbolsNewFormula()
        {
            // Regular symbols come first, then forecast symbols. Union drops entries equal to ones
            // already taken.
            return _symbolFieldParametersForNewFormula.Union(_symbolFieldParametersForNewFormulaForecast).ToList();
        }

        //Fires when a symbol is deleted from the listbox with the selected symbols
        private void RemoveItemFromSelectedSymbols(SelectedSymbol selectedSymbol)
        {
            // A null argument, such as a double-click that selected nothing, is ignored.
            if (selectedSymbol != null)
            {
                _selectedSymbolsCollection.Remove(selectedSymbol);

                // In edit mode the symbol is removed from the existing-request list by
                // ProductCode, whichever box it came from. Removing the last one disables the
                // update button, because BtnUpdateExcelClick reads element 0.
                if (_editingExistingRequest)
                {
                    _symbolFieldParametersForExistingFormula.RemoveAll(item =>
                        item.Symbol == selectedSymbol.FundaMetadataElement.ProductCode);
                    if (_symbolFieldParametersForExistingFormula.Count == 0)
                    {
                        BtnUpdateExcel.IsEnabled = false;
                    }

                    if (FieldAndSymbolChanged != null)
                    {
                        FieldAndSymbolChanged(this,
                            new FundaFieldAndSymbolChangeEventArgs(_symbolFieldParametersForExistingFormula,
                                Convert.ToInt32(TxtBoxSpaceBetweenFormulas.Text), true));
                    }
                }
                else
                {
                    _symbolFieldParametersForNewFormula.RemoveAll(item =>
                        item.Symbol == selectedSymbol.FundaMetadataElement.ProductCode);
                    // The button stays enabled while either new-request list still has a symbol.
                    if (_symbolFieldParametersForNewFormula.Count == 0 && _symbolFieldParametersForNewFormulaForecast.Count == 0)
                    {
                        BtnUpdateExcel.IsEnabled = false;
                    }

                    if (FieldAndSymbolChanged != null)
                    {
                        FieldAndSymbolChanged(this,
                            new FundaFieldAndSymbolChangeEventArgs(GetCompleteListOfSelectedSymbolsNewFormula(),
                                Convert.ToInt32(TxtBoxSpaceBetweenFormulas.Text), false));
                    }
                }
                HideShowSlider();
            }
        }

        /// <summary>
        /// Forecast counterpart of RemoveItemFromSelectedSymbols. In new mode it removes from the
        /// forecast list and disables the button only when both new-request lists are empty.
        /// </summary>
        private void RemoveItemFromSelectedSymbolsForecast(SelectedSymbol selectedSymbol)
        {
            if (selectedSymbol != null)
            {
                _selectedSymbolsCollectionForecast.Remove(selectedSymbol);

                if (_editingExistingRequest)
                {
                    _symbolFieldParametersForExistingFormula.RemoveAll(item =>
                        item.Symbol == selectedSymbol.FundaMetadataElement.ProductCode);
                    if (_symbolFieldParametersForExistingFormula.Count == 0)
                    {
                        BtnUpdateExcel.IsEnabled = false;
                    }

                    if (FieldAndSymbolChanged != null)
                    {
                        FieldAndSymbolChanged(this,
                            new FundaFieldAndSymbolChangeEventArgs(_symbolFieldParametersForExistingFormula,
                                Convert.ToInt32(TxtBoxSpaceBetweenFormulas.Text), true));
                    }
                }
                else
                {
                    _symbolFieldParametersForNewFormulaForecast.RemoveAll(item =>
                        item.Symbol == selectedSymbol.FundaMetadataElement.ProductCode);
                    if (_symbolFieldParametersForNewFormulaForecast.Count == 0 && _symbolFieldParametersForNewFormula.Count == 0)
                    {
                        BtnUpdateExcel.IsEnabled = false;
                    }

                    if (FieldAndSymbolChanged != null)
                    {
                        FieldAndSymbolChanged(this,
                            new FundaFieldAndSymbolChangeEventArgs(GetCompleteListOfSelectedSymbolsNewFormula(),
                                Convert.ToInt32(TxtBoxSpaceBetweenFormulas.Text), false));
                    }
                }
                HideShowSlider();
            }
        }

        /// <summary>
        /// The spacing slider only matters when a new request has two or more symbols. Example: one
        /// regular and one forecast symbol give a total of 2, so the slider shows. In edit mode it
        /// is always hidden. Hidden keeps its layout space.
        /// </summary>
        private void HideShowSlider()
        {
            if (!_editingExistingRequest)
            {
                if (_symbolFieldParametersForNewFormula.Count + _symbolFieldParametersForNewFormulaForecast.Count <= 1)
                {
                    dPanelSlider.Visibility = Visibility.Hidden;
                }
                else
                {
                    dPanelSlider.Visibility = Visibility.Visible;
                }
            }
            else
            {
                dPanelSlider.Visibility = Visibility.Hidden;

            }
        }

        /// <summary>
        /// Returns to new-request mode and restores the selection, dates, sort type and forecast
        /// length stored while editing. The flag is cleared first, so any change handlers raised by
        /// the setters below record these values as new-request values.
        /// </summary>
        public void NoRequestsSelected()
        {
            BtnUpdateExcel.Content = "Insert";
            RadGridViewFunda.SelectionMode = SelectionMode.Extended;
            _editingExistingRequest = false;

            if (_symbolFieldParametersForNewFormula.Count == 0 && _symbolFieldParametersForNewFormulaForecast.Count == 0)
            {
                BtnUpdateExcel.IsEnabled = false;
            }
            else
            {
                BtnUpdateExcel.IsEnabled = true;
            }

            // The list boxes are rebuilt through GetMetadataElement. Symbols missing from the
            // current metadata stay in the parameter lists but do not appear in the boxes.
            UpdateSelectedSymbolsListbox(_symbolFieldParametersForNewFormula.Select(item => item.Symbol));
            UpdateSelectedSymbolsListboxForecast(_symbolFieldParametersForNewFormulaForecast.Select(item => item.Symbol));


            SetComboBoxSortType(_sortTypeForNewFormula);

            dtPickerFrom.SelectedDate = _dateTimeFromForNewFormula;
            dtPickerTo.SelectedDate = _dateTimeToForNewFormula;

            if (_forecastLengthForNewRequest != null)
            {
                txtBoxForeCastValue.Text = _forecastLengthForNewRequest.ToString();
            }
            else
            {
                txtBoxForeCastValue.Text = "";
            }
            HideShowSlider();
        }

        /// <summary>
        /// The flag is set before the pickers and combo box are filled, so their change handlers
        /// leave the saved new-request values alone. An empty symbol only changes the button text.
        /// A symbol missing from the metadata is kept under the header 'Symbol not available' but
        /// does not show in the list box.
        /// </summary>
        internal void EditExistingReqeust(string currentSymbol, IEnumerable<string> currentFields,
            DateTime fromDate, DateTime? toDate, string sortType)
        {
            BtnUpdateExcel.Content = "Update";

            if (string.IsNullOrEmpty(currentSymbol))
            {
                return;
            }
            _editingExistingRequest = true;
            RadGridViewFunda.SelectionMode = SelectionMode.Single;

            var element = GetMetadataElement(currentSymbol);
            string info;
            if (element != null)
            {
                // The header text has the form '<Forecast> <ProductDescription> <ProductCountry> -
                // Source: <ProductSource>'.
                info = element["Forecast"]?.ToString() + " " + element["ProductDescription"]?.ToString() + " " + element["ProductCountry"]?.ToString() + " - Source: " + element["ProductSource"]?.ToString();
                _symbolFieldParametersForExistingFormula = new List<SymbolMetadata>
                {
                    new SymbolMetadata(currentSymbol, currentFields, info,
                        element["Forecast"].ToString() != "Actual",
                        element["Forecast"].ToString() != "Actual")
                };
            }
            else
            {
                info = "Symbol not available";
                _symbolFieldParametersForExistingFormula = new List<SymbolMetadata>
                {
                    new SymbolMetadata(currentSymbol, currentFields, "Symbol not available", false, false)
                };
            }

            _selectedSymbolsCollectionForecast.Clear();
            UpdateSelectedSymbolsListbox(_symbolFieldParametersForExistingFormula.Select(item => item.Symbol));

            dtPickerFrom.SelectedDate = fromDate;
            // The 1990-01-01 start is displayed as 'Use contract start', and a null end as 'Use
            // contract end'. These match the values that the clear buttons set.
            if (fromDate.Equals(new DateTime(1990, 1, 1)))
            {
                dtPickerFrom.DateTimeText = "Use contract start";
            }
            SetComboBoxSortType(sortType);


            if (toDate != null)
            {
                dtPickerTo.SelectedDate = toDate;
            }
            else
            {
                dtPickerTo.DateTimeText = "Use contract end";
            }

            BtnUpdateExcel.IsEnabled = true;
            HideShowSlider();

        }

        /// <summary>
        /// If the symbol is not in the metadata, it returns after switching to edit mode and
        /// setting the sort type and forecast length. The previous existing-request list and list
        /// boxes stay unchanged.
        /// </summary>
        internal void EditExistingForecastReqeust(string currentSymbol, IEnumerable<string> currentFields,
            string sortType, int? forecastLength)
        {
            BtnUpdateExcel.Content = "Update";
            if (forecastLength != null)
            {
                txtBoxForeCastValue.Text = forecastLength.ToString();
            }
            else
            {
                txtBoxForeCastValue.Text = "";
            }

            _editingExistingRequest = true;
            RadGridViewFunda.SelectionMode = SelectionMode.Single;
            SetComboBoxSortType(sortType);

            var element = GetMetadataElement(currentSymbol);
            if (element == null)
            {
                return;
            }

            var info = element["Forecast"]?.ToString() + " " + element["ProductDescription"]?.ToString() + " " + element["ProductCountry"]?.ToString() + " - Source: " + element["ProductSource"]?.ToString();
            _symbolFieldParametersForExistingFormula = new List<SymbolMetadata>
            {
                new SymbolMetadata(currentSymbol, currentFields, info,
                    element["Forecast"].ToString() == "Forecast", false)
            };

            _selectedSymbolsCollection.Clear();
            UpdateSelectedSymbolsListboxForecast(_symbolFieldParametersForExistingFormula.Select(item => item.Symbol));

            BtnUpdateExcel.IsEnabled = true;
            HideShowSlider();

        }

        /// <summary>
        /// Rebuilds the regular box from symbol codes. Codes with no metadata row are skipped.
        /// </summary>
        private void UpdateSelectedSymbolsListbox(IEnumerable<string> existingSymbolStrings)
        {
            _selectedSymbolsCollection.Clear();

            foreach (var symbolString in existingSymbolStrings)
            {
                var metadataElement = GetMetadataElement(symbolString);
                if (metadataElement != null)
                {
                    _selectedSymbolsCollection.Add(new SelectedSymbol(metadataElement, metadataElement["ProductCode"].ToString()));
                }
            }
        }

        private void UpdateSelectedSymbolsListboxForecast(IEnumerable<string> existingSymbolStrings)
        {
            _selectedSymbolsCollectionForecast.Clear();

            foreach (var symbolString in existingSymbolStrings)
            {
                var metadataElement = GetMetadataElement(symbolString);
                if (metadataElement != null)
                {
                    _selectedSymbolsCollectionForecast.Add(new SelectedSymbol(metadataElement, metadataElement["ProductCode"].ToString()));
                }
            }
        }

        /// <summary>
        /// Matching is case-insensitive through ToUpper. The lookup returns null before SetMetadata
        /// has run and when no row matches.
        /// </summary>
        private IDictionary<string, object> GetMetadataElement(string productCode)
        {
            return _metadataElements?
                .FirstOrDefault(element => ((dynamic)element).ProductCode.ToString().ToUpper() == productCode.ToUpper());
        }

        public void HideUnwantedColumns()
        {
            if (RadGridViewFunda.Columns["SearchSource"] != null)
            {
                RadGridViewFunda.Columns["SearchSource"].IsVisible = false;
            }
        }

        /// <summary>
        /// Removes from the end down to index 1, so the indices not yet visited stay valid. A count
        /// of 4 removes indices 3, 2 and 1 and keeps 0. Counts of 0 or 1 remove nothing.
        /// </summary>
        private void RemoveAllButFirstSymbolAfterUpdateButtonClicked(int numberOfSymbols)
        {
            for (int i = numberOfSymbols - 1; i > 0; i--)
            {
                _selectedSymbolsCollection.RemoveAt(i);
            }
        }

        private void RemoveAllButFirstForecastSymbolAfterUpdateButtonClicked(int numberOfSymbols)
        {
            for (int i = numberOfSymbols - 1; i > 0; i--)
            {
                _selectedSymbolsCollectionForecast.RemoveAt(i);
            }
        }

        /// <summary>
        /// Returns a copy of the LookupString values from the regular box only.
        /// </summary>
        public IEnumerable<string> GetSelectedSymbols()
        {
            return _selectedSymbolsCollection.Select(symbol => symbol.LookupString).ToList();
        }

        private void DialogWindowClosed(object sender, EventArgs eventArgs)
        {
            Opacity = 100;
            Effect = null;
        }

        private void btnAdd_Click(object sender, RoutedEventArgs e)
        {
            var selectedElements = RadGridViewFunda.SelectedItems.Cast<dynamic>().ToList();
            AddSelectedGridViewItemsToSelectedItemsListbox(selectedElements, false);
        }

        private void btnRemove_Click(object sender, RoutedEventArgs e)
        {
            // Copied to a list first, because removing items from the bound collection also
            // changes SelectedItems.
            var elementsToBeRemovedAsText = lstSelectedSymbols.SelectedItems.Cast<SelectedSymbol>().ToList();
            elementsToBeRemovedAsText.ForEach(RemoveItemFromSelectedSymbols);
        }

        private void MenuItem_OnAddClick(object sendevr, RoutedEventArgs e)
        {
            var selectedElements = RadGridViewFunda.SelectedItems.Cast<dynamic>().ToList();
            AddSelectedGridViewItemsToSelectedItemsListbox(selectedElements, false);
        }

        /// <summary>
        /// Historic adds go to the regular box even for forecast rows, and they bypass the
        /// forecast-only limit on new rows.
        /// </summary>
        private void MenuItem_OnAddHistoricClick(object sender, RoutedEventArgs e)
        {
            var selectedElements = RadGridViewFunda.SelectedItems.Cast<dynamic>().ToList();
            AddSelectedGridViewItemsToSelectedItemsListbox(selectedElements, true);
        }

        private void lstSelectedSymbols_dblClick(object sender, MouseButtonEventArgs e)
        {
            SelectedSymbol selectedSymbol = (SelectedSymbol)((RadListBox)sender).SelectedValue;
            RemoveItemFromSelectedSymbols(selectedSymbol);
        }

        private void lstSelectedSymbolsForecast_dblClick(object sender, MouseButtonEventArgs e)
        {
            SelectedSymbol selectedSymbol = (SelectedSymbol)((RadListBox)sender).SelectedValue;
            RemoveItemFromSelectedSymbolsForecast(selectedSymbol);

        }

        private void ContextMenuItemRemove_OnClick(object sender, RoutedEventArgs e)
        {
            foreach (var item in lstSelectedSymbols.SelectedItems.Cast<SelectedSymbol>().ToList())
            {
                RemoveItemFromSelectedSymbols(item);
            }
        }

        private void ForecastContextMenuItemRemove_OnClick(object sender, RoutedEventArgs e)
        {
            foreach (var item in lstSelectedSymbolsForecast.SelectedItems.Cast<SelectedSymbol>().ToList())
            {
                RemoveItemFromSelectedSymbolsForecast(item);
            }
        }

        /// <summary>
        /// Index 0 is ascending and 1 is descending. Any other value, including null, selects
        /// ascending.
        /// </summary>
        private void SetComboBoxSortType(string sortType)
        {
            switch (sortType)
            {
                case "ascending":
                    comboBoxSortType.SelectedIndex = 0;
                    break;
                case "descending":
                    comboBoxSortType.SelectedIndex = 1;
                    break;
                default:
                    comboBoxSortType.SelectedIndex = 0;

                    break;
            }
        }

        /// <summary>
        /// Only the regular list box menu and the grid menu are checked.
        /// </summary>
        internal bool IsContextMenusOpen()
        {

            return lstSelectedSymbols.ContextMenu.IsVisible || RadGridViewFunda.ContextMenu.IsVisible;

        }

        private void btnClearToDate_Click(object sender, RoutedEventArgs e)
        {
            // A null end date is sent as 'use contract end'.
            dtPickerTo.DateTimeText = "Use contract end";
            dtPickerTo.SelectedDate = null;
        }

        private void btnClearFromDate_Click(object sender, RoutedEventArgs e)
        {
            dtPickerFrom.DateTimeText = "Use contract start";
            // Sets the 1990-01-01 value that means 'use contract start'.
            dtPickerFrom.SelectedDate = new DateTime(1990, 1, 1);
        }

        private void btnClearForecastLength_Click(object sender, RoutedEventArgs e)
        {
            txtBoxForeCastValue.Text = "";
        }

        /// <summary>
        /// Only remembered in new mode, so editing a request does not change the sort type restored
        /// by NoRequestsSelected.
        /// </summary>
        private void ComBoxmSortTypeChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_editingExistingRequest)
            {
                _sortTypeForNewFormula = ((ComboBoxItem)comboBoxSortType.SelectedItem).Name;
            }
        }

        private void DtPickerFromDateSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_editingExistingRequest)
            {
                // An empty picker is stored as 1990-01-01, and the picker then shows 'Use contract
                // start' text.
                _dateTimeFromForNewFormula = dtPickerFrom.SelectedDate ?? new DateTime(1990, 1, 1);

                if (_dateTimeFromForNewFormula.Equals(new DateTime(1990, 1, 1)))
                {
                    dtPickerFrom.DateTimeText = "Use contract start";
                }
            }
        }

        private void DtPickerToDateSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_editingExistingRequest)
            {
                _dateTimeToForNewFormula = dtPickerTo.SelectedDate;

                if (_dateTimeToForNewFormula == null)
                {
                    dtPickerTo.DateTimeText = "Use contract end";
                }
            }
        }

        /// <summary>
        /// A thread's name can be set only once, which is why the null check is there. Stopping
        /// first makes the AutoReset timer fire once per restart. The search itself runs on the
        /// dispatcher because it changes the grid.
        /// </summary>
        private void AutomaticSearchTimerOnElapsed(object sender, ElapsedEventArgs elapsedEventArgs)
        {
            if (Thread.CurrentThread.Name == null)
            {
                Thread.CurrentThread.Name = "AutomaticSearchTimerOnElapsed";
            }

            _automaticSearchTimer.Stop();
            this.Dispatcher.Invoke(SearchForSymbolsInGridView);
        }

        /// <summary>
        /// Each space-separated word becomes a case-insensitive Contains filter on SearchSource,
        /// and all words must match. Example: 'gas de' keeps rows whose SearchSource contains both
        /// 'gas' and 'de'. Empty text splits to one empty word, which matches every row.
        /// </summary>
        private void SearchForSymbolsInGridView()
        {
            ClearCompositeFilterDescriptor();

            CompositeFilterDescriptor compositeFilterDescriptor = new CompositeFilterDescriptor();

            foreach (var value in TxtSearch.Text.Split(' '))
            {
                FilterDescriptor filter = new FilterDescriptor("SearchSource", FilterOperator.Contains, value, false, typeof(string));

                compositeFilterDescriptor.FilterDescriptors.Add(filter);
                compositeFilterDescriptor.LogicalOperator = FilterCompositionLogicalOperator.And;
            }

            RadGridViewFunda.FilterDescriptors.Add(compositeFilterDescriptor);

        }

        /// <summary>
        /// Removes every CompositeFilterDescriptor, so only the latest search applies. They are
        /// gathered first because removing during the foreach would break the enumeration.
        /// </summary>
        private void ClearCompositeFilterDescriptor()
        {
            var toBeRemoved = new List<IFilterDescriptor>();

            foreach (IFilterDescriptor descriptor in RadGridViewFunda.FilterDescriptors)
            {
                if (descriptor is CompositeFilterDescriptor)
                {

                    toBeRemoved.Add(descriptor);
                }
            }

            foreach (IFilterDescriptor descriptor in toBeRemoved)
            {
                RadGridViewFunda.FilterDescriptors.Remove(descriptor);
            }
        }

        private void TxtSearch_KeyUp(object sender, KeyEventArgs e)
        {

            // Enter runs the search at once.
            if (e.Key == Key.Return)
            {
                _automaticSearchTimer.Stop();
                this.Dispatcher.Invoke(SearchForSymbolsInGridView);
            }

            _automaticSearchTimer.Stop();
            _automaticSearchTimer.Start();
        }

        private void UIElement_OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Fires on the third click, so a triple-click selects the whole search text.
            if (e.ClickCount > 2)
            {
                TxtSearch.SelectAll();
            }
        }

        /// <summary>
        /// Right-clicking a cell's text selects its row before the menu opens. With exactly one row
        /// selected, the second context menu item is enabled only when that row's Forecast is
        /// "Forecast". With several rows selected, its state is left as it was.
        /// </summary>
        private void RadGridViewFunda_OnMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.OriginalSource is FrameworkElement element)
            {
                if (element is TextBlock)
                {
                    GridViewRow choosenIt = element.ParentOfType<GridViewRow>();
                    if (choosenIt != null)
                    {
                        choosenIt.IsSelected = true;
                    }
                }
            }

            if (RadGridViewFunda.SelectedItems.Count == 1)
            {
                dynamic selectedItem = RadGridViewFunda.SelectedItems.Cast<dynamic>().FirstOrDefault();
                ((MenuItem)RadGridViewFunda.ContextMenu.Items[1]).IsEnabled = selectedItem?.Forecast == "Forecast";
            }
        }

        private void slValue_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can run several times for the same slider. The handlers are attached after
            // ReadSliderSettings, so restoring the stored value does not raise
            // FieldAndSymbolChanged.
            if (!_slValueIsLoaded) //keep track so we only add the event one time
            {
                ReadSliderSettings();

                slValue.ValueChanged += OnSpaceBetweenFormulasChanged;
                slValue.PreviewMouseUp += SlValue_MouseUp;
                slValue.PreviewMouseDown += SlValue_MouseDown;
                _slValueIsLoaded = true;
            }

        }

        /// <summary>
        /// Slider value captured on mouse down. SlValue_MouseUp compares it with the value on
        /// release.
        /// </summary>
        int _oldSliderValue;
        private bool _slValueIsLoaded = false;

        private void SlValue_MouseDown(object sender, MouseButtonEventArgs e)
        {
            _oldSliderValue = Convert.ToInt32(slValue.Value);
        }

        private void SlValue_MouseUp(object sender, MouseButtonEventArgs e)
        {
            int newvalue = Convert.ToInt32(slValue.Value);
            // Raises the event only when a drag changed the rounded value. A start value of 0 is
            // skipped.
            if (_oldSliderValue != 0 && _oldSliderValue != newvalue)
            {

                if (FieldAndSymbolChanged != null)
                {
                    FieldAndSymbolChanged(this,
                        new FundaFieldAndSymbolChangeEventArgs(GetCompleteListOfSelectedSymbolsNewFormula(),
                            newvalue, false));
                }
            }


        }

        /// <summary>
        /// Fires on every value change, including each step of a drag. The values are rounded
        /// half-to-even, so moving from 2 to 2.5 gives 2 and 2 and raises nothing, while moving
        /// from 2 to 3 raises the event with 3.
        /// </summary>
        private void OnSpaceBetweenFormulasChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            int oldValue = Convert.ToInt32(e.OldValue);
            int newValue = Convert.ToInt32(e.NewValue);
            if (oldValue != 0 && oldValue != newValue)
            {

                if (FieldAndSymbolChanged != null)
                {
                    FieldAndSymbolChanged(this,
                        new FundaFieldAndSymbolChangeEventArgs(GetCompleteListOfSelectedSymbolsNewFormula(),
                            newValue, false));
                }
            }
        }

        private void btnClearSearch_Click(object sender, RoutedEventArgs e)
        {
            // Restarting the timer instead of searching at once rebuilds the filter 500 ms later
            // with one empty word, which matches every row.
            TxtSearch.Text = "";
            _automaticSearchTimer.Stop();
            _automaticSearchTimer.Start();
        }

        private void CopyToClipBoard_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {


                // Joins the LookupString values with newlines and no trailing newline: A, B gives
                // 'A' newline 'B'. An empty box copies an empty string. Any exception, such as the
                // clipboard being held by another process, shows a message instead.
                string source = "";
                for (var i = 0; i < _selectedSymbolsCollection.Count; i++)
                {
                    if (i == (_selectedSymbolsCollection.Count - 1))
                    {
                        source += _selectedSymbolsCollection[i].LookupString;
                    }
                    else
                    {
                        source += _selectedSymbolsCollection[i].LookupString + Environment.NewLine;
                    }
                }

                Clipboard.SetText(source);
            }
            catch (Exception exception)
            {
                MessageBox.Show("Not able to add to clip board", "", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        private void CopyToClipBoardForecast_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {


                // Same joining as CopyToClipBoard_OnClick, applied to the forecast box.
                string source = "";
                for (var i = 0; i < _selectedSymbolsCollectionForecast.Count; i++)
                {
                    if (i == (_selectedSymbolsCollectionForecast.Count - 1))
                    {
                        source += _selectedSymbolsCollectionForecast[i].LookupString;
                    }
                    else
                    {
                        source += _selectedSymbolsCollectionForecast[i].LookupString + Environment.NewLine;
                    }
                }

                Clipboard.SetText(source);
            }
            catch (Exception exception)
            {
                MessageBox.Show("Not able to add to clip board", "", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        private void PreferencesOnResetGridviewSettings(object sender, RoutedEventArgs e)
        {
            try
            {
                // Any delete error is ignored. The defaults and cleared filters below are applied
                // either way, and the next SaveSettings writes a new file.
                File.Delete(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) +
                            @"\Tortatia\SOLRIMEX\FundaGridviewSettings.dat");
            }
            catch (Exception ex)
            {

            }
            SetDefaultGridSettings();
            ClearColumnsFilter();

        }

        private void ClearColumnsFilter()
        {
            // Suspending notifications makes the grid refilter once, not once per column.
            RadGridViewFunda.FilterDescriptors.SuspendNotifications();

            foreach (GridViewColumn column in RadGridViewFunda.Columns)
            {
                column.ClearFilters();
            }

            RadGridViewFunda.FilterDescriptors.ResumeNotifications();
        }

        /// <summary>
        /// After a drag between or within the boxes, both parameter lists are rebuilt in the boxes'
        /// current order and the event is raised. Regular-box entries pass their Forecast value for
        /// both the forecast and historic arguments. Forecast-box entries are never historic.
        /// </summary>
        private void DropEvent(object sender, EventArgs eventArgs)
        {
            var mylistFunda = new List<SymbolMetadata>();
            var mylistForecast = new List<SymbolMetadata>();
            
            foreach (dynamic item in lstSelectedSymbols.Items)
            {
                mylistFunda.Add(new SymbolMetadata(item.FundaMetadataElement.ProductCode, GenerateFields(item.FundaMetadataElement.ExpectedElementsPerDay, item.FundaMetadataElement.ExpectedElementNames), item.FundaMetadataElement.HeaderText, item.FundaMetadataElement.Forecast, item.FundaMetadataElement.Forecast));
            }


            foreach (dynamic item in lstSelectedSymbolsForecast.Items)
            {
                mylistForecast.Add(new SymbolMetadata(item.FundaMetadataElement.ProductCode, GenerateFields(item.FundaMetadataElement.ExpectedElementsPerDay, item.FundaMetadataElement.ExpectedElementNames), item.FundaMetadataElement.HeaderText, item.FundaMetadataElement.Forecast, false));
            }

            _symbolFieldParametersForNewFormula = mylistFunda;
            _symbolFieldParametersForNewFormulaForecast = mylistForecast;
            RaiseFieldAndSymbolEvent();
        }

        private void textBox1_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Only the last character of the composed text is checked. Input whose last character
            // is not a digit is rejected.
            if (!Char.IsDigit(e.Text, e.Text.Length - 1))
            {
                e.Handled = true;
            }
        }

        private void TextBoxBase_OnSelectionChanged(object sender, RoutedEventArgs e)
        {
            // Clearing the box does not reset the stored value, so NoRequestsSelected restores the
            // last number typed.
            if (string.IsNullOrEmpty(txtBoxForeCastValue.Text))
            {
                return;
            }
            if (!_editingExistingRequest)
            {
                _forecastLengthForNewRequest = Convert.ToInt32(txtBoxForeCastValue.Text);
            }
        }

        private void AllButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Removes only the ProductGroup column filter. Other column filters and the search
            // stay in effect.
            RadGridViewFunda.Columns["ProductGroup"].ColumnFilterDescriptor.Clear();
            RadGridViewFunda.SelectedItem = null;
            SetFilterButtonColor(sender);
            BlinkSearchFieldIfNotEmpty();
            RadGridViewFunda.CollapseAllHierarchyItems();
            RadGridViewFunda.CollapseAllGroups();
        }

        /// <summary>
        /// Marks the clicked filter button orange. No other button's color is reset here.
        /// </summary>
        private void SetFilterButtonColor(object sender)
        {
            ((Button)sender).Background = Brushes.Orange;
        }

        /// <summary>
        /// Replaces any distinct-value filter on the Forecast column with the clicked button's Tag.
        /// Example: a Tag of 'Actual' leaves only Actual rows. Nothing happens to that filter if
        /// there is no Forecast column.
        /// </summary>
        private void ElementButton_OnClick(object sender, RoutedEventArgs e)
        {
            SetFilterButtonColor(sender);
            GridViewColumn column = RadGridViewFunda.Columns["Forecast"];
            if (column != null)
            {
                IColumnFilterDescriptor columnFilterDescriptor = column.ColumnFilterDescriptor;
                columnFilterDescriptor.DistinctFilter.Clear();
                columnFilterDescriptor.DistinctFilter.AddDistinctValue(((Button)sender).Tag);
            }
            RadGridViewFunda.CollapseAllHierarchyItems();
            RadGridViewFunda.CollapseAllGroups();
            BlinkSearchFieldIfNotEmpty();
        }

        /// <summary>
        /// Plays the blinkAnimation storyboard when search text is present, since the search filter
        /// still applies on top of the button filter. Nothing happens if the resource cannot be
        /// found.
        /// </summary>
        private void BlinkSearchFieldIfNotEmpty()
        {

            if (TxtSearch.Text != "")
            {
                if (TryFindResource("blinkAnimation") is Storyboard sb)
                {
                    sb.Begin();
                }
            }
        }

        public void ForceAllBut_click()
        {

        }

        private void BtnClearFilter_Click(object sender, RoutedEventArgs e)
        {
            ClearColumnsFilter();
        }

        /// <summary>
        /// Column keys used by SetMetadata to pad rows and build SearchSource.
        /// </summary>
        private List<string> ColumnList;
        /// <summary>
        /// Set by radGridViewFunda_DataLoaded so the saved layout is loaded once.
        /// </summary>
        private bool SettingsIsLoaded;

        /// <summary>
        /// Must be called before SetMetadata. The list is kept by reference, not copied.
        /// </summary>
        public void SetFundaColunlistFromFundaProperties(List<string> properties)
        {
            ColumnList = properties;
        }
    }
}
