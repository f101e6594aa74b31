/*
 * Defines the calls a host makes to drive the contract picker: show it for a given picker type
 * with preferences, hide it, and load existing formulas of several kinds for editing. It also
 * covers disposal through IDisposable.
 */
using ContractPickerWpf.Windows.Preferences;
using JalnoTix.Interfaces;
using System;
using System.Collections.Generic;

namespace ContractPickerWpf
{
    // interface used to communicate with the excel plugin:
    public interface IContractPicker : IDisposable
    {
        void Show(ContractPicker.ContractPickerType contractPickerType, PreferenceCustomEventArgs preferenceCustomEventArgs);
        void Hide();
        void StopHide();
        /// <summary>
        /// Each EditExisting method takes the formula's current symbols or spot name and its fields
        /// along with a requestId. The date and sort arguments depend on the formula kind.
        /// </summary>
        void EditExistingQuoteFormula( List<string> currentSymbols, List<string> currentFields, int requestId);
        void EditExistingHistoryFormula(string currentSymbol, List<string> currentFields, DateTime fromDate, DateTime? toDate, string sortType, string missingValueModel, int requestId, string glued);
        /// <summary>
        /// Unlike the other edit methods, fromDate here is typed object and not DateTime.
        /// </summary>
        void EditExistingTradeFormula(string currentSymbol, List<string> currentFields, Object fromDate, DateTime? toDate, string sortType, int requestId, string glued);
        void EditExistingSpotFormula(string spotName, List<string> fields, DateTime fromDate, DateTime? toDate, string sortType, string denomination, int requestId);
        void EditExistingFundaFormula(string currentSymbol, List<string> fields, DateTime fromDate, DateTime? toDate, string sortType, int requestId);
        void EditExistingFundaForecastFormula(string symbol, List<string> fields, string sortOrder,int requestId, int? forecastLength);
        void NoRequestsSelected();
        /// <summary>
        /// Takes a native window handle of the owner.
        /// </summary>
        void SetOwnerProcess(IntPtr ownerWindowHandle);
        void GetMetadataAfterReconnect();
    }
}
