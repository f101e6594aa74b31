/*
 * Turns the cell arguments of a worksheet function call into an observable for one data kind:
 * quote, OHLC, trade, spot, Funda or forecast. Each Create method first asks the Excel proxy for
 * the calling worksheet's id and its worksheet and workbook names. It then converts every cell
 * reference into a one-based CellPointer stamped with that id and those names. Optional arguments
 * stay either a cell pointer or fixed text. The pointers, the shared injected services, one
 * matching validator where the observable takes one, and the next request id go to the
 * observable's constructor.
 */
using ExcelDna.Integration;
using JalnoTix.Interfaces;
using VelreVia.Excel;
using VelreVia.Forecast;
using VelreVia.Funda;
using VelreVia.Ohlc;
using VelreVia.Quote;
using VelreVia.Requests;
using VelreVia.Spot;
using VelreVia.Trade;

namespace VelreVia.Observables
{
    /// <summary>
    /// Apart from the id counter, the factory keeps no state between calls, so observables built by
    /// one instance share the same service objects and draw ids from one sequence.
    /// </summary>
    public class ObservableFactory : IObservableFactory
    {
        /// <summary>
        /// These references are passed unchanged into each observable, so every observable from
        /// this factory holds the same subscription handler, request map, reader, text handler,
        /// tracer and IJalnoTix instance.
        /// </summary>
        private readonly ISubscriptionHandler _subscriptionHandler;
        /// <summary>
        /// Only the factory uses the proxy; no observable receives it. It supplies the worksheet id
        /// and names written into every pointer.
        /// </summary>
        private readonly IExcelProxy _excelProxy;
        private readonly IReadFromExcel _excelReader;
        private readonly IRequestMap _requestMap;
        /// <summary>
        /// Each validator is handed to exactly one observable type (spot, OHLC, trade, Funda or
        /// forecast). The quote observable gets no validator.
        /// </summary>
        private readonly ISpotRequestValidator _spotRequestValidator;
        private readonly IOhlcRequestValidator _ohlcRequestValidator;
        private readonly ITradeRequestValidator _tradeRequestValidator;
        private readonly IFundaRequestValidator _fundaRequestValidator;
        private readonly IForecastRequestValidator _forecastRequestValidator;
        private readonly IObservableTextHandler _observableHandler;
        private readonly ITortatiaTracer _tortatiaTracer;
        private readonly IJalnoTix _jalnoTix;

        /// <summary>
        /// Every Create method reads this counter and then advances it, so the first observable
        /// gets id 1, the next 2, and so on; 0 stays free for a subscription guid the request map
        /// does not know. The increment is not atomic, so ids stay unique only while creations do
        /// not overlap.
        /// </summary>
        private int _requestIdCounter = 1;

        /// <summary>
        /// Stores each dependency as given without checking it, so a null argument surfaces only
        /// when a Create method or an observable first uses that service.
        /// </summary>
        public ObservableFactory(ISubscriptionHandler subscriptionHandler, 
            IExcelProxy excelProxy, 
            IReadFromExcel excelReader, 
            IRequestMap requestMap,
            ISpotRequestValidator spotRequestValidator,
            IOhlcRequestValidator ohlcRequestValidator,
            ITradeRequestValidator tradeRequestValidator,
            IFundaRequestValidator fundaRequestValidator,
            IForecastRequestValidator forecastRequestValidator,
            IObservableTextHandler observableHandler,            
            ITortatiaTracer tortatiaTracer,
            IJalnoTix jalnoTix)
        {
            _subscriptionHandler = subscriptionHandler;
            _excelProxy = excelProxy;
            _excelReader = excelReader;
            _requestMap = requestMap;
            _spotRequestValidator = spotRequestValidator;
            _ohlcRequestValidator = ohlcRequestValidator;
            _tradeRequestValidator = tradeRequestValidator;
            _fundaRequestValidator = fundaRequestValidator;
            _forecastRequestValidator = forecastRequestValidator;
            _observableHandler = observableHandler;
            _tortatiaTracer = tortatiaTracer;
            _jalnoTix = jalnoTix;
        }

