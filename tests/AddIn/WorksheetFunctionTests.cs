/*
 * Drives the worksheet functions end to end through a signed-in add-in. Each test types parameter
 * cells and a formula, then waits for the cells the formula fills. Some tests also post a row to
 * the server and watch the pushed change reach the sheet. Type writes its values down a column
 * from the given cell, so a formula's arguments name that column's cells in the same order. Until
 * waits for a cell to show a text, while Sheet.Value reads a cell at once, so direct reads come
 * after a wait on the same table. All tests in the class share the fixture's add-in and sheet, so
 * each test works in columns of its own.
 */
using System;
using System.Globalization;
using SOLRIMEX.Tests.DataAccess;
using Xunit;

namespace SOLRIMEX.Tests.AddIn
{
    /// <summary>
    /// Shares the Logging collection with the logger tests, so the two classes never run at the
    /// same time.
    /// </summary>
    [Collection("Logging")]
    public class WorksheetFunctionTests : IClassFixture<SignedInAddIn>
    {
        /// <summary>
        /// The fixture's signed-in add-in, reached through the FunctionDomain it is assignable to;
        /// its Sheet, Server and Subscriptions are used below.
        /// </summary>
        private readonly FunctionDomain _excel;

        public WorksheetFunctionTests(SignedInAddIn signedIn)
        {
            _excel = signedIn;
        }

        /// <summary>
        /// Gives a date the way the sheet reports a date cell: the OLE Automation serial number in
        /// invariant culture, so the comparison does not depend on the machine's culture.
        /// </summary>
        private static string Day(int year, int month, int day) => new DateTime(year, month, day).ToOADate().ToString(CultureInfo.InvariantCulture);

        [Fact]
        public void QuoteFillsSymbolsByFieldsAndShowsAPushedUpdate()
        {
            // Nothing is typed in this test, so the quote table read here is the one already on
            // the fixture's sheet; C4 is the Ask cell of the symbol posted below.
            _excel.Until("C4", "72.05");
            Assert.Equal("78.25", _excel.Sheet.Value("B3"));
            Assert.StartsWith("Last update: ", _excel.Sheet.Value("A2"));

            // Posting only changes the server's data, so C4 can reach the new value only through
            // the push.
            ServerFixture.Post(_excel.Server, "quote", "{\"Symbol\":\"NPBLQ1-27\",\"Ask\":70.9}");
            _excel.Until("C4", "70.9");
        }

        [Fact]
        public void OhlcFillsTheDateRangeAndSaysWhenTheSeriesIsComplete()
        {
            _excel.Type("F1", "Date");
            _excel.Type("G1", "Close");
            // Six parameter cells, E2 to E7: symbol, from and to dates, order, and two options
            // passed as they stand; the formula takes them in that order, with F1 as its first
            // header cell.
            _excel.Type("E2", "NPBLDEC-26", "2026-11-16", "2026-11-30", "ascending", "skipdays", "none");
            // A row left from an earlier result, up to the to date.
            _excel.Type("F2", Day(2026, 11, 30));
            _excel.Type("E1", "=TortatiaOHLC(E2,F1,E3,E4,E5,E6,E7)");

            // The series fills eleven rows, F2 to F12: the leftover value in F2 is overwritten by
            // the first date, and the row below the last date stays empty.
            _excel.Until("E1", "Series complete");
            Assert.Equal(Day(2026, 11, 16), _excel.Sheet.Value("F2"));
            Assert.Equal("81.47", _excel.Sheet.Value("G2"));
            Assert.Equal(Day(2026, 11, 30), _excel.Sheet.Value("F12"));
            Assert.Equal("", _excel.Sheet.Value("F13"));
        }

