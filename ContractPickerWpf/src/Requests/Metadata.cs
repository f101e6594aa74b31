/*
 * Holds the parameter sets for the contract picker's request kinds, and turns the history, trade,
 * spot and live sets into text. That text is a header line, made of a formula marker followed by
 * tab-separated field names, then one symbol per line. SymbolMetadata pairs a symbol with its
 * fields and flags, and the funda and forecast classes gather lists of it. Each ToString only
 * reads the properties, so every collection it iterates must be assigned first.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ContractPickerWpf.Windows;

namespace ContractPickerWpf.Requests;

public class SymbolMetadata
{
    public string Symbol { get; set; }
    
    public IEnumerable<string> Fields { get; set; }
    public string HeaderText { get; set; }

    public bool Forecast { get; set; }

    public bool AddedAsHistoric { get; set; }

    public SymbolMetadata(string symbol, IEnumerable<string> fields, string headerText, bool forecast, bool addedAsHistoric)
    {
        this.Forecast = forecast;
        this.HeaderText = headerText;
        this.Symbol = symbol;
        this.Fields = fields;
        this.AddedAsHistoric = addedAsHistoric;
    }
}

public class FundaDataContractPickerParameters
{
    public DateTime? FromDate { get; set; }
    public DateTime? ToDate { get; set; }
    public string SortType { get; set; }
    public int SpaceBetweenFormulas { get; set; }

    public int? ForecastLength { get; set; } = null;

    /// <summary>
    /// Both lists start empty rather than null, so callers can add symbols straight away.
    /// </summary>
    public List<SymbolMetadata> FundaSymbols = new();

    public List<SymbolMetadata> ForecastSymbols = new();



}

public class ForecastaDataContractPickerParameters
{
    public string SortType { get; set; }
    public int SpaceBetweenFormulas { get; set; }
    public int? ForecastLength { get; set; } = null;
    public List<SymbolMetadata> SymbolWithFields = new();


}


/// <summary>
/// A default instance of this struct has null Symbols and Fields, and ToString iterates both, so
/// both must be assigned before it is called.
/// </summary>
public struct HistoricDataContractPickerParameters
{
    public IEnumerable<string> Symbols { get; set; }
    public IEnumerable<string> Fields { get; set; }
    public DateTime? FromDate { get; set; }
    public DateTime? ToDate { get; set; }
    public string SortType { get; set; }
    public string MissingValueModel { get; set; }
    public int SpaceBetweenFormulas { get; set; }
    public string GlueRelative { get; set; }


    public override string ToString()
    {
        var stringBuilder = new StringBuilder();
        stringBuilder.Append("=NewHistoryFormula()");
        // Fields form the header row, each one preceded by a tab. For Fields Bid, Ask and Symbols
        // A, B the result is the marker, tab, Bid, tab, Ask, then lines A and B.
        foreach (var field in Fields)
        {
            stringBuilder.Append("\t");
            stringBuilder.Append(field);
        }

        stringBuilder.Append("\n");
        foreach (var symbol in Symbols)
        {
            stringBuilder.Append(symbol);
            stringBuilder.Append("\n");
        }

        // TrimEnd removes the newline left after the last symbol; with no symbols it also removes
        // the one after the header, leaving just the header line.
        return stringBuilder.ToString().TrimEnd('\n');
    }
}

public struct TradeDataContractPickerParameters
{
    public IEnumerable<string> Symbols { get; set; }
    public IEnumerable<string> Fields { get; set; }
    public dynamic From { get; set; }
    public DateTime? ToDate { get; set; }
    public string SortType { get; set; }
    public int SpaceBetweenFormulas { get; set; }

    /// <summary>
    /// Builds the same layout as the history text under its own marker; From and ToDate do not
    /// appear in the text.
    /// </summary>
    public override string ToString()
    {
        var stringBuilder = new StringBuilder();
        stringBuilder.Append("=NewTradeFormula()");
        foreach (var field in Fields)
        {
            stringBuilder.Append("\t");
            stringBuilder.Append(field);
        }

        stringBuilder.Append("\n");
        foreach (var symbol in Symbols)
        {
            stringBuilder.Append(symbol);
            stringBuilder.Append("\n");
        }

        return stringBuilder.ToString().TrimEnd('\n');
    }
}

public class SpotDataContractPickerParameters
{
    /// <summary>
    /// This has no initializer, so it stays null until assigned, and ToString would then throw.
    /// </summary>
    public List<SymbolSpecificData> ListOfSymbolSpecificData { get; set; }

    public DateTime? FromDate { get; set; }
    public DateTime? ToDate { get; set; }
    public string SortType { get; set; }

    public int SpaceBetweenFormulas { get; set; }

    public override string ToString()
    {
        var stringBuilder = new StringBuilder();
        stringBuilder.Append("=NewSpotFormula()");
        // The header joins the fields of every symbol in list order, so two symbols that each ask
        // for Last give the marker, tab, Last, tab, Last. The symbols then follow one per line in
        // that same order.
        foreach (var symbolSpecific in ListOfSymbolSpecificData)
        {
            foreach (var field in symbolSpecific.Fields)
            {
                stringBuilder.Append("\t");
                stringBuilder.Append(field);
            }
        }

        stringBuilder.Append("\n");
        foreach (var symbol in ListOfSymbolSpecificData)
        {
            stringBuilder.Append(symbol.Symbol);
            stringBuilder.Append("\n");
        }

        return stringBuilder.ToString().TrimEnd('\n');
    }
}

public struct QuoteDataContractPickerParameters
{
    public IEnumerable<string> Symbols { get; set; }
    public IEnumerable<string> Fields { get; set; }

    public override string ToString()
    {
        var stringBuilder = new StringBuilder();
        stringBuilder.Append("=NewLiveFormula()");
        foreach (var field in Fields)
        {
            stringBuilder.Append("\t");
            stringBuilder.Append(field);
        }

        stringBuilder.Append("\n");
        foreach (var symbol in Symbols)
        {
            stringBuilder.Append(symbol);
            stringBuilder.Append("\n");
        }

        return stringBuilder.ToString().TrimEnd('\n');
    }
}