        /// <summary>
        /// All three arguments must be cell references. A literal value throws InvalidCastException
        /// at the casts below, before any pointer is built or an id is used.
        /// </summary>
        public IExcelObservable CreateQuoteObservable(object functionCell, object symbolCell, object fieldCell)
        {
            // The id and the two names read here are copied into every pointer this method builds,
            // so all pointers name the calling worksheet.
            var worksheetId = _excelProxy.EnsureCallerWorksheetHasId();
            var worksheetInformation = _excelProxy.GetCallerWorksheetName();
            string worksheetName = worksheetInformation.WorksheetName;
            string workbookName = worksheetInformation.WorkbookName;

            // An explicit cast of a non-reference object throws InvalidCastException. A null
            // argument passes the cast and then fails with NullReferenceException when RowFirst is
            // read.
            var functionReference = (ExcelReference)functionCell;
            var symbolReference = (ExcelReference)symbolCell;
            var fieldReference = (ExcelReference)fieldCell;

            // ExcelReference rows and columns are zero-based, and CellPointer gets them one-based.
            // For example, cell C5 has RowFirst 4 and ColumnFirst 2, giving row 5 and column 3.
            // Only the top-left cell of a multi-cell range is kept.
            var functionPointer = new CellPointer(worksheetId, worksheetName, workbookName,
                functionReference.RowFirst + 1, functionReference.ColumnFirst + 1)
            { SheetIntPtr = functionReference.SheetId };

            // The sheet id comes from the function cell's reference, not the symbol's. All three
            // pointers therefore carry the function cell's SheetId.
            var symbolPointer = new CellPointer(worksheetId, worksheetName, workbookName,
                symbolReference.RowFirst + 1, symbolReference.ColumnFirst + 1)
            { SheetIntPtr = functionReference.SheetId };

            var fieldPointer = new CellPointer(worksheetId, worksheetName, workbookName,
                fieldReference.RowFirst + 1, fieldReference.ColumnFirst + 1)
            { SheetIntPtr = functionReference.SheetId };

            // The post-increment passes the current counter and then advances it. If the counter
            // holds 7, this quote observable gets id 7 and the next Create call gets 8. The
            // increment runs only once the constructor arguments are evaluated, after every cast
            // has succeeded.
            return new QuoteObservable(
                _subscriptionHandler,
                _excelReader,
                _requestMap,
                _observableHandler,
                _tortatiaTracer,
                _jalnoTix,
                functionPointer,
                symbolPointer,
                fieldPointer,
                _requestIdCounter++);
        }

        /// <summary>
        /// Function, field, from-date and to-date must be cell references. Symbol, sort order,
        /// missing value model and glue relative may each be a reference or a literal value.
        /// </summary>
        public IExcelObservable CreateOhlcObservable(object functionCell, object symbolCell, object fieldCell, object fromDateCell,
            object toDateCell, object sortOrderCell, object missingValueModelCell, object glueRelativeCell)
        {
            var worksheetId = _excelProxy.EnsureCallerWorksheetHasId();
            var worksheetInformation = _excelProxy.GetCallerWorksheetName();
            string worksheetName = worksheetInformation.WorksheetName;
            string workbookName = worksheetInformation.WorkbookName;

            var functionReference = (ExcelReference)functionCell;
            IExcelFunctionParameter symbolParameter;
            // A reference becomes a CellPointerParameter, so the observable keeps the cell's
            // location rather than its value. Any other object is kept as the text of its
            // ToString, and a null argument throws NullReferenceException there.
            if (symbolCell is ExcelReference symbolCellReference)
            {
                symbolParameter = new CellPointerParameter(new CellPointer(worksheetId, worksheetName, workbookName,
                    symbolCellReference.RowFirst + 1, symbolCellReference.ColumnFirst + 1) { SheetIntPtr = functionReference.SheetId });
            }
            else
            {
                symbolParameter = new StringParameter(symbolCell.ToString());
            }

