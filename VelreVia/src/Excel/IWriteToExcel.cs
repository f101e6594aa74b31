/*
 * Declares the writes the add-in makes to Excel cells. It inserts formulas of each request kind at
 * the current selection, fills a range with a subscription's two-dimensional data, and writes
 * symbols down a column and fields across a row. It also clears, shifts, autofits and inserts text
 * or dates.
 */
using System;
using ContractPickerWpf.Requests;

namespace VelreVia.Excel
{
    public interface IWriteToExcel
    {
        void InsertQuoteFormulaAtCurrentSelection(QuoteDataContractPickerParameters request);
        void InsertHistoryFormulasAtCurrentSelection(HistoricDataContractPickerParameters contractPickerParameters, CellPointer insertCellPointer);
        void InsertSpotFormulasAtCurrentSelection(SpotDataContractPickerParameters contractPickerParameters, CellPointer insertCellPointer);
        void InsertFundaFormulasAtCurrentSelection(FundaDataContractPickerParameters fundaParameters, CellPointer cellPointer);
        void InsertTradeFormulasAtCurrentSelection(TradeDataContractPickerParameters contractPickerParameters, CellPointer insertCellPointer);
        /// <summary>
        /// Takes the subscription Guid along with the target range and the rows-by-columns data to
        /// write there.
        /// </summary>
        void FillExcelReferenceWithData(Guid subscriptionId, RangePointer position, object[,] data);
        void InsertSymbolsVertical(CellPointer firstCell, string[] symbols);
        void InsertFieldsHorizontal(CellPointer firstCell, string[] fields);
        void ClearSymbols(CellPointer symbolsStartCell, int numberOfSymbols);
        void ClearFields(CellPointer fieldsStartCell, int numberOfFields);
        void ClearRange(RangePointer rangePointer);
        void InsertDate(CellPointer cellPointer, DateTime value);
        void ClearCell(CellPointer cellPointer);
        void InsertText(CellPointer cellPointer, string text);
        void Autofit(CellPointer cellPointer);
        void ExitEditMode();
        /// <summary>
        /// The row and column counts set the size of the empty block inserted at the left cell,
        /// with existing cells moving down.
        /// </summary>
        void InsertEmptyCellsAndShiftDown(CellPointer leftCellPointer, int numberOfRows, int numberOfColumns);
        void StopSubscription(CellPointer formaulaCellPointer);
        void Autofit(RangePointer rangePointer);
        void ClearRangeAndShiftUp(RangePointer rangeToClear);
    }
}
