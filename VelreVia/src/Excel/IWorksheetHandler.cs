/*
 * Declares how worksheets are given string ids and looked up by them, plus workbook renaming and
 * disposal.
 */
using Microsoft.Office.Interop.Excel;

namespace VelreVia.Excel
{
    public interface IWorksheetHandler
    {
        string EnsureCallerWorksheetHasId();
        string EnsureCurrentWorksheetHasId();
        string GetWorksheetId(Worksheet worksheet);
        Worksheet GetWorksheet(string worksheetId);
        void Dispose();
        void WorkBookNameChanged(string oldWorkBookName, string newWorkBookName);
    }
}