        [Fact]
        public void TradesFillADateRangeAndTheLastTradesByCount()
        {
            _excel.Type("J1", "TradeId");
            _excel.Type("K1", "TradingTime");
            _excel.Type("L1", "LatestModified");
            // The first table asks for one day of trades in ascending order; the second, in column
            // N, asks with T5 for the last five trades in descending order and leaves its to date
            // empty.
            _excel.Type("I2", "NPBLJAN-27", "2026-12-10", "2026-12-10", "ascending");
            _excel.Type("I1", "=TortatiaTrades(I2,J1,I3,I4,I5)");
            _excel.Type("O1", "TradeId");
            _excel.Type("P1", "TradingTime");
            _excel.Type("Q1", "LatestModified");
            _excel.Type("N2", "NPBLJAN-27", "T5", "", "descending");
            _excel.Type("N1", "=TortatiaTrades(N2,O1,N3,N4,N5)");

            // Ascending from 1001 in J2 to 1005 in J6, with nothing in J7: five trades.
            _excel.Until("J6", "1005");
            Assert.Equal("1001", _excel.Sheet.Value("J2"));
            Assert.Equal("", _excel.Sheet.Value("J7"));
            // Descending from 1008 in O2 to 1004 in O6: the last five, highest id first.
            _excel.Until("O6", "1004");
            Assert.Equal("1008", _excel.Sheet.Value("O2"));
            Assert.Equal("", _excel.Sheet.Value("O7"));

            // A date in place of the count: the request keeps only the rows of its three trades.
            _excel.Type("N3", "2026-12-11");
            // O5 clears and O4 ends at 1006, so the table now holds 1008 down to 1006.
            _excel.Until("O5", "");
            _excel.Until("O4", "1006");
            // Marks how much the sheet has said so far, so only what selecting O6 makes it say is
            // searched.
            var said = _excel.Sheet.Said().Length;
            _excel.Sheet.Select("O6");
            Assert.True(AddInDomain.Until(() => _excel.Sheet.Said().Substring(said).Contains("NoRequestsSelected()")), "O6 below the trades still belongs to the request");

            // A pushed removal leaves one row fewer: the old last row goes.
            ServerFixture.Post(_excel.Server, "trade", "{\"Symbol\":\"NPBLJAN-27\",\"TradeId\":1005,\"TradingTime\":\"2026-12-10T15:02:00\",\"ModifiedTime\":\"2026-12-13T10:00:01\",\"Price\":78.7,\"Volume\":25,\"TradeStatus\":\"R\"}");
            // Five rows become four: J2 to J5 keep 1001 to 1004.
            _excel.Until("J6", "");
            Assert.Equal("1004", _excel.Sheet.Value("J5"));
        }

        [Fact]
        public void SpotFillsTheSeriesInTheAskedDenomination()
        {
            _excel.Type("T1", "Date");
            _excel.Type("U1", "Base");
            // S2 to S6 hold the spot name, from and to dates, order and the asked currency; T1
            // starts the header row.
            _excel.Type("S2", "SYS", "2026-12-01", "2026-12-05", "ascending", "NOK");
            _excel.Type("S1", "=TortatiaSpot(S2,T1,S3,S4,S5,S6)");

            // Five days fill T2 to T6, and the to date lands in T6.
            _excel.Until("U2", "953.04");
            Assert.Equal(Day(2026, 12, 5), _excel.Sheet.Value("T6"));

            // A one-cell table whose formula is entered again keeps its request, which is asked for
            // again: a later date typed over its row, which would make a new request complete, is
            // replaced by the series.
            _excel.Type("AJ1", "Date");
            _excel.Type("AI2", "SYS", "2026-12-01", "2026-12-01", "ascending", "EUR");
            _excel.Type("AI1", "=TortatiaSpot(AI2,AJ1,AI3,AI4,AI5,AI6)");
            _excel.Until("AI1", "Series complete");
            _excel.Type("AJ2", "2026-12-03");
            _excel.Type("AI1", "=TortatiaSpot(AI2,AJ1,AI3,AI4,AI5,AI6)");
            // AJ2 shows the first date again, so the re-entered formula has filled its table over
            // the typed value.
            _excel.Until("AJ2", Day(2026, 12, 1));
            _excel.Until("AI1", "Series complete");
        }

        [Fact]
        public void FundaFillsTheRowsOfTheDateRange()
        {
            // W3 to W6 hold the symbol, dates and order; W1 is the formula's first argument and X2
            // its header cell.
            _excel.Type("W3", "NPWIND", "2026-12-01", "2026-12-04", "ascending");
            _excel.Type("W1", "Wind");
            _excel.Type("X2", "Date");
            // Five rows left from an earlier result; this one has four.
            _excel.Type("X3", "1", "2", "3", "4", "5");
            _excel.Type("W2", "=TortatiaFunda(W1,W3,X2,W4,W5,W6)");

            // Four days fill X3 to X6 and the fifth leftover row, X7, is cleared; the formula cell
            // W2 ends on its last-update text.
            _excel.Until("X6", Day(2026, 12, 4));
            Assert.Equal(Day(2026, 12, 1), _excel.Sheet.Value("X3"));
            Assert.Equal("", _excel.Sheet.Value("X7"));
            Assert.StartsWith("Last update: ", _excel.Sheet.Value("W2"));
        }

