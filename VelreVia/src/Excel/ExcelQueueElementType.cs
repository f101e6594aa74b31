namespace VelreVia.Excel
{
    /// <summary>
    /// The kind of work an ExcelQueueElement asks of the queue worker.
    /// </summary>
    public enum ExcelQueueElementType
    {
        CellValue,
        RangeValues,
        ClearRange,
        ClearRangeAndShiftUp,
        SetCellColor,
        SetCellColorForMultipleCell,
        RemoveMultipleCellColor,
        RemoveCellColor,
        RemoveAllCellColors,
        SetFunctionColorByCell,
        SetFunctionColorByRange,
        RemoveFunctionColorsInActiveSheet,
        RemoveFunctionColorsInAllWorkSheets,
        AutoFitCell,
        AutoFitRange,
        InsertEmptyCellsAndShiftDown,
        Note
    }
}
