// Stand-in for Excel-DNA's loader and runtime inside Excel (the .xll that hosts a .NET add-in), over
// the in-memory Excel of InMemoryExcel.cs. ExcelHost.Start gives an Excel with one workbook and a
// main thread that runs, one at a time, what Excel runs on its main thread: the user's typing and
// selecting, calculations, macros and QueueAsMacro work, ribbon callbacks. LoadAddIn reads a .dna
// file: it loads its ExternalLibrary, registers the public static methods of its public types as
// worksheet functions (with a result) and macros (void), calls AutoOpen, and builds the ribbon from
// its CustomUI. A formula "=Name(A1,B2:C3,"text",1)" is calculated when entered, by calling the
// function with an ExcelReference for each reference argument that allows one; each
// ExcelAsyncUtil.Observe stream writes its values into the calling cell until the formula goes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using ExcelDna.Integration;
using ExcelDna.Integration.CustomUI;
using Microsoft.Office.Interop.Excel;

namespace ExcelStandIn
{
    public sealed class ExcelHost
    {
        /// <summary>
        /// Only these scalar types are accepted, so a public static method with an array parameter
        /// or result, such as object[,] or double[], is registered neither as a function nor as a
        /// macro here, while Excel-DNA registers such methods and passes arrays.
        /// </summary>
        private static readonly Type[] Supported = { typeof(object), typeof(string), typeof(double), typeof(int), typeof(bool), typeof(DateTime) };
        private readonly XlApplication _app = new XlApplication();
        private readonly Thread _mainThread;
        private readonly Dictionary<string, MethodInfo> _functions = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, MethodInfo> _macros = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
        private readonly List<IExcelAddIn> _addIns = new List<IExcelAddIn>();
        private object _ribbon;
        private XElement _customUi;
        /// <summary>What the ribbon shows of each control: its getters are read again only after Invalidate.</summary>
        private readonly Dictionary<string, string> _shown = new Dictionary<string, string>();
        private string _onSheetMacro;
        [ThreadStatic] private static Cell _caller;
        [ThreadStatic] private static Observed _observed;

        private ExcelHost(string workbookName)
        {
            _app.AddWorkbook(workbookName);
            _app.FormulaEntered = cell =>
            {
                if (Thread.CurrentThread == _mainThread) Calculate(cell);
                else ExcelAsyncUtil.QueueAsMacro(() => Calculate(cell));
            };
            _app.SheetActivate += sheet =>
            {
                if (_onSheetMacro != null) ExcelAsyncUtil.QueueAsMacro(() => RunMacro(_onSheetMacro));
            };
            ExcelDnaUtil.Application = _app;
            XlCall.Host = Call;
            ExcelAsyncUtil.Host = Observe;
            _mainThread = new Thread(() =>
            {
                foreach (var action in ExcelAsyncUtil.Macros.GetConsumingEnumerable())
                {
                    try
                    {
                        action();
                    }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine("Excel: a macro failed: " + e);
                    }
                }
            }) { IsBackground = true, Name = "Excel main thread" };
            _mainThread.SetApartmentState(ApartmentState.STA);
            _mainThread.Start();
        }

        /// <summary>Starts Excel with one empty workbook.</summary>
        public static ExcelHost Start(string workbookName = "Book1")
        {
            return new ExcelHost(workbookName);
        }