        [Fact]
        public void ForecastFillsItsLengthAndDropsARemovedDay()
        {
            // Z3 to Z5 hold the symbol, a length of 7 and the order; the seven dated rows fill AA3
            // to AA9.
            _excel.Type("Z3", "NPWINDFC", "7", "ascending");
            _excel.Type("Z1", "Wind forecast");
            _excel.Type("AA2", "Date");
            _excel.Type("Z2", "=TortatiaForecast(Z1,Z3,AA2,Z4,Z5)");

            _excel.Until("AA9", Day(2026, 12, 19));
            Assert.Equal(Day(2026, 12, 15), _excel.Sheet.Value("AA5"));

            // Removes the day shown in AA5; each later row moves up one, so AA5 shows the next day
            // and AA9 empties, leaving six rows.
            ServerFixture.Post(_excel.Server, "forecast", "{\"Symbol\":\"NPWINDFC\",\"Date\":\"2026-12-15T00:00:00\",\"AsOfDate\":\"2026-12-13T06:00:00\",\"Removed\":true}");
            _excel.Until("AA5", Day(2026, 12, 16));
            Assert.Equal("", _excel.Sheet.Value("AA9"));
        }

        [Fact]
        public void AnEmptySymbolShowsTheValidatorsText()
        {
            // AD3, the symbol argument, is never typed and AD5 is blank; the validator's text
            // appears in the formula cell AD2.
            _excel.Type("AD4", "2026-12-01", "", "ascending");
            _excel.Type("AD1", "Wind");
            _excel.Type("AE2", "Date");
            _excel.Type("AD2", "=TortatiaFunda(AD1,AD3,AE2,AD4,AD5,AD6)");

            _excel.Until("AD2", "Symbol paramter must contain a value");

            // A quote whose first symbol cell holds another formula has no symbols either.
            _excel.Type("AF1", "Bid");
            _excel.Type("AF2", "=TortatiaQuote(AD2,AF1)");
            _excel.Until("AF2", "Fields and symbol can not be empty");
        }

        [Fact]
        public void DeletingAFormulaEndsItsSubscriptionOnTheServer()
        {
            _excel.Type("AH2", "Last");
            _excel.Type("AG3", "NPBLJAN-27");
            _excel.Type("AG2", "=TortatiaQuote(AG3,AH2)");
            _excel.Until("AH3", "78.4");
            // Counts the server's quote subscriptions while this table is live, so the count after
            // deleting can be compared with it.
            var subscriptions = _excel.Subscriptions("quote");

            _excel.Sheet.Delete("AG2");
            // The wait's result is not asserted; the equality below fails if the count never
            // changed and also if it fell by more than one.
            AddInDomain.Until(() => _excel.Subscriptions("quote") != subscriptions, 30);
            Assert.Equal(subscriptions - 1, _excel.Subscriptions("quote"));
        }

        [Fact]
        public void AWrongPasswordAsksAgainAndACancelledLoginShowsNotAuthorized()
        {
            // A second add-in with no credentials, so its formula starts a login; it is disposed
            // at the end of the block.
            using (var notSignedIn = new FunctionDomain(null, null))
            {
                notSignedIn.Type("A3", "NPBLJAN-27");
                notSignedIn.Type("B2", "Bid");
                notSignedIn.Type("A2", "=TortatiaQuote(A3,B2)");
                // A wrong password is answered with the server's message and a new prompt.
                Assert.True(AddInDomain.Until(() => notSignedIn.Sheet.LoginAsks, 30));
                notSignedIn.Sheet.Answer("demo wrong");
                Assert.True(AddInDomain.Until(() => notSignedIn.Sheet.LoginAsks, 30));
                Assert.True(AddInDomain.Until(() => notSignedIn.Sheet.Said().Contains("login: No access"), 30), "no server answer shown");
                // The empty answer ends the login without credentials, after which the formula
                // cell shows Not authorized.
                notSignedIn.Sheet.Answer("");

                notSignedIn.Until("A2", "Not authorized");
            }
        }
    }
}
