/*
 * Defines the payloads that windows pass to their subscribers, a dual-list dialog for choosing
 * fields, and a drag-and-drop behavior that reports completed drops. The FieldChooser constructor
 * builds a key-to-display-name dictionary for the chosen type, then fills the chosen list from the
 * caller's names and the available list from whatever remains. From then on, each action moves
 * Field instances between the two observable collections, which the list boxes show. Save sends
 * the chosen display names through RaiseCustomEvent and then closes the window. Save stays enabled
 * only while the chosen list is non-empty.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using ContractPickerWpf.Requests;
using Telerik.Windows.Controls;
using Telerik.Windows.DragDrop.Behaviors;

namespace ContractPickerWpf.Windows
{
    /// <summary>
    /// Carries the symbols and fields for writing formulas, plus spacing and whether an existing
    /// formula is being updated.
    /// </summary>
    public class FieldAndSymbolChangeEventArgs : EventArgs
    {
        private readonly IEnumerable<string> _symbols;
        private readonly IEnumerable<string> _fields;
        private readonly bool _existingFormula;
        private readonly int _spaceBetweenFormulas;

        /// <summary>
        /// The constructor takes spaceBetweenFormulas before existingFormula, which is the reverse
        /// of the field order, so positional callers must follow this signature.
        /// </summary>
        public FieldAndSymbolChangeEventArgs(IEnumerable<string> symbols, IEnumerable<string> fields,
            int spaceBetweenFormulas,
            bool existingFormula)
        {
            // Both sequences are stored as passed. If a deferred LINQ query is passed, it runs
            // again each time a subscriber enumerates it.
            this._symbols = symbols;
            this._fields = fields;
            this._existingFormula = existingFormula;
            this._spaceBetweenFormulas = spaceBetweenFormulas;
        }

        public IEnumerable<string> Symbols
        {
            get { return this._symbols; }
        }

        public IEnumerable<string> Fields
        {
            get { return this._fields; }
        }

        public int spaceBetweenFormulas
        {
            get { return this._spaceBetweenFormulas; }
        }

        public bool ExistingFormula
        {
            get { return this._existingFormula; }
        }
    }

    /// <summary>
    /// Same role as FieldAndSymbolChangeEventArgs, but each SymbolMetadata carries its own fields.
    /// </summary>
    public class FundaFieldAndSymbolChangeEventArgs : EventArgs
    {
        private readonly List<SymbolMetadata> _symbolWithFields;
        private readonly bool _existingFormula;
        private readonly int _spaceBetweenFormulas;

        /// <summary>
        /// As in FieldAndSymbolChangeEventArgs, the spacing argument comes before the
        /// existing-formula flag.
        /// </summary>
        public FundaFieldAndSymbolChangeEventArgs(List<SymbolMetadata> symbolWithFields, int spaceBetweenFormulas,
            bool existingFormula)
        {
            // The list reference is stored, not copied, so anything the sender adds to it after
            // raising the event is visible to subscribers.
            this._symbolWithFields = symbolWithFields;
            this._existingFormula = existingFormula;
            this._spaceBetweenFormulas = spaceBetweenFormulas;
        }

        public List<SymbolMetadata> SymbolWithFields
        {
            get { return this._symbolWithFields; }
        }

        public int spaceBetweenFormulas
        {
            get { return this._spaceBetweenFormulas; }
        }

        public bool ExistingFormula
        {
            get { return this._existingFormula; }
        }
    }

    /// <summary>
    /// Carries one flag that is fixed at construction and read through Blur.
    /// </summary>
    public class BlurEventArgs : EventArgs
    {
        private readonly bool _blur;

        public BlurEventArgs(bool blur)
        {
            this._blur = blur;
        }

        public bool Blur
        {
            get { return this._blur; }
        }
    }


    /// <summary>
    /// The list boxes show FieldName through DisplayMemberPath. The class does not override Equals,
    /// so collection Remove calls in FieldChooser match by instance, not by name.
    /// </summary>
    public class Field
    {
        public string FieldName { get; set; }

        public Field(string field)
        {
            this.FieldName = field;
        }
    }

    /// <summary>
    /// Delivers the chosen display names, in list order, to RaiseCustomEvent subscribers when the
    /// dialog is saved.
    /// </summary>
    public class CustomEventArgs : System.EventArgs
    {
        private readonly List<string> _chosenFields;

        /// <summary>
        /// The list is kept by reference, and subscribers read it through the List property.
        /// </summary>
        public CustomEventArgs(List<string> chosenFieldslist)
        {
            this._chosenFields = chosenFieldslist;
        }

        public List<string> List
        {
            get { return this._chosenFields; }
        }
    }

    public partial class FieldChooser
    {
        public event EventHandler<CustomEventArgs> RaiseCustomEvent;

        /// <summary>
        /// The constructor binds these instances as ItemsSource and hooks CollectionChanged on the
        /// chosen one, so later edits must change their contents rather than assign new
        /// collections.
        /// </summary>
        public ObservableCollection<Field> AvailableFieldsCollection = new ObservableCollection<Field>();
        public ObservableCollection<Field> ChosenFieldsCollection = new ObservableCollection<Field>();
        /// <summary>
        /// A copy of the caller's list, so later changes to that list do not affect the dialog.
        /// </summary>
        private readonly List<string> _inputFields;

        public enum FieldChooserType
        {
            Quote,
            Historic,
            Trade,
            Funda
        }

        /// <summary>
        /// This is set once in the constructor. It decides which dictionary entries exist and
        /// whether Remove All puts Date back.
        /// </summary>
        private FieldChooserType currentFieldChooserType;

        /// <summary>
        /// Maps a lower-case key to the display name shown and returned; the set depends on the
        /// chooser type.
        /// </summary>
        private readonly Dictionary<string, string> _availableFieldsDictionary;

        public FieldChooser(List<string> inputFields, FieldChooserType fieldChooserType)
        {
            InitializeComponent();
            // Subscribed before the collection is filled, so Save is enabled from the start only
            // if an input field matched.
            ChosenFieldsCollection.CollectionChanged += ChosenFieldsCollection_CollectionChanged;
            // ToList throws if inputFields is null. Copying here means the caller's list can
            // change after construction without affecting the dialog.
            _inputFields = inputFields.ToList();
            _availableFieldsDictionary = new Dictionary<string, string>();

            this.currentFieldChooserType = fieldChooserType;

            // Order matters: chosen fields are resolved through the dictionary, then available
            // fields exclude whatever was chosen.
            FillAvailableFieldsDictionary();
            FillChosenFieldCollection();
            FillAvailableFieldsCollection();

            // The list boxes are bound only after both collections are filled. Because the
            // collections are observable, every later Add, Remove and Clear shows up at once.
            rlbAvailableFields.ItemsSource = AvailableFieldsCollection;
            rlbAvailableFields.DisplayMemberPath = "FieldName";

            rlbChosenFiels.ItemsSource = ChosenFieldsCollection;
            rlbChosenFiels.DisplayMemberPath = "FieldName";
        }

        /// <summary>
        /// Every change re-checks the count. For example, double-clicking the last remaining
        /// non-mandatory field back to the available list takes the count to 0 and disables Save,
        /// and a Clear raises a reset with the same effect.
        /// </summary>
        private void ChosenFieldsCollection_CollectionChanged(object sender,
            System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (ChosenFieldsCollection.Count == 0)
            {
                btn_Save.IsEnabled = false;
            }
            else
            {
                btn_Save.IsEnabled = true;
            }
        }

        /// <summary>
        /// Funda adds no entries, so that type shows empty lists and any input fields are dropped.
        /// </summary>
        private void FillAvailableFieldsDictionary()
        {
            // Dictionary.Add throws on a repeated key, so each key must be unique within its case.
            // A type without a case, such as Funda, leaves the dictionary empty.
            switch (currentFieldChooserType)
            {
                case FieldChooserType.Quote:
                    // Keys are lower-case because FillChosenFieldCollection looks up each input
                    // name with ToLower. Only the values are shown and returned.
                    this._availableFieldsDictionary.Add("contractname", "ContractName");
                    this._availableFieldsDictionary.Add("description", "Description");
                    this._availableFieldsDictionary.Add("deliveryarea", "DeliveryArea");
                    this._availableFieldsDictionary.Add("bid", "Bid");
                    this._availableFieldsDictionary.Add("bidsize", "BidSize");
                    this._availableFieldsDictionary.Add("bidflow", "BidFlow");
                    this._availableFieldsDictionary.Add("ask", "Ask");
                    this._availableFieldsDictionary.Add("asksize", "AskSize");
                    this._availableFieldsDictionary.Add("askflow", "AskFlow");
                    this._availableFieldsDictionary.Add("bidaskspread", "BidAskSpread");
                    this._availableFieldsDictionary.Add("open", "Open");
                    this._availableFieldsDictionary.Add("high", "High");
                    this._availableFieldsDictionary.Add("low", "Low");
                    this._availableFieldsDictionary.Add("last", "Last");
                    this._availableFieldsDictionary.Add("lastvol", "LastVol");
                    this._availableFieldsDictionary.Add("accvol", "AccVol");
                    this._availableFieldsDictionary.Add("lastflow", "LastFlow");
                    this._availableFieldsDictionary.Add("change", "Change");
                    this._availableFieldsDictionary.Add("changepercent", "ChangePercent");
                    this._availableFieldsDictionary.Add("prevclose", "PrevClose");
                    this._availableFieldsDictionary.Add("settlement", "Settlement");
                    this._availableFieldsDictionary.Add("currency", "Currency");
                    this._availableFieldsDictionary.Add("denomination", "Denomination");
                    this._availableFieldsDictionary.Add("openinterest", "OpenInterest");
                    this._availableFieldsDictionary.Add("updatetime", "UpdateTime");
                    this._availableFieldsDictionary.Add("status", "Status");
                    this._availableFieldsDictionary.Add("tickersymbol", "TickerSymbol");
                    // The key and display name differ here, so matching goes by key while the
                    // shown and saved name is TortatiaSymbol.
                    this._availableFieldsDictionary.Add("montelsymbol", "TortatiaSymbol");
                    break;
                case FieldChooserType.Historic:
                    // Historic reuses some of the Quote keys, such as open and settlement, and
                    // adds Close, Volume, Date and RelativeFrontValue.
                    this._availableFieldsDictionary.Add("open", "Open");
                    this._availableFieldsDictionary.Add("high", "High");
                    this._availableFieldsDictionary.Add("low", "Low");
                    this._availableFieldsDictionary.Add("settlement", "Settlement");
                    this._availableFieldsDictionary.Add("close", "Close");
                    this._availableFieldsDictionary.Add("volume", "Volume");
                    this._availableFieldsDictionary.Add("openinterest", "OpenInterest");
                    this._availableFieldsDictionary.Add("date", "Date");
                    this._availableFieldsDictionary.Add("contractname", "ContractName");
                    this._availableFieldsDictionary.Add("relativefrontvalue", "RelativeFrontValue");
                    break;
                case FieldChooserType.Trade:
                    // Trade includes TradingTime, TradeID and LatestModified, which the remove
                    // handlers refuse to move out of the chosen list.
                    this._availableFieldsDictionary.Add("price", "Price");
                    this._availableFieldsDictionary.Add("volume", "Volume");
                    this._availableFieldsDictionary.Add("tradingtime", "TradingTime");
                    this._availableFieldsDictionary.Add("contractname", "ContractName");
                    this._availableFieldsDictionary.Add("tradeid", "TradeID");
                    this._availableFieldsDictionary.Add("tradetype", "TradeType");
                    this._availableFieldsDictionary.Add("latestmodified", "LatestModified");
                    break;
            }
        }

        private void FillChosenFieldCollection()
        {
            // Input is matched case-insensitively through ToLower; unknown names are skipped, and
            // duplicates are added twice.
            foreach (var s in _inputFields)
            {
                // For example, input ["BID", "foo", "bid"] yields ContainsKey("bid") true twice
                // and "foo" false, so the chosen list holds Bid twice and foo is dropped. A null
                // entry would throw at ToLower.
                if (this._availableFieldsDictionary.ContainsKey(s.ToLower()))
                {
                    var value = this._availableFieldsDictionary[s.ToLower()];
                    ChosenFieldsCollection.Add(new Field(value));
                }
            }
        }

        private void FillAvailableFieldsCollection()
        {
            // Entries come out in the dictionary's enumeration order, which is the order the
            // available list shows.
            foreach (var field in this._availableFieldsDictionary)
            {
                // Keeps a field out of the available list once it is chosen, so no name appears in
                // both lists.
                if (ChosenFieldsCollection.All(item => item.FieldName != field.Value))
                {
                    AvailableFieldsCollection.Add(new Field(field.Value));
                }
            }
        }

        private void Btn_SaveClick(object sender, RoutedEventArgs e)
        {
            // Returns display names such as "Bid", not the lower-case keys, and in the order the
            // user arranged them.
            var chosenFieldsList = ChosenFieldsCollection.Select(field => field.FieldName).ToList();
            // The null check means a dialog without subscribers still closes on Save, just without
            // reporting anything.
            if (this.RaiseCustomEvent != null)
            {
                this.RaiseCustomEvent(this, new CustomEventArgs(chosenFieldsList));
            }

            this.Close();
        }

        private void Btn_CancelClick(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void RlbAvailableFields_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // The cast requires the handler to be attached only to a RadListBox, and assumes
            // SelectedValue is the bound Field item itself.
            var radListBox = (RadListBox)sender;

            if (radListBox.SelectedValue != null)
            {
                var item = (Field)radListBox.SelectedValue;
                lblMessage.Content = "";
                // The same instance is moved, not copied, so a later Remove on the chosen list
                // finds it by reference.
                ChosenFieldsCollection.Add(item);
                AvailableFieldsCollection.Remove(item);
            }
        }

        private void RlbChosenFiels_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var radListBox = (RadListBox)sender;

            if (radListBox.SelectedValue != null)
            {
                // The check compares display names, so it blocks these names whichever chooser
                // type is open.
                var item = (Field)radListBox.SelectedValue;
                // These fields cannot be removed by double-click; Date is needed for Historic and
                // TradingTime, TradeID and LatestModified for Trade.
                if (item.FieldName == "Date" || item.FieldName == "TradingTime" || item.FieldName == "TradeID" ||
                    item.FieldName == "LatestModified" || item.FieldName == "Rectime")
                {
                    lblMessage.Content = "Field is mandatory";
                    return;
                }

                lblMessage.Content = "";
                ChosenFieldsCollection.Remove(item);
                AvailableFieldsCollection.Add(item);
            }
        }

        /// <summary>
        /// Each Add raises CollectionChanged, so Save becomes enabled as soon as the first field is
        /// added. With an empty dictionary, as for Funda, both lists end up empty and Save stays
        /// disabled.
        /// </summary>
        private void btn_addAll_Click(object sender, RoutedEventArgs e)
        {
            // Both lists are rebuilt from the dictionary, which drops any duplicate chosen entries
            // and restores dictionary order.
            ChosenFieldsCollection.Clear();
            AvailableFieldsCollection.Clear();

            foreach (var field in this._availableFieldsDictionary)
            {
                ChosenFieldsCollection.Add(new Field(field.Value));
            }
        }

        /// <summary>
        /// Unlike the single-item remove paths, this moves TradingTime, TradeID and LatestModified
        /// back to the available list for Trade, because only Date gets special handling here.
        /// </summary>
        private void btn_RemoveAll_Click(object sender, RoutedEventArgs e)
        {
            ChosenFieldsCollection.Clear();
            // Date is added back only for Historic, and Date is never left in the available list
            // for any type.
            if (this.currentFieldChooserType == FieldChooserType.Historic)
            {
                // A new Date instance is created, which is fine because it is never matched
                // against an instance in the available list.
                ChosenFieldsCollection.Add(new Field("Date"));
            }

            AvailableFieldsCollection.Clear();
            foreach (var field in this._availableFieldsDictionary)
            {
                if (field.Value != "Date")
                {
                    AvailableFieldsCollection.Add(new Field(field.Value));
                }
            }
        }

        private void btn_addSingle_Click(object sender, RoutedEventArgs e)
        {
            // This reads the named list directly rather than the event sender. SelectedValue is
            // null when nothing is selected, and the null check below makes the click do nothing
            // in that case.
            var item = (Field)rlbAvailableFields.SelectedValue;

            if (item != null)
            {
                lblMessage.Content = "";
                ChosenFieldsCollection.Add(item);
                AvailableFieldsCollection.Remove(item);
            }
        }

        /// <summary>
        /// Blocks the same mandatory fields as the double-click path.
        /// </summary>
        private void btn_removeSingle_Click(object sender, RoutedEventArgs e)
        {
            // The message here differs in wording from the double-click path, but the set of
            // blocked names is the same.
            var item = (Field)rlbChosenFiels.SelectedValue;
            if (item != null)
            {
                if (item.FieldName == "Date" || item.FieldName == "TradingTime" || item.FieldName == "TradeID" ||
                    item.FieldName == "LatestModified" || item.FieldName == "Rectime")
                {
                    lblMessage.Content = "Field is mandatory and cannot be removed";
                    return;
                }

                lblMessage.Content = "";
                ChosenFieldsCollection.Remove(item);
                AvailableFieldsCollection.Add(item);
            }
        }
    }

    /// <summary>
    /// The two symbol lists start empty rather than null, so handlers can enumerate them without
    /// checks unless a caller assigns null. FromDate is DateTime.MinValue unless it is set, while
    /// ToDate and ForecastLength may be left null.
    /// </summary>
    public class UpdateExcelFundaDataEventArgs : EventArgs
    {
        public List<SymbolMetadata> FundaSymbols = new List<SymbolMetadata>();
        public List<SymbolMetadata> ForecastSymbols = new List<SymbolMetadata>();
        public bool UpdateExistingRequest { get; set; }
        public DateTime FromDate { get; set; }
        public DateTime? ToDate { get; set; }
        public string SortType { get; set; }

        public int SpaceBetweenFormulas { get; set; }
        public int? ForecastLength { get; set; }
    }

    /// <summary>
    /// Extends the Telerik list box drag-drop behavior only to announce each completed drop.
    /// </summary>
    public class FundaListBoxDragDropBehavior : ListBoxDragDropBehavior
    {
        /// <summary>
        /// Raised after the base drop has run, so handlers see the list after the move.
        /// </summary>
        public EventHandler DropEvent;

        public override void Drop(DragDropState state)
        {
            // The base drop runs first, so by the time DropEvent fires the dragged items are
            // already in their new position. If the base call throws, no event is raised.
            base.Drop(state);
            DropEvent?.Invoke(this, new EventArgs());
        }
    }
}
