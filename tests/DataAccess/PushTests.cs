/*
 * Checks, against the shared in-process server and its signed-in admin rig, that each kind of
 * subscription first gets its history and then a pushed update. Each test subscribes through the
 * rig's table requester and waits on the sink for the first call. It then posts a row with
 * PostUntilPushed until a later call arrives. The mapped table is the first argument of a quote
 * call and the second argument of the other kinds; Column and Rows read it as rows. Because the
 * rig and its sink are shared, every lookup goes by this test's subscription id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SOLRIMEX.ServiceLayer.Forecast;
using SOLRIMEX.ServiceLayer.Funda;
using SOLRIMEX.ServiceLayer.Ohlc;
using SOLRIMEX.ServiceLayer.Quote;
using SOLRIMEX.ServiceLayer.Spot;
using SOLRIMEX.ServiceLayer.Trade;
using Xunit;
using static SOLRIMEX.Tests.ServiceLayer.ServiceLayerRig;

namespace SOLRIMEX.Tests.DataAccess
{
    /// <summary>
    /// Each kind of data from the service layer's subscribe to its tables: the history first, then
    /// an update posted to the server and pushed.
    /// </summary>
    [Collection("Server")]
    public class PushTests
    {
        private readonly ServerFixture _server;
        private readonly DalRig _rig;
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own subscription id on
        /// the shared rig.
        /// </summary>
        private readonly Guid _id = Guid.NewGuid();

        public PushTests(ServerFixture server)
        {
            _server = server;
            _rig = server.Admin;
        }

        /// <summary>
        /// Picks one column from every row, in row order.
        /// </summary>
        private static List<object> Column(object[,] data, int column)
        {
            return Rows(data).Select(r => r[column]).ToList();
        }

        [Fact]
        public void QuotesComeForEveryAskedSymbolAndAgainWhenOneChanges()
        {
            _rig.Table.Subscribe(new QuoteEntity(_id, new List<string> { "NPBLM+1", "TTFFEB-27" }, new List<string> { "Symbol", "Bid" }));
            // One row per symbol in the asked order, with Bid in column 1.
            Assert.Equal(new object[] { 78.25, 33.05 }, Column(((MappedQuoteData)_rig.Wait("NewQuoteData", _id)[0][0]).Data, 1));

            var pushed = (MappedQuoteData)_server.PostUntilPushed("quote", "{\"Symbol\":\"TTFFEB-27\",\"Bid\":31.5}", "NewQuoteData", _id, 2).Last()[0];
            // The pushed call starts at row 0 and carries both rows: the unchanged 78.25 and the
            // new 31.5.
            Assert.Equal(0, pushed.RowNumber);
            Assert.Equal(new object[] { 78.25, 31.5 }, Column(pushed.Data, 1));
        }

        [Fact]
        public void OhlcHistoryComesOverHttpAndANewBarIsPushed()
        {
            _rig.Table.Subscribe(new OhlcEntity(_id, "NPBLJAN-27", new List<string> { "Date", "Close" }, new DateTime(2026, 12, 9), null, null, "ascending", "skipdays", "none", new OhlcCache()));
            // Three closes come as history from the start date, which has no end date.
            Assert.Equal(new object[] { 76.09, 74.79, 73.45 }, Column(((MappedOhlcData)_rig.Wait("NewOhlcData", _id)[0][1]).Data, 1));

            var pushed = (MappedOhlcData)_server.PostUntilPushed("ohlc", "{\"Symbol\":\"NPBLJAN-27\",\"Date\":\"2026-12-14T00:00:00\",\"Close\":80.1}", "NewOhlcData", _id, 2).Last()[1];
            // The new bar is appended after the three history closes, and the push carries the
            // whole series.
            Assert.Equal(new object[] { 76.09, 74.79, 73.45, 80.1 }, Column(pushed.Data, 1));
        }

        [Fact]
        public void ANewSpotDayIsPushedInTheAskedDenomination()
        {
            _rig.Table.Subscribe(new SpotEntity(_id, "SYS", new List<string> { "Date", "Base" }, new DateTime(2026, 12, 10), null, null, "ascending", "NOK", new SpotCache()));

            var pushed = (MappedSpotData)_server.PostUntilPushed("spot", "{\"SpotName\":\"SYS\",\"Date\":\"2026-12-14T00:00:00\",\"FieldValues\":[{\"Field\":\"Base\",\"Value\":10}]}", "NewSpotData", _id, 2).Last()[1];
            // The posted Base of 10 shows in the last row as 117.5, in the asked NOK.
            Assert.Equal(117.5, Column(pushed.Data, 1).Last());
        }

        [Fact]
        public void ANewTradeIsPushedToSubscriptionsFromADateAndOfTheLastCountAndARemovedOneLeaves()
        {
            var lastTwo = Guid.NewGuid();
            // Reads the TradeId column of a call's table as longs.
            Func<object[], List<long>> ids = call => Column(((MappedTradeData)call[1]).Data, 0).Select(Convert.ToInt64).ToList();
            _rig.Table.Subscribe(new TradeEntity(_id, "NPBLJAN-27", new List<string> { "TradeId", "Price" }, new DateTime(2026, 12, 11), null, "ascending", null, new TradeCache()));
            // T2 with a cache of two asks for the last two trades; its first data is awaited
            // before posting so the new trade reaches it too.
            _rig.Table.Subscribe(new TradeEntity(lastTwo, "NPBLJAN-27", new List<string> { "TradeId", "Price" }, "T2", null, "ascending", null, new TradeCache(2)));
            _rig.Wait("NewTradeData", lastTwo);

            var trade = "{\"Symbol\":\"NPBLJAN-27\",\"TradeId\":1012,\"TradingTime\":\"2026-12-13T10:00:00\",\"ModifiedTime\":\"2026-12-13T10:00:01\",\"Price\":79.5,\"Volume\":5,\"TradeStatus\":\"A\"}";
            // The new trade 1012 joins the three trades from the start date, and the last-two
            // table keeps only 1008 and 1012.
            Assert.Equal(new long[] { 1006, 1007, 1008, 1012 }, ids(_server.PostUntilPushed("trade", trade, "NewTradeData", _id, 2).Last()));
            Assert.Equal(new long[] { 1008, 1012 }, ids(_rig.Wait("NewTradeData", lastTwo, 2).Last()));

            // The same trade with status R is posted once, since pushes already arrive; the third
            // call drops 1012 again.
            ServerFixture.Post(_server.Server, "trade", trade.Replace("\"A\"", "\"R\""));
            Assert.Equal(new long[] { 1006, 1007, 1008 }, ids(_rig.Wait("NewTradeData", _id, 3).Last()));
        }

        [Fact]
        public void FundaHistoryComesOverHttpAndANewDayIsPushedWithItsIntervalLabel()
        {
            // Builds a funda row for one day, with an as-of date one day later and one six-hour
            // interval labelled like the subscribed column.
            Func<DateTime, int, string> row = (day, value) => "{\"Symbol\":\"NPWIND\",\"Date\":\"" + day.ToString("s") + "\",\"AsOfDate\":\"" + day.AddDays(1).ToString("s")
                + "\",\"DayOffset\":0,\"FundaValues\":[{\"FieldName\":\"00:00-06:00\",\"Value\":" + value + ",\"TimeFrom\":\"" + day.ToString("s") + "+01:00\",\"TimeTo\":\"" + day.AddHours(6).ToString("s") + "+01:00\"}]}";
            // Dates are taken from today, so the history row falls two days into the range and
            // today's row is the pushed one.
            var from = DateTime.Today.AddDays(-2);
            ServerFixture.Post(_server.Server, "funda", row(from, 111));
            _rig.Table.Subscribe(new FundaEntity(_id, "NPWIND", new List<string> { "Date", "00:00-06:00" }, from, null, null, "ascending", false, new FundaCache()));
            // The first history row shows its date in invariant culture and the posted 111.
            Assert.Equal(new object[] { from.ToString(CultureInfo.InvariantCulture), 111.0 }, Rows(((MappedFundaData)_rig.Wait("NewFundaData", _id)[0][1]).Data).First());

            var pushed = (MappedFundaData)_server.PostUntilPushed("funda", row(DateTime.Today, 222), "NewFundaData", _id, 2).Last()[1];
            // Today's row comes last in ascending order, with 222.
            Assert.Equal(new object[] { DateTime.Today.ToString(CultureInfo.InvariantCulture), 222.0 }, Rows(pushed.Data).Last());
        }
    }
}
