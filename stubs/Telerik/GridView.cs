// Compile stand-in for the Telerik UI for WPF grid helpers (namespace
// Telerik.Windows.Controls.GridView) that the contract picker uses: the row, the grid's event
// arguments, the column group and sort descriptors and the column filter descriptors, with only
// the members the picker calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Controls;
using Telerik.Windows.Data;

namespace Telerik.Windows.Controls.GridView
{
    public class GridViewRow : Control
    {
        public bool IsSelected { get; set; }
    }

    public class GridViewFilteredEventArgs : EventArgs
    {
    }

    public class GridViewDistinctValuesLoadingEventArgs : EventArgs
    {
        public GridViewDistinctValuesLoadingEventArgs(GridViewColumn column)
        {
            Column = column;
        }

        public GridViewColumn Column { get; }
        public IEnumerable ItemsSource { get; set; }
    }

    public class ColumnGroupDescriptor : IGroupDescriptor
    {
        public GridViewColumn Column { get; set; }
        public ListSortDirection? SortDirection { get; set; }
    }

    public class ColumnSortDescriptor : ISortDescriptor
    {
        public GridViewColumn Column { get; set; }
        public ListSortDirection SortDirection { get; set; }
    }

    public interface IColumnFilterDescriptor
    {
        IDistinctValuesFilterDescriptor DistinctFilter { get; }
        bool IsActive { get; }
        void Clear();
    }

    public interface IDistinctValuesFilterDescriptor
    {
        void AddDistinctValue(object value);
        void Clear();
    }

    internal class ColumnFilterDescriptor : IColumnFilterDescriptor, IDistinctValuesFilterDescriptor
    {
        private readonly List<object> _distinctValues = new List<object>();

        public IDistinctValuesFilterDescriptor DistinctFilter
        {
            get { return this; }
        }

        public bool IsActive
        {
            get { return _distinctValues.Count > 0; }
        }

        public void AddDistinctValue(object value)
        {
            _distinctValues.Add(value);
        }

        public void Clear()
        {
            _distinctValues.Clear();
        }
    }
}
