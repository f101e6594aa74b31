// Compile stand-in for the Telerik data descriptors (namespace Telerik.Windows.Data) that the
// contract picker uses to sort, search and filter its grids, with only the members it calls.
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace Telerik.Windows.Data
{
    public interface IFilterDescriptor
    {
    }

    public enum FilterOperator
    {
        Contains
    }

    public enum FilterCompositionLogicalOperator
    {
        And
    }

    public class FilterDescriptor : IFilterDescriptor
    {
        public FilterDescriptor(string member, FilterOperator filterOperator, object value, bool isCaseSensitive)
            : this(member, filterOperator, value, isCaseSensitive, null)
        {
        }

        /// <summary>
        /// Every argument is dropped, unlike Telerik, whose descriptor keeps member, operator,
        /// value and case sensitivity.
        /// </summary>
        public FilterDescriptor(string member, FilterOperator filterOperator, object value, bool isCaseSensitive, Type memberType)
        {
        }
    }

    public class CompositeFilterDescriptor : IFilterDescriptor
    {
        public FilterDescriptorCollection FilterDescriptors { get; } = new FilterDescriptorCollection();
        public FilterCompositionLogicalOperator LogicalOperator { get; set; }
    }

    public class FilterDescriptorCollection : ObservableCollection<IFilterDescriptor>
    {
        /// <summary>
        /// Suspending does nothing, so each change still raises its own notification.
        /// </summary>
        public void SuspendNotifications()
        {
        }

        public void ResumeNotifications()
        {
        }
    }

    public interface ISortDescriptor
    {
        ListSortDirection SortDirection { get; set; }
    }

    public class SortDescriptor : ISortDescriptor
    {
        public string Member { get; set; }
        public ListSortDirection SortDirection { get; set; }
    }

    public class SortDescriptorCollection : ObservableCollection<ISortDescriptor>
    {
    }

    public interface IGroupDescriptor
    {
        ListSortDirection? SortDirection { get; set; }
    }

    public class GroupDescriptorCollection : ObservableCollection<IGroupDescriptor>
    {
    }
}