        /// <summary>Runs the work on Excel's main thread and waits for it.</summary>
        private T Invoke<T>(Func<T> work)
        {
            if (Thread.CurrentThread == _mainThread)
            {
                return work();
            }
            var done = new TaskCompletionSource<T>();
            ExcelAsyncUtil.QueueAsMacro(() =>
            {
                try
                {
                    done.SetResult(work());
                }
                catch (Exception e)
                {
                    done.SetException(e is TargetInvocationException && e.InnerException != null ? e.InnerException : e);
                }
            });
            try
            {
                return done.Task.Result;
            }
            catch (AggregateException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        public void LoadAddIn(string dnaPath)
        {
            var dna = XDocument.Load(dnaPath).Root;
            var folder = Path.GetDirectoryName(Path.GetFullPath(dnaPath));
            DnaLibrary.CurrentLibrary = new DnaLibrary();
            var types = new List<Type>();
            foreach (var library in dna.Elements("ExternalLibrary"))
            {
                var path = Path.Combine(folder, (string)library.Attribute("Path"));
                var name = AssemblyName.GetAssemblyName(path).FullName;
                var assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.FullName == name) ?? Assembly.LoadFrom(path);
                try
                {
                    types.AddRange(assembly.GetTypes());
                }
                catch (ReflectionTypeLoadException e)
                {
                    types.AddRange(e.Types.Where(t => t != null));
                }
            }
            var addInTypes = new List<Type>();
            Type ribbonType = null;
            foreach (var type in types.Where(t => t.IsPublic && !t.IsGenericTypeDefinition))
            {
                try
                {
                    if (!type.IsAbstract && typeof(IExcelAddIn).IsAssignableFrom(type)) addInTypes.Add(type);
                    if (!type.IsAbstract && typeof(ExcelRibbon).IsAssignableFrom(type)) ribbonType = ribbonType ?? type;
                    foreach (var method in type.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly))
                    {
                        if (!method.IsSpecialName && !method.IsGenericMethodDefinition && method.GetParameters().All(p => Supported.Contains(p.ParameterType))
                            && (method.ReturnType == typeof(void) || Supported.Contains(method.ReturnType)))
                        {
                            var registered = method.ReturnType == typeof(void) ? _macros : _functions;
                            if (!registered.ContainsKey(method.Name)) registered.Add(method.Name, method);
                        }
                    }
                }
                catch (Exception e) when (e is TypeLoadException || e is FileNotFoundException)
                {
                    // A type that this runtime cannot load (one holding a window) registers nothing.
                }
            }
            _customUi = dna.Element("CustomUI")?.Elements().FirstOrDefault();
            Invoke(() =>
            {
                foreach (var type in addInTypes)
                {
                    var addIn = (IExcelAddIn)Activator.CreateInstance(type);
                    _addIns.Add(addIn);
                    addIn.AutoOpen();
                }
                if (ribbonType != null && _customUi != null)
                {
                    _ribbon = Activator.CreateInstance(ribbonType);
                    var onLoad = (string)_customUi.Attribute("onLoad");
                    if (onLoad != null) Callback(onLoad, new RibbonUi(_shown));
                    DescribeAll();
                }
                return true;
            });
        }

        /// <summary>Removes the add-in: AutoClose.</summary>
        public void Close()
        {
            Invoke(() =>
            {
                _addIns.ForEach(a => a.AutoClose());
                return true;
            });
        }

        private XlRange Parse(string address)
        {
            var bang = address.LastIndexOf('!');
            var sheet = bang < 0 ? _app.Book.Active : _app.Book.Sheets.Concat(_app.AllSheets).FirstOrDefault(s => s.Name == address.Substring(0, bang).Trim('\'')) ?? throw XlRange.Error();
            return sheet.Parse(address.Substring(bang + 1));
        }

        /// <summary>Types the text into the cell and presses Enter.</summary>
        public void Type(string address, string text)
        {
            Invoke(() => Parse(address).Value2 = text);
        }

        public void Select(string address)
        {
            Invoke(() => Parse(address).Select());
        }

        /// <summary>Opens a new workbook, which becomes the active one.</summary>
        public void Open(string workbookName)
        {
            Invoke(() => _app.AddWorkbook(workbookName));
        }

        /// <summary>Inserts a new sheet into the active workbook and activates it.</summary>
        public void AddSheet(string sheetName)
        {
            Invoke(() => new XlRange(_app.AddSheet(sheetName), 1, 1).Select());
        }

        /// <summary>Saves the active workbook under the name.</summary>
        public void SaveAs(string workbookName)
        {
            Invoke(() =>
            {
                _app.SaveAs(workbookName);
                return true;
            });
        }

        /// <summary>Closes the active workbook.</summary>
        public void CloseWorkbook()
        {
            Invoke(() =>
            {
                _app.CloseWorkbook();
                return true;
            });
        }

        /// <summary>Clears the cells, as the Delete key does.</summary>
        public void Delete(string address)
        {
            Invoke(() => Parse(address).Value2 = null);
        }

        public void RunMacro(string name)
        {
            Invoke(() => _macros.TryGetValue(name, out var macro) ? macro.Invoke(null, null) : throw new ArgumentException("No macro named " + name));
        }

