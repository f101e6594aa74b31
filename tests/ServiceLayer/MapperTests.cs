/*
 * Pushes quote, OHLC and spot results through the rig's receivers and checks the tables the
 * mappers hand to the sink. It checks which row and column each value lands in, how blanks,
 * metadata and sorting are applied, and how cached bars merge with new ones. Each test subscribes
 * through the requester first, so the request exists in the shared collection before results for
 * its id arrive, then pushes results and reads the recorded sink calls. The OHLC test also covers
 * server errors and cancelling.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IDataAccessLayer.Metadata;
using IDataAccessLayer.OHLC;
using IDataAccessLayer.Quote;
using IDataAccessLayer.Spot;
using SOLRIMEX.ServiceLayer.Ohlc;
using SOLRIMEX.ServiceLayer.Quote;
using SOLRIMEX.ServiceLayer.Spot;
using Xunit;
using static SOLRIMEX.Tests.ServiceLayer.ServiceLayerRig;

namespace SOLRIMEX.Tests.ServiceLayer
{
    public class MapperTests
    {
        private readonly Guid _id = Guid.NewGuid();

        [Fact]
        public void QuotesAreMappedToTheirRowsAndAskedFieldsWithMetadataAndZeroAsBlank()
        {
            var rig = new ServiceLayerRig(zeroAsBlank: true);
            // The metadata symbol is lower case while the quote symbol is "A1"; the expected row
            // below shows they are still matched.
            rig.Dal.Metadata.Elements.Add(new MetadataElement { Symbol = "a1", ContractName = "Alpha", Currency = "EUR" });
            rig.Requester.Subscribe(new QuoteEntity(_id, new List<string> { "A1", "B1", "C1" }, new List<string> { "Symbol", "Bid", "Ask", "ContractName", "Currency" }));
            // Index 3 of the recorded SubscribeQuotes call is the metadata argument, so this
            // checks that the handler passed on the very object the data access layer returned.
            Assert.Same(rig.Dal.Metadata, rig.Dal.Wait("SubscribeQuotes")[0][3]);

            rig.Quotes.PushedQuoteDataReceived(new QuoteDataResult
            {
                RequestId = _id,
                Elements = new List<QuoteDataElement> { new QuoteDataElement { Symbol = "C1", Bid = 1.5, Ask = 0 }, new QuoteDataElement { Symbol = "A1", Bid = 0, Ask = 2.5 } }
            });

            // B1 got nothing, so rows 0 and 2 come as two blocks.
            var tables = rig.Sink.Calls("NewQuoteData").Select(c => (MappedQuoteData)c[0]).ToList();
            // Row numbers are positions in the requested symbol list: A1 is 0 and C1 is 2, so the
            // tables come in row order even though C1 was pushed first.
            Assert.Equal(new[] { 0, 2 }, tables.Select(t => t.RowNumber));
            // With zero-as-blank set, A1's bid of 0 becomes null; C1 has no metadata, so its
            // contract name becomes "'NA" and its currency null.
            Assert.Equal(new object[] { "A1", null, 2.5, "'Alpha", "EUR" }, Rows(tables[0].Data).Single());
            Assert.Equal(new object[] { "C1", 1.5, null, "'NA", null }, Rows(tables[1].Data).Single());

            rig.Quotes.PushedQuoteDataReceived(new QuoteDataResult { RequestId = _id, Elements = new List<QuoteDataElement>() });
            // An empty push still updates the subscription's status text.
            Assert.StartsWith("Last update: ", rig.Sink.Messages(_id).Last());
        }

        [Fact]
        public void OhlcBarsAreCachedByDateSortedAscendingAndCancelEndsTheSubscription()
        {
            var rig = new ServiceLayerRig();
            var to = new DateTime(2024, 1, 2);
            rig.Requester.Subscribe(new OhlcEntity(_id, "X", new List<string> { "Close", "Date", "Open" }, new DateTime(2024, 1, 1), to, null, "ascending", "alldays", "none", new OhlcCache()));
            rig.Dal.Wait("SubscribeOhlc");

            rig.Ohlc.OhlcMessageReceived(new OhlcDataResult
            {
                SubscriptionId = _id,
                LastReceivedDate = to,
                Elements = new List<OhlcDataElement> { new OhlcDataElement { Date = to, Open = 1, Close = 2 }, new OhlcDataElement { Date = to.AddDays(-1), Open = 3 } }
            });
            rig.Ohlc.OhlcMessageReceived(new OhlcDataResult { SubscriptionId = _id, Elements = new List<OhlcDataElement> { new OhlcDataElement { Date = to, Open = 1, Close = 5 } } });

            var calls = rig.Sink.Calls("NewOhlcData");
            // Index 2 is the last received date passed to the sink, taken here from the first
            // result.
            Assert.Equal(to, calls[0][2]);
            // The second push repeats the date of the newer bar, so its Close of 5 replaces 2
            // while the older bar from the first push stays cached. Rows are sorted ascending and
            // follow the requested field order Close, Date, Open, and the older bar's unset Close
            // stays null.
            Assert.Equal(new List<object[]> { new object[] { null, "01/01/2024 00:00:00", 3.0 }, new object[] { 5.0, "01/02/2024 00:00:00", 1.0 } },
                Rows(((MappedOhlcData)calls[1][1]).Data));

            rig.Ohlc.OhlcMessageReceived(new OhlcDataResult { SubscriptionId = _id, ErrorMessage = "unknown symbol" });
            Assert.Equal("Server error: unknown symbol", rig.Sink.Messages(_id).Last());

            rig.Requester.CancelSubscription("OHLC", _id);
            // Cancelling removes the request from the collection and unsubscribes at the data
            // access layer.
            Assert.Null(rig.Collection.GetOhlcRequest(_id));
            rig.Dal.Wait("UnsubscribeOhlc");
        }

        [Fact]
        public void SpotValuesAreMatchedByFieldNameAndSortedDescending()
        {
            var rig = new ServiceLayerRig();
            var day = new DateTime(2024, 1, 1);
            rig.Requester.Subscribe(new SpotEntity(_id, "S", new List<string> { "Date", "EUR", "NOK" }, day, null, null, "descending", "EUR", new SpotCache()));
            rig.Dal.Wait("SubscribeSpot");

            rig.Spots.SpotMessageReceived(new SpotDataResult
            {
                SubscriptionId = _id,
                LastReceivedDate = day.AddDays(1),
                Spots = new List<SpotDataElement>
                {
                    new SpotDataElement { Date = day, FieldValues = new List<SpotFieldValue> { new SpotFieldValue { Field = "eur", Value = 1 } } },
                    new SpotDataElement { Date = day.AddDays(1), FieldValues = new List<SpotFieldValue> { new SpotFieldValue { Field = "NOK", Value = 3 }, new SpotFieldValue { Field = "EUR", Value = 2 } } }
                }
            });

            var call = rig.Sink.Calls("NewSpotData").Single();
            Assert.Equal(day.AddDays(1), call[2]);
            Assert.Equal(new List<object[]> { new object[] { "01/02/2024 00:00:00", 2.0, 3.0 }, new object[] { "01/01/2024 00:00:00", 1.0, null } },
                Rows(((MappedSpotData)call[1]).Data));
        }
    }
}
