/*
 * Observable collection that keeps at most one SelectedSymbol per LookupString, using a
 * string-keyed dictionary as its duplicate index. Every add path, whether the constructors,
 * AddRange, InsertItem or Reset, checks the dictionary before storing an item. Items that are not
 * SelectedSymbol are never added. The remove paths delete the matching key so the dictionary and
 * the items stay in step. The range methods change the inner Items list directly and then raise a
 * single Reset notification instead of one event per item.
 */
using ContractPickerWpf.Windows;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace ContractPickerWpf.GuiCollections
{
    public class SmartCollection<T>:ObservableCollection<T>
    {
        /// <summary>
        /// Each key is the LookupString of a held item. The value is always true, so only key
        /// presence matters. Replacing this dictionary from outside breaks that sync.
        /// </summary>
        public Dictionary<string, bool> DictionaryLookupName { get; set; }

        public SmartCollection():base()
        {
            DictionaryLookupName = new Dictionary<string, bool>();
        }

        public SmartCollection(IEnumerable<T> collection)
            : base()
        {
            DictionaryLookupName = new Dictionary<string, bool>();
            // Runs AddRange, so duplicates in the source are dropped and one Reset event is
            // raised.
            AddRange(collection);
        }

        public SmartCollection(List<T> list)
            : base()
        {
            DictionaryLookupName = new Dictionary<string, bool>();
            AddRange(list);
        }

        public void AddRange(IEnumerable<T> range)
        {
            foreach (T item in range)
            {
                // Items whose cast fails are skipped and are not stored.
                var selectedSymbol = item as SelectedSymbol;

                if (selectedSymbol != null)
                {
                    // For example, with two symbols that both have LookupString "X", the first is
                    // stored and the second is dropped, because its key is already present.
                    if (!DictionaryLookupName.ContainsKey(selectedSymbol.LookupString))
                    {
                        DictionaryLookupName.Add(selectedSymbol.LookupString, true);
                        Items.Add(item);
                    }
                }

            }
            // Items was changed without per-item events, so Count, the indexer and a Reset are
            // reported by hand to update bound views.
            this.OnPropertyChanged(new PropertyChangedEventArgs("Count"));
            this.OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            this.OnCollectionChanged(new System.Collections.Specialized.NotifyCollectionChangedEventArgs(System.Collections.Specialized.NotifyCollectionChangedAction.Reset));
        }

        protected override void ClearItems()
        {
            // Clears the index together with the items, so that cleared symbols can be added
            // again.
            DictionaryLookupName.Clear();
            base.ClearItems();
        }

        /// <summary>
        /// Single inserts, such as Add, get here. A duplicate or a non-SelectedSymbol item is
        /// ignored without any error and raises no event.
        /// </summary>
        protected override void InsertItem(int index, T item)
        {
            var selectedSymbol = item as SelectedSymbol;
            if (selectedSymbol != null)
            {
                if (!DictionaryLookupName.ContainsKey(selectedSymbol.LookupString))
                {
                    if (!DictionaryLookupName.ContainsKey(selectedSymbol.LookupString))
                    {
                        DictionaryLookupName.Add(selectedSymbol.LookupString, true);
                        base.InsertItem(index, item);
                    }
                }
            }
        }

        public void RemoveRange(IEnumerable<T> range)
        {
            foreach (T item in range)
            {
                var selectedSymbol = item as SelectedSymbol;
                if (selectedSymbol != null)
                {
                    // The key is removed even if the item is not in the list, and Items.Remove
                    // returns false for an absent item.
                    DictionaryLookupName.Remove(selectedSymbol.LookupString);
                }
                Items.Remove(item);
            }
            this.OnPropertyChanged(new PropertyChangedEventArgs("Count"));
            this.OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            this.OnCollectionChanged(new System.Collections.Specialized.NotifyCollectionChangedEventArgs(System.Collections.Specialized.NotifyCollectionChangedAction.Reset));
        }

        protected override void RemoveItem(int index)
        {
            // The item is read before base removal because its key is needed afterwards.
            var selectedSymbol = Items[index] as SelectedSymbol;
            if (selectedSymbol != null)
            {
                DictionaryLookupName.Remove(selectedSymbol.LookupString);
            }
            base.RemoveItem(index);
        }

        /// <summary>
        /// Empties both stores without events and then refills them through AddRange, so listeners
        /// see exactly one Reset.
        /// </summary>
        public void Reset(IEnumerable<T> range)
        {
            Items.Clear();
            DictionaryLookupName.Clear();
            AddRange(range);
        }
    }
}
