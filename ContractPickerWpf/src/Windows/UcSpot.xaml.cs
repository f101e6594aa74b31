using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using IDataAccessLayer.Metadata;

namespace ContractPickerWpf.Windows
{
    /// <summary>
    /// The spot tab: series picked from the spot catalogue, with the fields, dates, denomination
    /// and sort order they are requested with. Each series becomes one spot formula.
    /// </summary>
    public partial class UcSpot : UserControl
    {
        private const int SpaceBetweenFormulas = 1;

        private readonly ObservableCollection<SelectedSymbol> _selectedSymbolsCollection = new ObservableCollection<SelectedSymbol>();
        private List<SpotMetadataElement> _metadataElements = new List<SpotMetadataElement>();
        private bool _editingExistingRequest;
        /// <summary>
        /// Puts the new formula's input back once an existing formula is no longer edited.
        /// </summary>
        private Action _restoreNewFormula;

        public event EventHandler<UpdateExcelSpotDataEventArgs> UpdateExcelButtonClicked;
        public event EventHandler<FieldAndSymbolChangeEventArgs> FieldAndSymbolChanged;

        public UcSpot()
        {
            InitializeComponent();
            lstSelectedSymbols.ItemsSource = _selectedSymbolsCollection;
            dtPickerFrom.SelectedDate = DateTime.Now.AddYears(-1);
        }

        public void SetMetadata(List<SpotMetadataElement> metadataElements)
        {
            _metadataElements = metadataElements;
            DataGridSpot.ItemsSource = metadataElements;
            TxtSearch_TextChanged(this, null);
        }

        /// <summary>
        /// Keeps the rows whose SearchSource holds every word typed, in any case.
        /// </summary>
        private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (DataGridSpot.ItemsSource == null)
            {
                return;
            }
            var words = TxtSearch.Text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            DataGridSpot.Items.Filter = item => words.All(word => (((SpotMetadataElement)item).SearchSource ?? "").IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        private void DataGridSpot_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var spots = DataGridSpot.SelectedItems.Cast<SpotMetadataElement>().ToList();
            if (!spots.Any())
            {
                return;
            }
            // An existing formula holds one spot, so a new pick replaces it.
            if (_editingExistingRequest)
            {
                _selectedSymbolsCollection.Clear();
                spots = spots.Take(1).ToList();
            }
            foreach (var spot in spots.Where(spot => _selectedSymbolsCollection.All(symbol => symbol.LookupString != spot.SpotName)))
            {
                _selectedSymbolsCollection.Add(new SelectedSymbol(spot, spot.SpotName));
            }
            comboBoxDenomination.ItemsSource = (spots[0].AvailableCurrencies ?? "").Split(',').Select(currency => currency.Trim()).Where(currency => currency != "").ToList();
            if (string.IsNullOrEmpty(comboBoxDenomination.Text))
            {
                comboBoxDenomination.Text = spots[0].DefaultCurrency;
            }
            RaiseFieldAndSymbolEvent();
        }

        private void lstSelectedSymbols_dblClick(object sender, MouseButtonEventArgs e)
        {
            if (lstSelectedSymbols.SelectedItem is SelectedSymbol selectedSymbol)
            {
                _selectedSymbolsCollection.Remove(selectedSymbol);
                RaiseFieldAndSymbolEvent();
            }
        }

        private void Input_Changed(object sender, RoutedEventArgs e)
        {
            RaiseFieldAndSymbolEvent();
        }

        /// <summary>
        /// After an insert the tab edits the formula it wrote, with its first spot, and the new
        /// formula it leaves has no spots, as on the quote tab.
        /// </summary>
        private void BtnUpdateExcelClick(object sender, RoutedEventArgs e)
        {
            var input = ReadInput();
            UpdateExcelButtonClicked?.Invoke(this, input);
            if (!input.UpdateExistingRequest)
            {
                var spot = input.ListOfSymbolData[0];
                _selectedSymbolsCollection.Clear();
                EditExistingReqeust(spot.Symbol, spot.Fields, input.FromDate, input.ToDate, input.SortType, spot.Denomination);
            }
        }