        /// <summary>The used range of the active sheet as a grid of what the cells show.</summary>
        public string Print()
        {
            return Invoke(() =>
            {
                lock (_app.Sync)
                {
                    var cells = _app.Book.Active.Map.Values.ToList();
                    if (cells.Count == 0) return "(empty sheet)" + Environment.NewLine;
                    int top = cells.Min(c => c.Row), bottom = cells.Max(c => c.Row), left = cells.Min(c => c.Column), right = cells.Max(c => c.Column);
                    var columns = Enumerable.Range(left, right - left + 1).ToList();
                    var header = new[] { "" }.Concat(columns.Select(c => new XlRange(_app.Book.Active, 1, c).Address[false, false, XlReferenceStyle.xlA1].TrimEnd('1'))).ToList();
                    var rows = new List<List<string>> { header };
                    for (var row = top; row <= bottom; row++)
                    {
                        var r = row;
                        rows.Add(new[] { row.ToString() }.Concat(columns.Select(c => XlRange.Text(_app.Book.Active.CellAt(r, c)))).ToList());
                    }
                    var widths = Enumerable.Range(0, header.Count).Select(i => Math.Min(40, rows.Max(r => r[i].Length))).ToList();
                    var grid = new StringBuilder();
                    foreach (var r in rows)
                    {
                        grid.AppendLine(string.Join(" | ", r.Select((text, i) => (text.Length > widths[i] ? text.Substring(0, widths[i]) : text).PadRight(widths[i]))).TrimEnd());
                    }
                    return grid.ToString();
                }
            });
        }

        private object Call(int function, object[] parameters)
        {
            switch (function)
            {
                case XlCall.xlfCaller:
                    var caller = _caller ?? throw new InvalidOperationException("The caller is asked for outside a worksheet function");
                    return new ExcelReference(caller.Row - 1, caller.Row - 1, caller.Column - 1, caller.Column - 1, caller.Sheet.Id);
                case XlCall.xlSheetNm:
                    var sheet = SheetOf((ExcelReference)parameters[0]);
                    return "[" + sheet.Book.Name + "]" + sheet.Name;
                case XlCall.xlcOnSheet:
                    _onSheetMacro = parameters.Length > 1 ? (string)parameters[1] : null;
                    return true;
                case XlCall.xlcFormulaGoto:
                    return RangeOf((ExcelReference)parameters[0]).Select();
                case XlCall.xlCoerce:
                    var range = RangeOf((ExcelReference)parameters[0]);
                    object value = range.Value2;
                    if (value is object[,] values)
                    {
                        var coerced = new object[values.GetLength(0), values.GetLength(1)];
                        for (var i = 0; i < coerced.GetLength(0); i++)
                            for (var j = 0; j < coerced.GetLength(1); j++)
                                coerced[i, j] = values[i + 1, j + 1] ?? ExcelEmpty.Value;
                        return coerced;
                    }
                    return value ?? ExcelEmpty.Value;
                default:
                    // Only the five function numbers above are answered; any other C API call
                    // throws in this stub, whereas under Excel it would be passed on to Excel.
                    throw new NotSupportedException("XlCall.Excel(" + function + ") is not answered by this Excel");
            }
        }

        private XlWorksheet SheetOf(ExcelReference reference)
        {
            lock (_app.Sync)
            {
                return (reference.SheetName != null ? _app.AllSheets.FirstOrDefault(s => s.Name == reference.SheetName)
                    : reference.SheetId == IntPtr.Zero ? _app.Book.Active : _app.AllSheets.FirstOrDefault(s => s.Id == reference.SheetId)) ?? throw XlRange.Error();
            }
        }

        private XlRange RangeOf(ExcelReference reference)
        {
            return new XlRange(SheetOf(reference), reference.RowFirst + 1, reference.ColumnFirst + 1, reference.RowLast + 1, reference.ColumnLast + 1);
        }

