/*
 * Drives the service layer's trade, funda and forecast caches with messages built by hand and
 * reads the tables they send to the sink. Each test makes a subscription first, then sends
 * messages through the rig's receivers or straight to its dispatcher. Each table call is awaited
 * by its position, so the checks trace what each message changed. Every message is built here from
 * the fixed day.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using IDataAccessLayer.Funda;
using IDataAccessLayer.Metadata;
using IDataAccessLayer.Trade;
using SOLRIMEX.ServiceLayer.Forecast;
using SOLRIMEX.ServiceLayer.Funda;
using SOLRIMEX.ServiceLayer.Trade;
using SOLRIMEX.Tests.AddIn;
using Xunit;
using static SOLRIMEX.Tests.ServiceLayer.ServiceLayerRig;

namespace SOLRIMEX.Tests.ServiceLayer
{
    public class CacheTests
    {
        private readonly Guid _id = Guid.NewGuid();
        /// <summary>
        /// The fixed day from which trading times and modified times are counted.
        /// </summary>
        private static readonly DateTime Day = new DateTime(2024, 1, 1);

        private static TradeDataResult Trades(Guid id, DateTime? modified, params TradeDataElement[] elements)
        {
            return new TradeDataResult { SubscriptionId = id, LatestModifiedTimeInElements = modified, Elements = elements.ToList() };
        }

        private static TradeDataElement Trade(long id, int minute, double price, string status)
        {
            return new TradeDataElement { TradeId = id, TradingTime = Day.AddMinutes(minute), Price = price, TradeStatus = status };
        }

        /// <summary>
        /// Waits for at least call tables and returns the rows of the call-th one, counting from 1.
        /// </summary>
        private static List<object[]> TradeTable(ServiceLayerRig rig, int call)
        {
            return Rows(((MappedTradeData)rig.Sink.Wait("NewTradeData", call)[call - 1][1]).Data);
        }

        [Fact]
        public void TradeCacheAddsUpdatesAndRemovesByTradeStatusAndDropsStaleOrRemovedTrades()
        {
            var rig = new ServiceLayerRig();
            // T10 asks for the last ten trades, more than this test ever sends.
            rig.Requester.Subscribe(new TradeEntity(_id, "X", new List<string> { "TradeId", "Price" }, "T10", null, "ascending", null, new TradeCache()));

            rig.Trades.TradeMessageReceived(Trades(_id, Day, Trade(1, 2, 10, "A"), Trade(2, 1, 20, "A"), Trade(3, 3, 30, "A")));
            // Rows follow trading time, not id: trade 2 is at minute 1, trade 1 at minute 2, trade
            // 3 at minute 3.
            Assert.Equal(new List<object[]> { new object[] { 2L, 20.0 }, new object[] { 1L, 10.0 }, new object[] { 3L, 30.0 } }, TradeTable(rig, 1));

            rig.Trades.TradeMessageReceived(Trades(_id, Day.AddHours(1), Trade(2, 1, 21, "A"), Trade(1, 2, 10, "R")));
            // Status A on a known trade replaces it, so trade 2 now costs 21, and status R drops
            // trade 1.
            Assert.Equal(new List<object[]> { new object[] { 2L, 21.0 }, new object[] { 3L, 30.0 } }, TradeTable(rig, 2));

            // Waits until the request holds the second message's modified time, so the next
            // message is judged against that time.
            AddInDomain.Until(() => rig.Collection.GetTradeRequest(_id).LastModifiedTime == Day.AddHours(1), 5);
            // This message is modified half an hour after the fixed day, before the one-hour mark
            // now held, so trade 4 is dropped as stale.
            rig.Trades.TradeMessageReceived(Trades(_id, Day.AddMinutes(30), Trade(4, 4, 40, "A")));
            rig.Trades.TradeRemovedMessageReceived(Trades(_id, null, Trade(3, 3, 30, null)));
            // Trade 3 goes through the removal message. Since this third table already lacks trade
            // 3, the stale message cannot have sent a table of its own.
            Assert.Equal(new List<object[]> { new object[] { 2L, 21.0 } }, TradeTable(rig, 3));
        }

        [Fact]
        public void FundaCacheKeepsOneRowPerDateOrPerIntervalInDateOrder()
        {
            var rig = new ServiceLayerRig();
            var known = new FundaEntity(_id, "F", new List<string> { "Date", "00:00-12:00", "12:00-24:00" }, Day, null, null, "ascending", false, new FundaCache());
            rig.Requester.Subscribe(known);
            // The values arrive out of column order and the days out of date order.
            rig.Dispatcher.NewFundaData(known, new FundaDataResult
            {
                SubscriptionId = _id,
                Elements = new List<FundaDataElement>
                {
                    new FundaDataElement { Date = Day.AddDays(1), FundaValues = new List<FieldValue> { new FieldValue { FieldName = "12:00-24:00", Value = 4 }, new FieldValue { FieldName = "00:00-12:00", Value = 3 } } },
                    new FundaDataElement { Date = Day, FundaValues = new List<FieldValue> { new FieldValue { FieldName = "00:00-12:00", Value = 1 } } }
                }
            });
            // The days are sorted, each value lands in the column of its field name, and the
            // interval with no value on the first day is null.
            Assert.Equal(new List<object[]> { new object[] { "01/01/2024 00:00:00", 1.0, null }, new object[] { "01/02/2024 00:00:00", 3.0, 4.0 } },
                Rows(((MappedFundaData)rig.Sink.Wait("NewFundaData")[0][1]).Data));

            var unknownId = Guid.NewGuid();
            // Descending order, with one row per interval given by its as-of date, times and
            // value; the last flag is passed as it stands.
            rig.Requester.Subscribe(new FundaEntity(unknownId, "F", new List<string> { "AsOfDate", "FromTime", "ToTime", "Value" }, Day, null, null, "descending", true, new FundaCache()));
            // Interval times are given at an offset of one hour and are shown by their clock time
            // at that offset.
            var hour = new DateTimeOffset(Day, TimeSpan.FromHours(1));
            rig.Funda.FundaMessageReceived(new FundaDataResult
            {
                SubscriptionId = unknownId,
                Elements = new List<FundaDataElement>
                {
                    new FundaDataElement { AsOfDate = Day, FundaValues = new List<FieldValue>
                    {
                        new FieldValue { TimeFrom = hour, TimeTo = hour.AddHours(1), Value = 1 },
                        new FieldValue { TimeFrom = hour.AddHours(1), TimeTo = hour.AddHours(2), Value = 2 },
                        new FieldValue { TimeFrom = hour, TimeTo = hour.AddHours(1), Value = 5 }
                    } }
                }
            });
            // Two values for the same interval leave one row holding the later value, 5, and
            // descending order puts the later interval first.
            Assert.Equal(new List<object[]>
            {
                new object[] { "01/01/2024 00:00:00", "01/01/2024 01:00:00", "01/01/2024 02:00:00", 2.0 },
                new object[] { "01/01/2024 00:00:00", "01/01/2024 00:00:00", "01/01/2024 01:00:00", 5.0 }
            }, Rows(((MappedFundaData)rig.Sink.Wait("NewFundaData", 2)[1][1]).Data));

            // A product that is no time series has no dates; its rows are kept by as-of date.
            var undated = new FundaEntity(Guid.NewGuid(), "F", new List<string> { "AsOfDate", "00:00-24:00" }, Day, null, null, "ascending", false, new FundaCache());
            rig.Requester.Subscribe(undated);
            rig.Dispatcher.NewFundaData(undated, new FundaDataResult
            {
                SubscriptionId = undated.SubscriptionGuid,
                Elements = new List<FundaDataElement>
                {
                    new FundaDataElement { AsOfDate = Day.AddDays(1), FundaValues = new List<FieldValue> { new FieldValue { FieldName = "00:00-24:00", Value = 2 } } },
                    new FundaDataElement { AsOfDate = Day, FundaValues = new List<FieldValue> { new FieldValue { FieldName = "00:00-24:00", Value = 1 } } }
                }
            });
            // Rows sort by as-of date, although the message gave them the other way round.
            Assert.Equal(new List<object[]> { new object[] { "01/01/2024 00:00:00", 1.0 }, new object[] { "01/02/2024 00:00:00", 2.0 } },
                Rows(((MappedFundaData)rig.Sink.Wait("NewFundaData", 3)[2][1]).Data));

            // In the repeated hour of the autumn clock change the daylight pass is the DLS one.
            var autumn = Guid.NewGuid();
            rig.Requester.Subscribe(new FundaEntity(autumn, "F", new List<string> { "02:00-03:00", "DLS" }, Day, null, null, "ascending", false, new FundaCache()));
            var daylight = new DateTimeOffset(2024, 10, 27, 2, 0, 0, TimeSpan.FromHours(2));
            // The same instant at a one-hour offset is 01:00, and an hour later is 02:00 at that
            // offset: the standard-time pass has the daylight pass's clock hour, one real hour
            // later.
            var standard = daylight.ToOffset(TimeSpan.FromHours(1)).AddHours(1);
            rig.Funda.FundaMessageReceived(new FundaDataResult
            {
                SubscriptionId = autumn,
                Elements = new List<FundaDataElement>
                {
                    new FundaDataElement { Date = daylight.Date, FundaValues = new List<FieldValue>
                    {
                        new FieldValue { TimeFrom = daylight, TimeTo = standard, Value = 1 },
                        new FieldValue { TimeFrom = standard, TimeTo = standard.AddHours(1), Value = 2 }
                    } }
                }
            });
            // The single row puts the standard pass, 2, under the clock hour.
            Assert.Equal(new object[] { 2.0, 1.0 }, Rows(((MappedFundaData)rig.Sink.Wait("NewFundaData", 4)[3][1]).Data).Single());
        }

        [Fact]
        public void ForecastRowsStartAtTheirDayOffsetRemovalsNameTheDateColumnAndCancelUnsubscribes()
        {
            var rig = new ServiceLayerRig();
            // Adds the product to the rig's funda catalogue, with one element expected per day.
            rig.Dal.FundaMetadata.Elements.Add(new FundaMetadataElement { ProductCode = "FC", ExpectedElementsPerDay = 1 });
            rig.Requester.Subscribe(new ForecastEntity(_id, "FC", new List<string> { "Date", "00:00-24:00" }, "descending", 10));
            // Waits for the subscribe to reach the rig's data access layer before any data is
            // dispatched.
            rig.Dal.Wait("SubscribeForecast");

            // Two days in reverse order, the second with no values; the symbol is given in lower
            // case.
            rig.Dispatcher.NewForecastData(new FundaDataResult
            {
                SubscriptionId = _id,
                Symbol = "fc",
                Elements = new List<FundaDataElement>
                {
                    new FundaDataElement { Date = Day.AddDays(3), DayOffset = 2, FundaValues = new List<FieldValue> { new FieldValue { FieldName = "00:00-24:00", Value = 7 } } },
                    new FundaDataElement { Date = Day.AddDays(2), DayOffset = 3, FundaValues = new List<FieldValue>() }
                }
            });
            var forecast = (MappedForecastData)rig.Sink.Calls("NewForecastData").Single()[1];
            Assert.Equal(7, forecast.RowNumber);
            Assert.Equal(Day.AddDays(2), forecast.OldestDateInData);
            // Rows run newest first, and the day without values keeps a null in its column;
            // OldestDateInData is the earlier of the two days.
            Assert.Equal(new List<object[]> { new object[] { "01/04/2024 00:00:00", 7.0 }, new object[] { "01/03/2024 00:00:00", null } }, Rows(forecast.Data));

            // The removal names the day by its date text.
            rig.Funda.RemoveForecastMessageReceived(new ForecastRemoveResult { SubscriptionGuid = _id, Elements = new List<ForecastRemoveElement> { new ForecastRemoveElement { ID = "01/04/2024" } } });
            var removed = (RemovedForecastData)rig.Sink.Calls("RemoveForecastData").Single()[0];
            Assert.Equal(new[] { "01/04/2024" }, removed.Elements);
            // Date is the first column, so the column number is 0.
            Assert.Equal(0, removed.DateColumnNumber);

            // Cancelling removes the request from the collection and unsubscribes the same id in
            // the data access layer.
            rig.Requester.CancelSubscription("forecast", _id);
            Assert.Null(rig.Collection.GetForecastRequest(_id));
            Assert.Equal(_id, rig.Dal.Wait("UnsubscribeForecast")[0][0]);
        }
    }
}