        /// <summary>
        /// Tells the listeners how many spots and fields the formula has now.
        /// </summary>
        public void RaiseFieldAndSymbolEvent()
        {
            BtnUpdateExcel.IsEnabled = _selectedSymbolsCollection.Any();
            FieldAndSymbolChanged?.Invoke(this, new FieldAndSymbolChangeEventArgs(GetSelectedSymbols(), GetSelectedFields(),
                _editingExistingRequest ? 0 : SpaceBetweenFormulas, _editingExistingRequest));
        }

        /// <summary>
        /// A missing From date is sent as 1 Jan 1990, the start of the series; a missing To date
        /// leaves the range open.
        /// </summary>
        private UpdateExcelSpotDataEventArgs ReadInput()
        {
            var input = new UpdateExcelSpotDataEventArgs
            {
                UpdateExistingRequest = _editingExistingRequest,
                FromDate = dtPickerFrom.SelectedDate ?? new DateTime(1990, 1, 1),
                ToDate = dtPickerTo.SelectedDate,
                SortType = ((ComboBoxItem)comboBoxSortType.SelectedItem).Name,
                SpaceBetweenFormulas = SpaceBetweenFormulas
            };
            input.ListOfSymbolData.AddRange(_selectedSymbolsCollection.Select(symbol => new SymbolSpecificData
            {
                Symbol = symbol.LookupString,
                Denomination = comboBoxDenomination.Text,
                Fields = GetSelectedFields()
            }));
            return input;
        }

        private void ShowInput(IEnumerable<SelectedSymbol> symbols, string fields, DateTime? fromDate, DateTime? toDate, int sortTypeIndex, string denomination)
        {
            _selectedSymbolsCollection.Clear();
            foreach (var symbol in symbols)
            {
                _selectedSymbolsCollection.Add(symbol);
            }
            TxtFields.Text = fields;
            dtPickerFrom.SelectedDate = fromDate;
            dtPickerTo.SelectedDate = toDate;
            comboBoxSortType.SelectedIndex = sortTypeIndex;
            comboBoxDenomination.Text = denomination;
            RaiseFieldAndSymbolEvent();
        }

        public IEnumerable<string> GetSelectedSymbols()
        {
            return _selectedSymbolsCollection.Select(symbol => symbol.LookupString).ToList();
        }

        internal List<string> GetSelectedFields()
        {
            return TxtFields.Text.Split(',').Select(field => field.Trim()).Where(field => field != "").ToList();
        }

        /// <summary>
        /// Shows an existing formula for update. A spot name missing from the catalogue is still
        /// shown under the name the formula has.
        /// </summary>
        internal void EditExistingReqeust(string spotName, IEnumerable<string> fields, DateTime fromDate, DateTime? toDate, string sortType, string denomination)
        {
            if (!_editingExistingRequest)
            {
                var symbols = _selectedSymbolsCollection.ToList();
                var newFields = TxtFields.Text;
                var newFromDate = dtPickerFrom.SelectedDate;
                var newToDate = dtPickerTo.SelectedDate;
                var newSortTypeIndex = comboBoxSortType.SelectedIndex;
                var newDenomination = comboBoxDenomination.Text;
                _restoreNewFormula = () => ShowInput(symbols, newFields, newFromDate, newToDate, newSortTypeIndex, newDenomination);
            }
            _editingExistingRequest = true;
            BtnUpdateExcel.Content = "Update";
            var spot = _metadataElements.FirstOrDefault(element => string.Equals(element.SpotName, spotName, StringComparison.OrdinalIgnoreCase))
                       ?? new SpotMetadataElement { SpotName = spotName };
            ShowInput(new[] { new SelectedSymbol(spot, spot.SpotName) }, string.Join(",", fields), fromDate, toDate, sortType == "descending" ? 1 : 0, denomination);
        }

        public void NoRequestsSelected()
        {
            BtnUpdateExcel.Content = "Insert";
            if (_editingExistingRequest)
            {
                _editingExistingRequest = false;
                _restoreNewFormula();
            }
        }
    }
}
