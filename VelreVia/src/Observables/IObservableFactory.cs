/*
 * Declares creation of the Excel-DNA observable behind each function kind: quote, Ohlc, trade,
 * spot, Funda and forecast. Every method takes the calling function cell and a symbol cell as
 * untyped objects. The remaining arguments vary by kind and include field or header cells, date
 * bounds and sort order, plus options such as a missing value model, glue relative, denomination
 * or forecast length.
 */
using ExcelDna.Integration;

namespace VelreVia.Observables
{
    public interface IObservableFactory
    {
        IExcelObservable CreateQuoteObservable(object functionCell, object symbolCell, object fieldCell);
        IExcelObservable CreateOhlcObservable(object functionCell, object symbolCell, object fieldStartCell, object fromDateCell, object toDateCell, object sortOrder, object missingValueModel, object glueRelative);
        IExcelObservable CreateTradeObservable(object functionCell, object symbolCell, object fieldStartCell, object fromDateCell, object toDateCell, object sortOrder);
        IExcelObservable CreateSpotObservable(object functionCell, object symbolCell, object fieldStartCell, object dateFromCell, object dateToCell, object sortOrder, object denomination);
        IExcelObservable CreateFundaObservable(object functionCell, object symbolCell, object headerStartCell, object dateFromCell, object dateToCell, object sortOrderCell, object headerTextCell);
        IExcelObservable CreateForecastObservable(object functionCell, object headerTextCell, object symbolCell, object fieldCell, object forecastLengthCell, object sortOrderCell);
    }
}