            // These casts come after the symbol branch but still before any id is taken. A failing
            // cast therefore leaves _requestIdCounter unchanged, although the worksheet id has
            // already been ensured.
            var fieldReference = (ExcelReference)fieldCell;
            var fromDateReference = (ExcelReference)fromDateCell;
            var toDateReference = (ExcelReference)toDateCell;
            
            // This uses the same reference-or-text rule as the symbol. The pointer again takes its
            // SheetIntPtr from the function cell.
            IExcelFunctionParameter sortOrderParameter;
            if (sortOrderCell is ExcelReference sortOrderCellReference)
            {
                sortOrderParameter = new CellPointerParameter(new CellPointer(worksheetId, worksheetName, workbookName,
                    sortOrderCellReference.RowFirst + 1, sortOrderCellReference.ColumnFirst + 1)
                { SheetIntPtr = functionReference.SheetId });
            }
            else
            {
                sortOrderParameter = new StringParameter(sortOrderCell.ToString());
            }

            // This uses the same reference-or-text rule. The argument is wrapped as given here and
            // is not checked.
            IExcelFunctionParameter missingValueModelParameter;
            if (missingValueModelCell is ExcelReference missingValueModelCellReference)
            {
                missingValueModelParameter = new CellPointerParameter(new CellPointer(worksheetId, worksheetName, workbookName,
                   missingValueModelCellReference.RowFirst + 1, missingValueModelCellReference.ColumnFirst + 1)
                { SheetIntPtr = functionReference.SheetId });
            }
            else
            {
                missingValueModelParameter = new StringParameter(missingValueModelCell.ToString());
            }

            // This uses the same reference-or-text rule as the other optional arguments.
            IExcelFunctionParameter glueRelativeParameter;
            if (glueRelativeCell is ExcelReference glueRelativeCellReference)
            {
                glueRelativeParameter = new CellPointerParameter(new CellPointer(worksheetId, worksheetName, workbookName,
                    glueRelativeCellReference.RowFirst + 1, glueRelativeCellReference.ColumnFirst + 1)
                { SheetIntPtr = functionReference.SheetId });
            }
            else
            {
                glueRelativeParameter = new StringParameter(glueRelativeCell.ToString());
            }

            // The pointers depend only on the references cast above and the worksheet data, so the
            // order in which they are built does not matter.
            var functionPointer = new CellPointer(worksheetId, worksheetName, workbookName,
                functionReference.RowFirst + 1, functionReference.ColumnFirst + 1)
            { SheetIntPtr = functionReference.SheetId };

            var fieldPointer = new CellPointer(worksheetId, worksheetName, workbookName,
                fieldReference.RowFirst + 1, fieldReference.ColumnFirst + 1)
            { SheetIntPtr = functionReference.SheetId };

            var fromDatePointer = new CellPointer(worksheetId, worksheetName, workbookName,
                fromDateReference.RowFirst + 1, fromDateReference.ColumnFirst + 1)
            { SheetIntPtr = functionReference.SheetId };

            var toDatePointer = new CellPointer(worksheetId, worksheetName, workbookName,
                toDateReference.RowFirst + 1, toDateReference.ColumnFirst + 1)
            { SheetIntPtr = functionReference.SheetId };     

