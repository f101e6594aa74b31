/*
 * A WPF control for picking contracts from a Telerik grid of metadata elements. The user moves up
 * to ten of them into a selected-symbols list and sets fields, a start (a date or a number of
 * trades), an end date and a sort order, then raises UpdateExcelButtonClicked to send the request.
 * Two sets of state exist side by side, one for building a new request and one for editing an
 * existing one, and _editingExistingRequest chooses between them: NoRequestsSelected restores the
 * new-request set and EditExistingReqeust loads an existing request. Changes to symbols, fields or
 * spacing go out through RaiseFieldAndSymbolChangeEvent. Grid layout is saved to a file under the
 * application data folder and read once on the first DataLoaded, while the slider value and field
 * list are kept in the exe's appSettings; free-text search is debounced by a timer and expired
 * symbols are fetched on demand.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using ContractPickerWpf.GuiCollections;
using ContractPickerWpf.RadGridViewSettings;
using ContractPickerWpf.Windows;
using IDataAccessLayer.Metadata;
using JalnoTix.Interfaces;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using Telerik.Windows.Data;
using Telerik.Windows.Persistence;
using Telerik.Windows.Persistence.Services;
using Label = System.Windows.Controls.Label;

namespace ContractPickerWpf.Windows
{
	/// <summary>
	///     Interaction logic for UcTrade.xaml
	/// </summary>
	public partial class UcTrade : UserControl
	{
	    /// <summary>
	    /// Debounce timer for the search box: TxtSearch_KeyUp restarts it on each key and the
	    /// Elapsed handler stops it, so a search runs 500 ms after the last keystroke. It fires on
	    /// a pool thread, so its handler marshals to the Dispatcher.
	    /// </summary>
	    private readonly System.Timers.Timer _automaticSearchTimer;
		/// <summary>
		/// Items bound to lstSelectedSymbols; the LookupString of each item is the symbol text that
		/// requests and change events carry.
		/// </summary>
		private SmartCollection<SelectedSymbol> _selectedSymbolsCollection;
		/// <summary>
		/// Keeps BusyIndicator switched on until CancelAsync is called; see
		/// isBusyBackgroundWorker_DoWork.
		/// </summary>
		private readonly BackgroundWorker _isBusyBackgroundWorker;
		/// <summary>
		/// Non-expired elements from SetMetadata. They are both a grid source and the only set that
		/// GetMetadataElement searches.
		/// </summary>
		private MetadataElement[] _metadataElements;
		/// <summary>
		/// Stays null until ShowExpiredSymbols runs; ChkExpiredSymbols_OnClick uses the null check
		/// to decide whether it must raise RequestExpiredSymbols.
		/// </summary>
		private MetadataElement[] _expiredMetadataElements;
		/// <summary>
		/// Mode switch: false while a new request is being built, true while an existing one is
		/// shown or edited. Most handlers branch on it to pick which set of selections to read or
		/// write.
		/// </summary>
		private bool _editingExistingRequest;
		/// <summary>
		/// New-request symbols held as SelectedSymbol objects, often the same instances as in
		/// _selectedSymbolsCollection, while the existing-request list below holds plain strings.
		/// </summary>
		private List<SelectedSymbol> _selectionOfSymbolsForNewFormula;
		private List<string> _selectionOfFieldsForNewFormula;
		/// <summary>
		/// From date that NoRequestsSelected puts back into dtPickerFrom; it is only updated while
		/// no existing request is being edited.
		/// </summary>
		private DateTime _dateTimeFromForNewFormula;
		/// <summary>
		/// Null means the request uses the contract end date, which the picker shows as "Use
		/// contract end".
		/// </summary>
		private DateTime? _dateTimeToForNewFormula;
		private List<string> _selectionOfSymbolsForExistingFormula;
		private List<string> _selectionOfFieldsForExistingFormula;
		private string _sortTypeForNewFormula;
		/// <summary>
		/// Null until a whole number is typed in new-request mode; NoRequestsSelected then shows an
		/// empty box.
		/// </summary>
		private int? _numberOfTradesForNewRequest;
		private ContractPickerFilter _contractPickerFilter;
		/// <summary>
		/// Denominator of the "Symbols showing" label. It follows whichever array is the grid
		/// source, with or without expired elements.
		/// </summary>
		private int MetaDataCount;
		private bool TortatiaSymbols;
		private bool IsExpiredSymbolsSelected;
        private object IsLoadingSettings;
	    /// <summary>
	    /// Makes LoadSettings run on the first DataLoaded only, because that event fires again on
	    /// each reload.
	    /// </summary>
	    private bool SettingsIsLoaded;
	    /// <summary>
	    /// Loaded can fire more than once, for example when the slider is re-templated, so this
	    /// stops the mouse handlers from being attached twice.
	    /// </summary>
	    private bool _slValueIsLoaded;
	    /// <summary>
	    /// Slider value captured on mouse down and compared on mouse up to detect a real change.
	    /// </summary>
	    private int oldSliderValue;

		public event EventHandler<UpdateExcelTradeDataEventArgs> UpdateExcelButtonClicked;
		public event EventHandler<FieldAndSymbolChangeEventArgs> RaiseFieldAndSymbolChangeEvent;
		public event EventHandler RequestExpiredSymbols;

		/// <summary>
		/// The order below matters: fields are read before the label is set, the collection is
		/// bound before HideShowSlider, and the persistence provider is registered before any grid
		/// save or load.
		/// </summary>
		public UcTrade()
		{
			_selectionOfSymbolsForNewFormula = new List<SelectedSymbol>();
			_selectionOfFieldsForNewFormula = new List<string>();
			// Midnight at the start of yesterday. At 14:00 on 15 March this gives 14 March 00:00.
			// The same value is rebuilt in BtnUpdateExcelClick, btnClearFromDate_Click and
			// dtPickerFromDateSelectionChanged, so all four must stay in step.
			_dateTimeFromForNewFormula = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day).AddDays(-1);
			_selectionOfSymbolsForExistingFormula = new List<string>();
			_selectionOfFieldsForExistingFormula = new List<string>();
		    IsLoadingSettings = new object();


            // The timer is set up without being started; it starts only when the search text
            // changes.
            _automaticSearchTimer = new System.Timers.Timer();
            _automaticSearchTimer.Interval = 500;
            _automaticSearchTimer.Elapsed += AutomaticSearchTimerOnElapsed;

            // The stored field list is read before InitializeComponent so the field label set by
            // SetLblFieldInfoText already has a list to show.
            _selectionOfFieldsForNewFormula = ReadFieldSettings();
			InitializeComponent();
			SetLblFieldInfoText();
			// The collection is created once and only cleared and refilled afterwards, so the list
			// box binding stays valid.
			_selectedSymbolsCollection = new SmartCollection<SelectedSymbol>();
			lstSelectedSymbols.ItemsSource = _selectedSymbolsCollection;

			_isBusyBackgroundWorker = new BackgroundWorker();
			_isBusyBackgroundWorker.WorkerSupportsCancellation = true;
			_isBusyBackgroundWorker.DoWork += isBusyBackgroundWorker_DoWork;

			RadGridViewTrade.Filtered += RadGridViewTradeOnFiltered;

			// With no new-request symbols yet this hides the slider panel.
			HideShowSlider();

			// Lets PersistenceManager save and load the grid's custom properties through
			// GridViewCustomPropertyProvider in SaveSettings and LoadSettings.
			ServiceProvider.RegisterPersistenceProvider<ICustomPropertyProvider>(typeof(RadGridView), new GridViewCustomPropertyProvider());

			// The filter control works directly on RadGridViewTrade, and its change event drives
			// the search-box blink in FilterPickerChangeEvent.
			_contractPickerFilter = new ContractPickerFilter(RadGridViewTrade);
			filterControlHolder.Content = _contractPickerFilter;
			_contractPickerFilter.FilterPickerChangeEvent += FilterPickerChangeEvent;

            // Any change to the visible rows, from filtering or a new source, refreshes the count
            // label.
            RadGridViewTrade.Items.CollectionChanged += ItemsOnCollectionChanged;
		}

	    

        private void ItemsOnCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs notifyCollectionChangedEventArgs)
	    {
		    // With 12 of 40 rows passing the filters the label reads "Symbols showing: 12/40".
		    lblMetaCount.Content = "Symbols showing: " + RadGridViewTrade.Items.Count + "/" + MetaDataCount;
	    }

	    private void RadGridViewTradeOnFiltered(object sender, GridViewFilteredEventArgs gridViewFilteredEventArgs)
	    {
		    _contractPickerFilter.SetLblFilters();
	    }

	    /// <summary>
	    /// Writes the full grid layout (columns, sorting, grouping, filters) to the settings file.
	    /// FileMode.Create truncates any existing file, so each save replaces the whole stored
	    /// layout.
	    /// </summary>
	    public void SaveSettings()
		{
            //If there is no columns in tradegridview no need to write to file
		    if (RadGridViewTrade.Columns.Count <= 0) return;

			PersistenceManager manager = new PersistenceManager();

            FileStream myStream = new FileStream(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Tortatia\SOLRIMEX\TradeGridviewSettingsV2.dat", FileMode.Create);
			manager.Save(RadGridViewTrade).CopyTo(myStream);
			myStream.Close();
		}
		/// <summary>
		/// Restores the saved layout if the file exists and then calls ForceAllBut_click on the
		/// filter control; with no file it applies the default grouping instead. Both paths then
		/// mark the per-contract columns as not groupable and refresh the filter labels.
		/// </summary>
		private void LoadSettings()
		{
			FileInfo file = new FileInfo(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Tortatia\SOLRIMEX\TradeGridviewSettingsV2.dat");
			if (file.Exists)
			{
				FileStream myStream = new FileStream(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Tortatia\SOLRIMEX\TradeGridviewSettingsV2.dat", FileMode.Open);
				PersistenceManager manager = new PersistenceManager();
				manager.Load(RadGridViewTrade, myStream);
				myStream.Close();
				_contractPickerFilter.ForceAllBut_click();
			}
			else
			{
				SetDefaultGrouping();
			}
			PreventColumnsToBeGroupable();
			_contractPickerFilter.SetLblFilters();
		}

		/// <summary>
		/// Builds the default view: grouping by MarketName, then ProviderCode, then PeriodType, all
		/// ascending, rows sorted by TradingEnd, and the first column frozen. Any exception is
		/// swallowed, so a failure partway leaves the descriptors added before it in place.
		/// </summary>
		public void SetDefaultGrouping()
		{
			try
			{
                RadGridViewTrade.SortDescriptors.Clear();
                RadGridViewTrade.GroupDescriptors.Clear();
                RadGridViewTrade.FrozenColumnCount = 1;

                ColumnGroupDescriptor marketDescriptor = new ColumnGroupDescriptor();
                marketDescriptor.Column = RadGridViewTrade.Columns["MarketName"];
                marketDescriptor.SortDirection = ListSortDirection.Ascending;
                RadGridViewTrade.GroupDescriptors.Add(marketDescriptor);

                ColumnGroupDescriptor providerDescriptor = new ColumnGroupDescriptor();
                providerDescriptor.Column = RadGridViewTrade.Columns["ProviderCode"];
                providerDescriptor.SortDirection = ListSortDirection.Ascending;
                RadGridViewTrade.GroupDescriptors.Add(providerDescriptor);


                ColumnGroupDescriptor periodDesciptor = new ColumnGroupDescriptor();
                periodDesciptor.Column = RadGridViewTrade.Columns["PeriodType"];
                periodDesciptor.SortDirection = ListSortDirection.Ascending;
                RadGridViewTrade.GroupDescriptors.Add(periodDesciptor);


                SortDescriptor dateDescriptor = new SortDescriptor();
                dateDescriptor.Member = "TradingEnd";
                dateDescriptor.SortDirection = ListSortDirection.Ascending;
                RadGridViewTrade.SortDescriptors.Add(dateDescriptor);
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// One try covers all eight columns, so the first column that throws leaves the ones after
		/// it groupable.
		/// </summary>
		private void PreventColumnsToBeGroupable()
		{
			try
			{
                RadGridViewTrade.Columns["Symbol"].IsGroupable = false;
                RadGridViewTrade.Columns["RelativeSymbol"].IsGroupable = false;
                RadGridViewTrade.Columns["PeriodSymbol"].IsGroupable = false;
                RadGridViewTrade.Columns["ContractName"].IsGroupable = false;
                RadGridViewTrade.Columns["TradingStart"].IsGroupable = false;
                RadGridViewTrade.Columns["TradingEnd"].IsGroupable = false;
                RadGridViewTrade.Columns["DeliveryStart"].IsGroupable = false;
                RadGridViewTrade.Columns["DeliveryEnd"].IsGroupable = false;
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Hides the filter UI on the Liquidity column and replaces its distinct-value filter with
		/// the comma-separated values. "high,medium,low" gives three values; the parts are not
		/// trimmed, so "high, low" adds " low".
		/// </summary>
		public void SetLiquidity(string liquidity)
		{
            Telerik.Windows.Controls.GridViewColumn gridViewColumn = RadGridViewTrade.Columns["Liquidity"];
			if (gridViewColumn != null)
			{
				gridViewColumn.IsFilterable = false;
				IColumnFilterDescriptor columnFilterDescriptor = gridViewColumn.ColumnFilterDescriptor;
				columnFilterDescriptor.DistinctFilter.Clear();
				foreach (string s in liquidity.Split(','))
				{
					columnFilterDescriptor.DistinctFilter.AddDistinctValue(s);
				}
			}
		}

		public void ClearColumnsFilter()
		{
			_contractPickerFilter.ClearGridFilter();
		}

		
		/// <summary>
		/// Reads the slider start value from appSettings. A missing or empty key gives 2, and a
		/// ConfigurationErrorsException leaves the slider unchanged.
		/// </summary>
		private void ReadSliderSettings()
		{
			try
			{
                var startValue = ConfigurationManager.AppSettings["SliderStartValueTrade"];
                //Backwards compability for 2
				if (String.IsNullOrEmpty(startValue))
				{
					startValue = "2";
				}
                slValue.Value = double.Parse(startValue);
			}
			catch (ConfigurationErrorsException)
			{
			}
		}

		/// <summary>
		/// Returns the stored field list, split on commas. A missing or empty key, or a
		/// configuration error, yields the same default of seven fields.
		/// </summary>
		public List<string> ReadFieldSettings()
		{
			try
			{
                var fields = ConfigurationManager.AppSettings["FieldsTrade"];
				if (string.IsNullOrEmpty(fields))
				{
					fields = "Price,Volume,TradingTime,ContractName,TradeID,TradeType,LatestModified";
				}
				return fields.Split(',').ToList();
			}
			catch (ConfigurationErrorsException)
			{
			    return new List<string>()
			    {
			        "Price", "Volume", "TradingTime","ContractName","TradeID","TradeType","LatestModified"
			    };
			}
		}

		/// <summary>
		/// Adds the key or overwrites its value in the exe's appSettings and saves only the
		/// modified parts. RefreshSection is needed because ConfigurationManager caches the
		/// section, and without it later AppSettings reads would still return the old value.
		/// </summary>
		private void saveSettingToFile(string key, string value)
		{
			try
			{
				Configuration configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
				var appSettings = configuration.AppSettings.Settings;

				if (appSettings[key] == null)
				{
					appSettings.Add(key, value);
				}
				else
				{
					appSettings[key].Value = value;
				}

				configuration.Save(ConfigurationSaveMode.Modified);
				ConfigurationManager.RefreshSection(configuration.AppSettings.SectionInformation.Name);
			}
			catch (ConfigurationErrorsException)
			{
			}
		}

		public void setTortatiaSymbols(bool tortatiaSymbols)
		{
			TortatiaSymbols = tortatiaSymbols;
		}

		/// <summary>
		/// Starts the worker only when it is idle, so repeated calls never stack more loops.
		/// </summary>
		internal void ShowIsBusyIndicator()
		{
			if (_isBusyBackgroundWorker.IsBusy == false)
			{
				_isBusyBackgroundWorker.RunWorkerAsync();
			}
		}

		/// <summary>
		/// Only requests cancellation; the worker loop notices it on its next check, up to a second
		/// later, and then clears the indicator.
		/// </summary>
		internal void HideIsBusyIndicator()
		{
			_isBusyBackgroundWorker.CancelAsync();
		}

		/// <summary>
		/// Runs on a pool thread, so each change to BusyIndicator goes through Dispatcher.Invoke.
		/// Join on the current thread acts as a one-second sleep between checks for cancellation.
		/// Setting e.Cancel marks the run as cancelled for any completion handler.
		/// </summary>
		private void isBusyBackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
		{
			do
			{
				this.Dispatcher.Invoke(() => BusyIndicator.IsBusy = true);
				Thread.CurrentThread.Join(1000);
			} while (_isBusyBackgroundWorker.CancellationPending == false);

			this.Dispatcher.Invoke(() => BusyIndicator.IsBusy = false);
			e.Cancel = true;
		}
       
		/// <summary>
		/// The list is copied into an array that becomes the grid source. The same array is used
		/// later for joining with expired symbols and for lookups by GetMetadataElement.
		/// </summary>
		public void SetMetadata(List<MetadataElement> metadataElementList)
		{
			_metadataElements = metadataElementList.ToArray();
			MetaDataCount = metadataElementList.Count;
		    RadGridViewTrade.ItemsSource = _metadataElements;
		}

		/// <summary>
		/// Builds and raises the request from the current inputs. In new-request mode the control
		/// then switches to editing that request, with only the first symbol kept and single-row
		/// selection. SortType is the Name of the chosen combo item, and the spacing is the slider
		/// value rounded by Convert.ToInt32, for example 3.6 gives 4.
		/// </summary>
		private void BtnUpdateExcelClick(object sender, RoutedEventArgs e)
		{
			BtnUpdateExcel.IsEnabled = false;
			UpdateExcelTradeDataEventArgs eventArgs = new UpdateExcelTradeDataEventArgs();
			// GetSelectedSymbols returns a new list, so trimming the collection in
			// RemoveAllButFirstSymbolAfterUpdateButtonClicked does not change what this request sends.
			eventArgs.Symbols = GetSelectedSymbols();
			eventArgs.SortType = ((ComboBoxItem)comboBoxSortType.SelectedItem).Name;
            eventArgs.SpaceBetweenFormulas = Convert.ToInt32(slValue.Value);

			// From is either a DateTime or a string such as "T50", meaning the last 50 trades,
			// depending on which start grid is visible.
			if(GridByDate.Visibility == Visibility.Visible)
			{			
				if (dtPickerFrom.SelectedDate.HasValue)
				{
					eventArgs.From = dtPickerFrom.SelectedDate.GetValueOrDefault();
				}
				else
				{
					eventArgs.From = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day).AddDays(-1);
				}
			}                 
			else
			{
				eventArgs.From = "T" + txtBoxTradeValue.Text;
			}

			if (dtPickerTo.SelectedDate.HasValue)
			{
				//Use the last second of the selected day to make sure all rows of that day get included
				eventArgs.ToDate = new DateTime(dtPickerTo.SelectedDate.GetValueOrDefault().Year, dtPickerTo.SelectedDate.GetValueOrDefault().Month, dtPickerTo.SelectedDate.GetValueOrDefault().Day, 23, 59, 59);
			}

			// An existing request sends the fields chosen for it and is flagged so that receivers
			// update rather than insert.
			if (_editingExistingRequest)
			{
				eventArgs.Fields = _selectionOfFieldsForExistingFormula;
				eventArgs.UpdateExistingRequest = true;
				UpdateExcelButtonClicked?.Invoke(this, eventArgs);
			}
			else
			{
				// After an insert the button text becomes "Update", because the control now shows
				// the request it just created.
				BtnUpdateExcel.Content = "Update";
				eventArgs.Fields = _selectionOfFieldsForNewFormula;

				// From here both field variables point to the same list object.
				_selectionOfFieldsForExistingFormula = _selectionOfFieldsForNewFormula;
				_selectionOfSymbolsForNewFormula.Clear();
				RemoveAllButFirstSymbolAfterUpdateButtonClicked(_selectedSymbolsCollection.Count);
				UpdateExcelButtonClicked?.Invoke(this, eventArgs);

				// Announces the change with an empty symbol list, spacing 1 and the
				// existing-request flag set to false.
				RaiseFieldAndSymbolChangeEvent?.Invoke(this, new FieldAndSymbolChangeEventArgs(new List<string>(),_selectionOfFieldsForNewFormula, 1, false));

				_editingExistingRequest = true;
				RadGridViewTrade.SelectionMode = SelectionMode.Single;
				// The edited request is tied to the first symbol that was sent; with no symbols
				// FirstOrDefault puts null into the list.
				_selectionOfSymbolsForExistingFormula = new List<string> { eventArgs.Symbols.FirstOrDefault() };
					
			}

			_editingExistingRequest = true;
			// In edit mode the slider panel is always hidden.
			HideShowSlider();
			BtnUpdateExcel.IsEnabled = true;

            // The slider value is stored rounded, so 2.7 is saved as "3".
            saveSettingToFile("SliderStartValueTrade", Math.Round(slValue.Value).ToString());
		}

		/// <summary>
		/// A double click only counts when it lands inside a grid row, so double clicks on headers
		/// or empty space add nothing.
		/// </summary>
		private void radGridView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			FrameworkElement element = e.OriginalSource as FrameworkElement;
			if (element != null)
			{
				if (element.ParentOfType<GridViewRow>() != null)
				{
					AddSelectedGridViewItemsToSelectedItemsListbox();
					if (BtnUpdateExcel.IsEnabled == false)
					{
						BtnUpdateExcel.IsEnabled = true;
					}
				}
			}
		}

		/// <summary>
		/// Called by the FieldChooser dialog with the new field list. In edit mode the list becomes
		/// the field set for both modes, so a later new request starts with it. Either way the list
		/// is saved to FieldsTrade and the label is refreshed.
		/// </summary>
		private void FieldChooserFieldsModifed(object sender, CustomEventArgs e)
		{
			if (_editingExistingRequest)
			{
				_selectionOfFieldsForExistingFormula = e.List;
				_selectionOfFieldsForNewFormula = e.List;
				RaiseFieldAndSymbolChangeEvent?.Invoke(this, new FieldAndSymbolChangeEventArgs(_selectionOfSymbolsForExistingFormula, e.List, Convert.ToInt32(TxtBoxSpaceBetweenFormulas.Text), true));
				saveSettingToFile("FieldsTrade", string.Join(",", _selectionOfFieldsForExistingFormula.ToArray()));
			}
			else
			{
				_selectionOfFieldsForNewFormula = e.List;
				RaiseFieldAndSymbolChangeEvent?.Invoke(this, new FieldAndSymbolChangeEventArgs(_selectionOfSymbolsForNewFormula.ConvertAll(input => input.LookupString), e.List, Convert.ToInt32(TxtBoxSpaceBetweenFormulas.Text), false));
				saveSettingToFile("FieldsTrade", string.Join(",", _selectionOfFieldsForNewFormula.ToArray()));
			}

			SetLblFieldInfoText();
		}

		/// <summary>
		/// The control is dimmed and blurred while the modal dialog is open; DialogWindowClosed
		/// undoes this. ShowDialog blocks until the dialog closes.
		/// </summary>
		private void btnFieldChooser_Click(object sender, RoutedEventArgs e)
		{
			this.Opacity = 0.5;
			this.Effect = new System.Windows.Media.Effects.BlurEffect();

			FieldChooser fieldChooser = _editingExistingRequest ? new FieldChooser(_selectionOfFieldsForExistingFormula, FieldChooser.FieldChooserType.Trade) { Owner = Window.GetWindow(this) }
				: new FieldChooser(_selectionOfFieldsForNewFormula, FieldChooser.FieldChooserType.Trade) { Owner = Window.GetWindow(this) };

			fieldChooser.RaiseCustomEvent += FieldChooserFieldsModifed;
            fieldChooser.Closed += this.DialogWindowClosed;
			fieldChooser.WindowStartupLocation = WindowStartupLocation.CenterOwner;
		    fieldChooser.ShowDialog();
		}

		/// <summary>
		/// Moves the grid's selected rows into the selected-symbols list. Rules in order: an
		/// existing request holds one contract and may be replaced after confirmation, the total
		/// may not exceed ten, and rows the user has no access to are dropped. The string for each
		/// row is then chosen by the static/relative setting, and the matching selection list and
		/// listeners are updated.
		/// </summary>
		private void AddSelectedGridViewItemsToSelectedItemsListbox()
		{
            //Messages
			string multipleSelectedRows = "Only one contract can be added/changed on an existing request.\nDo you want to replace the current contract?";

			// Confirming clears the list first, so the new row replaces the old contract instead
			// of joining it.
			if (_selectedSymbolsCollection.Count > 0 && _editingExistingRequest)
			{
			    MessageBoxResult result = System.Windows.MessageBox.Show(multipleSelectedRows,
			        "",
			        MessageBoxButton.YesNo, MessageBoxImage.Error);
			    if (result == MessageBoxResult.Cancel || result == MessageBoxResult.No)
				{
					return;
				}
				_selectedSymbolsCollection.Clear();
			}

			var selectedElements = RadGridViewTrade.SelectedItems.Cast<MetadataElement>().ToList();

			// The whole batch is refused if the total would pass ten: 7 already listed plus 4
			// selected gives 11 and adds none of them.
			if (_selectedSymbolsCollection.Count() + selectedElements.Count() > 10 || selectedElements.Count() > 10)
			{
			    System.Windows.MessageBox.Show("Only 10 symbols can be added",
			        "",
			        MessageBoxButton.OK, MessageBoxImage.Error);

			    return;
			}

            //Check for user access
		    if (selectedElements.Any(i => i.AccessLevel.Access == false))
		    {
                System.Windows.MessageBox.Show("User has no access to following symbol(s): " + string.Join(", ", (from i in selectedElements where i.AccessLevel.Access == false select i.Symbol)));

                //Remove all symbols with no access
                selectedElements.RemoveAll(symbol => symbol.AccessLevel.Access == false);
		    }

			IEnumerable<SelectedSymbol> convertList;

			// Static picks Symbol. In Tortatia mode it picks PeriodSymbol when that is not empty.
			// Relative prefers RelativeSymbol and falls back the same way when it is empty.
			if (rbStatic.IsChecked != null && rbStatic.IsChecked.Value)
			{
				convertList = TortatiaSymbols
					? selectedElements.ConvertAll(input => new SelectedSymbol(input, input.PeriodSymbol == "" ? input.Symbol : input.PeriodSymbol))
					: selectedElements.ConvertAll(input => new SelectedSymbol(input, input.Symbol));
			}
			else
			{
				convertList = TortatiaSymbols
					? selectedElements.ConvertAll(input => new SelectedSymbol(input, input.RelativeSymbol == "" ? (input.PeriodSymbol == "" ? input.Symbol : input.PeriodSymbol) : input.RelativeSymbol))
					: selectedElements.ConvertAll(input => new SelectedSymbol(input, input.RelativeSymbol == "" ? input.Symbol : input.RelativeSymbol));
			}

			_selectedSymbolsCollection.AddRange(convertList);

			// Keeps the mode's own selection list in step with the list box: strings in edit mode,
			// SelectedSymbol objects for a new request.
			if (_editingExistingRequest)
			{
				_selectionOfSymbolsForExistingFormula = _selectedSymbolsCollection.Select(symbol => symbol.LookupString).ToList();
			}
			else
			{
				_selectionOfSymbolsForNewFormula = _selectedSymbolsCollection.ToList();
			}

			RaiseFieldAndSymbolEvent();

			if (BtnUpdateExcel.IsEnabled == false)
			{
				BtnUpdateExcel.IsEnabled = true;
			}

			HideShowSlider();
		}

		/// <summary>
		/// Sends the current symbols and fields of the active mode with the spacing from
		/// TxtBoxSpaceBetweenFormulas. In edit mode nothing is sent while the symbol list is empty.
		/// </summary>
		public void RaiseFieldAndSymbolEvent()
		{
			if (_editingExistingRequest)
			{
				if (_selectionOfSymbolsForExistingFormula.Any() == false)
				{
					return;
				}
				RaiseFieldAndSymbolChangeEvent?.Invoke(this,new FieldAndSymbolChangeEventArgs(_selectionOfSymbolsForExistingFormula, _selectionOfFieldsForExistingFormula, Convert.ToInt32(TxtBoxSpaceBetweenFormulas.Text), true));
			}
			else
			{
				RaiseFieldAndSymbolChangeEvent?.Invoke(this, new FieldAndSymbolChangeEventArgs(_selectionOfSymbolsForNewFormula.ConvertAll(input=>input.LookupString), _selectionOfFieldsForNewFormula, Convert.ToInt32(TxtBoxSpaceBetweenFormulas.Text), false));
			}
		}

		/// <summary>
		/// Switches one listed symbol between its static and relative form. The entry is found by
		/// MetadataElement.Symbol, so if the same contract is listed twice, the first entry is the
		/// one changed. No change event is raised here and the edit-mode string list is not
		/// rebuilt; in new-request mode that list shares these objects, so it sees the change.
		/// </summary>
		private void ContextMenuItemChangeStaticRelative_OnClick(object sender, RoutedEventArgs e)
		{
			SelectedSymbol selectedSymbol = lstSelectedSymbols.SelectedValue as SelectedSymbol;
			if (selectedSymbol == null)
			{
				return;
			}
			SelectedSymbol selSym = _selectedSymbolsCollection.First(symbol => symbol.MetadataElement.Symbol == selectedSymbol.MetadataElement.Symbol);

			// A static lookup, either Symbol or PeriodSymbol, flips to relative. Anything else
			// flips back to static with the same Tortatia rule as when adding.
			if (selSym.LookupString == selSym.MetadataElement.Symbol || selSym.LookupString == selSym.MetadataElement.PeriodSymbol)
			{
				selSym.LookupString = selSym.MetadataElement.RelativeSymbol;
			}
			else
			{
				if (TortatiaSymbols)
				{
					selSym.LookupString = selSym.MetadataElement.PeriodSymbol == ""
						? selSym.MetadataElement.Symbol
						: selSym.MetadataElement.PeriodSymbol;
				}
				else
				{
					selSym.LookupString = selSym.MetadataElement.Symbol;
				}
			}
		}

		/// <summary>
		/// Sets every listed symbol to its static form with the same TortatiaSymbols rule used when
		/// adding.
		/// </summary>
		private void ContextMenuItemChangeAllStatic_OnClick(object sender, RoutedEventArgs e)
		{
			foreach (SelectedSymbol selectedSymbol in _selectedSymbolsCollection)
			{
				if (TortatiaSymbols)
				{
					selectedSymbol.LookupString = selectedSymbol.MetadataElement.PeriodSymbol == ""
									? selectedSymbol.MetadataElement.Symbol
									: selectedSymbol.MetadataElement.PeriodSymbol;
				}
				else
				{
					selectedSymbol.LookupString = selectedSymbol.MetadataElement.Symbol;
				}
			}
		}

		/// <summary>
		/// Unlike adding, there is no fallback here: an empty RelativeSymbol gives an empty
		/// LookupString.
		/// </summary>
		private void ContextMenuItemChangeAllRelative_OnClick(object sender, RoutedEventArgs e)
		{
			foreach (SelectedSymbol selectedSymbol in _selectedSymbolsCollection)
			{
				selectedSymbol.LookupString = selectedSymbol.MetadataElement.RelativeSymbol;
			}
		}

		/// <summary>
		/// Removes one item and keeps the active mode's selection list in step. When that list is
		/// empty the update button is disabled. Listeners get the new state and the slider
		/// visibility is re-checked; a null item does nothing.
		/// </summary>
		private void RemoveItemFromSelectedSymbols(SelectedSymbol selectedSymbol)
		{
			if (selectedSymbol != null)
			{
				_selectedSymbolsCollection.Remove(selectedSymbol);

				if (_editingExistingRequest)
				{
					_selectionOfSymbolsForExistingFormula = _selectedSymbolsCollection.Select(symbol => symbol.LookupString).ToList();
					if (_selectionOfSymbolsForExistingFormula.Count == 0)
					{
						BtnUpdateExcel.IsEnabled = false;
					}
					RaiseFieldAndSymbolChangeEvent?.Invoke(this, new FieldAndSymbolChangeEventArgs(_selectionOfSymbolsForExistingFormula, _selectionOfFieldsForExistingFormula, Convert.ToInt32(TxtBoxSpaceBetweenFormulas.Text), true));
				}
				else
				{
					_selectionOfSymbolsForNewFormula.Remove(selectedSymbol);
					if (_selectionOfSymbolsForNewFormula.Count == 0)
					{
						BtnUpdateExcel.IsEnabled = false;
					}
					RaiseFieldAndSymbolChangeEvent?.Invoke(this, new FieldAndSymbolChangeEventArgs(_selectionOfSymbolsForNewFormula.ConvertAll(input => input.LookupString), _selectionOfFieldsForNewFormula, Convert.ToInt32(TxtBoxSpaceBetweenFormulas.Text), false));
				}
				HideShowSlider();
			}
		}

		/// <summary>
		/// The spacing slider is shown only while a new request has two or more symbols; in every
		/// other case it is hidden.
		/// </summary>
		private void HideShowSlider()
		{
			if (_editingExistingRequest == false)
			{
				if (_selectionOfSymbolsForNewFormula.Count > 1)
				{
					dPanelSlider.Visibility = Visibility.Visible;
				}
				else
				{
					dPanelSlider.Visibility = Visibility.Hidden;
				}
			}
			else
			{
				dPanelSlider.Visibility = Visibility.Hidden;
			}
		}

		/// <summary>
		/// Switches back to building a new request and restores the remembered inputs: trade count,
		/// symbols, sort type, from and to dates. Extended grid selection allows several rows at
		/// once again, and the update button is enabled only if symbols were already chosen.
		/// </summary>
		public void NoRequestsSelected()
		{
			BtnUpdateExcel.Content = "Insert";
			RadGridViewTrade.SelectionMode = SelectionMode.Extended;
			_editingExistingRequest = false;
			if (_selectionOfSymbolsForNewFormula.Count == 0)
			{
				BtnUpdateExcel.IsEnabled = false;
			}
			else
			{
				BtnUpdateExcel.IsEnabled = true;
			}

			if (_numberOfTradesForNewRequest != null)
			{
				txtBoxTradeValue.Text = _numberOfTradesForNewRequest.ToString();
			}
			else
			{
				txtBoxTradeValue.Text = "";
			}

			UpdateSelectedSymbolsListbox(_selectionOfSymbolsForNewFormula);

			SetComboBoxSortType(_sortTypeForNewFormula);
			dtPickerFrom.SelectedDate = _dateTimeFromForNewFormula;
			dtPickerTo.SelectedDate = _dateTimeToForNewFormula;
			HideShowSlider();
			SetLblFieldInfoText();
		}

		/// <summary>
		/// Loads an existing request for editing. An empty symbol returns early without changing
		/// mode. From may be a date or a trade-count string: text that parses as a date selects
		/// date mode, and anything else selects trade mode with only its digits kept, so "T50"
		/// shows as 50 and a null from shows an empty box.
		/// </summary>
		internal void EditExistingReqeust(string currentSymbol, IEnumerable<string> currentFields, object from,
			DateTime? toDate, string sortType, string glueRelative)
		{
			if (string.IsNullOrEmpty(currentSymbol))
			{
				return;
			}
			_editingExistingRequest = true;
			BtnUpdateExcel.Content = "Update";

			DateTime dateTimeFrom;

			if (from != null && DateTime.TryParse(from.ToString(), out dateTimeFrom))
			{
				DisplayTradeOrDate(true);
				dtPickerFrom.SelectedDate = dateTimeFrom;
			}
			else
			{
				DisplayTradeOrDate(false);
				txtBoxTradeValue.Text = from == null ? "" : CleanStringOfNonDigits(from.ToString());
			}
			RadGridViewTrade.SelectionMode = SelectionMode.Single;

			// An existing request holds exactly one symbol; the list box is rebuilt from this
			// string by matching it against the metadata.
			_selectionOfSymbolsForExistingFormula = new List<string> { currentSymbol };

			UpdateSelectedSymbolsListbox(_selectionOfSymbolsForExistingFormula);

			_selectionOfFieldsForExistingFormula = currentFields.ToList();

			SetComboBoxSortType(sortType);
			if (toDate != null)
			{
				dtPickerTo.SelectedDate = toDate;
			}
			else
			{
				// A missing end date is shown as this text instead of a date.
				dtPickerTo.DateTimeText = "Use contract end";
			}

			BtnUpdateExcel.IsEnabled = true;
			HideShowSlider();
			SetLblFieldInfoText();
		}

		/// <summary>
		/// Strips every non-digit, so "T1,000" becomes "1000"; null or empty input is returned as
		/// it is.
		/// </summary>
		private string CleanStringOfNonDigits(string s)
		{
			Regex rgx = new Regex("[^\\d]+");

			if (string.IsNullOrEmpty(s))
			{
				return s;
			}

			return rgx.Replace(s, "");
		}

		/// <summary>
		/// Index 0 is the date start and index 1 the trade-count start. Changing the index fires
		/// ComBoxmStartTypeChanged, which switches the visible grid.
		/// </summary>
		private void DisplayTradeOrDate(bool isDate)
		{
			if (isDate)
			{
				comboBoxStartType.SelectedIndex = 0;
			}
			else
			{
				comboBoxStartType.SelectedIndex = 1;
			}
		}

		/// <summary>
		/// Rebuilds the list box from SelectedSymbol objects already built, such as the new-request
		/// selection.
		/// </summary>
		private void UpdateSelectedSymbolsListbox(IEnumerable<SelectedSymbol> selectedSymbols)
		{
			_selectedSymbolsCollection.Clear();
			_selectedSymbolsCollection.AddRange(selectedSymbols);
		}

		/// <summary>
		/// Rebuilds the list box from symbol strings. For each known element the stored form is
		/// picked by comparing upper-case text: relative first, then period, otherwise the plain
		/// symbol. A string with no matching element still appears, backed by a new element that
		/// has only Symbol set.
		/// </summary>
		private void UpdateSelectedSymbolsListbox(IEnumerable<string> existingSymbolStrings)
		{
			_selectedSymbolsCollection.Clear();
			foreach (string existingSymbol in existingSymbolStrings)
			{
				MetadataElement matchingElement = GetMetadataElement(existingSymbol.ToUpper());
				if (matchingElement != null)
				{
					_selectedSymbolsCollection.Add(new SelectedSymbol(matchingElement, matchingElement.RelativeSymbol.ToUpper() == existingSymbol.ToUpper() ? matchingElement.RelativeSymbol : matchingElement.PeriodSymbol.ToUpper() == existingSymbol.ToUpper() ? matchingElement.PeriodSymbol : matchingElement.Symbol));
				}
				else
				{
					matchingElement = new MetadataElement();
					matchingElement.Symbol = existingSymbol;
					_selectedSymbolsCollection.Add(new SelectedSymbol(matchingElement, existingSymbol));
				}
			}
		}

		/// <summary>
		/// Returns the first element whose Symbol, PeriodSymbol or RelativeSymbol equals the lookup
		/// string, with callers passing it upper-cased. It returns null before SetMetadata has run,
		/// and expired elements are not searched.
		/// </summary>
		private MetadataElement GetMetadataElement(string lookupString)
		{
			if (_metadataElements == null)
			{
				return null;
			}
			return _metadataElements.FirstOrDefault(element => element.Symbol.ToUpper() == lookupString.ToUpper() || element.PeriodSymbol.ToUpper() == lookupString || element.RelativeSymbol.ToUpper() == lookupString.ToUpper());
		}
		
		/// <summary>
		/// Shows the fields of the active mode. ["Price","Volume"] builds "Price ,Volume ," and
		/// dropping the last two characters gives "Selected fields: Price ,Volume"; an empty list
		/// gives just the prefix.
		/// </summary>
		private void SetLblFieldInfoText()
		{
			StringBuilder sb = new StringBuilder();
			List<string> selectedFiels;
			if (_editingExistingRequest)
			{
				selectedFiels = _selectionOfFieldsForExistingFormula;
			}
			else
			{
				selectedFiels = _selectionOfFieldsForNewFormula;
			}

			foreach (string field in selectedFiels)
			{
				sb.Append(field + " ,");
			}

			if (sb.Length > 0)
			{
				lblFieldInfoText.Content = "Selected fields: " + sb.ToString().Substring(0, sb.Length - 2);
			}
			else
			{
				lblFieldInfoText.Content = "Selected fields:";
			}
		}

		

		/// <summary>
		/// Called on every DataLoaded, because a restored layout or a new source can make these
		/// columns visible again.
		/// </summary>
		public void HideUnwantedColumns()
		{
			RadGridViewTrade.Columns["SearchSource"].IsVisible = false;
            RadGridViewTrade.Columns["MaximumAllowdDayIntervalSizeForTrades"].IsVisible = false;
		}

		/// <summary>
		/// Removes from the end down to index 1, so the first item remains; a count of 3 removes
		/// index 2, then index 1. A count of 0 or 1 removes nothing.
		/// </summary>
		private void RemoveAllButFirstSymbolAfterUpdateButtonClicked(int numberOfSymbols)
		{
			for (int i = numberOfSymbols - 1; i > 0; i--)
			{
				_selectedSymbolsCollection.RemoveAt(i);
			}
		}

		/// <summary>
		/// Returns a new list of LookupStrings, taken at the moment of the call.
		/// </summary>
		public IEnumerable<string> GetSelectedSymbols()
		{
			return _selectedSymbolsCollection.Select(symbol => symbol.LookupString).ToList();
		}

        /// <summary>
        /// Undoes the dimming and blur applied by btnFieldChooser_Click.
        /// </summary>
        private void DialogWindowClosed(object sender, EventArgs eventArgs)
		{
			this.Opacity = 100;
			this.Effect = null;
		}

		private void btnAddAll_Click(object sender, RoutedEventArgs e)
		{
			AddSelectedGridViewItemsToSelectedItemsListbox();
		}

		/// <summary>
		/// Removes only the items selected in the list box. They are copied into a list first
		/// because each removal changes SelectedItems.
		/// </summary>
		private void btnRemoveAll_Click(object sender, RoutedEventArgs e)
		{
			List<SelectedSymbol> selectedElements = lstSelectedSymbols.SelectedItems.Cast<SelectedSymbol>().ToList();

		    selectedElements.ForEach(RemoveItemFromSelectedSymbols);
		}

		private void MenuItem_OnClick(object sender, RoutedEventArgs e)
		{
			AddSelectedGridViewItemsToSelectedItemsListbox();
		}

		private void MenuItemSelectAll_OnClick(object sender, RoutedEventArgs e)
		{
			RadGridViewTrade.SelectAll();
		}

		private void lstSelectedSymbols_dblClick(object sender, MouseButtonEventArgs e)
		{
			// If nothing is selected this is null, and RemoveItemFromSelectedSymbols then does
			// nothing.
			var selectedSymbol = ((RadListBox)sender).SelectedValue as SelectedSymbol;
			RemoveItemFromSelectedSymbols(selectedSymbol);
		}

		private void ContextMenuItemRemove_OnClick(object sender, RoutedEventArgs e)
		{
			foreach (SelectedSymbol selectedSymbol in lstSelectedSymbols.SelectedItems.Cast<SelectedSymbol>().ToList())
			{
				RemoveItemFromSelectedSymbols(selectedSymbol);
			}
		}

		/// <summary>
		/// Null or any unknown value falls back to ascending, index 0.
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
		/// Always the new-request field list; in edit mode FieldChooserFieldsModifed keeps it equal
		/// to the existing one.
		/// </summary>
		internal List<string> GetSelectedFields()
		{
			return _selectionOfFieldsForNewFormula;
		}

		internal bool IsContextMenusOpen()
		{
			// Lets callers check whether either right-click menu is currently open.
			return lstSelectedSymbols.ContextMenu.IsVisible || RadGridViewTrade.ContextMenu.IsVisible;
		}

		/// <summary>
		/// Clearing the picker makes the request use the contract end, the same meaning as a null
		/// _dateTimeToForNewFormula.
		/// </summary>
		private void btnClearToDate_Click(object sender, RoutedEventArgs e)
		{
			dtPickerTo.DateTimeText = "Use contract end";
			dtPickerTo.SelectedDate = null;
		}

		/// <summary>
		/// Resets to midnight at the start of yesterday; the text tells the user this is the
		/// default.
		/// </summary>
		private void btnClearFromDate_Click(object sender, RoutedEventArgs e)
		{
			dtPickerFrom.DateTimeText = "Previous day";
            dtPickerFrom.SelectedDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day).AddDays(-1);
		}

		/// <summary>
		/// Layout is restored only on the first load, but hidden columns and filter labels are
		/// re-applied on every load.
		/// </summary>
		private void radGridViewTrade_DataLoaded(object sender, System.EventArgs e)
		{
            // If the settings haven't been loaded (since DataLoaded will be called several times), then load the settings
            if (!SettingsIsLoaded)
			{
				SettingsIsLoaded = true;
                LoadSettings();
            }
            HideUnwantedColumns();
            _contractPickerFilter.SetLblFilters();
		}

		/// <summary>
		/// In edit mode the choice is not remembered, so NoRequestsSelected later puts back the
		/// new-request sort type.
		/// </summary>
		private void ComBoxmSortTypeChanged(object sender, SelectionChangedEventArgs e)
		{
			if (_editingExistingRequest == false)
			{
				_sortTypeForNewFormula = ((ComboBoxItem)comboBoxSortType.SelectedItem).Name;
			}
		}

		/// <summary>
		/// An empty picker falls back to the default from date, and when the date equals that
		/// default the picker shows "Previous day".
		/// </summary>
		private void dtPickerFromDateSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (_editingExistingRequest == false)
			{
				DateTime defaultDateTimeFrom = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day).AddDays(-1);
				_dateTimeFromForNewFormula = dtPickerFrom.SelectedDate ?? defaultDateTimeFrom;
				
				if (_dateTimeFromForNewFormula.Equals(defaultDateTimeFrom))
				{
					dtPickerFrom.DateTimeText = "Previous day";
				}
			}
		}

		/// <summary>
		/// A null date is stored as it is and shown as "Use contract end".
		/// </summary>
		private void dtPickerToDateSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (_editingExistingRequest == false)
			{
				_dateTimeToForNewFormula = dtPickerTo.SelectedDate;

				if (_dateTimeToForNewFormula == null)
				{
					dtPickerTo.DateTimeText = "Use contract end";
				}
			}
		}

        /// <summary>
        /// When checked and the expired elements are already cached, the grid shows them after the
        /// active ones, for example 40 active plus 15 expired gives 55 rows. Otherwise it only
        /// raises RequestExpiredSymbols, and ShowExpiredSymbols fills the grid later. Unchecking
        /// goes back to the active array only.
        /// </summary>
        private void ChkExpiredSymbols_OnClick(object sender, RoutedEventArgs e)
        {
			//Check if expired symbols has been clicked
			if(ChkExpiredSymbols.IsChecked == true)
			{
				IsExpiredSymbolsSelected = true;
				//Check if the expired symbols has been requested if yes build a new list and show them.else trigger request to find expired symbols
				if (_expiredMetadataElements == null)
				{
					RequestExpiredSymbols?.Invoke(this, EventArgs.Empty);
				}
				else
				{
					MetadataElement[] joinedMetadataElements = new MetadataElement[_metadataElements.Length + _expiredMetadataElements.Length];
					Array.Copy(_metadataElements, joinedMetadataElements, _metadataElements.Length);
					Array.Copy(_expiredMetadataElements, 0, joinedMetadataElements, _metadataElements.Length, _expiredMetadataElements.Length);
					MetaDataCount = joinedMetadataElements.Count();
				    RadGridViewTrade.ItemsSource = joinedMetadataElements;
				}

				// The liquidity filter is reset to all three levels in both checked paths,
				// including the one that is still waiting for the request.
				SetLiquidity("high,medium,low");
			}
			//If unselected clear the joinedmetadataelements to only display requested symbols
			else
			{
				IsExpiredSymbolsSelected = false;
				MetaDataCount = _metadataElements.Count();
			    RadGridViewTrade.ItemsSource = _metadataElements;
			}             
		}

		public bool IsExpriedSymbolSelected()
		{
			return IsExpiredSymbolsSelected;
		}

		/// <summary>
		/// May be called from another thread, so the work is run on the Dispatcher. The result is
		/// cached, so later checks of the box join the arrays without raising a new request.
		/// </summary>
		public void ShowExpiredSymbols(List<MetadataElement> expiredMetadataElements)
		{
			this.Dispatcher.Invoke(
				() =>
				{
					_expiredMetadataElements = expiredMetadataElements.ToArray();
					//Build a new list of the regular and the expired symbols and show it
					MetadataElement[] joinedMetadataElements = new MetadataElement[_metadataElements.Length + _expiredMetadataElements.Length];
					Array.Copy(_metadataElements, joinedMetadataElements, _metadataElements.Length);
					Array.Copy(_expiredMetadataElements, 0, joinedMetadataElements, _metadataElements.Length, _expiredMetadataElements.Length);
					MetaDataCount = joinedMetadataElements.Count();
				    RadGridViewTrade.ItemsSource = joinedMetadataElements;
				});
		}

	    /// <summary>
	    /// A thread name can only be set once, so it is set only when the pool thread has none. The
	    /// timer is stopped before the search so it does not fire again.
	    /// </summary>
	    private void AutomaticSearchTimerOnElapsed(object sender, System.Timers.ElapsedEventArgs elapsedEventArgs)
	    {
	        if (Thread.CurrentThread.Name == null)
	        {
	            Thread.CurrentThread.Name = "AutomaticSearchTimerOnElapsed";
	        }
	        _automaticSearchTimer.Stop();
            Dispatcher.Invoke(SearchForSymbolsInGridView);
	    }

	    /// <summary>
	    /// Replaces the previous search with one case-insensitive Contains filter on SearchSource
	    /// for each space-separated word, all joined with And. "base week" therefore matches only
	    /// rows whose SearchSource contains both words.
	    /// </summary>
	    private void SearchForSymbolsInGridView()
	    {
	        ClearCompositeFilterDescriptor();

	        CompositeFilterDescriptor compositeFilterDescriptor = new CompositeFilterDescriptor();

	        foreach (string split in TxtSearch.Text.Split(' '))
	        {
	            FilterDescriptor filterDescriptor = new FilterDescriptor("SearchSource", FilterOperator.Contains, split, false);
	            compositeFilterDescriptor.FilterDescriptors.Add(filterDescriptor);
	            compositeFilterDescriptor.LogicalOperator = FilterCompositionLogicalOperator.And;
	        }

	        RadGridViewTrade.FilterDescriptors.Add(compositeFilterDescriptor);
	    }

	    /// <summary>
	    /// Only composite descriptors are removed, so column filters set elsewhere stay. They are
	    /// collected first because the collection cannot change while it is being enumerated.
	    /// </summary>
	    private void ClearCompositeFilterDescriptor()
	    {
	        List<IFilterDescriptor> removeFilterDescriptorList = new List<IFilterDescriptor>();

	        foreach (IFilterDescriptor iFilerDescriptor in RadGridViewTrade.FilterDescriptors)
	        {
	            if (iFilerDescriptor is CompositeFilterDescriptor)
	            {
	                removeFilterDescriptorList.Add(iFilerDescriptor);
                }
	        }

            foreach (var iFilterDescriptor in removeFilterDescriptorList)
            {
                RadGridViewTrade.FilterDescriptors.Remove(iFilterDescriptor);
            }
	    }

        /// <summary>
        /// Return searches at once, but the timer is still restarted below, so the same search runs
        /// again 500 ms later.
        /// </summary>
        private void TxtSearch_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                _automaticSearchTimer.Stop();
                Dispatcher.Invoke(SearchForSymbolsInGridView);
            }
            _automaticSearchTimer.Stop();
            _automaticSearchTimer.Start();
        }

        private void UIElement_OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // A triple click or more selects the whole search text.
            if (e.ClickCount > 2)
            {
                TxtSearch.SelectAll();
            }
        }

		/// <summary>
		/// A right click on a cell's text selects that row, so the grid context menu acts on the
		/// row under the mouse.
		/// </summary>
		private void RadGridViewTrade_OnMouseRightButtonDown(object sender, MouseButtonEventArgs e)
		{
			FrameworkElement element = e.OriginalSource as FrameworkElement;
			if (element is TextBlock)
			{
				GridViewRow item = element.ParentOfType<GridViewRow>();
				if (item != null)
				{
					item.IsSelected = true;
				}
			}
		}

		/// <summary>
		/// The stored slider value is read once on the first load, before the mouse handlers are
		/// attached, so restoring it does not count as a user change.
		/// </summary>
		private void slValue_Loaded(object sender, RoutedEventArgs e)
		{
			if (_slValueIsLoaded == false)
			{
				ReadSliderSettings();
				slValue.PreviewMouseUp += SlValue_MouseUp;
				slValue.PreviewMouseDown += SlValue_MouseDown;
				_slValueIsLoaded = true;
			}
		}

		private void SlValue_MouseDown(object sender, MouseButtonEventArgs e)
		{
			oldSliderValue = Convert.ToInt32(slValue.Value);
		}

		/// <summary>
		/// Raises a change only when the value really moved and the value at mouse down was not 0.
		/// The event is always sent as a new-request change with the new spacing.
		/// </summary>
		private void SlValue_MouseUp(object sender, MouseButtonEventArgs e)
		{
			var value = Convert.ToInt32(slValue.Value);

			if (oldSliderValue != 0 && oldSliderValue != value)
			{
				RaiseFieldAndSymbolChangeEvent.Invoke(this, new FieldAndSymbolChangeEventArgs(_selectionOfSymbolsForNewFormula.ConvertAll(input => input.LookupString), _selectionOfFieldsForNewFormula, value, false));
			}
		}

		/// <summary>
		/// Plays the blinkAnimation resource when the picker filter changes while search text is
		/// active; nothing happens if the resource is missing.
		/// </summary>
		private void FilterPickerChangeEvent(object sender, EventArgs eventArgs)
		{
			if (TxtSearch.Text != "")
			{
				var storyboard = TryFindResource("blinkAnimation") as Storyboard;

				if (storyboard != null)
				{
					storyboard.Begin();
				}
			}
		}

		/// <summary>
		/// Restarts the timer instead of searching directly, so the grid filter is rebuilt from the
		/// empty text 500 ms later.
		/// </summary>
		private void btnClearSearch_Click(object sender, RoutedEventArgs e)
		{
			TxtSearch.Text = "";
			_automaticSearchTimer.Stop();
			_automaticSearchTimer.Start();
		}

        /// <summary>
        /// Copies each LookupString on its own line, with no newline after the last; an exception
        /// from the clipboard is shown as a message instead.
        /// </summary>
        private void ContextMenuItemCopyToClipBoard_OnClick(object sender, RoutedEventArgs e)
		{
			try
			{
				string returnString = "";
				for (int i = 0; i < _selectedSymbolsCollection.Count; i++)
				{
					if (i == _selectedSymbolsCollection.Count - 1)
					{
						returnString = returnString + _selectedSymbolsCollection[i].LookupString;
					}
					else
					{
						returnString = returnString + _selectedSymbolsCollection[i].LookupString + Environment.NewLine;
					}
				}

                Clipboard.SetText(returnString);
			}
			catch (Exception)
			{
                System.Windows.MessageBox.Show("Not able to add to clip board", "", MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

        /// <summary>
        /// Deletes the saved layout and returns the grid to default grouping with no column
        /// filters. Any error from the delete is ignored, so the reset still happens.
        /// </summary>
        private void PreferencesOnResetGridviewSettings(object sender, RoutedEventArgs e)
        {
            try
            {
                File.Delete(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Tortatia\SOLRIMEX\TradeGridviewSettingsV2.dat");
            }
            catch (Exception)
            {
            }

            SetDefaultGrouping();
            ClearColumnsFilter();
        }

		private void ButtonRelative_OnClick(object sender, RoutedEventArgs e)
		{
		}

		private void ButtonStatic_OnClick(object sender, RoutedEventArgs e)
		{
		}

		private void TabSelctionChanged(object sender, RadSelectionChangedEventArgs e)
		{
		}

		/// <summary>
		/// Rejects a typed character unless it is a digit, checking the last character of the
		/// input.
		/// </summary>
		private void textBox1_PreviewTextInput(object sender, TextCompositionEventArgs e)
		{
			if (char.IsDigit(e.Text, e.Text.Length - 1) == false)
			{
				e.Handled = true;
			}
		}

		private void txtBoxTradeValue_selectionChanged(object sender, RoutedEventArgs e)
		{
			// Empty text leaves the stored count as it was, so clearing the box keeps the earlier
			// number.
			if(String.IsNullOrEmpty(txtBoxTradeValue.Text))
			{
				return;
			}

			if(_editingExistingRequest == false && int.TryParse(txtBoxTradeValue.Text, out var numberOfTrades))
			{
				// Only the trade count for a new request is remembered. Edits to an existing
				// request are not stored here, nor is text that is no whole number.
				_numberOfTradesForNewRequest = numberOfTrades;
			}
		}

		/// <summary>
		/// The selected item's content text decides which start grid is shown: "Number of trades"
		/// shows the trade-count grid and anything else shows the date grid. An item with no
		/// content changes nothing.
		/// </summary>
		private void ComBoxmStartTypeChanged(object sender, SelectionChangedEventArgs e)
		{
			if(((ContentControl)((ComboBox)sender).SelectedItem).Content == null)
			{
				return;
			}

			if (((ContentControl)((ComboBox)sender).SelectedItem).Content.ToString() == "Number of trades")
			{
				GridByTrades.Visibility = Visibility.Visible;
				GridByDate.Visibility = Visibility.Hidden;
			}
			else
			{
				GridByTrades.Visibility = Visibility.Hidden;
				GridByDate.Visibility = Visibility.Visible;
			}
		}
    }
}
