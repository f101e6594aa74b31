// Stand-in for Excel-DNA's integration library (ExcelDna.Integration and
// ExcelDna.Integration.CustomUI), through which Excel hosts the add-in; neither it nor Excel can be
// had here. Only the members the add-in uses. What only a running host can answer (the C API calls
// of XlCall, observed worksheet functions, macros queued for Excel's main thread, the Application
// object) goes to the host stand-in of ExcelDnaHost.cs, through the internal members below.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace ExcelDna.Integration
{
    public interface IExcelAddIn
    {
        void AutoOpen();
        void AutoClose();
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ExcelFunctionAttribute : Attribute
    {
        public string HelpTopic { get; set; }
    }

    [AttributeUsage(AttributeTargets.Parameter)]
    public class ExcelArgumentAttribute : Attribute
    {
        public bool AllowReference { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
    }

    /// <summary>
    /// Excel's C API: function numbers, and the call that the host answers.
    /// </summary>
    public static class XlCall
    {
        /// <summary>The reference of the cell whose formula is being calculated.</summary>
        public const int xlfCaller = 89;
        public const int xlSheetNm = 0x4000 | 5;
        internal const int xlCoerce = 0x4000 | 2;
        public const int xlcFormulaGoto = 0x8000 | 63;
        public const int xlcOnSheet = 0x8000 | 154;

        internal static Func<int, object[], object> Host;

        public static object Excel(int xlFunction, params object[] parameters)
        {
            var host = Host;
            if (host == null)
            {
                throw new InvalidOperationException("XlCall.Excel is only available while Excel hosts the add-in");
            }
            return host(xlFunction, parameters);
        }
    }

    /// <summary>
    /// What the C API gives back for an empty cell.
    /// </summary>
    public sealed class ExcelEmpty
    {
        public static readonly ExcelEmpty Value = new ExcelEmpty();

        private ExcelEmpty()
        {
        }
    }

    /// <summary>
    /// What a worksheet function gets for an argument left out of the formula.
    /// </summary>
    public sealed class ExcelMissing
    {
        public static readonly ExcelMissing Value = new ExcelMissing();

        private ExcelMissing()
        {
        }
    }

    /// <summary>
    /// A block of cells on one sheet, rows and columns counted from 0.
    /// </summary>
    public class ExcelReference
    {
        public int RowFirst { get; }
        public int RowLast { get; }
        public int ColumnFirst { get; }
        public int ColumnLast { get; }
        public IntPtr SheetId { get; }
        internal string SheetName { get; }

        public ExcelReference(int rowFirst, int rowLast, int columnFirst, int columnLast, IntPtr sheetId)
        {
            RowFirst = rowFirst;
            RowLast = rowLast;
            ColumnFirst = columnFirst;
            ColumnLast = columnLast;
            SheetId = sheetId;
        }

        public ExcelReference(int rowFirst, int rowLast, int columnFirst, int columnLast, string sheetName)
            : this(rowFirst, rowLast, columnFirst, columnLast, IntPtr.Zero)
        {
            SheetName = sheetName;
        }

        public object GetValue()
        {
            return XlCall.Excel(XlCall.xlCoerce, this);
        }
    }

    public interface IExcelObserver
    {
        void OnCompleted();
        void OnError(Exception exception);
        void OnNext(object value);
    }

    public interface IExcelObservable
    {
        IDisposable Subscribe(IExcelObserver observer);
    }

    public delegate IExcelObservable ExcelObservableSource();

    public delegate void ExcelAction();

    public static class ExcelAsyncUtil
    {
        internal static Func<string, object, ExcelObservableSource, object> Host;

        /// <summary>
        /// Macros waiting for Excel's main thread, run by the host in order.
        /// </summary>
        internal static readonly BlockingCollection<ExcelAction> Macros = new BlockingCollection<ExcelAction>();

        public static object Observe(string callerFunctionName, object callerParameters, ExcelObservableSource observableSource)
        {
            var host = Host;
            if (host == null)
            {
                throw new InvalidOperationException("ExcelAsyncUtil.Observe is only available while Excel hosts the add-in");
            }
            return host(callerFunctionName, callerParameters, observableSource);
        }

        public static void QueueAsMacro(ExcelAction action)
        {
            Macros.Add(action);
        }
    }

    public static class ExcelDnaUtil
    {
        /// <summary>
        /// Excel's Application object (Microsoft.Office.Interop.Excel.Application) of the host.
        /// </summary>
        public static object Application { get; internal set; }
    }

    public delegate object UnhandledExceptionHandler(object exceptionObject);

    public static class ExcelIntegration
    {
        internal static UnhandledExceptionHandler UnhandledExceptionHandler { get; private set; }

        public static void RegisterUnhandledExceptionHandler(UnhandledExceptionHandler exceptionHandler)
        {
            UnhandledExceptionHandler = exceptionHandler;
        }
    }

    /// <summary>
    /// The add-in library loaded from a .dna file.
    /// </summary>
    public class DnaLibrary
    {
        public static DnaLibrary CurrentLibrary { get; internal set; }
    }

    /// <summary>
    /// A COM add-in that an .xll add-in loads into Excel to be told of Excel's shutdown.
    /// </summary>
    public class ExcelComAddIn
    {
        internal DnaLibrary DnaLibrary { get; set; }

        /// <summary>
        /// Called by Excel when it begins to shut down.
        /// </summary>
        public virtual void OnBeginShutdown(ref Array custom)
        {
        }
    }

    public static class ExcelComAddInHelper
    {
        public static void LoadComAddIn(ExcelComAddIn addIn)
        {
        }
    }
}

namespace ExcelDna.Integration.CustomUI
{
    /// <summary>
    /// Base of an add-in's ribbon class: the host builds the ribbon from the CustomUI XML of the
    /// .dna file and calls the callbacks it names on the instance.
    /// </summary>
    public class ExcelRibbon
    {
    }

    public interface IRibbonUI
    {
        void Invalidate();
    }

    public interface IRibbonControl
    {
        string Id { get; }
    }
}
