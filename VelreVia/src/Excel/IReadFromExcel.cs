/*
 * Declares the sheet reads that the request classes use: single cells, fields read rightwards and
 * symbols read downwards, each handing back the blank cell where reading stopped, and lookups down
 * a date column.
 */
using System;
using System.Collections.Generic;

namespace VelreVia.Excel
{
    public interface IReadFromExcel
    {
        string ReadCellValue(CellPointer cellPointer);
        string ReadCellFormula(CellPointer cellPointer);
        List<ExcelCellWithValue> ReadFieldsHorizontally(CellPointer startCellPointer, out CellPointer blankCellPointer);
        List<ExcelCellWithValue> ReadSymbolsVerticallyUntilBlank(CellPointer startCellPointer, out CellPointer blankCellPointer);
        ExcelCellWithValue ReadHighestValueInColumn(CellPointer firstCellPointer);
        object[,] GetValues(RangePointer range);
        CellPointer GetLastCellWithValueInColumn(CellPointer firstDateCellPointer);
        int GetRowNumberInValueRangeForDate(CellPointer firstDateCellPointer, DateTime dateToSearchFor);
    }
}
