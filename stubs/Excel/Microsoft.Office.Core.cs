// Stand-in for the Office shared object model (office.dll, Microsoft.Office.Core) that Excel's
// object model hands out; only the member the add-in uses. An interface, as there, to be
// implemented by the in-memory application of InMemoryExcel.cs.
namespace Microsoft.Office.Core
{
    public interface CommandBars
    {
        /// <summary>Whether the built-in control idMso can be used now (not while a cell is edited).</summary>
        bool GetEnabledMso(string idMso);
    }
}