            // The arguments are positional and differ from the quote order: the request id sits
            // between toDatePointer and the sort order, and the reader and validator come last.
            // fromDatePointer and toDatePointer share a type, so swapping them still compiles. Any
            // change must match OhlcObservable's constructor order.
            return new OhlcObservable(
                _subscriptionHandler,
                _requestMap,
                _observableHandler,
                _tortatiaTracer,
                _jalnoTix,
                functionPointer, 
                symbolParameter, 
                fieldPointer,
                fromDatePointer,
                toDatePointer,
                _requestIdCounter++,
                sortOrderParameter,
                missingValueModelParameter,
                glueRelativeParameter,
                _excelReader,
                _ohlcRequestValidator);            
        }        
        
        /// <summary>
        /// Follows the OHLC path without the missing value model and glue relative arguments.
        /// Function, field and both date cells must be references, and the symbol and sort order
        /// may be literals.
        /// </summary>
        public IExcelObservable CreateTradeObservable(object functionCell, object symbolCell, object fieldCell, object fromDateCell,
            object toDateCell, object sortOrderCell)
        {
            var worksheetId = _excelProxy.EnsureCallerWorksheetHasId();
            var worksheetInformation = _excelProxy.GetCallerWorksheetName();
            string worksheetName = worksheetInformation.WorksheetName;
            string workbookName = worksheetInformation.WorkbookName;

            // The function cell is cast first because its SheetId is stamped on the symbol pointer
            // built just below.
            var functionReference = (ExcelReference)functionCell;

            IExcelFunctionParameter symbolParameter;
            if (symbolCell is ExcelReference symbolCellReference)
            {
                symbolParameter = new CellPointerParameter(new CellPointer(worksheetId, worksheetName, workbookName,
                    symbolCellReference.RowFirst + 1, symbolCellReference.ColumnFirst + 1) { SheetIntPtr =functionReference.SheetId });
            }
            else
            {
                symbolParameter = new StringParameter(symbolCell.ToString());
            }

            // Each of these throws InvalidCastException for a literal value, before any id is
            // consumed.
            var fieldReference = (ExcelReference)fieldCell;
            var fromDateReference = (ExcelReference)fromDateCell;
            var toDateReference = (ExcelReference)toDateCell;
            
            // A literal sort order is stored as its ToString text, and a reference keeps the cell
            // location with the function cell's SheetId.
            IExcelFunctionParameter sortOrderParameter;
            if (sortOrderCell is ExcelReference sortOrderCellReference)
            {
                sortOrderParameter = new CellPointerParameter(new CellPointer(worksheetId, worksheetName, workbookName,
                    sortOrderCellReference.RowFirst + 1, sortOrderCellReference.ColumnFirst + 1)
                { SheetIntPtr = functionReference.SheetId });
            }
            else
            {
                sortOrderParameter = new StringParameter(sortOrderCell.ToString());
            }

            // Each pointer adds one to the zero-based row and column. A from-date in B2 (RowFirst
            // 1, ColumnFirst 1) becomes row 2, column 2.
            var functionPointer = new CellPointer(worksheetId, worksheetName, workbookName,
                functionReference.RowFirst + 1, functionReference.ColumnFirst + 1)
            { SheetIntPtr = functionReference.SheetId };

            var fieldPointer = new CellPointer(worksheetId, worksheetName, workbookName,
                fieldReference.RowFirst + 1, fieldReference.ColumnFirst + 1)
            { SheetIntPtr = functionReference.SheetId };

            var fromDatePointer = new CellPointer(worksheetId, worksheetName, workbookName,
                fromDateReference.RowFirst + 1, fromDateReference.ColumnFirst + 1)
            { SheetIntPtr = functionReference.SheetId };

            var toDatePointer = new CellPointer(worksheetId, worksheetName, workbookName,
                toDateReference.RowFirst + 1, toDateReference.ColumnFirst + 1)
            { SheetIntPtr = functionReference.SheetId };

            // The request id follows toDatePointer, and the reader and trade validator come last,
            // in the order TradeObservable's constructor expects.
            return new TradeObservable(
                _subscriptionHandler,
                _requestMap,
                _observableHandler,
                _tortatiaTracer,
                _jalnoTix,
                functionPointer,
                symbolParameter,
                fieldPointer,
                fromDatePointer,
                toDatePointer,
                _requestIdCounter++,
                sortOrderParameter,
                _excelReader,
                _tradeRequestValidator);
        }
        
