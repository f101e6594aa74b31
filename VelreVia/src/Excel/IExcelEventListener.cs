/*
 * Receives Excel's workbook and sheet events; changes and selections arrive as RangePointer
 * values, and workbook activation and saving arrive as workbook names.
 */
namespace VelreVia.Excel
{
    public interface IExcelEventListener
    {
        void OnWorkbookOpen();
        void OnWorkBookAfterSave(string newWorkBookName);
        void OnSheetActivate();
        void OnWorkbookActivate(string workbookName);
        void OnWorkbookBeforeClose();
        void OnSheetChange(RangePointer rangePointer);
        void OnSheetSelectionChange(RangePointer rangePointer);
    }
}
