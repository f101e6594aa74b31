// Stand-in for Excel's object model (the primary interop assembly Microsoft.Office.Interop.Excel),
// which cannot be had without Excel. As there, the types are interfaces, to be implemented by the
// in-memory application of InMemoryExcel.cs; only the members the add-in uses. Values that COM hands over as
// VARIANT are typed dynamic, as embedded interop types give them. COM's parameterized properties
// (Range.Address[...], Offset[...], End[...], Worksheet.Range[...]) are properties returning an
// object with an indexer, so the same bracket syntax reads them.
using System;
using System.Collections;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.Excel
{
    public enum XlReferenceStyle
    {
        xlA1 = 1
    }

    public enum XlDirection
    {
        xlDown = -4121,
        xlToRight = -4161
    }

    public enum XlDeleteShiftDirection
    {
        xlShiftUp = -4162
    }

    public enum XlInsertShiftDirection
    {
        xlShiftDown = -4121
    }

    public enum XlFormatConditionType
    {
        xlCellValue = 1
    }

    public enum XlFormatConditionOperator
    {
        xlNotEqual = 4
    }

    public delegate void AppEvents_SheetChangeEventHandler(object Sh, Range Target);
    public delegate void AppEvents_SheetSelectionChangeEventHandler(object Sh, Range Target);
    public delegate void AppEvents_SheetActivateEventHandler(object Sh);
    public delegate void AppEvents_WorkbookOpenEventHandler(Workbook Wb);
    public delegate void AppEvents_WorkbookActivateEventHandler(Workbook Wb);
    public delegate void AppEvents_WorkbookBeforeCloseEventHandler(Workbook Wb, ref bool Cancel);
    public delegate void AppEvents_WorkbookAfterSaveEventHandler(Workbook Wb, bool Success);

    public interface AppEvents_Event
    {
        event AppEvents_SheetChangeEventHandler SheetChange;
        event AppEvents_SheetSelectionChangeEventHandler SheetSelectionChange;
        event AppEvents_SheetActivateEventHandler SheetActivate;
        event AppEvents_WorkbookOpenEventHandler WorkbookOpen;
        event AppEvents_WorkbookActivateEventHandler WorkbookActivate;
        event AppEvents_WorkbookBeforeCloseEventHandler WorkbookBeforeClose;
        event AppEvents_WorkbookAfterSaveEventHandler WorkbookAfterSave;
    }

    public interface _Application
    {
        Range ActiveCell { get; }
        Chart ActiveChart { get; }
        dynamic ActiveSheet { get; }
        Window ActiveWindow { get; }
        Workbook ActiveWorkbook { get; }
        CommandBars CommandBars { get; }
        /// <summary>The instance handle of Excel's process, pointer-sized.</summary>
        object HinstancePtr { get; }
        int Hwnd { get; }
        RTD RTD { get; }
        /// <summary>Excel's version number, "16.0" for Excel 2016.</summary>
        string Version { get; }
        Workbooks Workbooks { get; }
        Sheets Worksheets { get; }
        void Quit();
    }

    public interface Application : _Application, AppEvents_Event
    {
    }

    public interface RTD
    {
        int ThrottleInterval { get; set; }
    }

    public interface Window
    {
        dynamic Activate();
    }

    public interface Chart
    {
    }

    public interface Workbooks
    {
        int Count { get; }
        Workbook this[object Index] { get; }
    }

    public interface _Workbook
    {
        string Name { get; }
        Chart ActiveChart { get; }
        dynamic ActiveSheet { get; }
        Sheets Worksheets { get; }
    }

    public interface Workbook : _Workbook
    {
    }

    public interface Sheets : IEnumerable
    {
        dynamic this[object Index] { get; }
    }

    public interface _Worksheet
    {
        string Name { get; }
        /// <summary>The workbook holding the sheet.</summary>
        dynamic Parent { get; }
        Range Cells { get; }
        CustomProperties CustomProperties { get; }
        /// <summary>Range[Cell1] (an A1 address) or Range[Cell1, Cell2] (the block between two ranges).</summary>
        RangeProperty Range { get; }
    }

    public interface Worksheet : _Worksheet
    {
    }

    public interface RangeProperty
    {
        Range this[object Cell1, object Cell2 = null] { get; }
    }

    public interface Range
    {
        /// <summary>The cell at RowIndex, ColumnIndex (from 1) relative to the range's top left cell.</summary>
        dynamic this[object RowIndex, object ColumnIndex = null] { get; }
        int Row { get; }
        int Column { get; }
        int Count { get; }
        Range Rows { get; }
        Range Columns { get; }
        Range EntireColumn { get; }
        Worksheet Worksheet { get; }
        /// <summary>A single cell's value, or a 1-based object[,] for several cells.</summary>
        dynamic Value2 { get; set; }
        dynamic Value { get; }
        dynamic Formula { get; }
        AddressProperty Address { get; }
        OffsetProperty Offset { get; }
        EndProperty End { get; }
        FormatConditions FormatConditions { get; }
        DisplayFormat DisplayFormat { get; }
        dynamic AutoFit();
        dynamic Insert(object Shift = null, object CopyOrigin = null);
        dynamic Delete(object Shift = null);
        dynamic Select();
    }

    public interface AddressProperty
    {
        string this[object RowAbsolute = null, object ColumnAbsolute = null, XlReferenceStyle ReferenceStyle = XlReferenceStyle.xlA1, object External = null] { get; }
    }

    public interface OffsetProperty
    {
        Range this[object RowOffset = null, object ColumnOffset = null] { get; }
    }

    public interface EndProperty
    {
        Range this[XlDirection Direction] { get; }
    }

    public interface DisplayFormat
    {
        dynamic NumberFormatLocal { get; }
    }

    public interface FormatConditions
    {
        int Count { get; }
        dynamic this[object Index] { get; }
        dynamic Add(XlFormatConditionType Type, object Operator = null, object Formula1 = null, object Formula2 = null, object String = null, object TextOperator = null, object DateOperator = null, object ScopeType = null);
    }

    public interface FormatCondition
    {
        Interior Interior { get; }
        Borders Borders { get; }
        string Formula1 { get; }
        void Delete();
    }

    public interface Interior
    {
        dynamic Color { get; set; }
    }

    public interface Borders
    {
        dynamic Color { get; set; }
    }

    public interface CustomProperties : IEnumerable
    {
        CustomProperty Add(string Name, object Value);
    }

    public interface CustomProperty
    {
        string Name { get; }
        dynamic Value { get; set; }
    }

    public interface Font
    {
    }
}
