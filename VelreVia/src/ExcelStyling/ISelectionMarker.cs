/*
 * Declares how the range a pending formula will fill is marked, with one method per request kind.
 * Each is sized from symbol and field counts and the spacing between formulas, and a separate
 * method turns the marking off.
 */
using System.Collections.Generic;
using ContractPickerWpf.Requests;

namespace VelreVia.ExcelStyling
{
    public interface ISelectionMarker
    {
        void MarkRangeForQuote(int numberOfRows, int numberOfColumns);
        void MarkRangeForOhlc(int numberOfSymbols, int numberOfFields, int numberOfEmptyCellsBetweenSymbols);
        void MarkRangeForSpot(int numberOfSymbols, int numberOfFields, int spaceBetweenFormulas);
        void MarkRangeForTrade(int numberOfSymbols, int numberOfFields, int numberOfEmptyCellsBetweenSymbols);
        void MarkRangeForFunda(List<SymbolMetadata> symbolFieldParameters, int spaceBetweenFormulas);
        void TurnOff();
    }
}
