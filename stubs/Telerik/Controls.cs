// Compile stand-in for the Telerik UI for WPF controls (namespace Telerik.Windows.Controls) that the
// contract picker uses; no package registry serves that library. Each control derives from the
// nearest WPF control and adds only the members the picker calls. The grid keeps its columns,
// descriptors, items and selection as plain collections; it fills, sorts and draws nothing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using Telerik.Windows.Controls.GridView;
using Telerik.Windows.Data;
using Telerik.Windows.DragDrop.Behaviors;

[assembly: XmlnsDefinition("http://schemas.telerik.com/2008/xaml/presentation", "Telerik.Windows.Controls")]

namespace Telerik.Windows.Controls
{
    public class RadGridView : Control
    {
        public GridViewColumnCollection Columns { get; } = new GridViewColumnCollection();
        public FilterDescriptorCollection FilterDescriptors { get; } = new FilterDescriptorCollection();
        public GroupDescriptorCollection GroupDescriptors { get; } = new GroupDescriptorCollection();
        public SortDescriptorCollection SortDescriptors { get; } = new SortDescriptorCollection();
        public ObservableCollection<object> SelectedItems { get; } = new ObservableCollection<object>();
        /// <summary>
        /// Items is a collection of its own that holds only what callers add; setting ItemsSource
        /// fills nothing, unlike Telerik, where Items reflects the source.
        /// </summary>
        public ObservableCollection<object> Items { get; } = new ObservableCollection<object>();
        public object ItemsSource { get; set; }
        public object SelectedItem { get; set; }
        public int FrozenColumnCount { get; set; }
        public SelectionMode SelectionMode { get; set; }
        public bool IsReadOnly { get; set; }
        public bool AutoGenerateColumns { get; set; } = true;
        public bool ShowGroupPanel { get; set; }
        public Visibility RowIndicatorVisibility { get; set; }

        /// <summary>
        /// None of these events is ever raised by this stub.
        /// </summary>
        public event EventHandler DataLoaded;
        public event EventHandler<GridViewFilteredEventArgs> Filtered;
        public event EventHandler<GridViewDistinctValuesLoadingEventArgs> DistinctValuesLoading;

        /// <summary>
        /// Selecting all, collapsing groups and collapsing hierarchy items do nothing here, unlike
        /// Telerik; SelectedItems changes only when callers change it.
        /// </summary>
        public void SelectAll()
        {
        }

        public void CollapseAllGroups()
        {
        }

        public void CollapseAllHierarchyItems()
        {
        }

        public IEnumerable GetDistinctValues(GridViewColumn column, bool filter, int? maximumCount)
        {
            // Always empty, whereas Telerik returns the distinct values of the column's data.
            return new object[0];
        }
    }

    public class GridViewColumn : DependencyObject
    {
        public string UniqueName { get; set; }
        public object Header { get; set; }
        public bool IsVisible { get; set; } = true;
        public bool IsGroupable { get; set; } = true;
        public bool IsFilterable { get; set; } = true;
        public int DisplayIndex { get; set; }
        public GridViewLength Width { get; set; }
        public IColumnFilterDescriptor ColumnFilterDescriptor { get; } = new ColumnFilterDescriptor();

        public void ClearFilters()
        {
            ColumnFilterDescriptor.Clear();
        }
    }

    public class GridViewColumnCollection : ObservableCollection<GridViewColumn>
    {
        /// <summary>
        /// The column with this UniqueName, or null.
        /// </summary>
        public GridViewColumn this[string uniqueName]
        {
            get { return this.FirstOrDefault(column => column.UniqueName == uniqueName); }
        }
    }

    public struct GridViewLength
    {
    }

    public class RadListBox : ListBox
    {
        public ListBoxDragDropBehavior DragDropBehavior { get; set; }
    }

    public class RadButton : Button
    {
    }

    public class RadTabControl : TabControl
    {
    }

    public class RadTabItem : TabItem
    {
    }

    public class RadBusyIndicator : ContentControl
    {
        public bool IsBusy { get; set; }
    }

    public class RadDatePicker : DatePicker
    {
        public string DateTimeText { get; set; }

        public event SelectionChangedEventHandler SelectionChanged;

        protected override void OnSelectedDateChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectedDateChanged(e);
            SelectionChanged?.Invoke(this, e);
        }
    }

    public class RadWatermarkTextBox : TextBox
    {
        public object WatermarkContent { get; set; }
    }

    public class RadColorSelector : ContentControl
    {
        private Color _selectedColor;

        public IEnumerable MainPaletteItemsSource { get; set; }

        public event EventHandler SelectedItemChanged;

        public Color SelectedColor
        {
            get { return _selectedColor; }
            set
            {
                _selectedColor = value;
                SelectedItemChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public class Label : System.Windows.Controls.Label
    {
    }

    public class RadSelectionChangedEventArgs : SelectionChangedEventArgs
    {
        public RadSelectionChangedEventArgs(RoutedEvent routedEvent, IList removedItems, IList addedItems)
            : base(routedEvent, removedItems, addedItems)
        {
        }
    }

    public static class ParentOfTypeExtensions
    {
        /// <summary>
        /// The nearest visual ancestor of type T, or null.
        /// </summary>
        public static T ParentOfType<T>(this DependencyObject element) where T : DependencyObject
        {
            var parent = element == null ? null : VisualTreeHelper.GetParent(element);
            while (parent != null && !(parent is T))
            {
                parent = VisualTreeHelper.GetParent(parent);
            }
            return parent as T;
        }
    }
}
