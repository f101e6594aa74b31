using System.Runtime.InteropServices;

namespace VelreVia.Excel
{
    public partial class ExcelProxyImproved
    {
        /// <summary>
        /// False while Excel cannot take calls: while the user edits a cell the AlignCenter
        /// control is disabled, and a busy Excel rejects the call.
        /// </summary>
        private bool IsExcelInteractive()
        {
            try
            {
                return _myApplication.CommandBars.GetEnabledMso("AlignCenter");
            }
            catch (COMException)
            {
                return false;
            }
        }

        /// <summary>
        /// Releases Excel's COM wrapper of the object (all its references when final). Objects
        /// that are not COM objects hold nothing to release.
        /// </summary>
        private static void ReleaseComObject(object comObject, bool final = false)
        {
            if (!Marshal.IsComObject(comObject)) return;
            if (final) Marshal.FinalReleaseComObject(comObject);
            else Marshal.ReleaseComObject(comObject);
        }
    }
}
