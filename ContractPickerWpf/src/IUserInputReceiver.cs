/*
 * Declares the callbacks the picker uses to report back to its receiver: new or changed data
 * requests, saved preferences, closing, and changes in symbol and field counts. Requests are split
 * into overloads by parameter type: quote, historic, trade, spot and funda.
 */
using ContractPickerWpf.Windows.Preferences;
using System.Collections.Generic;
using ContractPickerWpf.Requests;

namespace ContractPickerWpf
{
    public interface IUserInputReceiver
    {
        /// <summary>
        /// The overload is chosen by the static type of the argument, so each request class reaches
        /// its own handler.
        /// </summary>
        void NewDataRequest(QuoteDataContractPickerParameters request);
        void ChangeRequest(QuoteDataContractPickerParameters quoteDataContractPickerParameters);
        void NewDataRequest(HistoricDataContractPickerParameters contractPickerParameters);
        void ChangeRequest(HistoricDataContractPickerParameters historicDataContractPickerParameters);
        void NewDataRequest(TradeDataContractPickerParameters newTradeDataRequest);
        void ChangeRequest(TradeDataContractPickerParameters tradeDataContractPickerParameters);
        void NewDataRequest(SpotDataContractPickerParameters newSpotDataRequest);
        void ChangeRequest(SpotDataContractPickerParameters spotDataContractPickerParameters);

        void GeneralPreferencesSaved(PreferenceCustomEventArgs referenceCustomEventArgs);
        void ContractPickerClosed();
        /// <summary>
        /// The picker type tells the receiver which kind of formula the counts belong to.
        /// </summary>
        void NewFormulaSymbolsAndFieldsChanged(int numberOfSymbols, int numberOfFields, int spaceBetweenFormulas, ContractPicker.ContractPickerType contractPickerType);
        /// <summary>
        /// The funda variants pass per-symbol metadata instead of plain symbol and field counts.
        /// </summary>
        void FundaNewFormulaSymbolsAndFieldsChanged(List<SymbolMetadata> symbolFieldParameters, int spaceBetweenFormulas);
        /// <summary>
        /// Unlike the new-formula callback, this one takes no spacing argument.
        /// </summary>
        void ExistingFormulaSymbolsAndFieldsChanged(int numberOfSymbols, int numberOfFields, ContractPicker.ContractPickerType contractPickerType);
        void FundaExistingFormulaSymbolsAndFieldsChanged(List<SymbolMetadata> symbolFieldParameters);

        void removeMarkersInExcel();
        void NewDataRequest(FundaDataContractPickerParameters fundaDataRequest);
        void ChangeRequest(FundaDataContractPickerParameters fundaDataRequest);
    }
}
