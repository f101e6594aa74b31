/*
 * Plain property bag describing one grid column by unique name, display order, header and width.
 */
using Telerik.Windows.Controls;

namespace ContractPickerWpf.RadGridViewSettings
{
    public class ColumnProxy
    {
        public string UniqueName { get; set; }
        public int DisplayOrder { get; set; }
        public string Header { get; set; }
        public GridViewLength Width { get; set; }
    }
}
