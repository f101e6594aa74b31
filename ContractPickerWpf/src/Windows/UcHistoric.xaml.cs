/*
 * A WPF user control for picking up to ten contracts from a Telerik grid of MetadataElement rows,
 * choosing fields, dates, sort order, missing-value model and glue mode, and raising
 * UpdateExcelButtonClicked to insert or update a historic-data request. It works in two modes,
 * switched by _editingExistingRequest: a new request, whose choices are kept in the
 * ...ForNewFormula fields, and an existing request, entered through EditExistingReqeust and left
 * through NoRequestsSelected. Changes to symbols, fields or spacing are reported to the host
 * through FieldAndSymbolChanged. The grid layout is saved to and loaded from a file under the
 * application data folder, while the field list and slider start value go to the exe
 * configuration. A timer debounces the free-text search, and a background worker keeps the busy
 * indicator on until it is cancelled.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using ContractPickerWpf.GuiCollections;
using IDataAccessLayer.Metadata;
using Telerik.Windows.Controls;
using System.Text;
using ContractPickerWpf.RadGridViewSettings;
using Telerik.Windows.Controls.GridView;
using Telerik.Windows.Persistence;
using Telerik.Windows.Persistence.Services;
using System.Timers;
using Telerik.Windows.Data;

namespace ContractPickerWpf.Windows
{
	public partial class UcHistoric : UserControl
	{

		/// <summary>
		/// Debounce timer for the search box: each key-up restarts it, and once 500 ms pass without
		/// a restart the search runs. Elapsed fires on a thread-pool thread, so the handler hands
		/// the search to the Dispatcher.
		/// </summary>
		private readonly System.Timers.Timer _automaticSearchTimer;
		/// <summary>
		/// Backing list of the selected-symbols list box; GetSelectedSymbols and the clipboard copy
		/// read their lookup strings from here.
		/// </summary>
		private SmartCollection<SelectedSymbol> _selectedSymbolsCollection;
		/// <summary>
		/// Keeps the busy indicator on until cancelled; see isBusyBackgroundWorker_DoWork for the
		/// loop.
		/// </summary>
		private readonly BackgroundWorker _isBusyBackgroundWorker;
		/// <summary>
		/// Active rows given by SetMetadata; while null, GetMetadataElement finds nothing and
		/// typed-in symbols get placeholder elements.
		/// </summary>
		private MetadataElement[] _metadataElements;
		/// <summary>
		/// Expired rows, fetched the first time the expired checkbox is ticked and reused on later
		/// ticks; null means they have not arrived yet.
		/// </summary>
		private MetadataElement[] _expiredMetadataElements;
		/// <summary>
		/// True while the control edits a request already in the sheet. Most change handlers write
		/// to the ...ForNewFormula fields only when this is false, so a new request's settings
		/// survive a detour into edit mode.
		/// </summary>
		private bool _editingExistingRequest = false;
		/// <summary>
		/// Null stands for "use contract end", shown as that text in the to-date picker.
		/// </summary>
		private DateTime? _dateTimeToForNewFormula = null;
		private string _sortTypeForNewFormula = string.Empty;
		private string _missingValueModelForNewFormula = string.Empty;
		private string _glueRelativeForNewFormula = string.Empty;
		private ContractPickerFilter _contractPickerFilter;
		/// <summary>
		/// Denominator of the "Symbols showing" label; it tracks the length of whichever array is
		/// currently the grid's ItemsSource.
		/// </summary>
		private int MetaDataCount;

		public event EventHandler<UpdateExcelHistoricDataEventArgs> UpdateExcelButtonClicked;
		public event EventHandler<FieldAndSymbolChangeEventArgs> FieldAndSymbolChanged;
		public event EventHandler RequestExpiredSymbols;
		/// <summary>
		/// For a new request the selection keeps whole SelectedSymbol objects, while edit mode
		/// keeps only lookup strings.
		/// </summary>
		private List<SelectedSymbol> _selectionOfSymbolsForNewFormula = new List<SelectedSymbol>();
		private List<string> _selectionOfFieldsForNewFormula = new List<string>();
		private bool TortatiaSymbols;
		/// <summary>
		/// This value doubles as the sentinel for "use contract start": the from-date picker
		/// handlers and EditExistingReqeust compare against exactly this value.
		/// </summary>
		private DateTime _dateTimeFromForNewFormula = new DateTime(1990, 1, 1);

		private List<string> _selectionOfSymbolsForExistingFormula = new List<string>();
		private List<string> _selectionOfFieldsForExistingFormula = new List<string>();
		private bool IsExpiredSymbolsSelected;
		private bool SettingsIsLoaded;
		private object IsLoadingSettings = new object();
		/// <summary>
		/// Guards slValue_Loaded so that reading the slider setting and hooking the mouse handlers
		/// happen only once, even if Loaded fires again.
		/// </summary>
		private bool _slValueIsLoaded;
		/// <summary>
		/// Slider value captured on mouse down, compared against the value at mouse up.
		/// </summary>
		private int oldSliderValue;

		public UcHistoric()
		{
			_automaticSearchTimer = new System.Timers.Timer();
			_automaticSearchTimer.Interval = 500;
			_automaticSearchTimer.Elapsed += AutomaticSearchTimerOnElapsed;

			// The field list is read before InitializeComponent, and SetLblFieldInfoText, which
			// needs the BtnFieldChooser control, runs just after it, so the tooltip shows the
			// configured fields from the start.
			_selectionOfFieldsForNewFormula = ReadFieldSettings();

			InitializeComponent();
			SetLblFieldInfoText();

			_selectedSymbolsCollection = new SmartCollection<SelectedSymbol>();
			lstSelectedSymbols.ItemsSource = _selectedSymbolsCollection;

			_isBusyBackgroundWorker = new BackgroundWorker();
			_isBusyBackgroundWorker.WorkerSupportsCancellation = true;
			_isBusyBackgroundWorker.DoWork += isBusyBackgroundWorker_DoWork;

			RadGridViewHistoric.Filtered += RadGridViewHistoricOnFiltered;

			// The new-request selection starts empty, so this collapses the spacing slider.
			HideShowSlider();

			// Registers the custom property provider for RadGridView so the PersistenceManager
			// used by SaveSettings and LoadSettings stores the grid through
			// GridViewCustomPropertyProvider; it has to be registered before any save or load.
			ServiceProvider.RegisterPersistenceProvider<ICustomPropertyProvider>(typeof(RadGridView), new GridViewCustomPropertyProvider());

			_contractPickerFilter = new ContractPickerFilter(RadGridViewHistoric);
			filterControlHolder.Content = _contractPickerFilter;
			_contractPickerFilter.FilterPickerChangeEvent += FilterPickerChangeEvent;

			// Refreshes the count label on any change to the grid's visible items, such as
			// filtering, searching or swapping ItemsSource.
			RadGridViewHistoric.Items.CollectionChanged += ItemsOnCollectionChanged;
		
			// Default start is one year back from now.
			dtPickerFrom.SelectedDate = DateTime.Now.AddYears(-1);


		}

		private void RadGridViewHistoricOnFiltered(object sender, GridViewFilteredEventArgs gridViewFilteredEventArgs)
		{
			_contractPickerFilter.SetLblFilters();
		}

		private void ItemsOnCollectionChanged(object sender, NotifyCollectionChangedEventArgs notifyCollectionChangedEventArgs)
		{
			// Example: with 500 rows loaded and a filter leaving 120, the label reads "Symbols
			// showing: 120/500".
			lblMetaCount.Content = "Symbols showing: " + RadGridViewHistoric.Items.Count + "/" + MetaDataCount;
		}

		public void SaveSettings()
		{
			// Nothing is saved while the grid has no columns, so a layout taken before any data
			// arrived never overwrites the saved file.
			if (RadGridViewHistoric.Columns.Count > 0)
			{
				PersistenceManager persistenceManager = new PersistenceManager();
				// FileMode.Create replaces any earlier file; the target folder must already exist,
				// because FileStream does not create directories.
				FileStream output = new FileStream(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\Tortatia\\SOLRIMEX\\HistoricGridviewSettingsV2.dat", FileMode.Create);
				persistenceManager.Save(RadGridViewHistoric).CopyTo(output);
				output.Close();
			}
		}

		private void LoadSettings()
		{
			// Called once, from radGridViewHistoric_DataLoaded, when the grid's columns exist for
			// the layout to apply to.
			FileInfo file = new FileInfo(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\Tortatia\\SOLRIMEX\\HistoricGridviewSettingsV2.dat");
			if (file.Exists)
			{
				FileStream fileStream = null;
				try
				{
					fileStream = new FileStream(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\Tortatia\\SOLRIMEX\\HistoricGridviewSettingsV2.dat", FileMode.Open);
					PersistenceManager persistenceManager = new PersistenceManager();
					persistenceManager.Load(RadGridViewHistoric, fileStream);
				}
				catch (Exception e)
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
				// Runs after every load attempt, whether it succeeded or fell back, but not on the
				// no-file path below.
				_contractPickerFilter.ForceAllBut_click();
			}
			else
			{
				SetDefaultGridSettings();
			}
			// Applied on both paths, so a restored layout cannot make these columns groupable
			// again.
			PreventColumnsToBeGroupable();
			_contractPickerFilter.SetLblFilters();
		}

		public void SetDefaultGridSettings()
		{
			try
			{
				// Default layout: rows grouped by MarketName, then ProviderCode, then PeriodType,
				// each ascending, sorted by TradingEnd ascending, with the first column frozen.
				RadGridViewHistoric.SortDescriptors.Clear();
				RadGridViewHistoric.GroupDescriptors.Clear();
				RadGridViewHistoric.FrozenColumnCount = 1;
				ColumnGroupDescriptor descriptorMarketName = new ColumnGroupDescriptor();
				descriptorMarketName.Column = RadGridViewHistoric.Columns["MarketName"];
				descriptorMarketName.SortDirection = ListSortDirection.Ascending;
				RadGridViewHistoric.GroupDescriptors.Add(descriptorMarketName);

				ColumnGroupDescriptor descriptorProvider = new ColumnGroupDescriptor();
				descriptorProvider.Column = RadGridViewHistoric.Columns["ProviderCode"];
				descriptorProvider.SortDirection = ListSortDirection.Ascending;
				RadGridViewHistoric.GroupDescriptors.Add(descriptorProvider);

				ColumnGroupDescriptor descriptorPeriodType = new ColumnGroupDescriptor();
				descriptorPeriodType.Column = RadGridViewHistoric.Columns["PeriodType"];
				descriptorPeriodType.SortDirection = ListSortDirection.Ascending;
				RadGridViewHistoric.GroupDescriptors.Add(descriptorPeriodType);

				SortDescriptor descriptorSortDescriptor = new SortDescriptor();
				descriptorSortDescriptor.Member = "TradingEnd";
				descriptorSortDescriptor.SortDirection = ListSortDirection.Ascending;
				RadGridViewHistoric.SortDescriptors.Add(descriptorSortDescriptor);
			}
			catch (Exception e)
			{
				
			}
		}

		private void PreventColumnsToBeGroupable()
		{
			try
			{
				// An exception here stops the remaining columns from being changed and is
				// swallowed; the columns before it keep the change.
				RadGridViewHistoric.Columns["Symbol"].IsGroupable = false;
				RadGridViewHistoric.Columns["RelativeSymbol"].IsGroupable = false;
				RadGridViewHistoric.Columns["PeriodSymbol"].IsGroupable = false;
				RadGridViewHistoric.Columns["ContractName"].IsGroupable = false;
				RadGridViewHistoric.Columns["TradingStart"].IsGroupable = false;
				RadGridViewHistoric.Columns["TradingEnd"].IsGroupable = false;
				RadGridViewHistoric.Columns["DeliveryStart"].IsGroupable = false;
				RadGridViewHistoric.Columns["DeliveryEnd"].IsGroupable = false;
			}
			catch (Exception e)
			{
				
			}
		}
		
		/// <summary>
		/// Replaces the Liquidity column's distinct-value filter with the comma-separated values
		/// given, so "high,medium,low" adds three values, and turns off user filtering on that
		/// column. Nothing happens when the column lookup returns null.
		/// </summary>
		public void SetLiquidity(string liquidity)
		{
			var column = RadGridViewHistoric.Columns["Liquidity"];
			if(column != null)
			{
				column.IsFilterable = false;
				var filter = column.ColumnFilterDescriptor;
				filter.DistinctFilter.Clear();
				foreach (var liq in liquidity.Split(','))
				{ filter.DistinctFilter.AddDistinctValue(liq); }
			}
		}

		public void SetTortatiaSymbols(bool tortatiaSymbols)
		{
			TortatiaSymbols = tortatiaSymbols;
		}

		public void ClearColumnsFilter()
		{
			_contractPickerFilter.ClearGridFilter();
		}

		/// <summary>
		/// Reads the slider start value from app settings; a missing or empty key gives 2. On a
		/// configuration error the slider keeps its current value.
		/// </summary>
		private void ReadSliderSettings()
		{
			try
			{
				var spaceBetweenFormulas = ConfigurationManager.AppSettings["SliderStartValueHistoric"];
				if (string.IsNullOrEmpty(spaceBetweenFormulas))
				{
					spaceBetweenFormulas = "2";
				}
				slValue.Value = Double.Parse(spaceBetweenFormulas);
			}
			catch (ConfigurationErrorsException e)
			{
				return;
			}
		}

		/// <summary>
		/// Returns the configured field list split on commas, for example "Open,Close" gives two
		/// entries. A missing or empty key, or a configuration error, gives the same default nine
		/// fields.
		/// </summary>
		public List<string> ReadFieldSettings()
		{
			try
			{
				var fields = ConfigurationManager.AppSettings["FieldsHistoric"];
				if (string.IsNullOrEmpty(fields))
				{
					fields = "Open,High,Low,Settlement,Close,Volume,OpenInterest,Date,ContractName";
				}
				return fields.Split(',').ToList();
			}
			catch (ConfigurationErrorsException e)
			{
				return new List<string>
				{
					"Open",
					"High",
					"Low",
					"Settlement",
					"Close",
					"Volume",
					"OpenInterest",
					"Date",
					"ContractName"
				};
			}
		}

		/// <summary>
		/// Writes the key into the exe's appSettings, adding it when absent, then refreshes the
		/// section so later AppSettings reads in this process see the new value. Configuration
		/// errors are ignored and the value is not stored.
		/// </summary>
		private void saveSettingToFile(string key, string value)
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
			catch (ConfigurationErrorsException e)
			{
			}
		}

		/// <summary>
		/// Starts the worker only when it is not already running, so repeated calls while busy do
		/// nothing.
		/// </summary>
		internal void ShowIsBusyIndicator()
		{
			if (!_isBusyBackgroundWorker.IsBusy)
			{
				_isBusyBackgroundWorker.RunWorkerAsync();
			}
		}

		/// <summary>
		/// Only requests cancellation; the indicator turns off at the worker's next check, within
		/// about a second.
		/// </summary>
		internal void HideIsBusyIndicator()
		{
			_isBusyBackgroundWorker.CancelAsync();
		}
		private void isBusyBackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
		{
			do
			{
				// Each pass sets IsBusy on the UI thread, because the worker runs off it.
				Dispatcher.Invoke(new Action(() =>
				{
					BusyIndicator.IsBusy = true;
				}));
				// Joining the current thread cannot finish before the timeout, so this acts as a
				// one-second sleep between cancellation checks.
				Thread.CurrentThread.Join(1000);
			} while (!_isBusyBackgroundWorker.CancellationPending);
			
			Dispatcher.Invoke(new Action(() =>
				{
					BusyIndicator.IsBusy = false;
				}));
			// Marks the worker's result as cancelled once the indicator is off.
			e.Cancel = true;
		}

		/// <summary>
		/// Replaces the active rows and the grid source; any expired rows are not merged in here,
		/// even when the expired checkbox is ticked.
		/// </summary>
		public void SetMetadata(List<MetadataElement> metadataElementList)
		{
			_metadataElements = metadataElementList.ToArray();
			MetaDataCount = metadataElementList.Count;
			RadGridViewHistoric.ItemsSource = _metadataElements;
		}
		
		private void BtnUpdateExcelClick(object sender, RoutedEventArgs e)
		{
			// Disabled for the duration of the handler and enabled again at its end.
			BtnUpdateExcel.IsEnabled = false;

			var args = new UpdateExcelHistoricDataEventArgs();
			args.Symbols = GetSelectedSymbols();
			// The chosen ComboBoxItem's Name is sent as the value, the same names
			// SetComboBoxSortType and SetComboBoxMissingValue map back to indexes.
			args.SortType = ((ComboBoxItem)comboBoxSortType.SelectedItem).Name;
			args.MissingValueModel = ((ComboBoxItem)comboBoxMissingValue.SelectedItem).Name;
			args.SpaceBetweenFormulas = Convert.ToInt32(slValue.Value);
			// When IsChecked is null, GlueRelative stays unset.
			if (CheBoxGlueRelative.IsChecked != null) args.GlueRelative = CheBoxGlueRelative.IsChecked.Value ? "glued" : "none";
			// No from date sends the sentinel start, meaning contract start; with no to date,
			// ToDate stays unset, meaning contract end.
			if (dtPickerFrom.SelectedDate != null)args.FromDate = (DateTime)dtPickerFrom.SelectedDate;
			else args.FromDate = new DateTime(1990, 1, 1);
			if (dtPickerTo.SelectedDate != null)args.ToDate = (dtPickerTo.SelectedDate);
			
			// Existing request: only the stored field list is sent, with the update flag set.
			if (_editingExistingRequest)
			{
				args.Fields = _selectionOfFieldsForExistingFormula;
				args.UpdateExistingRequest = true;
				if (UpdateExcelButtonClicked != null)
				{
					UpdateExcelButtonClicked(this, args);
				}
			}
			else
			{
				// New request: after the insert the control switches to editing the request just
				// made: the button reads Update, the grid becomes single-select, only the first
				// symbol is kept, and FieldAndSymbolChanged is raised with an empty symbol list.
				BtnUpdateExcel.Content = "Update";
				args.Fields = _selectionOfFieldsForNewFormula;
				// Both fields now point to the same list object.
				_selectionOfFieldsForExistingFormula = _selectionOfFieldsForNewFormula;
				_selectionOfSymbolsForNewFormula.Clear();
				// Example: with three symbols in the list, indexes 2 and 1 are removed and the
				// first one stays.
				RemoveAllButFirstSymbolAfterUpdateButtonClicked(_selectedSymbolsCollection.Count);
				if (UpdateExcelButtonClicked != null)
				{
					UpdateExcelButtonClicked(this, args);
				}
				if (FieldAndSymbolChanged != null)
				{
					FieldAndSymbolChanged(this,
						new FieldAndSymbolChangeEventArgs(new List<string>(), _selectionOfFieldsForNewFormula, 1, false));
				}
				_editingExistingRequest = true;
				RadGridViewHistoric.SelectionMode = SelectionMode.Single;
				// The edited request's symbol is the first one sent, matching the entry kept in
				// the list box; it is null when none were sent.
				_selectionOfSymbolsForExistingFormula = new List<string> { args.Symbols.FirstOrDefault() };
			}
			_editingExistingRequest = true;
			HideShowSlider();
			BtnUpdateExcel.IsEnabled = true;
			// The slider value is rounded and saved as the next start value, so 2.6 is stored as
			// "3".
			saveSettingToFile("SliderStartValueHistoric", Math.Round(slValue.Value).ToString());
		}

		/// <summary>
		/// Double-clicking a row adds the grid's whole current selection, not just the clicked row,
		/// without the OTC suffix.
		/// </summary>
		private void radGridView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			FrameworkElement originalSource = (e.OriginalSource as FrameworkElement);
			if (originalSource != null)
			{
				GridViewRow row = originalSource.ParentOfType<GridViewRow>();
				if (row != null)
				{
					AddSelectedGridViewItemsToSelectedItemsListbox(false);
					if (!BtnUpdateExcel.IsEnabled)
					{
						BtnUpdateExcel.IsEnabled = true;
					}
				}
			}
		}

		private void FieldChooserFieldsModifed(object sender, CustomEventArgs e)
		{
			// In edit mode both field lists take the chooser's list, so a later new request
			// inherits it; in new mode only the new list changes. Either way the list is saved
			// comma-joined, which ReadFieldSettings returns at the next start.
			if (_editingExistingRequest)
			{
				_selectionOfFieldsForExistingFormula = e.List;
				_selectionOfFieldsForNewFormula = e.List;
				if (FieldAndSymbolChanged != null)
				{
					FieldAndSymbolChanged(this,
						new FieldAndSymbolChangeEventArgs(_selectionOfSymbolsForExistingFormula, e.List, Convert.ToInt32(TxtBoxSpaceBetweenFormulas.Text), true));
				}

				saveSettingToFile("FieldsHistoric", string.Join(",", _selectionOfFieldsForExistingFormula.ToArray()));
			}
			else
			{
				_selectionOfFieldsForNewFormula = e.List;
				if (FieldAndSymbolChanged != null)
				{
					FieldAndSymbolChanged(this,
						new FieldAndSymbolChangeEventArgs(_selectionOfSymbolsForNewFormula.ConvertAll(input => input.LookupString), e.List, Convert.ToInt32(TxtBoxSpaceBetweenFormulas.Text), false));
				}
				saveSettingToFile("FieldsHistoric", string.Join(",", _selectionOfFieldsForNewFormula.ToArray()));

			}
			// Refreshes the tooltip from the list of the current mode.
			SetLblFieldInfoText();

		}
		private void btnFieldChooser_Click(object sender, RoutedEventArgs e)
		{
			// Dims and blurs the control while the modal chooser is open; DialogWindowClosed
			// undoes both.
			Opacity = 0.5;
			Effect = new BlurEffect();

			// The chooser starts from the field list of the current mode, and
			// FieldChooserFieldsModifed receives its result.
			FieldChooser dialog = new FieldChooser(_editingExistingRequest ? _selectionOfFieldsForExistingFormula : _selectionOfFieldsForNewFormula, FieldChooser.FieldChooserType.Historic);
			dialog.Owner = Window.GetWindow(this);
			dialog.RaiseCustomEvent += FieldChooserFieldsModifed;
			dialog.Closed += DialogWindowClosed;
			dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
			dialog.ShowDialog();
		}

		/// <summary>
		/// Checks run in this order: in edit mode with symbols already listed, rows without access
		/// are dropped and the user is asked to replace the contract; then the ten-symbol cap; then
		/// rows without access are dropped; then lookup strings are built, stored and reported.
		/// </summary>
		private void AddSelectedGridViewItemsToSelectedItemsListbox(bool asOtc)
		{
			var otcString = "";
			if (asOtc)
			{
				// Appended to every lookup string built below, so Symbol "ABC" becomes "ABC/OTC".
				otcString = "/OTC";
			}
			string messageBoxText = "Only one contract can be added/changed on an existing request.\nDo you want to replace the current contract?";
			MessageBoxResult resultMessage;

			// Cast<MetadataElement> relies on the selected rows being MetadataElement, which holds
			// while ItemsSource is a MetadataElement array.
			var items = RadGridViewHistoric.SelectedItems.Cast<MetadataElement>().ToList();
			// An existing request holds one contract, so a non-empty list is cleared, after the
			// user agrees, before the new rows are added.
			if (_selectedSymbolsCollection.Count > 0 && _editingExistingRequest)
			{
				if (items.Any(i => !i.AccessLevel.Access))
				{
					MessageBox.Show("User has no access to following symbol(s): " + string.Join(", ", items.Where(i => !i.AccessLevel.Access).Select(s => s.Symbol)));
					items.RemoveAll(symbol => !symbol.AccessLevel.Access);
				}
				if (items.Count > 0)
				{
					// Answering No leaves the list and the request unchanged.
					resultMessage = MessageBox.Show(messageBoxText, "", MessageBoxButton.YesNo, MessageBoxImage.Hand);
					if (resultMessage == MessageBoxResult.Cancel || resultMessage == MessageBoxResult.No)
					{
						return;
					}
					_selectedSymbolsCollection.Clear();
				}
			}

			// The total after adding must not exceed ten: eight listed plus three selected is
			// refused as a whole, and nothing is added.
			if (_selectedSymbolsCollection.Count() + items.Count() > 10 || items.Count() > 10)
			{
				MessageBox.Show("Only 10 symbols can be added", "", MessageBoxButton.OK, MessageBoxImage.Hand);
				return;
			}

			// In new mode, or in edit mode with an empty list, rows without access are reported
			// and dropped here; on the replace path above they were already removed.
			if (items.Any(i => !i.AccessLevel.Access))
			{
				MessageBox.Show("User has no access to following symbol(s): " + string.Join(", ", items.Where(i => !i.AccessLevel.Access).Select(s => s.Symbol)));
				items.RemoveAll(symbol => !symbol.AccessLevel.Access);
			}

			IEnumerable<SelectedSymbol> listToAdd;
			// Lookup string choice. Static uses Symbol, or PeriodSymbol when Tortatia symbols are
			// on and it is non-empty. Relative uses RelativeSymbol, and falls back to the static
			// form when RelativeSymbol is empty. Empty is tested with == "", so a null value is
			// not treated as empty.
			if (rbStatic.IsChecked != null && rbStatic.IsChecked.Value)
			{
				if (TortatiaSymbols)
				{
					listToAdd = items.ConvertAll(input => new SelectedSymbol(input, (input.PeriodSymbol == "" ? input.Symbol : input.PeriodSymbol) + otcString));
				}
				else
				{
					listToAdd = items.ConvertAll(input => new SelectedSymbol(input, input.Symbol + otcString));
				}
			}
			else
			{
				if (TortatiaSymbols)
				{
					// Example: relative mode with the flag on, an empty RelativeSymbol and
					// PeriodSymbol "P1" gives "P1", or "P1/OTC" when asOtc is true.
					listToAdd = items.ConvertAll(input => new SelectedSymbol(input, 
						input.RelativeSymbol == "" ? ((input.PeriodSymbol == "" ? input.Symbol : input.PeriodSymbol) + otcString)
						: input.RelativeSymbol + otcString));
				}
				else
				{
					listToAdd = items.ConvertAll(input => new SelectedSymbol(input, 
						input.RelativeSymbol == "" ? input.Symbol + otcString 
							: input.RelativeSymbol + otcString));
				}
			}
			// The mode's own selection list is rebuilt from the whole list box: edit mode stores
			// lookup strings, new mode a copy of the objects.
			_selectedSymbolsCollection.AddRange(listToAdd);
			if (_editingExistingRequest)
			{
				_selectionOfSymbolsForExistingFormula = _selectedSymbolsCollection.Select(symbol => symbol.LookupString).ToList();
			}
			else
			{
				_selectionOfSymbolsForNewFormula = _selectedSymbolsCollection.ToList();
			}

			
			RaiseFieldAndSymbolEvent();
			
			
			if (!BtnUpdateExcel.IsEnabled)
			{
				BtnUpdateExcel.IsEnabled = true;
			}
			HideShowSlider();
		}

		/// <summary>
		/// Sends the current mode's symbols, fields and the spacing box value; in edit mode with no
		/// symbols nothing is raised.
		/// </summary>
		public void RaiseFieldAndSymbolEvent()
		{
			if (_editingExistingRequest)
			{
				if (!_selectionOfSymbolsForExistingFormula.Any())
				{
					return;
				}
				if (FieldAndSymbolChanged != null)
				{
					FieldAndSymbolChanged(this,
						new FieldAndSymbolChangeEventArgs(_selectionOfSymbolsForExistingFormula, _selectionOfFieldsForExistingFormula, Convert.ToInt32(TxtBoxSpaceBetweenFormulas.Text), true));
				}
			}
			else
			{
				if (FieldAndSymbolChanged != null)
				{
					FieldAndSymbolChanged(this,
						new FieldAndSymbolChangeEventArgs(_selectionOfSymbolsForNewFormula.ConvertAll(input => input.LookupString), _selectionOfFieldsForNewFormula,
							Convert.ToInt32(TxtBoxSpaceBetweenFormulas.Text),
							false));
				}
			}
		}

		/// <summary>
		/// Change symbol in ListBox to static or relative
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void ContextMenuItemChangeStaticRelative_OnClick(object sender, RoutedEventArgs e)
		{
			// Toggles one entry: a lookup that equals Symbol or PeriodSymbol switches to
			// RelativeSymbol, anything else goes back to the static form. Only the SelectedSymbol
			// changes here; no event is raised and the mode's selection list is not rebuilt.
			SelectedSymbol selectedSymbol = (SelectedSymbol)lstSelectedSymbols.SelectedValue;
			if (selectedSymbol == null)
			{
				return;
			}
			// The entry is matched by its element's Symbol, so the first entry with that Symbol is
			// the one edited.
			SelectedSymbol editTheSelectedSymbol = _selectedSymbolsCollection.First(symbol => symbol.MetadataElement.Symbol == selectedSymbol.MetadataElement.Symbol);
			if (editTheSelectedSymbol.LookupString == editTheSelectedSymbol.MetadataElement.Symbol || editTheSelectedSymbol.LookupString == editTheSelectedSymbol.MetadataElement.PeriodSymbol)
			{
				editTheSelectedSymbol.LookupString = editTheSelectedSymbol.MetadataElement.RelativeSymbol;
			}
			else if (TortatiaSymbols)
			{
				editTheSelectedSymbol.LookupString = editTheSelectedSymbol.MetadataElement.PeriodSymbol == "" ? editTheSelectedSymbol.MetadataElement.Symbol : editTheSelectedSymbol.MetadataElement.PeriodSymbol;
			}
			else
			{
				editTheSelectedSymbol.LookupString = editTheSelectedSymbol.MetadataElement.Symbol;
			}
		}

		/// <summary>
		/// Change all symbols in ListBox to static
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void ContextMenuItemChangeAllStatic_OnClick(object sender, RoutedEventArgs e)
		{
			// Uses the same static form as adding: PeriodSymbol when the flag is on and it is
			// non-empty, else Symbol.
			foreach (SelectedSymbol selectedSymbol in _selectedSymbolsCollection)
			{
				if (TortatiaSymbols)
				{
					selectedSymbol.LookupString = selectedSymbol.MetadataElement.PeriodSymbol == "" ? selectedSymbol.MetadataElement.Symbol : selectedSymbol.MetadataElement.PeriodSymbol;
				}
				else
				{
					selectedSymbol.LookupString = selectedSymbol.MetadataElement.Symbol;
				}
			}
		}

		/// <summary>
		/// Change all symbols in ListBox to relative
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void ContextMenuItemChangeAllRelative_OnClick(object sender, RoutedEventArgs e)
		{
			foreach (SelectedSymbol selectedSymbol in _selectedSymbolsCollection)
			{
				// Every entry takes its RelativeSymbol as it stands, even when that is empty.
				selectedSymbol.LookupString = selectedSymbol.MetadataElement.RelativeSymbol;
			}
		}
		
		/// <summary>
		/// Editing takes the string list again from the symbols left, in the form each one shows now.
		/// </summary>
		private void RemoveItemFromSelectedSymbols(SelectedSymbol selectedSymbol)
		{
			// Null is ignored. The update button is disabled once the mode's list is empty, and
			// the host is told about the remaining symbols either way.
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
					if (FieldAndSymbolChanged != null)
					{
						FieldAndSymbolChanged(this,
							new FieldAndSymbolChangeEventArgs(_selectionOfSymbolsForExistingFormula, _selectionOfFieldsForExistingFormula, Convert.ToInt32(TxtBoxSpaceBetweenFormulas.Text), true));
					}
				}
				else
				{
					// Removal by reference works because the new-request list holds the same
					// SelectedSymbol objects as the list box.
					_selectionOfSymbolsForNewFormula.Remove(selectedSymbol);
					if (_selectionOfSymbolsForNewFormula.Count == 0)
					{
						BtnUpdateExcel.IsEnabled = false;
					}
					if (FieldAndSymbolChanged != null)
					{
						FieldAndSymbolChanged(this,
							new FieldAndSymbolChangeEventArgs(_selectionOfSymbolsForNewFormula.ConvertAll(input => input.LookupString), _selectionOfFieldsForNewFormula, Convert.ToInt32(TxtBoxSpaceBetweenFormulas.Text), false));
					}

				}
				HideShowSlider();

			}
		}

		/// <summary>
		/// Hide the silder if only on symbol is selected.
		/// </summary>
		private void HideShowSlider()
		{
			// Shown only for a new request with two or more symbols; edit mode always collapses
			// it.
			if (!_editingExistingRequest)
			{
				if (_selectionOfSymbolsForNewFormula.Count <= 1)
				{
                    dPanelSlider.Visibility = Visibility.Collapsed;
				}
				else
				{
					dPanelSlider.Visibility = Visibility.Visible;
				}
			}
			else
			{
				dPanelSlider.Visibility = Visibility.Collapsed;
			}
		}

		/// <summary>
		/// Returns to new-request mode and puts every saved new-request value back into the
		/// controls. The flag is cleared first, so any change handlers these assignments trigger
		/// write into the new-request fields, which already hold the same values.
		/// </summary>
		public void NoRequestsSelected()
		{
			BtnUpdateExcel.Content = "Insert";
			RadGridViewHistoric.SelectionMode = SelectionMode.Extended;
			_editingExistingRequest = false;
			if (_selectionOfSymbolsForNewFormula.Count == 0)
			{
				BtnUpdateExcel.IsEnabled = false;
			}
			else
			{
				BtnUpdateExcel.IsEnabled = true;
			}
			UpdateSelectedSymbolsListbox(_selectionOfSymbolsForNewFormula);
			// An empty stored value, as before any choice was made, falls to the default index 0.
			SetComboBoxSortType(_sortTypeForNewFormula);
			SetComboBoxMissingValue(_missingValueModelForNewFormula);
			SetGluedCheckbox(_glueRelativeForNewFormula);
			dtPickerFrom.SelectedDate = _dateTimeFromForNewFormula;
			dtPickerTo.SelectedDate = _dateTimeToForNewFormula;
			HideShowSlider();
			SetLblFieldInfoText();
		}

		/// <summary>
		/// Enters edit mode for a request already in the sheet. The flag is set before the controls
		/// change, so their change handlers leave the new-request values alone. The symbol is
		/// resolved against the grid rows through UpdateSelectedSymbolsListbox.
		/// </summary>
		internal void EditExistingReqeust(string currentSymbol, IEnumerable<string> currentFields, DateTime fromDate, DateTime? toDate, string sortType, string missingValueModel, string glueRelative)
		{
			BtnUpdateExcel.Content = "Update";
			_editingExistingRequest = true;
			RadGridViewHistoric.SelectionMode = SelectionMode.Single;
			_selectionOfSymbolsForExistingFormula = new List<string>{ currentSymbol };
			UpdateSelectedSymbolsListbox(_selectionOfSymbolsForExistingFormula);
			_selectionOfFieldsForExistingFormula = currentFields.ToList();
			dtPickerFrom.SelectedDate = fromDate;
			// The sentinel start date is shown as the "Use contract start" text instead of a date.
			if (fromDate.Equals(new DateTime(1990, 1, 1)))
			{
				dtPickerFrom.DateTimeText = "Use contract start";
			}
			SetComboBoxSortType(sortType);
			SetComboBoxMissingValue(missingValueModel);
			SetGluedCheckbox(glueRelative);
			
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
			SetLblFieldInfoText();
		}

		/// <summary>
		/// Null or empty counts as glued, and the comparison ignores case, so both "Glued" and
		/// "glued" tick the box.
		/// </summary>
		private void SetGluedCheckbox(string glued)
		{
			if (string.IsNullOrEmpty(glued))
			{
				CheBoxGlueRelative.IsChecked = true;
			}
			else if (glued.ToLower() == "glued")
			{
				CheBoxGlueRelative.IsChecked = true;
			}
			else
			{
				CheBoxGlueRelative.IsChecked = false;
			}
		}

		/// <summary>
		/// Rebuilds the list box from lookup strings. Each string is matched to a grid row and
		/// shown in the matching form, tried as RelativeSymbol, then PeriodSymbol, then Symbol,
		/// ignoring case, so "abc" matching Symbol "ABC" shows "ABC". Unmatched strings get a
		/// placeholder element with only Symbol set. Null strings are skipped.
		/// </summary>
		private void UpdateSelectedSymbolsListbox(IEnumerable<string> existingSymbolStrings)
		{
			_selectedSymbolsCollection.Clear();
			foreach (string lookupString in existingSymbolStrings)
			{
				if (lookupString != null)
				{
					MetadataElement md = GetMetadataElement(lookupString.ToUpper());
					if (md != null)
					{
						_selectedSymbolsCollection.Add(new SelectedSymbol(md, md.RelativeSymbol.ToUpper() == lookupString.ToUpper() ? md.RelativeSymbol : (md.PeriodSymbol.ToUpper() == lookupString.ToUpper() ? md.PeriodSymbol : md.Symbol)));
					}
					else
					{
						md = new MetadataElement();
						md.Symbol = lookupString;
						_selectedSymbolsCollection.Add(new SelectedSymbol(md, lookupString));
					}
				}
			}
		}

		private void UpdateSelectedSymbolsListbox(IEnumerable<SelectedSymbol> selectedSymbols)
		{
			_selectedSymbolsCollection.Clear();
			_selectedSymbolsCollection.AddRange(selectedSymbols);
		}

		/// <summary>
		/// Searches only the active rows, not the expired ones, and returns the first whose Symbol,
		/// PeriodSymbol or RelativeSymbol matches. The caller passes an upper-cased string, which
		/// the PeriodSymbol test compares as given.
		/// </summary>
		private MetadataElement GetMetadataElement(string lookupString)
		{
			if (_metadataElements == null)
			{
				return null;
			}
			return _metadataElements.FirstOrDefault(element => element.Symbol.ToUpper() == lookupString.ToUpper() 
			                                                   || element.PeriodSymbol.ToUpper() == lookupString
															   || element.RelativeSymbol.ToUpper() == lookupString.ToUpper());
		}

		/// <summary>
		/// Example: fields Open and Close build "Open ,Close ,", and cutting the last two
		/// characters gives "Selected fields: Open ,Close".
		/// </summary>
		private void SetLblFieldInfoText()
		{
			StringBuilder fields = new StringBuilder();
			List<string> toShow;
			if(_editingExistingRequest)
			{
				toShow = _selectionOfFieldsForExistingFormula;
			}
			else
			{
				toShow = _selectionOfFieldsForNewFormula;
			}
			foreach (string field in toShow)
			{
				fields.Append(field + " ,");
			}
			if (fields.Length > 0)
			{
				BtnFieldChooser.ToolTip = "Selected fields: " + fields.ToString().Substring(0, fields.Length - 2);
			}
			else
			{
				BtnFieldChooser.ToolTip = "Selected fields:" ;
			}
		}

		/// <summary>
		/// Hides helper columns; SearchSource is the column the text search filters on.
		/// </summary>
		public void HideUnwantedColumns() {
			RadGridViewHistoric.Columns["SearchSource"].IsVisible = false;
			RadGridViewHistoric.Columns["MaximumAllowdDayIntervalSizeForTrades"].IsVisible = false;
		}
		/// <summary>
		/// This method will remove all but first symbol on the selectedsymbols after a formula has been inserted.
		/// When a new request has been inserted, the user wants the newly inserted symbol to be a reference,
		/// which means more contract can be added to it. If so, the user now have it in the selected symbols box.
		/// </summary>
		/// <param name="numberOfSymbols"> Number of symbols inserted</param>
		private void RemoveAllButFirstSymbolAfterUpdateButtonClicked(int numberOfSymbols)
		{
			// Removes from the end down to index 1 so the remaining indexes stay valid; a count of
			// 0 or 1 removes nothing.
			for(int i = numberOfSymbols-1; i > 0; i--)
			{
				_selectedSymbolsCollection.RemoveAt(i);
			}
		}

		public IEnumerable<string> GetSelectedSymbols()
		{
			return _selectedSymbolsCollection.Select(symbol => symbol.LookupString).ToList();
		}

		private void DialogWindowClosed(object sender, EventArgs eventArgs)
		{
			// Undoes the dimming and blur set in btnFieldChooser_Click.
			Opacity = 100;
			Effect = null;
		}

		private void btnAdd_Click(object sender, RoutedEventArgs e)
		{
			AddSelectedGridViewItemsToSelectedItemsListbox(false);
		}

		private void btnRemove_Click(object sender, RoutedEventArgs e)
		{
			// Copied to a list first, because each removal changes the list box's SelectedItems.
			List<SelectedSymbol> selectedItems = lstSelectedSymbols.SelectedItems.Cast<SelectedSymbol>().ToList();
			selectedItems.ForEach(RemoveItemFromSelectedSymbols);
		}

		private void MenuItem_OnAddClick(object sender, RoutedEventArgs e)
		{
			AddSelectedGridViewItemsToSelectedItemsListbox(false);
		}

		private void MenuItem_OnOtcClick(object sender, RoutedEventArgs routedEventArgs)
		{
			AddSelectedGridViewItemsToSelectedItemsListbox(true);
		}

		private void lstSelectedSymbols_dblClick(object sender, MouseButtonEventArgs e)
		{
			// Removes the entry that was double-clicked; with no selection the value is null and
			// nothing happens.
			SelectedSymbol selectedSymbol = (SelectedSymbol)((RadListBox)sender).SelectedValue;
			RemoveItemFromSelectedSymbols(selectedSymbol);
		}

		private void ContextMenuItemRemove_OnClick(object sender, RoutedEventArgs e)
		{
			List<SelectedSymbol> selectedItems = lstSelectedSymbols.SelectedItems.Cast<SelectedSymbol>().ToList();
			foreach (SelectedSymbol o in selectedItems)
			{
				RemoveItemFromSelectedSymbols(o);
			}
		}

		/// <summary>
		/// Maps the stored names to indexes: "alldays" is 1, "allweekdays" is 2, and "none",
		/// "skipdays" or any other value is 0. Matching is case-sensitive.
		/// </summary>
		private void SetComboBoxMissingValue(string missingValueModel)
		{
			switch (missingValueModel)
			{
				case "none":
					comboBoxMissingValue.SelectedIndex = 0;
					break;
					case "skipdays":
					comboBoxMissingValue.SelectedIndex = 0;
					break;
				case "alldays":
					comboBoxMissingValue.SelectedIndex = 1;
					break;
				case "allweekdays":
					comboBoxMissingValue.SelectedIndex = 2;
					break;
				default:
					comboBoxMissingValue.SelectedIndex = 0;
					break;
			}
		}

		/// <summary>
		/// "descending" is index 1; "ascending" and any other value, empty included, give index 0.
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
		/// Always returns the new-request list, whichever mode is active.
		/// </summary>
		internal List<string> GetSelectedFields()
		{
			return _selectionOfFieldsForNewFormula;
		}

		internal bool IsContextMenusOpen()
		{
			return lstSelectedSymbols.ContextMenu.IsVisible || RadGridViewHistoric.ContextMenu.IsVisible;
		}

		/// <summary>
		/// Reset and fill in with contract end
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void btnClearToDate_Click(object sender, RoutedEventArgs e)
		{
			// A null to-date leaves ToDate unset in BtnUpdateExcelClick, which stands for contract
			// end.
			dtPickerTo.DateTimeText = "Use contract end";
			dtPickerTo.SelectedDate = null;
		}

		/// <summary>
		/// Reset and fill in with contract start
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void btnClearFromDate_Click(object sender, RoutedEventArgs e)
		{
			// The from-date uses the sentinel date rather than null; BtnUpdateExcelClick also
			// turns a null from-date into that sentinel.
			dtPickerFrom.DateTimeText = "Use contract start";
			dtPickerFrom.SelectedDate = new DateTime(1990, 1, 1);
		}

		/// <summary>
		/// Grid layout is loaded only on the first DataLoaded, when the columns exist; later loads,
		/// such as an ItemsSource swap, only rehide the helper columns and refresh the filter
		/// label.
		/// </summary>
		private void radGridViewHistoric_DataLoaded(object sender, EventArgs e)
		{
			if (!SettingsIsLoaded)
			{
				SettingsIsLoaded = true;
				LoadSettings();
			}
			HideUnwantedColumns();
			_contractPickerFilter.SetLblFilters();
		}

		private void ComBoxmMissingValueChanged(object sender, SelectionChangedEventArgs e)
		{
			if (!_editingExistingRequest)
			{
				// Stores the item's Name, the same value BtnUpdateExcelClick sends.
				_missingValueModelForNewFormula = ((ComboBoxItem)comboBoxMissingValue.SelectedItem).Name;
			}
		}

		private void ComBoxmSortTypeChanged(object sender, SelectionChangedEventArgs e)
		{
			if (!_editingExistingRequest)
			{
				_sortTypeForNewFormula = ((ComboBoxItem)comboBoxSortType.SelectedItem).Name;
			}
		}

		private void CheBoxGlueRelative_Click(object sender, RoutedEventArgs e)
		{
			if (!_editingExistingRequest)
			{
				// Stores capitalised values, while the static and relative buttons store lowercase
				// ones; SetGluedCheckbox ignores case, so both restore the same state.
				_glueRelativeForNewFormula = CheBoxGlueRelative.IsChecked == true ? "Glued" : "None";
			}
		}

		private void dtPickerFromDateSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (!_editingExistingRequest)
			{
				// A cleared picker becomes the sentinel start, and picking the sentinel shows "Use
				// contract start" as the text.
				_dateTimeFromForNewFormula = dtPickerFrom.SelectedDate == null ? new DateTime(1990, 1, 1) : (DateTime)dtPickerFrom.SelectedDate;
				if (_dateTimeFromForNewFormula.Equals(new DateTime(1990, 1, 1)))
				{
					dtPickerFrom.DateTimeText = "Use contract start";
				}
			}
		}

		private void dtPickerToDateSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (!_editingExistingRequest)
			{
				// Null means contract end and is shown as that text.
				_dateTimeToForNewFormula = dtPickerTo.SelectedDate;
				if (_dateTimeToForNewFormula == null)
				{
					dtPickerTo.DateTimeText = "Use contract end";
				}
			}
		}
		/// <summary>
		/// Ticking the box the first time raises RequestExpiredSymbols, and the host answers
		/// through ShowExpiredSymbols; later ticks reuse the cached expired rows. Unticking shows
		/// only the active rows again and leaves the liquidity filter as it is.
		/// </summary>
		private void ChkExpiredSymbols_OnClick(object sender, RoutedEventArgs e)
		{
			if (ChkExpiredSymbols.IsChecked.GetValueOrDefault())
			{
				IsExpiredSymbolsSelected = true;
				if (_expiredMetadataElements == null)
				{
					if (RequestExpiredSymbols != null)
					{
						RequestExpiredSymbols(this, new EventArgs());
					}
				}
				else
				{
					// Active rows come first, then expired ones: 500 active and 200 expired give
					// 700 rows, with the expired ones at indexes 500 to 699.
					MetadataElement[] metadata = new MetadataElement[_metadataElements.Length + _expiredMetadataElements.Length];
					Array.Copy(_metadataElements, metadata, _metadataElements.Length);
					Array.Copy(_expiredMetadataElements, 0, metadata, _metadataElements.Length, _expiredMetadataElements.Length);
					MetaDataCount = metadata.Count();
					RadGridViewHistoric.ItemsSource = metadata;
				}
				// Liquidity is set to all three values whenever expired rows are shown.
				SetLiquidity("high,medium,low");
			}
			else
			{
				IsExpiredSymbolsSelected = false;
				MetaDataCount = _metadataElements.Count();
				RadGridViewHistoric.ItemsSource = _metadataElements;
			}
		}

		public bool IsExpriedSymbolSelected()
		{
			return IsExpiredSymbolsSelected;
		}

		/// <summary>
		/// This will method will be called when expired symbols has been fetched form DLL.
		/// </summary>
		/// <param name="expiredMetadataElements"> The expired metadataelement list that will be added to the visual list</param>
		public void ShowExpiredSymbols(List<MetadataElement> expiredMetadataElements)
		{
			// Marshals onto the UI thread, so the host may call this from a background thread. The
			// expired rows are cached for later ticks, and any exception is swallowed.
			try
			{
				Dispatcher.Invoke(new Action(() =>
				{
					_expiredMetadataElements = expiredMetadataElements.ToArray();
					MetadataElement[] metadata = new MetadataElement[_metadataElements.Length + _expiredMetadataElements.Length];
					Array.Copy(_metadataElements, metadata, _metadataElements.Length);
					Array.Copy(_expiredMetadataElements, 0, metadata, _metadataElements.Length, _expiredMetadataElements.Length);
					MetaDataCount = metadata.Count();
					RadGridViewHistoric.ItemsSource = metadata;
				}));
			}
			catch (Exception e)
			{
			}
		}
		
		/// <summary>
		/// Runs on a timer thread. Stopping first means each restart yields a single search.
		/// </summary>
		private void AutomaticSearchTimerOnElapsed(object sender, ElapsedEventArgs elapsedEventArgs)
		{
			if (Thread.CurrentThread.Name == null)
			{
				Thread.CurrentThread.Name = "AutomaticSearchTimerOnElapsed";
			}
			_automaticSearchTimer.Stop();
			Dispatcher.Invoke(SearchForSymbolsInGridView);
		}

		/// <summary>
		/// Each space-separated word must be contained in SearchSource, ignoring case, and all of
		/// them must match: "brent 24" keeps rows whose SearchSource contains both "brent" and
		/// "24". The previous search filter is removed first so filters do not pile up.
		/// </summary>
		private void SearchForSymbolsInGridView()
		{
			ClearCompositeFilterDescriptor();
			CompositeFilterDescriptor compDes = new CompositeFilterDescriptor();

			string[] paraseSearch = TxtSearch.Text.Split(' ');
			foreach (var strSearch in paraseSearch)
			{
				FilterDescriptor filterDescriptor = new FilterDescriptor("SearchSource",
					FilterOperator.Contains, strSearch, false);
				compDes.FilterDescriptors.Add(filterDescriptor);

				compDes.LogicalOperator = FilterCompositionLogicalOperator.And;
			}
			RadGridViewHistoric.FilterDescriptors.Add(compDes);
		}

		/// <summary>
		/// Removes only composite descriptors, the ones this search adds; other filter descriptors
		/// stay. They are collected first because the collection cannot change while it is being
		/// enumerated.
		/// </summary>
		private void ClearCompositeFilterDescriptor()
		{
			List<IFilterDescriptor> removeList = new List<IFilterDescriptor>();
			foreach (var filterDescriptor in RadGridViewHistoric.FilterDescriptors)
			{
				if (filterDescriptor is CompositeFilterDescriptor)
				{
					removeList.Add(filterDescriptor);
				}
			}

			foreach (var listItem in removeList)
			{
				RadGridViewHistoric.FilterDescriptors.Remove(listItem);
			}
		}

		/// <summary>
		/// Return searches at once, but the timer is still restarted after it, so the same search
		/// runs again 500 ms later; any other key only restarts the timer.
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
			// A third click of a multi-click selects all the search text.
			if (e.ClickCount > 2)
			{
				TxtSearch.SelectAll();
			}
		}

		/// <summary>
		/// Right-clicking a cell's text selects its row so the context menu acts on it. With
		/// exactly one row selected, the menu item at index 1 is enabled only when that row is Otc.
		/// </summary>
		private void RadGridViewHistoric_OnMouseRightButtonDown(object sender, MouseButtonEventArgs e)
		{
			var fElement = e.OriginalSource as FrameworkElement;
			if (fElement is TextBlock)
			{
				GridViewRow row = fElement.ParentOfType<GridViewRow>();
				if (row != null)
				{
					row.IsSelected = true;
				}
			}
			if (RadGridViewHistoric.SelectedItems.Count == 1)
			{
				var selectedSymbol = (MetadataElement) RadGridViewHistoric.SelectedItem;
				if (selectedSymbol.Otc)
				{
					((MenuItem)RadGridViewHistoric.ContextMenu.Items[1]).IsEnabled = true;
				}
				else
				{
					((MenuItem)RadGridViewHistoric.ContextMenu.Items[1]).IsEnabled = false;
				}
			}
		}

		/// <summary>
		/// Reads the configured start value and hooks the mouse handlers once, when the slider is
		/// first loaded.
		/// </summary>
		private void slValue_Loaded(object sender, RoutedEventArgs e)
		{
			if (!_slValueIsLoaded)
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
		/// Reports a changed spacing with the new-request symbols and fields and the edit flag
		/// false. When the value at mouse down was 0, nothing is raised.
		/// </summary>
		private void SlValue_MouseUp(object sender, MouseButtonEventArgs e)
		{
			var newSliderValue = Convert.ToInt32(slValue.Value);

			if (oldSliderValue != 0)
			{
				if (oldSliderValue != newSliderValue)
				{
					FieldAndSymbolChanged(this,
						new FieldAndSymbolChangeEventArgs(_selectionOfSymbolsForNewFormula.ConvertAll(input => input.LookupString),
							_selectionOfFieldsForNewFormula, newSliderValue, false));
				}
			}
		}

		/// <summary>
		/// Same rule for any value change: an old value of 0 is skipped, so the jump from 0 to the
		/// configured start value on load raises nothing.
		/// </summary>
		private void OnSpaceBetweenFormulasChanged(object sender, RoutedPropertyChangedEventArgs<double> sliderValue)
		{
			int oldSliderValue = Convert.ToInt32(sliderValue.OldValue);
			var newSliderValue = Convert.ToInt32(sliderValue.NewValue);

			if (oldSliderValue != 0)
			{
				if (oldSliderValue != newSliderValue)
				{
					FieldAndSymbolChanged(this,
						new FieldAndSymbolChangeEventArgs(_selectionOfSymbolsForNewFormula.ConvertAll(input => input.LookupString),
							_selectionOfFieldsForNewFormula, newSliderValue, false));
				}
			}
		}

		private void FilterPickerChangeEvent(object sender, EventArgs eventArgs)
		{
			// Starts the blinkAnimation storyboard, if that resource is found, when a picker
			// filter changes while search text is present.
			if(TxtSearch.Text != "")
			{
				(TryFindResource("blinkAnimation") as Storyboard)?.Begin();
			}
		}

		private void btnClearSearch_Click(object sender, RoutedEventArgs e)
		{
			// Clearing the text restarts the timer, so the search filter is rebuilt 500 ms later.
			TxtSearch.Text = "";
			_automaticSearchTimer.Stop();
			_automaticSearchTimer.Start();
		}

		private void ContextMenuItemCopyToClipBoard_OnClick(object sender, RoutedEventArgs e)
		{
			try
			{
				string toClip = "";
				// Lookup strings are joined with new lines and no trailing one; an empty list puts
				// an empty string on the clipboard.
				for (int i = 0; i < _selectedSymbolsCollection.Count; i++)
				{
					if (i == _selectedSymbolsCollection.Count - 1)
					{
						toClip += _selectedSymbolsCollection[i].LookupString;
					}
					else
					{
						toClip += _selectedSymbolsCollection[i].LookupString + Environment.NewLine;
					}
				}
				Clipboard.SetText(toClip);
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
				// Deleting the saved layout means the next start uses the defaults until
				// SaveSettings writes a new file; deletion errors are ignored.
				File.Delete(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\Tortatia\\SOLRIMEX\\HistoricGridviewSettingsV2.dat");
			}
			catch (Exception exception)
			{
			}

			SetDefaultGridSettings();
			ClearColumnsFilter();
		}

		/// <summary>
		/// Static mode turns glue off; in new mode it also stores "none" for the next new request.
		/// </summary>
		private void ButtonStatic_OnClick(object sender, RoutedEventArgs e)
		{
			if (!_editingExistingRequest)
			{
				_glueRelativeForNewFormula = "none";
			}
			CheBoxGlueRelative.IsChecked = false;
		}

		/// <summary>
		/// Relative mode turns glue on; in new mode it also stores "glued".
		/// </summary>
		private void ButtonRelative_OnClick(object sender, RoutedEventArgs e)
		{
			if (!_editingExistingRequest)
			{
				_glueRelativeForNewFormula = "glued";
			}
			CheBoxGlueRelative.IsChecked = true;
		}
	}
	
}
