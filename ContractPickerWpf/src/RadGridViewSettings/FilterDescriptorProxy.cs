/*
 * Plain holder for a Telerik filter operator, the value it compares against, and case sensitivity.
 */
using Telerik.Windows.Data;

namespace ContractPickerWpf.RadGridViewSettings
{
    //accessor class to Telerik Filter:
    public class FilterDescriptorProxy
    {
        public FilterOperator Operator { get; set; }

        /// <summary>
        /// Typed object, so it can hold any value.
        /// </summary>
        public object Value { get; set; }

        public bool IsCaseSensitive { get; set; }

    }
}