        /// <summary>Calculates a formula just entered, on the main thread, and shows its result in the cell.</summary>
        private void Calculate(Cell cell)
        {
            string formula;
            lock (_app.Sync)
            {
                formula = cell.Formula;
            }
            object result;
            _caller = cell;
            _observed = null;
            try
            {
                var match = Regex.Match(formula, @"^=\s*([\w.]+)\s*\((.*)\)\s*$");
                // Only a formula that is one call of a registered function is understood; anything
                // else, such as =1+2 or =A1*2, shows #NAME? here, while Excel would calculate it.
                if (!match.Success || !_functions.TryGetValue(match.Groups[1].Value, out var function))
                {
                    result = "#NAME?";
                }
                else
                {
                    // Each argument is taken as it stands: quoted text, a number, a logical or a
                    // reference. Unlike Excel, an argument is not evaluated as an expression or
                    // nested call.
                    var texts = Regex.Matches(match.Groups[2].Value, "\\s*(\"(?:[^\"]|\"\")*\"|[^,]*)\\s*(?:,|$)").Cast<Match>()
                        .Select(m => m.Groups[1].Value.Trim()).ToList();
                    var parameters = function.GetParameters();
                    var arguments = parameters.Select((p, i) => Argument(i < texts.Count ? texts[i] : "", p, cell.Sheet)).ToArray();
                    try
                    {
                        result = function.Invoke(null, arguments);
                    }
                    catch (TargetInvocationException e)
                    {
                        // A failing function shows the text "#VALUE!" when no handler is
                        // registered or the handler gives null; Excel-DNA's default instead gives
                        // the error value ExcelError.ExcelErrorValue, which a cell shows as the
                        // #VALUE! error.
                        result = ExcelIntegration.UnhandledExceptionHandler?.Invoke(e.InnerException) ?? "#VALUE!";
                    }
                }
            }
            catch (Exception)
            {
                result = "#VALUE!";
            }
            finally
            {
                _caller = null;
            }
            IDisposable ended = null;
            lock (_app.Sync)
            {
                var shown = cell.Formula == formula && cell.Sheet.CellAt(cell.Row, cell.Column) == cell;
                if (cell.Stream != null && (cell.Stream != _observed || !shown))
                {
                    // The formula before made no Observe call with the same key, or the cell went.
                    ended = cell.Stream;
                    cell.Stream = null;
                }
                if (shown)
                {
                    cell.Value = _observed != null ? _observed.Value : result;
                }
            }
            ended?.Dispose();
        }

