// Stand-in for Excel itself: the application, workbooks, sheets and cells that Excel's object model
// (the interfaces of Microsoft.Office.Interop.Excel here) hands to the add-in, kept in memory.
// A value written to a cell is taken as Excel takes a typed entry: a number, TRUE/FALSE, a date (kept
// as an OLE Automation date), a formula when it starts with "=", else text. Value2 of one cell is a
// scalar, of a block a 1-based object[,]. One lock guards the model, as Excel serves one call at a
// time; the Application events are raised after each change, on the thread that made it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Excel;

namespace ExcelStandIn
{
    internal sealed class Cell
    {
        public XlWorksheet Sheet;
        public int Row, Column;
        public object Value;
        public string Formula;
        public bool IsDate;
        /// <summary>The ExcelAsyncUtil.Observe stream whose values the cell shows, if any.</summary>
        public IDisposable Stream;
    }

    public sealed class XlApplication : Application, Workbooks, Window, RTD, CommandBars
    {
        internal readonly object Sync = new object();
        internal readonly List<XlWorkbook> Books = new List<XlWorkbook>();
        internal XlWorkbook Book;
        /// <summary>Set by the host: a formula was entered into the cell.</summary>
        internal Action<Cell> FormulaEntered;
        private int _nextSheetId;

        public event AppEvents_SheetChangeEventHandler SheetChange;
        public event AppEvents_SheetSelectionChangeEventHandler SheetSelectionChange;
        public event AppEvents_SheetActivateEventHandler SheetActivate;
        public event AppEvents_WorkbookOpenEventHandler WorkbookOpen;
        public event AppEvents_WorkbookActivateEventHandler WorkbookActivate;
        public event AppEvents_WorkbookBeforeCloseEventHandler WorkbookBeforeClose;
        public event AppEvents_WorkbookAfterSaveEventHandler WorkbookAfterSave;

        internal XlWorkbook AddWorkbook(string name)
        {
            XlWorkbook book;
            lock (Sync)
            {
                book = new XlWorkbook(this, name);
                book.Active = new XlWorksheet(book, "Sheet1", new IntPtr(++_nextSheetId));
                book.Sheets.Add(book.Active);
                Books.Add(book);
                Book = book;
            }
            WorkbookOpen?.Invoke(book);
            WorkbookActivate?.Invoke(book);
            return book;
        }

        internal IEnumerable<XlWorksheet> AllSheets => Books.SelectMany(b => b.Sheets);

        /// <summary>Inserts a new sheet into the active workbook; it is activated when selected.</summary>
        internal XlWorksheet AddSheet(string name)
        {
            lock (Sync)
            {
                var sheet = new XlWorksheet(Book, name, new IntPtr(++_nextSheetId));
                Book.Sheets.Add(sheet);
                return sheet;
            }
        }

        /// <summary>Save As: the active workbook takes the new name, then WorkbookAfterSave.</summary>
        internal void SaveAs(string name)
        {
            XlWorkbook book;
            lock (Sync)
            {
                book = Book;
                book.Name = name;
            }
            WorkbookAfterSave?.Invoke(book, true);
        }

        /// <summary>
        /// Closes the active workbook unless WorkbookBeforeClose cancels: the streams of its cells
        /// end, and the last other workbook is activated.
        /// </summary>
        internal void CloseWorkbook()
        {
            XlWorkbook book;
            lock (Sync)
            {
                book = Book;
            }
            var cancel = false;
            WorkbookBeforeClose?.Invoke(book, ref cancel);
            if (cancel)
            {
                return;
            }
            List<IDisposable> ended;
            lock (Sync)
            {
                ended = book.Sheets.SelectMany(s => s.Map.Values).Where(c => c.Stream != null).Select(c => c.Stream).ToList();
                Books.Remove(book);
                Book = Books.LastOrDefault();
            }
            ended.ForEach(s => s.Dispose());
            if (Book != null)
            {
                WorkbookActivate?.Invoke(Book);
            }
        }

        /// <summary>
        /// Makes one change to the model under the lock, then ends the streams of the cells whose
        /// content went, hands on the entered formulas and raises SheetChange.
        /// </summary>
        internal void Change(XlRange target, Action<List<IDisposable>, List<Cell>> change)
        {
            var ended = new List<IDisposable>();
            var formulas = new List<Cell>();
            lock (Sync)
            {
                change(ended, formulas);
            }
            ended.ForEach(s => s.Dispose());
            formulas.ForEach(c => FormulaEntered?.Invoke(c));
            SheetChange?.Invoke(target.Sheet, target);
        }