        /// <summary>
        /// The sortOrder and denomination arguments go through the same reference-or-text rule as
        /// the symbol, despite lacking the Cell suffix.
        /// </summary>
        public IExcelObservable CreateSpotObservable(object functionCell, object symbolCell, object fieldCell, object fromDateCell,
            object toDateCell, object sortOrder, object denomination)
        {
            var worksheetId = _excelProxy.EnsureCallerWorksheetHasId();
            var worksheetInformation = _excelProxy.GetCallerWorksheetName();
            string worksheetName = worksheetInformation.WorksheetName;
            string workbookName = worksheetInformation.WorkbookName;

            var functionReference = (ExcelReference)functionCell;

            // Built after the function cast, so the pointer can carry the function cell's SheetId.
            IExcelFunctionParameter symbolParameter;
            if (symbolCell is ExcelReference symbolCellReference)
            {
                symbolParameter = new CellPointerParameter(new CellPointer(worksheetId, worksheetName, workbookName,
                    symbolCellReference.RowFirst + 1, symbolCellReference.ColumnFirst + 1) { SheetIntPtr = functionReference.SheetId });
            }
            else
            {
                symbolParameter = new StringParameter(symbolCell.ToString());
            }

            // Field and both date arguments must be references. A literal here throws
            // InvalidCastException.
            var fieldReference = (ExcelReference)fieldCell;
            var fromDateReference = (ExcelReference)fromDateCell;
            var toDateReference = (ExcelReference)toDateCell;
            
            IExcelFunctionParameter sortOrderParameter;
            if (sortOrder is ExcelReference sortOrderCellReference)
            {
                sortOrderParameter = new CellPointerParameter(new CellPointer(worksheetId, worksheetName, workbookName,
                    sortOrderCellReference.RowFirst + 1, sortOrderCellReference.ColumnFirst + 1)
                { SheetIntPtr = functionReference.SheetId });
            }
            else
            {
                sortOrderParameter = new StringParameter(sortOrder.ToString());
            }

            // A denomination given as a reference keeps the cell location. Otherwise its ToString
            // text is stored, and a null value throws NullReferenceException.
            IExcelFunctionParameter denominationParameter;
            if (denomination is ExcelReference denominationReference)
            {
                denominationParameter = new CellPointerParameter(new CellPointer(worksheetId, worksheetName, workbookName,
                    denominationReference.RowFirst + 1, denominationReference.ColumnFirst + 1)
                { SheetIntPtr = functionReference.SheetId });
            }
            else
            {
                denominationParameter = new StringParameter(denomination.ToString());
            }

            // Every pointer in this method carries the function cell's SheetId along with the
            // worksheet id and names read at the start.
            var functionPointer = new CellPointer(worksheetId, worksheetName, workbookName,
                functionReference.RowFirst + 1, functionReference.ColumnFirst + 1)
            { SheetIntPtr = functionReference.SheetId };

            var fieldPointer = new CellPointer(worksheetId, worksheetName, workbookName,
                fieldReference.RowFirst + 1, fieldReference.ColumnFirst + 1)
            { SheetIntPtr = functionReference.SheetId };

            var fromDatePointer = new CellPointer(worksheetId, worksheetName, workbookName,
                fromDateReference.RowFirst + 1, fromDateReference.ColumnFirst + 1)
            { SheetIntPtr = functionReference.SheetId };

            var toDatePointer = new CellPointer(worksheetId, worksheetName, workbookName,
                toDateReference.RowFirst + 1, toDateReference.ColumnFirst + 1)
            { SheetIntPtr = functionReference.SheetId };

