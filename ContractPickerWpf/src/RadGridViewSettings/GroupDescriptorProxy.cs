/*
 * Holds a grid grouping by column unique name and an optional sort direction.
 */
using System.ComponentModel;

namespace ContractPickerWpf.RadGridViewSettings
{
    //Accessore class to Telerik GroupDescriptor:
    public class GroupDescriptorProxy
    {
        public string ColumnUniqueName { get; set; }

        /// <summary>
        /// A null value means the group carries no sort direction.
        /// </summary>
        public ListSortDirection? SortDirection { get; set; }
    }
}
