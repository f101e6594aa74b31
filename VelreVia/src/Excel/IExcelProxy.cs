/*
 * Declares the calls made on the workbook, addressed by the add-in's own CellPointer and
 * RangePointer types rather than COM ranges; ConvertToRangePointer turns an Excel Range into that
 * form. Worksheets are told apart by a string id, which the Ensure methods return for the current
 * sheet or the calling sheet.
 */
using System;
using System.Drawing;
using Range = Microsoft.Office.Interop.Excel.Range;

namespace VelreVia.Excel
{
    /// <summary>
    /// The add-in's one way into the workbook: reads go straight to Excel, writes and colours are
    /// queued and done in order on one worker.
    /// </summary>
    public interface IExcelProxy : IDisposable
    {
        string VisibleWorksheetId { get; set; }
        bool HasActiveWorkbook();
        string EnsureCurrentWorksheetHasId();
        string EnsureCallerWorksheetHasId();
        WorksheetInformation GetCallerWorksheetName();
        CellPointer GetCurrentCellPointer();
        RangePointer ConvertToRangePointer(Range range);
        string GetFormula(CellPointer cell);
        string GetValue(CellPointer cell);
        object[,] GetValues(RangePointer rangePointer);
        object[,] GetValuesRightUntilBlank(CellPointer cellPointer);
        CellPointer GetLastCellWithValueInColumn(CellPointer cell);
        string GetNumberFormatValue(CellPointer cell);
        string GetA1Notation(CellPointer cell);
        void SetText(CellPointer cell, string value);
        /// <summary>
        /// Takes the subscription id as nullable, so values can also be written without belonging
        /// to a subscription.
        /// </summary>
        void SetValue(Guid? subscriptionId, RangePointer rangePointer, object[,] data);
        void ClearRange(RangePointer rangeToClear);
        void ClearRangeAndShiftUp(RangePointer rangeToClear);
        void InsertEmptyCellsAndShiftDown(CellPointer leftCellPointer, int numberOfRows, int numberOfColumns);
        void Autofit(CellPointer cellPointer);
        void Autofit(RangePointer rangePointer);
        void ExitEditMode();
        void CancelSubscription(Guid subscriptionId);
        void RemoveAllColors();
        void RemoveFunctionColor();
        void RemoveFunctionColorInAllSheets();
        void SetFunctionColor(CellPointer cellPointer, int rows, int columns);
        void SetFunctionColor(RangePointer rangePointer);
        bool SetMultipleColors(CellPointer cellPointer, Color color, string cellToColor);
        /// <summary>
        /// SetMultipleColors and RemoveMultipleColor pair up: both take the cell, the colour and
        /// the text naming the cells to colour.
        /// </summary>
        void RemoveMultipleColor(CellPointer cellPointer, Color color, string cellToColor);
    }
}