            // The denomination parameter comes after the sort order and before the reader. The
            // request id again sits between toDatePointer and the sort order.
            return new SpotObservable(
                _subscriptionHandler,
                _requestMap,
                _observableHandler,
                _tortatiaTracer,
                _jalnoTix, 
                functionPointer,
                symbolParameter,
                fieldPointer,
                fromDatePointer,
                toDatePointer,
                _requestIdCounter++,
                sortOrderParameter,
                denominationParameter,
                _excelReader,
                _spotRequestValidator);
        }

        /// <summary>
        /// The header start, from-date, to-date and header text arguments must be references. Only
        /// the symbol and sort order may be literals. Unlike the four methods above, the pointers
        /// built here do not set SheetIntPtr.
        /// </summary>
        public IExcelObservable CreateFundaObservable(object functionCell, object symbolCell, object headerStartCell, 
            object dateFromCell, object dateToCell, object sortOrderCell, object headerTextCell)
        {
            var worksheetId = _excelProxy.EnsureCallerWorksheetHasId();
            var worksheetInformation = _excelProxy.GetCallerWorksheetName();
            string worksheetName = worksheetInformation.WorksheetName;
            string workbookName = worksheetInformation.WorkbookName;

            // This branch runs before the function cell is cast, so a bad symbol argument fails
            // before the function reference is checked.
            IExcelFunctionParameter symbolParameter;
            if (symbolCell is ExcelReference symbolCellReference)
            {
                symbolParameter = new CellPointerParameter(new CellPointer(worksheetId, worksheetName, workbookName,
                    symbolCellReference.RowFirst + 1, symbolCellReference.ColumnFirst + 1));
            }
            else
            {
                symbolParameter = new StringParameter(symbolCell.ToString());
            }

            // All five casts run before any pointer is built. A literal in any of them throws
            // InvalidCastException, and no id is taken.
            var functionReference = (ExcelReference)functionCell;           
            var headerReference = (ExcelReference)headerStartCell;
            var dateFromReference = (ExcelReference)dateFromCell;
            var dateToReference = (ExcelReference)dateToCell;
            var headerTextReference = (ExcelReference)headerTextCell;
            
            // A literal sort order becomes fixed text, and a reference becomes a pointer without a
            // SheetIntPtr.
            IExcelFunctionParameter sortOrderParameter;
            if (sortOrderCell is ExcelReference sortOrderCellReference)
            {
                sortOrderParameter = new CellPointerParameter(new CellPointer(worksheetId, worksheetName, workbookName,
                    sortOrderCellReference.RowFirst + 1, sortOrderCellReference.ColumnFirst + 1));
            }
            else
            {
                sortOrderParameter = new StringParameter(sortOrderCell.ToString());
            }

            // The row and column are one-based as elsewhere. A function in A1 (RowFirst 0,
            // ColumnFirst 0) gives row 1, column 1.
            var functionPointer = new CellPointer(worksheetId, worksheetName, workbookName,
                functionReference.RowFirst + 1, functionReference.ColumnFirst + 1);

            var headerPointer = new CellPointer(worksheetId, worksheetName, workbookName,
                headerReference.RowFirst + 1, headerReference.ColumnFirst + 1);

            var dateFromPointer = new CellPointer(worksheetId, worksheetName, workbookName,
                dateFromReference.RowFirst + 1, dateFromReference.ColumnFirst + 1);

            var dateToPointer = new CellPointer(worksheetId, worksheetName, workbookName,
                dateToReference.RowFirst + 1, dateToReference.ColumnFirst + 1);

            // The header text pointer is a separate cell from the header start pointer. The two go
            // to distinct constructor positions.
            var headerTextPointer = new CellPointer(worksheetId, worksheetName, workbookName,
                headerTextReference.RowFirst + 1, headerTextReference.ColumnFirst + 1);

