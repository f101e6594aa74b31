/*
 * Pairs a worksheet name with the name of its workbook, both settable after construction.
 */
namespace VelreVia.Excel
{
    public class WorksheetInformation
    {
        public WorksheetInformation(string worksheetName, string workbookName)
        {
            WorksheetName = worksheetName;
            WorkbookName = workbookName;
        }

        public string WorksheetName { get; set; }
        public string WorkbookName { get; set; }
    }
}
