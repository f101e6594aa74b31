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
    }
}