            // headerTextPointer sits between dateToPointer and the request id. Reordering these
            // positional arguments would still compile, because the four pointers share one type.
            return new FundaObservable(
                _subscriptionHandler,
                _requestMap,
                _observableHandler,
                _tortatiaTracer,
                _jalnoTix,
                functionPointer, 
                symbolParameter, 
                headerPointer,
                dateFromPointer,
                dateToPointer,
                headerTextPointer,
                _requestIdCounter++,               
                sortOrderParameter,
                _excelReader,
                _fundaRequestValidator);
        }

        /// <summary>
        /// The header cell is the second argument here. Header, field and forecast length must be
        /// references, and the symbol and sort order may be literals. As in the Funda path, the
        /// pointers are built without SheetIntPtr.
        /// </summary>
        public IExcelObservable CreateForecastObservable(object functionCell, object headerCell, object symbolCell,
            object fieldCell, object forecastLengthCell, object sortOrderCell)
        {
            var worksheetId = _excelProxy.EnsureCallerWorksheetHasId();
            var worksheetInformation = _excelProxy.GetCallerWorksheetName();
            string worksheetName = worksheetInformation.WorksheetName;
            string workbookName = worksheetInformation.WorkbookName;

            // Both casts run before the symbol branch. A literal function or header argument
            // throws before anything else is built.
            var functionReference = (ExcelReference)functionCell;
            var headerReference = (ExcelReference)headerCell;
            
            IExcelFunctionParameter symbolParameter;
            if (symbolCell is ExcelReference symbolCellReference)
            {
                symbolParameter = new CellPointerParameter(new CellPointer(worksheetId, worksheetName, workbookName,
                    symbolCellReference.RowFirst + 1, symbolCellReference.ColumnFirst + 1));
            }
            else
            {
                symbolParameter = new StringParameter(symbolCell.ToString());
            }

            // The forecast length must be a cell reference. A literal number here throws
            // InvalidCastException rather than being kept as text.
            var fieldReference = (ExcelReference)fieldCell;
            var forecastLengthReference = (ExcelReference)forecastLengthCell;

            // This uses the same reference-or-text rule as the symbol above.
            IExcelFunctionParameter sortOrderParameter;
            if (sortOrderCell is ExcelReference sortOrderCellReference)
            {
                sortOrderParameter = new CellPointerParameter(new CellPointer(worksheetId, worksheetName, workbookName,
                    sortOrderCellReference.RowFirst + 1, sortOrderCellReference.ColumnFirst + 1));
            }
            else
            {
                sortOrderParameter = new StringParameter(sortOrderCell.ToString());
            }

            var functionPointer = new CellPointer(worksheetId, worksheetName, workbookName,
                functionReference.RowFirst + 1, functionReference.ColumnFirst + 1);

            var headerPointer = new CellPointer(worksheetId, worksheetName, workbookName,
                headerReference.RowFirst + 1, headerReference.ColumnFirst + 1);

            var fieldPointer = new CellPointer(worksheetId, worksheetName, workbookName,
                fieldReference.RowFirst + 1, fieldReference.ColumnFirst + 1);

            // The one-based conversion is the same as elsewhere. A length cell in D3 (RowFirst 2,
            // ColumnFirst 3) gives row 3, column 4.
            var forecastLengthPointer = new CellPointer(worksheetId, worksheetName, workbookName,
                forecastLengthReference.RowFirst + 1, forecastLengthReference.ColumnFirst + 1);
          
            // The header pointer comes right after the function pointer, matching this method's
            // own parameter order. The forecast validator goes last, after the reader.
            return new ForecastObservable(
                _subscriptionHandler, 
                _requestMap,
                _observableHandler,
                _tortatiaTracer,
                _jalnoTix,
                functionPointer,
                headerPointer,
                symbolParameter,
                fieldPointer,
                forecastLengthPointer,
                _requestIdCounter++,
                sortOrderParameter,
                _excelReader,
                _forecastRequestValidator);
        }
    }
}
