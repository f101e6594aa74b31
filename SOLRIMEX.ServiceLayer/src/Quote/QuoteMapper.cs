/*
 * Turns pushed quote elements for one subscription into blocks of rows. MapResultToTables reads
 * the subscription's symbol and field positions from the request collection. It builds one row for
 * each symbol position that an element matches, with each requested field at its column, and keys
 * the rows by row position. A second pass cuts runs of consecutive filled positions into
 * MappedQuoteData blocks, each holding its first row number and a 2D array made by To2DArray.
 * Numeric fields go through TransformValue, which blanks zeros when ZeroAsBlank was set at
 * construction.
 */
namespace SOLRIMEX.ServiceLayer.Quote
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using IDataAccessLayer;
    using IDataAccessLayer.Metadata;
    using IDataAccessLayer.Quote;
    using JalnoTix.Interfaces;

    /// <summary>
    /// Uses the request collection for mapping details and the metadata requester for currency,
    /// denomination and name fields. It sends its debug, warning and exception messages through
    /// _jalnoTix.
    /// </summary>
    public class QuoteMapper : IQuoteMapper
    {
        private readonly IRequestCollection _requestCollection;
        private readonly IRequestMetadata _metadataRequester;
        private readonly IServiceSettingsHandler _serviceSettingsHandler;
        private readonly IJalnoTix _jalnoTix;

        /// <summary>
        /// Read from the settings once, in the constructor. A later change to the setting does not
        /// reach an existing instance.
        /// </summary>
        private bool zeroAsBlank;

        public QuoteMapper(IRequestCollection requestCollection,
            IRequestMetadata metadataRequester,
            IServiceSettingsHandler serviceSettingsHandler,
            IJalnoTix jalnoTix)
        {
            _requestCollection = requestCollection;
            _metadataRequester = metadataRequester;
            // The handler only writes a debug message when metadata loading starts.
            _metadataRequester.LoadingMetadataStarted += _metadataRequester_LoadingMetadataStarted;
            _serviceSettingsHandler = serviceSettingsHandler;
            _jalnoTix = jalnoTix;
            this.zeroAsBlank = _serviceSettingsHandler.GetSettings().ZeroAsBlank;
        }

        private void _metadataRequester_LoadingMetadataStarted(object sender, EventArgs e)
        {
            _jalnoTix.Debug("Loading metadata started");
        }

        public MappedQuoteData[] MapResultToTables(Guid subscriptionGuid, List<QuoteDataElement> elements)
        {
            // Mapping details are looked up per subscription Guid. When none exist, a warning is
            // logged and the method returns null, not an empty array, so callers must check for
            // null.
            var mappingDetails = _requestCollection.GetRequestMappingDetails(subscriptionGuid);

            if (mappingDetails == null)
            {
                _jalnoTix.Warning($"Fields and Symbols not set for subscription={subscriptionGuid.ToString()}. Could be because request has been deleted");
                return null;
            }

            var mappedQuoteDatas = new SortedDictionary<int, object[]>();

            // Metadata is fetched on every call. An error is only logged, and mapping goes on with
            // whatever Elements holds; when Elements is null, no metadata element is found.
            var metadataResult = _metadataRequester.GetMetadata();

            _jalnoTix.Debug($"XLL: Metadata received for subscription={subscriptionGuid.ToString()}");

            if (metadataResult.Error != null)
            {
                _jalnoTix.Warning("XLL: Error in metadata returned to QuoteMapper");
            }

            foreach (QuoteDataElement quoteDataElement in elements)
            {
                // An element matches when its Symbol, RelativeSymbol or PeriodSymbol equals a
                // requested symbol exactly, case included. Elements that match nothing are logged
                // as a warning and produce no row.
                if (mappingDetails.SymbolPositions.Any(t =>
                    t.Item1 == quoteDataElement.Symbol ||
                    t.Item1 == quoteDataElement.RelativeSymbol ||
                    t.Item1 == quoteDataElement.PeriodSymbol))
                {
                    // Metadata is matched case-insensitively on Symbol after removing "/OTC". The
                    // symbol is upper-cased first, so "Abc/otc" becomes "ABC/OTC", then "ABC", and
                    // it matches metadata symbol "abc".
                    MetadataElement metadataElement = metadataResult.Elements?.FirstOrDefault(element => element.Symbol.ToUpper() == quoteDataElement.Symbol.ToUpper().Replace("/OTC", ""));

                    // The same symbol can be requested at several positions. One element then
                    // yields one identical row at each of those row positions.
                    foreach (Tuple<string, int> symbolPosition in mappingDetails.SymbolPositions.FindAll(t => t.Item1 == quoteDataElement.Symbol || t.Item1 == quoteDataElement.RelativeSymbol || t.Item1 == quoteDataElement.PeriodSymbol))
                    {
                        var rowPosition = symbolPosition.Item2;
                        // Row width is the highest field column plus one. For example, fields at
                        // columns 0, 1 and 4 give a 5-cell row, and columns that no field maps to
                        // stay null.
                        var newRow = new object[GetIndexOfLastField(mappingDetails) + 1];

                        // Field names the switch does not list leave their column null.
                        foreach (KeyValuePair<string, int> fieldPosition in mappingDetails.FieldPositions)
                        {
                            switch (fieldPosition.Key.ToLower())
                            {
                                case "ask":
                                    newRow[mappingDetails.FieldPositions["ask"]] = this.TransformValue(quoteDataElement.Ask);
                                    break;
                                case "bid":
                                    newRow[mappingDetails.FieldPositions["bid"]] = this.TransformValue(quoteDataElement.Bid);
                                    break;
                                case "bidsize":
                                    newRow[mappingDetails.FieldPositions["bidsize"]] = this.TransformValue(quoteDataElement.BidSize);
                                    break;
                                case "asksize":
                                    newRow[mappingDetails.FieldPositions["asksize"]] = this.TransformValue(quoteDataElement.AskSize);
                                    break;
                                case "askflow":
                                    // The ask and bid flow values are stored as received and skip
                                    // the zero-as-blank transform, unlike LastFlow.
                                    newRow[mappingDetails.FieldPositions["askflow"]] = quoteDataElement.AskFlow;
                                    break;
                                case "bidflow":
                                    newRow[mappingDetails.FieldPositions["bidflow"]] = quoteDataElement.BidFlow;
                                    break;
                                case "bidaskspread":
                                    newRow[mappingDetails.FieldPositions["bidaskspread"]] = this.TransformValue(quoteDataElement.BidAskSpread);
                                    break;
                                case "currency":
                                    // Currency and denomination stay null when no metadata element
                                    // matched the symbol.
                                    if (metadataElement == null)
                                    {
                                        break;
                                    }

                                    newRow[mappingDetails.FieldPositions["currency"]] = metadataElement.Currency;
                                    break;
                                case "denomination":
                                    if (metadataElement == null)
                                    {
                                        break;
                                    }

                                    newRow[mappingDetails.FieldPositions["denomination"]] = metadataElement.Denomination;
                                    break;
                                case "open":
                                    newRow[mappingDetails.FieldPositions["open"]] =  this.TransformValue(quoteDataElement.Open);
                                    break;
                                case "high":
                                    newRow[mappingDetails.FieldPositions["high"]] = this.TransformValue(quoteDataElement.High);
                                    break;
                                case "low":
                                    newRow[mappingDetails.FieldPositions["low"]] = this.TransformValue(quoteDataElement.Low);
                                    break;
                                case "last":
                                    newRow[mappingDetails.FieldPositions["last"]] = this.TransformValue(quoteDataElement.Last);
                                    break;
                                // lastvol and lastvolume both take LastVol. The pairs accvol and
                                // accvolume, and symbol and tickersymbol, also share one source
                                // value each.
                                case "lastvol":
                                    newRow[mappingDetails.FieldPositions["lastvol"]] = this.TransformValue(quoteDataElement.LastVol);
                                    break;
                                case "lastvolume":
                                    newRow[mappingDetails.FieldPositions["lastvolume"]] = this.TransformValue(quoteDataElement.LastVol);
                                    break;
                                case "lastflow":
                                    newRow[mappingDetails.FieldPositions["lastflow"]] = this.TransformValue(quoteDataElement.LastFlow);
                                    break;
                                case "accvol":
                                    newRow[mappingDetails.FieldPositions["accvol"]] = this.TransformValue(quoteDataElement.AccVol);
                                    break;
                                case "accvolume":
                                    newRow[mappingDetails.FieldPositions["accvolume"]] = this.TransformValue(quoteDataElement.AccVol);
                                    break;
                                case "change":
                                    newRow[mappingDetails.FieldPositions["change"]] = this.TransformValue(quoteDataElement.Change);
                                    break;
                                case "percentchg":
                                    newRow[mappingDetails.FieldPositions["percentchg"]] = this.TransformValue(quoteDataElement.ChangePercent);
                                    break;
                                case "settlement":
                                    newRow[mappingDetails.FieldPositions["settlement"]] = this.TransformValue(quoteDataElement.Settlement);
                                    break;
                                case "prevclose":
                                    newRow[mappingDetails.FieldPositions["prevclose"]] = this.TransformValue(quoteDataElement.PrevClose);
                                    break;
                                case "openinterest":
                                    newRow[mappingDetails.FieldPositions["openinterest"]] = this.TransformValue(quoteDataElement.OpenInterest);
                                    break;
                                case "updatetime":
                                    // The invariant culture keeps the time text the same on every
                                    // machine locale. A null UpdateTime leaves the cell null.
                                    newRow[mappingDetails.FieldPositions["updatetime"]] = quoteDataElement.UpdateTime?.ToString(System.Globalization.CultureInfo.InvariantCulture);
                                    break;
                                case "status":
                                    newRow[mappingDetails.FieldPositions["status"]] = quoteDataElement.Status;
                                    break;
                                case "periodsymbol":
                                    newRow[mappingDetails.FieldPositions["periodsymbol"]] = quoteDataElement.PeriodSymbol;
                                    break;
                                case "montelsymbol":
                                    // Filled from PeriodSymbol, the same value as the periodsymbol
                                    // case.
                                    newRow[mappingDetails.FieldPositions["montelsymbol"]] = quoteDataElement.PeriodSymbol;
                                    break;
                                case "symbol":
                                    newRow[mappingDetails.FieldPositions["symbol"]] = quoteDataElement.Symbol;
                                    break;
                                case "tickersymbol":
                                    newRow[mappingDetails.FieldPositions["tickersymbol"]] = quoteDataElement.Symbol;
                                    break;
                                case "contractname":
                                    // Without metadata the contract name is "NA". The value
                                    // written always starts with an apostrophe.
                                    string contractname = "NA";
                                    if (metadataElement != null)
                                    {
                                        contractname = metadataElement.ContractName;
                                    }
                                    newRow[mappingDetails.FieldPositions["contractname"]] = "'" + contractname;
                                    break;
                                case "description":
                                    string description = "NA";
                                    if (metadataElement != null)
                                    {
                                        // Joins provider code, market name and contract name with
                                        // single spaces. For example, "X", "Power" and "Base" give
                                        // "'X Power Base" once the apostrophe is added.
                                        description = metadataElement.ProviderCode + " " + metadataElement.MarketName + " " + metadataElement.ContractName;
                                    }
                                    newRow[mappingDetails.FieldPositions["description"]] = "'" + description;
                                    break;
                            }
                        }

                        // SortedDictionary.Add throws ArgumentException when the row position is
                        // already filled. The exception is logged and the row stored first is
                        // kept.
                        try
                        {
                            mappedQuoteDatas.Add(rowPosition, newRow);
                        }
                        catch (ArgumentException ex)
                        {
                            _jalnoTix.Exception(ex);
                        }
                    }
                }
                else
                {
                    _jalnoTix.Warning("Symbol or relative symbol not found in mapper: " + quoteDataElement.Symbol + "/" +quoteDataElement.RelativeSymbol);
                }
            }

            // The second pass walks positions 0 to SymbolPositions.Count - 1 and groups filled
            // positions into runs. For example, with 5 symbols and rows at 0, 1 and 3, it yields a
            // two-row block at 0 and a one-row block at 3. Rows keyed at or above the count are
            // never emitted.
            var mQuoteDatas = new List<MappedQuoteData>();
            var objectRows = new List<object[]>();
            int symbolListCount = mappingDetails.SymbolPositions.Count;

            // A value of -1 means no run is open.
            int currentRowStartPosition = -1;
            for (int i = 0; i < symbolListCount; i++)
            {
                if (mappedQuoteDatas.ContainsKey(i))
                {
                    if (currentRowStartPosition == -1)
                    {
                        currentRowStartPosition = i;
                    }

                    objectRows.Add(mappedQuoteDatas[i]);
                }
                else
                {
                    // A gap with no open run is skipped, and a gap after a run closes that run
                    // into a block.
                    if (objectRows.Count <= 0)
                    {
                        continue;
                    }
                    var mappedQuoteData = new MappedQuoteData { SubscriptionGuid = subscriptionGuid, RowNumber = currentRowStartPosition };

                    try
                    {
                        // On ArgumentException the block is still added, with a 0x0 array, and the
                        // exception is logged.
                        mappedQuoteData.Data = objectRows.To2DArray();
                    }
                    catch (ArgumentException ex)
                    {
                        mappedQuoteData.Data = new object[0, 0];
                        _jalnoTix.Exception(ex);
                    }

                    mQuoteDatas.Add(mappedQuoteData);
                    // Resetting both the start and the rows lets the next filled position open a
                    // fresh block.
                    currentRowStartPosition = -1;
                    objectRows.Clear();
                }
            }

            // Flushes a run that reaches the last position, because the loop only closes a run
            // when a gap follows it.
            if (objectRows.Count > 0)
            {
                var mappedQuoteData = new MappedQuoteData { SubscriptionGuid = subscriptionGuid, RowNumber = currentRowStartPosition };

                try
                {
                    mappedQuoteData.Data = objectRows.To2DArray();
                }
                catch (ArgumentException ex)
                {
                    mappedQuoteData.Data = new object[0, 0];
                    _jalnoTix.Exception(ex);
                }

                mQuoteDatas.Add(mappedQuoteData);
            }

            return mQuoteDatas.ToArray();
        }

        /// <summary>
        /// Returns null for an exact zero when ZeroAsBlank is on, so the cell is empty rather than
        /// 0. A null input stays null, and every other value is returned boxed.
        /// </summary>
        private object TransformValue(double? value)
        {
            if (this.zeroAsBlank && value.HasValue && value.Value == 0)
            {
                return null;
            }

            return value;
        }

        private int GetIndexOfLastField(MappingDetails mappingDetails)
        {
            // Max throws InvalidOperationException when FieldPositions is empty, so a row width
            // needs at least one field.
            return mappingDetails.FieldPositions.Values.Max(i => i);
        }
    }
}