        private static object Argument(string text, ParameterInfo parameter, XlWorksheet sheet)
        {
            object value;
            if (text == "")
            {
                value = ExcelMissing.Value;
            }
            else if (text.StartsWith("\""))
            {
                value = text.Substring(1, text.Length - 2).Replace("\"\"", "\"");
            }
            else if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
            {
                value = number;
            }
            else if (bool.TryParse(text, out var flag))
            {
                value = flag;
            }
            else
            {
                var range = sheet.Parse(text);
                value = new ExcelReference(range.Row1 - 1, range.Row2 - 1, range.Col1 - 1, range.Col2 - 1, sheet.Id);
                if (parameter.GetCustomAttribute<ExcelArgumentAttribute>()?.AllowReference != true || parameter.ParameterType != typeof(object))
                {
                    value = ((ExcelReference)value).GetValue();
                }
            }
            if (parameter.ParameterType == typeof(object))
            {
                return value;
            }
            return value is ExcelEmpty || value is ExcelMissing ? null : Convert.ChangeType(value, parameter.ParameterType, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// ExcelAsyncUtil.Observe: the calling cell shows #N/A until the stream's first value. A
        /// formula entered again whose call has the same function name and equal parameters keeps
        /// the cell's stream and gives its current value.
        /// </summary>
        private object Observe(string callerFunctionName, object callerParameters, ExcelObservableSource observableSource)
        {
            var cell = _caller ?? throw new InvalidOperationException("ExcelAsyncUtil.Observe is called outside a worksheet function");
            Observed observed;
            IDisposable ended;
            lock (_app.Sync)
            {
                observed = cell.Stream as Observed;
                if (observed != null && observed.FunctionName == callerFunctionName && SameKey(observed.Parameters, callerParameters))
                {
                    observed.Cell = cell;
                    _observed = observed;
                    return observed.Value;
                }
                ended = cell.Stream;
                observed = new Observed(_app, cell) { FunctionName = callerFunctionName, Parameters = callerParameters };
                cell.Stream = observed;
            }
            ended?.Dispose();
            _observed = observed;
            observed.Subscribed(observableSource().Subscribe(observed));
            return observed.Value;
        }

        /// <summary>Equal Observe keys: ExcelReferences are equal by sheet, rows and columns.</summary>
        private static bool SameKey(object first, object second)
        {
            if (first is object[] firstItems && second is object[] secondItems)
            {
                return firstItems.Length == secondItems.Length && firstItems.Zip(secondItems, SameKey).All(same => same);
            }
            if (first is ExcelReference firstReference && second is ExcelReference secondReference)
            {
                return firstReference.SheetId == secondReference.SheetId && firstReference.SheetName == secondReference.SheetName
                    && firstReference.RowFirst == secondReference.RowFirst && firstReference.RowLast == secondReference.RowLast
                    && firstReference.ColumnFirst == secondReference.ColumnFirst && firstReference.ColumnLast == secondReference.ColumnLast;
            }
            return Equals(first, second);
        }

        private sealed class Observed : IExcelObserver, IDisposable
        {
            private readonly XlApplication _app;
            private IDisposable _subscription;
            private bool _ended;
            /// <summary>
            /// The stream's value before its first OnNext is the text "#N/A", where Excel-DNA's
            /// Observe gives the error value ExcelError.ExcelErrorNA.
            /// </summary>
            public object Value = "#N/A";
            /// <summary>The cell the stream writes into; a formula entered again hands it its new cell.</summary>
            public Cell Cell;
            public string FunctionName;
            public object Parameters;

            public Observed(XlApplication app, Cell cell)
            {
                _app = app;
                Cell = cell;
            }

            public void Subscribed(IDisposable subscription)
            {
                lock (_app.Sync)
                {
                    if (!_ended)
                    {
                        _subscription = subscription;
                        return;
                    }
                }
                subscription.Dispose();
            }

            public void OnNext(object value)
            {
                lock (_app.Sync)
                {
                    if (_ended) return;
                    Value = value;
                    Cell.Value = value;
                }
            }

            public void OnError(Exception exception)
            {
                OnNext(ExcelIntegration.UnhandledExceptionHandler?.Invoke(exception) ?? "#VALUE!");
            }

            public void OnCompleted()
            {
            }

            public void Dispose()
            {
                IDisposable subscription;
                lock (_app.Sync)
                {
                    if (_ended) return;
                    _ended = true;
                    subscription = _subscription;
                }
                subscription?.Dispose();
            }
        }

        private sealed class RibbonUi : IRibbonUI
        {
            private readonly Dictionary<string, string> _shown;

            public RibbonUi(Dictionary<string, string> shown)
            {
                _shown = shown;
            }

            public void Invalidate()
            {
                lock (_shown)
                {
                    _shown.Clear();
                }
            }
        }

        private sealed class RibbonControl : IRibbonControl
        {
            public string Id { get; set; }
        }

        private object Callback(string name, params object[] arguments)
        {
            var method = _ribbon.GetType().GetMethods().FirstOrDefault(m => m.Name == name && m.GetParameters().Length == arguments.Length)
                ?? throw new MissingMethodException(_ribbon.GetType().Name, name);
            return method.Invoke(_ribbon, arguments);
        }

        /// <summary>
        /// Clicks the ribbon control: its onAction, with the toggled state for a toggleButton and the
        /// item for a dropDown. Gives the control's state as its getters tell it.
        /// </summary>
        public string Ribbon(string controlId, string itemId = null)
        {
            return Invoke(() =>
            {
                var element = _customUi?.Descendants().FirstOrDefault(e => (string)e.Attribute("id") == controlId)
                    ?? throw new ArgumentException("No ribbon control with id " + controlId);
                var control = new RibbonControl { Id = controlId };
                var onAction = (string)element.Attribute("onAction");
                if (onAction != null)
                {
                    switch (element.Name.LocalName)
                    {
                        case "toggleButton":
                            var getPressed = (string)element.Attribute("getPressed");
                            Callback(onAction, control, !(getPressed != null && (bool)Callback(getPressed, control)));
                            break;
                        case "dropDown":
                            var items = element.Elements().Select(e => (string)e.Attribute("id")).ToList();
                            Callback(onAction, control, itemId, items.IndexOf(itemId));
                            break;
                        default:
                            Callback(onAction, control);
                            break;
                    }
                    lock (_shown)
                    {
                        _shown.Remove(controlId);
                    }
                }
                return Describe(element);
            });
        }

        /// <summary>Each control of the ribbon with what its getters tell.</summary>
        public string DescribeRibbon()
        {
            return Invoke(DescribeAll);
        }

        private string DescribeAll()
        {
            return string.Concat((_customUi?.Descendants() ?? Enumerable.Empty<XElement>())
                .Where(e => e.Attributes().Any(a => a.Name.LocalName.StartsWith("get") || a.Name.LocalName == "onAction"))
                .Select(e => Describe(e) + Environment.NewLine));
        }

        private string Describe(XElement element)
        {
            var control = new RibbonControl { Id = (string)element.Attribute("id") };
            lock (_shown)
            {
                if (_shown.TryGetValue(control.Id, out var shown)) return shown;
            }
            var text = control.Id + ((string)element.Attribute("label") is string label ? " \"" + label + "\"" : "");
            foreach (var getter in element.Attributes().Where(a => a.Name.LocalName.StartsWith("get")))
            {
                object value;
                try
                {
                    value = Callback(getter.Value, control);
                }
                catch (Exception e)
                {
                    value = "(" + (e.InnerException ?? e).GetType().Name + ")";
                }
                text += " " + getter.Name.LocalName.Substring(3) + "=" + value;
            }
            lock (_shown)
            {
                _shown[control.Id] = text;
            }
            return text;
        }
    }
}