        internal void Select(XlRange range)
        {
            bool activated;
            lock (Sync)
            {
                activated = range.Sheet != Book.Active;
                Book = range.Sheet.Book;
                Book.Active = range.Sheet;
                range.Sheet.Selection = range;
            }
            if (activated)
            {
                SheetActivate?.Invoke(range.Sheet);
            }
            SheetSelectionChange?.Invoke(range.Sheet, range);
        }

        public Range ActiveCell
        {
            get
            {
                lock (Sync)
                {
                    var selection = Book?.Active.Selection;
                    return selection == null ? null : new XlRange(selection.Sheet, selection.Row1, selection.Col1);
                }
            }
        }

        public Chart ActiveChart => null;
        public dynamic ActiveSheet => Book?.Active;
        public Window ActiveWindow => this;
        public Workbook ActiveWorkbook => Book;
        public CommandBars CommandBars => this;
        /// <summary>
        /// HinstancePtr and Hwnd are fixed zeros in this stub, while Excel returns the real
        /// instance and main window handles; code that passes them to Win32 calls gets no usable
        /// handle here.
        /// </summary>
        public object HinstancePtr => IntPtr.Zero;
        public int Hwnd => 0;
        public RTD RTD => this;
        /// <summary>
        /// The version is fixed at "16.0" here, whereas Excel reports the version actually
        /// installed.
        /// </summary>
        public string Version => "16.0";
        public Workbooks Workbooks => this;
        public Sheets Worksheets => Book;

        /// <summary>
        /// Quit does nothing in this stub; in Excel it closes the application.
        /// </summary>
        public void Quit()
        {
        }

        int Workbooks.Count => Books.Count;

        Workbook Workbooks.this[object Index]
        {
            get
            {
                lock (Sync)
                {
                    return (Index is string name ? Books.FirstOrDefault(b => string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase))
                        : Books.ElementAtOrDefault(Convert.ToInt32(Index) - 1)) ?? throw XlRange.Error();
                }
            }
        }

        /// <summary>
        /// Activate only returns true here and changes nothing, where Excel brings the window to
        /// the front.
        /// </summary>
        dynamic Window.Activate()
        {
            return true;
        }

        /// <summary>
        /// The interval is only stored: this stub sends no RTD updates, so it throttles nothing,
        /// unlike Excel, which spaces its RTD updates by this value.
        /// </summary>
        int RTD.ThrottleInterval { get; set; }

