/*
 * Holds a grid sort by column unique name and a direction that is always set.
 */
using System.ComponentModel;

namespace ContractPickerWpf.RadGridViewSettings
{
    // accessor to telerik SortDescriptor:
    public class SortDescriptorProxy
    {
        public string ColumnUniqueName { get; set; }

        public ListSortDirection SortDirection { get; set; }
    }
}
