/*
 * Lets the Telerik persistence manager save and restore a RadGridView's layout as three proxy
 * lists: columns, sort descriptors and column group descriptors. On save, ProvideValue turns the
 * grid's live objects into proxies for each name that GetCustomProperties declares. On load,
 * InitializeObject clears the grid's sorts and groups, and RestoreValue then applies each list.
 * Sorts and groups are added rather than replaced, so that clearing is what keeps restored
 * descriptors from piling onto the grid's current ones.
 */
using System.Collections.Generic;
using System.Linq;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using Telerik.Windows.Data;
using Telerik.Windows.Persistence.Services;

namespace ContractPickerWpf.RadGridViewSettings
{
    /// <summary>
    /// Tells the persistence manager what of a grid's layout to store, through the proxies: the
    /// columns, the sort order and the grouping. Columns are matched by UniqueName on restore, and
    /// a stored column the grid no longer has is skipped.
    /// </summary>
    public class GridViewCustomPropertyProvider : ICustomPropertyProvider
    {
        /// <summary>
        /// These names key GetCustomProperties and both switches below, so a name must be the same
        /// in all three places.
        /// </summary>
        private const string Columns = "Columns";
        private const string SortDescriptors = "SortDescriptors";
        private const string GroupDescriptors = "GroupDescriptors";

        public CustomPropertyInfo[] GetCustomProperties()
        {
            // The types given here are the ones RestoreValue casts value back to, so a type and
            // its cast must change together.
            return new[]
            {
                new CustomPropertyInfo(Columns, typeof(List<ColumnProxy>)),
                new CustomPropertyInfo(SortDescriptors, typeof(List<SortDescriptorProxy>)),
                new CustomPropertyInfo(GroupDescriptors, typeof(List<GroupDescriptorProxy>))
            };
        }

        /// <summary>
        /// A restored layout replaces the sorting and grouping the grid has.
        /// </summary>
        public void InitializeObject(object context)
        {
            var gridView = (RadGridView)context;
            gridView.SortDescriptors.Clear();
            gridView.GroupDescriptors.Clear();
        }

        public object InitializeValue(CustomPropertyInfo customPropertyInfo, object context)
        {
            // No starting value is offered for any property; RestoreValue works on the grid's own
            // columns and collections.
            return null;
        }

        public object ProvideValue(CustomPropertyInfo customPropertyInfo, object context)
        {
            var gridView = (RadGridView)context;
            switch (customPropertyInfo.Name)
            {
                case Columns:
                    // The header is stored as text, and a null header is stored as null; the width
                    // is kept as the column's own length value.
                    return gridView.Columns.Select(column => new ColumnProxy
                    {
                        UniqueName = column.UniqueName,
                        DisplayOrder = column.DisplayIndex,
                        Header = column.Header?.ToString(),
                        Width = column.Width
                    }).ToList();
                case SortDescriptors:
                    // A header click sorts by a ColumnSortDescriptor; the picker's own sorts are
                    // SortDescriptors by member.
                    return gridView.SortDescriptors.Select(sortDescriptor => new SortDescriptorProxy
                    {
                        ColumnUniqueName = (sortDescriptor as ColumnSortDescriptor)?.Column?.UniqueName ?? (sortDescriptor as SortDescriptor)?.Member,
                        SortDirection = sortDescriptor.SortDirection
                    }).ToList();
                // This branch handles GroupDescriptors, and it also handles any name other than
                // the two cases above.
                default:
                    // Only group descriptors bound to a column are saved; any other kind of group
                    // descriptor is dropped from the stored layout.
                    return gridView.GroupDescriptors.OfType<ColumnGroupDescriptor>().Where(groupDescriptor => groupDescriptor.Column != null).Select(groupDescriptor => new GroupDescriptorProxy
                    {
                        ColumnUniqueName = groupDescriptor.Column.UniqueName,
                        SortDirection = groupDescriptor.SortDirection
                    }).ToList();
            }
        }

        public void RestoreValue(CustomPropertyInfo customPropertyInfo, object context, object value)
        {
            var gridView = (RadGridView)context;
            switch (customPropertyInfo.Name)
            {
                case Columns:
                    foreach (var columnProxy in (List<ColumnProxy>)value)
                    {
                        // The indexer finds the column by UniqueName and gives null when there is
                        // none, which the check below relies on.
                        var column = gridView.Columns[columnProxy.UniqueName];
                        if (column != null)
                        {
                            column.DisplayIndex = columnProxy.DisplayOrder;
                            column.Header = columnProxy.Header;
                            column.Width = columnProxy.Width;
                        }
                    }
                    break;
                case SortDescriptors:
                    foreach (var sortDescriptorProxy in (List<SortDescriptorProxy>)value)
                    {
                        // The stored name is used as the Member, so a sort saved from a header
                        // click comes back as a sort on the member of that name, with no column
                        // lookup.
                        gridView.SortDescriptors.Add(new SortDescriptor { Member = sortDescriptorProxy.ColumnUniqueName, SortDirection = sortDescriptorProxy.SortDirection });
                    }
                    break;
                default:
                    foreach (var groupDescriptorProxy in (List<GroupDescriptorProxy>)value)
                    {
                        // Unlike sorts, groups are rebuilt against the live column, so a group on
                        // a column the grid no longer has is dropped.
                        var column = gridView.Columns[groupDescriptorProxy.ColumnUniqueName];
                        if (column != null)
                        {
                            gridView.GroupDescriptors.Add(new ColumnGroupDescriptor { Column = column, SortDirection = groupDescriptorProxy.SortDirection });
                        }
                    }
                    break;
            }
        }
    }
}