        /// <summary>Excel disables its formatting controls while a cell is being edited; no cell is ever left in edit mode here.</summary>
        bool CommandBars.GetEnabledMso(string idMso)
        {
            return true;
        }
    }

    public sealed class XlWorkbook : Workbook, Sheets
    {
        internal readonly XlApplication App;
        internal readonly List<XlWorksheet> Sheets = new List<XlWorksheet>();
        internal XlWorksheet Active;

        internal XlWorkbook(XlApplication app, string name)
        {
            App = app;
            Name = name;
        }

        public string Name { get; internal set; }
        public Chart ActiveChart => null;
        public dynamic ActiveSheet => Active;
        public Sheets Worksheets => this;

        dynamic Sheets.this[object Index]
        {
            get
            {
                lock (App.Sync)
                {
                    return (Index is string name ? Sheets.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase))
                        : Sheets.ElementAtOrDefault(Convert.ToInt32(Index) - 1)) ?? throw XlRange.Error();
                }
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            lock (App.Sync)
            {
                return Sheets.ToList().GetEnumerator();
            }
        }
    }

    public sealed class XlWorksheet : Worksheet, RangeProperty, CustomProperties
    {
        internal const int MaxRows = 1048576, MaxColumns = 16384;
        internal readonly XlWorkbook Book;
        internal readonly IntPtr Id;
        internal readonly Dictionary<(int, int), Cell> Map = new Dictionary<(int, int), Cell>();
        internal readonly List<XlFormatCondition> Conditions = new List<XlFormatCondition>();
        internal readonly List<XlCustomProperty> Properties = new List<XlCustomProperty>();
        internal XlRange Selection;

        internal XlWorksheet(XlWorkbook book, string name, IntPtr id)
        {
            Book = book;
            Name = name;
            Id = id;
            Selection = new XlRange(this, 1, 1);
        }

        public string Name { get; }
        public dynamic Parent => Book;
        public Range Cells => new XlRange(this, 1, 1, MaxRows, MaxColumns);
        public CustomProperties CustomProperties => this;
        public RangeProperty Range => this;

        internal Cell CellAt(int row, int column)
        {
            return Map.TryGetValue((row, column), out var cell) ? cell : null;
        }

        /// <summary>An address such as "B2", "$B$2" or "B2:D5".</summary>
        internal XlRange Parse(string address)
        {
            // Only single-cell and two-corner A1 addresses are accepted; defined names, whole rows
            // or columns such as "A:A", and sheet-qualified references throw here, though Excel
            // resolves them.
            var match = Regex.Match(address.Trim(), @"^\$?([A-Za-z]{1,3})\$?(\d+)(?::\$?([A-Za-z]{1,3})\$?(\d+))?$");
            if (!match.Success)
            {
                throw XlRange.Error();
            }
            int row = int.Parse(match.Groups[2].Value), column = ColumnNumber(match.Groups[1].Value);
            return match.Groups[3].Success
                ? new XlRange(this, row, column, int.Parse(match.Groups[4].Value), ColumnNumber(match.Groups[3].Value))
                : new XlRange(this, row, column);
        }

        private static int ColumnNumber(string letters)
        {
            return letters.ToUpperInvariant().Aggregate(0, (n, c) => n * 26 + c - 'A' + 1);
        }

        /// <summary>
        /// Writes one entry into a cell, and hands on a formula to be calculated. The cell's stream
        /// ends, unless a formula is entered: its calculation keeps the stream or ends it.
        /// </summary>
        internal void Enter(int row, int column, object entry, List<IDisposable> ended, List<Cell> formulas)
        {
            var text = entry as string;
            var isFormula = text != null && text.Length > 1 && text[0] == '=';
            var cell = CellAt(row, column);
            var stream = cell?.Stream;
            if (stream != null && !isFormula)
            {
                ended.Add(stream);
            }
            if (cell != null)
            {
                cell.Stream = null;
            }
            Map.Remove((row, column));
            if (entry == null || entry is Missing || entry as string == "")
            {
                return;
            }
            cell = new Cell { Sheet = this, Row = row, Column = column };
            Map[(row, column)] = cell;
            if (isFormula)
            {
                // The stub does not calculate the formula: the cell's Value stays null until the
                // FormulaEntered handler sets it, where Excel would calculate it at once.
                cell.Formula = text;
                cell.Stream = stream;
                formulas.Add(cell);
            }
            else if (text != null && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
            {
                // Numbers, TRUE/FALSE and dates are parsed with the invariant culture here, while
                // Excel reads typed entries in the user's locale.
                cell.Value = number;
            }
            else if (text != null && bool.TryParse(text, out var flag))
            {
                cell.Value = flag;
            }
            // Text with a time-zone offset, such as an interval "00:00-06:00", stays text, as in Excel.
            else if (text != null && DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) && date.Kind == DateTimeKind.Unspecified)
            {
                cell.Value = date.ToOADate();
                cell.IsDate = true;
            }
            else if (entry is DateTime dateTime)
            {
                cell.Value = dateTime.ToOADate();
                cell.IsDate = true;
            }
            else
            {
                cell.Value = text ?? (entry is bool || entry is string || !(entry is IConvertible) ? entry : Convert.ToDouble(entry, CultureInfo.InvariantCulture));
            }
        }

        /// <summary>Moves the cells of the columns from the given row on by rows (down when positive).</summary>
        internal void Shift(int fromRow, int firstColumn, int lastColumn, int rows)
        {
            var moving = Map.Values.Where(c => c.Row >= fromRow && c.Column >= firstColumn && c.Column <= lastColumn).ToList();
            moving.ForEach(c => Map.Remove((c.Row, c.Column)));
            foreach (var cell in moving)
            {
                cell.Row += rows;
                Map[(cell.Row, cell.Column)] = cell;
            }
        }

        Range RangeProperty.this[object Cell1, object Cell2]
        {
            get
            {
                var first = Cell1 as XlRange ?? Parse((string)Cell1);
                if (Cell2 == null || Cell2 is Missing)
                {
                    return first;
                }
                var second = Cell2 as XlRange ?? Parse((string)Cell2);
                return new XlRange(this, Math.Min(first.Row1, second.Row1), Math.Min(first.Col1, second.Col1),
                    Math.Max(first.Row2, second.Row2), Math.Max(first.Col2, second.Col2));
            }
        }

        CustomProperty CustomProperties.Add(string Name, object Value)
        {
            var property = new XlCustomProperty(Book.App, Name, Value);
            lock (Book.App.Sync)
            {
                Properties.Add(property);
            }
            return property;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            lock (Book.App.Sync)
            {
                return Properties.ToList().GetEnumerator();
            }
        }
    }

    public sealed class XlCustomProperty : CustomProperty
    {
        private readonly XlApplication _app;
        private object _value;

        internal XlCustomProperty(XlApplication app, string name, object value)
        {
            _app = app;
            Name = name;
            _value = value;
        }

        public string Name { get; }

        public dynamic Value
        {
            get { lock (_app.Sync) return _value; }
            set { lock (_app.Sync) _value = value; }
        }
    }

    /// <summary>
    /// A block of cells, rows and columns counted from 1. Range's parameterized properties
    /// (Address, Offset, End) and DisplayFormat are the range itself, seen through their interfaces.
    /// </summary>
    public sealed class XlRange : Range, AddressProperty, OffsetProperty, EndProperty, DisplayFormat
    {
        internal readonly XlWorksheet Sheet;
        internal readonly int Row1, Col1, Row2, Col2;
        private readonly int? _count;

        internal XlRange(XlWorksheet sheet, int row, int column) : this(sheet, row, column, row, column)
        {
        }

        internal XlRange(XlWorksheet sheet, int row1, int col1, int row2, int col2, int? count = null)
        {
            if (row1 < 1 || col1 < 1 || row2 > XlWorksheet.MaxRows || col2 > XlWorksheet.MaxColumns || row2 < row1 || col2 < col1)
            {
                throw Error();
            }
            Sheet = sheet;
            Row1 = row1;
            Col1 = col1;
            Row2 = row2;
            Col2 = col2;
            _count = count;
        }

        /// <summary>What Excel answers to a call it cannot carry out.</summary>
        internal static COMException Error()
        {
            return new COMException("Exception from HRESULT: 0x800A03EC", unchecked((int)0x800A03EC));
        }

        private object Sync => Sheet.Book.App.Sync;
        private bool IsSingle => Row1 == Row2 && Col1 == Col2;

        private static int Number(object value, int missing)
        {
            return value == null || value is Missing ? missing : Convert.ToInt32(value);
        }

        /// <summary>
        /// With only RowIndex given, this moves down column Col1. Excel instead counts cells left
        /// to right, row by row, so in a range two columns wide Item(3) is the first cell of the
        /// second row, not the third row.
        /// </summary>
        public dynamic this[object RowIndex, object ColumnIndex = null] =>
            new XlRange(Sheet, Row1 + Number(RowIndex, 1) - 1, Col1 + Number(ColumnIndex, 1) - 1);

        public int Row => Row1;
        public int Column => Col1;
        public int Count => _count ?? (Row2 - Row1 + 1) * (Col2 - Col1 + 1);
        public Range Rows => new XlRange(Sheet, Row1, Col1, Row2, Col2, Row2 - Row1 + 1);
        public Range Columns => new XlRange(Sheet, Row1, Col1, Row2, Col2, Col2 - Col1 + 1);
        public Range EntireColumn => new XlRange(Sheet, 1, Col1, XlWorksheet.MaxRows, Col2);
        public Worksheet Worksheet => Sheet;
        public AddressProperty Address => this;
        public OffsetProperty Offset => this;
        public EndProperty End => this;
        public FormatConditions FormatConditions => new XlFormatConditions(this);
        public DisplayFormat DisplayFormat => this;

        public dynamic Value2
        {
            get
            {
                lock (Sync)
                {
                    if (IsSingle)
                    {
                        return Sheet.CellAt(Row1, Col1)?.Value;
                    }
                    var values = (object[,])Array.CreateInstance(typeof(object), new[] { Row2 - Row1 + 1, Col2 - Col1 + 1 }, new[] { 1, 1 });
                    for (var row = Row1; row <= Row2; row++)
                    {
                        for (var column = Col1; column <= Col2; column++)
                        {
                            values[row - Row1 + 1, column - Col1 + 1] = Sheet.CellAt(row, column)?.Value;
                        }
                    }
                    return values;
                }
            }
            set
            {
                object entry = value;
                var values = entry as Array;
                Sheet.Book.App.Change(this, (ended, formulas) =>
                {
                    for (var row = Row1; row <= Row2; row++)
                    {
                        for (var column = Col1; column <= Col2; column++)
                        {
                            int i = row - Row1, j = column - Col1;
                            // An array that is not two-dimensional is written whole into every
                            // cell, where Excel lays a 1-D array out as one row. Cells beyond a
                            // smaller 2-D array get the text "#N/A", not Excel's #N/A error value.
                            Sheet.Enter(row, column, values == null || values.Rank != 2 ? entry
                                : i < values.GetLength(0) && j < values.GetLength(1) ? values.GetValue(values.GetLowerBound(0) + i, values.GetLowerBound(1) + j)
                                : "#N/A", ended, formulas);
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Value is the same as Value2 here, so date cells come back as OLE Automation doubles,
        /// whereas Excel's Value returns DateTime for them.
        /// </summary>
        public dynamic Value => Value2;

        public dynamic Formula
        {
            get
            {
                lock (Sync)
                {
                    var cell = Sheet.CellAt(Row1, Col1);
                    return cell?.Formula ?? Text(cell);
                }
            }
        }

        /// <summary>A cell's value as Excel shows it.</summary>
        internal static string Text(Cell cell)
        {
            switch (cell?.Value)
            {
                case null:
                    return "";
                case double number when cell.IsDate:
                    var date = DateTime.FromOADate(number);
                    return date.ToString(date.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                case bool flag:
                    return flag ? "TRUE" : "FALSE";
                case IFormattable formattable:
                    return formattable.ToString(null, CultureInfo.InvariantCulture);
                default:
                    return cell.Value.ToString();
            }
        }

        private static string A1(int row, int column, bool rowAbsolute, bool columnAbsolute)
        {
            var letters = "";
            for (var n = column; n > 0; n = (n - 1) / 26)
            {
                letters = (char)('A' + (n - 1) % 26) + letters;
            }
            return (columnAbsolute ? "$" : "") + letters + (rowAbsolute ? "$" : "") + row;
        }

        string AddressProperty.this[object RowAbsolute, object ColumnAbsolute, XlReferenceStyle ReferenceStyle, object External]
        {
            get
            {
                bool rows = Number(RowAbsolute, 1) != 0, columns = Number(ColumnAbsolute, 1) != 0;
                var address = A1(Row1, Col1, rows, columns) + (IsSingle ? "" : ":" + A1(Row2, Col2, rows, columns));
                return Number(External, 0) != 0 ? "[" + Sheet.Book.Name + "]" + Sheet.Name + "!" + address : address;
            }
        }

        Range OffsetProperty.this[object RowOffset, object ColumnOffset]
        {
            get
            {
                int rows = Number(RowOffset, 0), columns = Number(ColumnOffset, 0);
                return new XlRange(Sheet, Row1 + rows, Col1 + columns, Row2 + rows, Col2 + columns);
            }
        }

        /// <summary>
        /// As Ctrl+arrow: to the last filled cell of the block when the next cell is filled, else to
        /// the next filled cell, or the sheet's edge.
        /// </summary>
        Range EndProperty.this[XlDirection Direction]
        {
            get
            {
                lock (Sync)
                {
                    int row = Row1, column = Col1, rows = Direction == XlDirection.xlDown ? 1 : 0, columns = 1 - rows;
                    bool Filled(int r, int c) => Sheet.CellAt(r, c) != null;
                    bool Inside(int r, int c) => r <= XlWorksheet.MaxRows && c <= XlWorksheet.MaxColumns;
                    var block = Filled(row, column) && Inside(row + rows, column + columns) && Filled(row + rows, column + columns);
                    while (Inside(row + rows, column + columns))
                    {
                        row += rows;
                        column += columns;
                        if (block != Filled(row, column))
                        {
                            if (block)
                            {
                                row -= rows;
                                column -= columns;
                            }
                            break;
                        }
                    }
                    return new XlRange(Sheet, row, column);
                }
            }
        }

        dynamic DisplayFormat.NumberFormatLocal
        {
            get
            {
                lock (Sync)
                {
                    return Sheet.CellAt(Row1, Col1)?.IsDate == true ? "yyyy-mm-dd" : "General";
                }
            }
        }

        /// <summary>
        /// AutoFit changes nothing in this stub; Excel resizes the columns or rows to fit their
        /// contents.
        /// </summary>
        public dynamic AutoFit()
        {
            return true;
        }

        /// <summary>Inserts empty cells in place of the range; the cells below move down (xlShiftDown).</summary>
        public dynamic Insert(object Shift = null, object CopyOrigin = null)
        {
            // Shift and CopyOrigin are ignored, so even xlShiftToRight moves cells down here,
            // unlike Excel.
            Sheet.Book.App.Change(this, (ended, formulas) => Sheet.Shift(Row1, Col1, Col2, Row2 - Row1 + 1));
            return true;
        }

        /// <summary>Deletes the range's cells; the cells below move up (xlShiftUp).</summary>
        public dynamic Delete(object Shift = null)
        {
            // Shift is ignored: the cells below always move up, even when Excel would be asked to
            // shift cells left.
            Sheet.Book.App.Change(this, (ended, formulas) =>
            {
                for (var row = Row1; row <= Row2; row++)
                {
                    for (var column = Col1; column <= Col2; column++)
                    {
                        Sheet.Enter(row, column, null, ended, formulas);
                    }
                }
                Sheet.Shift(Row2 + 1, Col1, Col2, Row1 - Row2 - 1);
            });
            return true;
        }

        public dynamic Select()
        {
            Sheet.Book.App.Select(this);
            return true;
        }

        internal bool Intersects(XlRange other)
        {
            return other.Sheet == Sheet && other.Row1 <= Row2 && Row1 <= other.Row2 && other.Col1 <= Col2 && Col1 <= other.Col2;
        }
    }

    /// <summary>The conditional formats of a sheet that touch a range, kept as data.</summary>
    public sealed class XlFormatConditions : FormatConditions
    {
        private readonly XlRange _range;

        internal XlFormatConditions(XlRange range)
        {
            _range = range;
        }

        private List<XlFormatCondition> Touching()
        {
            lock (_range.Sheet.Book.App.Sync)
            {
                return _range.Sheet.Conditions.Where(c => c.Range.Intersects(_range)).ToList();
            }
        }

        public int Count => Touching().Count;

        public dynamic this[object Index] => Touching().ElementAtOrDefault(Convert.ToInt32(Index) - 1) ?? throw XlRange.Error();

        /// <summary>A text Formula1 comes back as Excel keeps it, as a formula: 'x' becomes ="'x'".</summary>
        public dynamic Add(XlFormatConditionType Type, object Operator = null, object Formula1 = null, object Formula2 = null, object String = null,
            object TextOperator = null, object DateOperator = null, object ScopeType = null)
        {
            var formula = Convert.ToString(Formula1, CultureInfo.InvariantCulture);
            var condition = new XlFormatCondition(_range, formula.StartsWith("=") ? formula : "=\"" + formula + "\"");
            lock (_range.Sheet.Book.App.Sync)
            {
                _range.Sheet.Conditions.Add(condition);
            }
            return condition;
        }
    }

    public sealed class XlFormatCondition : FormatCondition, Interior, Borders
    {
        internal readonly XlRange Range;

        internal XlFormatCondition(XlRange range, string formula1)
        {
            Range = range;
            Formula1 = formula1;
        }

        public Interior Interior => this;
        public Borders Borders => this;
        public string Formula1 { get; }
        /// <summary>
        /// Both colours are only stored; no cell is formatted by them, as this stub draws nothing.
        /// </summary>
        dynamic Interior.Color { get; set; }
        dynamic Borders.Color { get; set; }

        public void Delete()
        {
            lock (Range.Sheet.Book.App.Sync)
            {
                Range.Sheet.Conditions.Remove(this);
            }
        }
    }
}
