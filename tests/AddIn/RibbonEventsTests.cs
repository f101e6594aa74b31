/*
 * Drives a signed-in add-in through the AddInHost of a shared class fixture and checks ribbon
 * text, the contract picker calls it reports, and cell values. All tests in the class work in one
 * shared workbook, so each uses its own cells. Picker calls are read as text that keeps growing,
 * which is why tests count a phrase before acting and wait for that count to rise. Checks that
 * depend on the add-in reacting go through Until, which polls. SettingsTests starts two add-in
 * domains in turn on one folder to check what the second run restores.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using SOLRIMEX.Server;
using SOLRIMEX.Tests.DataAccess;
using VelreVia.Ribbon;
using Xunit;

namespace SOLRIMEX.Tests.AddIn
{
    [Collection("Logging")]
    public class RibbonEventsTests : IClassFixture<SignedInAddIn>
    {
        private readonly SignedInAddIn _addIn;
        private AddInHost Excel => _addIn.Sheet;

        public RibbonEventsTests(SignedInAddIn addIn)
        {
            _addIn = addIn;
        }

        /// <summary>
        /// Turns the boolean from AddInDomain.Until into an assertion whose message says what never
        /// happened.
        /// </summary>
        private static void Until(Func<bool> condition, string what)
        {
            Assert.True(AddInDomain.Until(condition), what);
        }

        /// <summary>
        /// Escaping makes the brackets and parentheses in phrases such as "Show(Quote)" match
        /// literally; matches don't overlap.
        /// </summary>
        private static int Count(string text, string part) => Regex.Matches(text, Regex.Escape(part)).Count;

        [Fact]
        public void TheUpdateButtonIsShownOnceTheRibbonIsToldOfTheNewerVersion()
        {
            // A RibbonState built with a null argument is enough here because only its event and
            // its flag are checked.
            var state = new RibbonState(null);
            var told = false;
            state.StateChanged += (sender, e) => told = true;
            state.SetUpdateAvailable();
            Assert.True(told && state.IsUpdateAvailable());
        }

        [Fact]
        public void TheRibbonLabelsTheAddInAndShowsTheAdminTheEnvironmentChooserOnlyAfterSignIn()
        {
            // The fixture captures the ribbon before sign-in, so the hidden environment chooser
            // can be compared with the visible one afterwards.
            Assert.Contains("ddEnvironment \"Environment\" Visible=False", _addIn.RibbonBeforeSignIn);
            Until(() => Excel.Ribbon().Contains("ddEnvironment \"Environment\" Visible=True"), "no environment chooser for the admin");
            var ribbon = Excel.Ribbon();
            Assert.Contains("btnUpdate \"Update\" Visible=True", ribbon);
            Assert.Contains("lblVersion Label=Version: 1.0.0.0", ribbon);
            Assert.Contains("lblUserName Label=Username: admin", ribbon);
            // The screentip must show the log folder under the fixture's own folder.
            Assert.Contains("Screentip=" + _addIn.Folder + @"\Tortatia\SOLRIMEX\Logs\", ribbon);
        }

        [Fact]
        public void ThePickerButtonsTheOverviewAndTheExcel2003MacroOpenTheirWindows()
        {
            // Selecting a cell with no formula disables the force buttons; waiting for that starts
            // every button from the same state.
            Excel.Select("Z1");
            Until(() => Excel.Ribbon().Contains("btnForceUpdate \"Force update\" Enabled=False"), "a formula is still selected");
            // Each entry is control and expected argument. An empty argument means the request
            // overview, and "macro" runs the Excel 2003 macro instead of pressing a control. For
            // example, "btnTrade:Trade" must add one more "contract picker: Show(Trade)".
            foreach (var button in new[] { "btnQuote:Quote", "btnHistory:Ohlc", "btnTrade:Trade", "btnSpot:Spot", "btnFunda:Funda", "btnRequestOverview:", "macro:Quote" })
            {
                var parts = button.Split(':');
                var shown = parts[1] == "" ? "request overview: Show()" : "contract picker: Show(" + parts[1] + ")";
                // Counting first means a Show left over from an earlier press can't satisfy the
                // wait.
                var before = Count(Excel.Said(), shown);
                if (parts[0] == "macro") Excel.Macro("LaunchContractPickerExcel2003");
                else Excel.Ribbon(parts[0]);
                Until(() => Count(Excel.Said(), shown) > before, parts[0] + " did not show " + shown);
            }
        }

        [Fact]
        public void TheRequestButtonsForceStopRefreshAndPauseTheSelectedOrAllRequests()
        {
            Excel.Type("E3", "TTFFEB-27");
            Excel.Type("F2", "Bid");
            Excel.Type("E2", "=TortatiaQuote(E3,F2)");
            // The quote for the symbol in E3 and the field in F2 is expected in F3.
            Until(() => Excel.Value("F3") == "33.05", "no quote in F3");
            Excel.Select("E2");
            Until(() => Excel.Ribbon().Contains("btnForceUpdate \"Force update\" Enabled=True"), "force buttons stay disabled");

            // A2 belongs to another request. Force update must leave it unchanged, while refresh
            // all must renew both it and E2.
            var updated = Excel.Value("E2");
            var other = Excel.Value("A2");
            // Waiting more than a second lets the renewed text in E2 differ from the value read
            // before.
            System.Threading.Thread.Sleep(1100);
            Excel.Ribbon("btnForceUpdate");
            Until(() => Excel.Value("E2") != updated, "force update did not renew the request");
            Assert.Equal(other, Excel.Value("A2"));
            updated = Excel.Value("E2");
            System.Threading.Thread.Sleep(1100);
            Excel.Ribbon("btnForceRefreshAll");
            Until(() => Excel.Value("E2") != updated && Excel.Value("A2") != other, "refresh all did not renew every request");

            // One press must report the pause as on. The finally block presses again so later
            // tests don't run paused.
            Assert.Contains("Pressed=True", Excel.Ribbon("tglPauseAll"));
            try
            {
                ServerFixture.Post(_addIn.Server, "quote", "{\"Symbol\":\"TTFFEB-27\",\"Bid\":34.5}");
                Excel.Type("E3", "NPBLQ1-27");
                System.Threading.Thread.Sleep(1500);
                // While paused, neither the posted bid nor the changed symbol may reach F3.
                Assert.Equal("33.05", Excel.Value("F3"));
            }
            finally
            {
                Excel.Ribbon("tglPauseAll");
            }
            // After resuming, F3 must show the quote for the symbol now in E3.
            Until(() => Excel.Value("F3") == "71.75", "no refresh on resume");

            Excel.Select("E3");
            // Stop request is pressed with an argument cell of the E2 request selected. It must
            // turn E2 into a plain value, so a later edit of E3 no longer changes F3.
            Excel.Ribbon("btnStopRequest");
            Until(() => !Excel.Formula("E2").StartsWith("="), "the formula stayed");
            Excel.Type("E3", "TTFFEB-27");
            System.Threading.Thread.Sleep(1500);
            Assert.Equal("71.75", Excel.Value("F3"));
        }

        [Fact]
        public void EditingAnArgumentCellRerunsTheRequestAndClearsItsOldOutput()
        {
            Excel.Type("H3", "NPBLJAN-27");
            Excel.Type("H4", "TTFFEB-27");
            Excel.Type("I2", "Ask");
            Excel.Type("H2", "=TortatiaQuote(H3,I2)");
            // One request over two symbols, H3 and H4, with the field in I2, fills I3 and I4.
            Until(() => Excel.Value("I3") == "78.55" && Excel.Value("I4") == "33.35", "no quotes in I3:I4");
            Excel.Type("H3", "NPBLQ1-27");
            Until(() => Excel.Value("I3") == "72.05", "the request did not run again for its new symbol");
            // Removing a symbol must clear its old output row while the remaining symbol keeps its
            // quote.
            Excel.Delete("H4");
            Until(() => Excel.Value("I4") == "", "the output of the removed symbol stayed");
            Until(() => Excel.Value("I3") == "72.05", "no quote after the symbol went");
        }

        [Fact]
        public void SelectingAFormulaCellPutsTheRibbonAndThePickerInItsEditState()
        {
            Excel.Select("A3");
            // Selecting a formula cell must hand the picker that formula's symbols and fields, and
            // put the ribbon in quote edit state.
            Until(() => Excel.Said().Contains("contract picker: EditExistingQuoteFormula([NPBLJAN-27,NPBLQ1-27], [Bid,Ask], "), "the picker was not asked to edit the formula");
            Until(() => Excel.Ribbon().Contains("btnHistory \"History\" Enabled=False"), "the ribbon is not in quote edit state");
            var ribbon = Excel.Ribbon();
            Assert.Contains("btnQuote \"Quote\" Enabled=True", ribbon);
            Assert.Contains("btnStopRequest \"Stop request\" Enabled=True", ribbon);

            // Counting before selecting an empty cell shows that leaving the formula sends a fresh
            // NoRequestsSelected.
            var before = Count(Excel.Said(), "contract picker: NoRequestsSelected()");
            Excel.Select("Z9");
            Until(() => Count(Excel.Said(), "contract picker: NoRequestsSelected()") > before, "the picker left in edit state");
            Until(() => Excel.Ribbon().Contains("btnHistory \"History\" Enabled=True"), "the ribbon left in edit state");

            // A cell of a formula removed before it had a subscription selects no request.
            Excel.Type("Z12", "Bid");
            // Y13 is empty, so the formula fails with the message below and never gets a
            // subscription.
            Excel.Type("Y12", "=TortatiaQuote(Y13,Z12)");
            Until(() => Excel.Value("Y12") == "Fields and symbol can not be empty", "the formula did not fail");
            Excel.Delete("Y12");
            before = Count(Excel.Said(), "contract picker: NoRequestsSelected()");
            // Z12 is selected again on each poll, so the check doesn't rest on one selection made
            // before the removal was handled.
            Until(() =>
            {
                Excel.Select("Z12");
                return Count(Excel.Said(), "contract picker: NoRequestsSelected()") > before;
            }, "the removed formula's cell left the picker as it was");
        }

        [Fact]
        public void WorkbookAndSheetEventsReachTheListener()
        {
            // Opening Book2 must raise activation, shown as NoRequestsSelected, and closing it
            // must lead to a Hide; both are counted beforehand.
            var activated = Count(Excel.Said(), "contract picker: NoRequestsSelected()");
            var hidden = Count(Excel.Said(), "contract picker: Hide()");
            Excel.Open("Book2");
            try
            {
                Until(() => Count(Excel.Said(), "contract picker: NoRequestsSelected()") > activated, "the workbook's activation was not seen");
                Until(() => _addIn.Log().Contains("XLL: Workbook opened"), "the workbook's opening was not seen");
                Excel.AddSheet("Sheet2");
                // The new sheet must get an id, and that id must be the visible worksheet's.
                Until(() => Excel.SheetId("Sheet2") != null && Excel.SheetId("Sheet2") == Excel.VisibleWorksheetId, "ON.SHEET gave the sheet no id");

                Excel.Type("Sheet1!A3", "NPBLQ1-27");
                Excel.Type("Sheet1!B2", "Ask");
                Excel.Type("Sheet1!A2", "=TortatiaQuote(A3,B2)");
                Until(() => Excel.Value("Sheet1!B3") != "" && Excel.Value("Sheet1!A2").StartsWith("Last update"), "no quote in Book2");
                // The id is read before SaveAs so the test can check that saving keeps the sheet's
                // id and leaves the formula recognisable to the picker.
                var id = Excel.SheetId("Sheet1");
                Excel.SaveAs("Prices.xlsx");
                Excel.Select("Sheet1!A2");
                Until(() => Excel.VisibleWorksheetId == Excel.SheetId("Sheet1"), "ON.SHEET did not run");
                Assert.Equal(id, Excel.SheetId("Sheet1"));
                Until(() => Excel.Said().Contains("contract picker: EditExistingQuoteFormula([NPBLQ1-27], [Ask], "), "the formula was lost in the saved workbook");
            }
            finally
            {
                // Book2 is closed even on failure so later tests work in the original workbook.
                Excel.CloseWorkbook();
            }
            Until(() => Count(Excel.Said(), "contract picker: Hide()") > hidden, "the picker was not hidden before the workbook closed");
        }

        [Fact]
        public void ThePickerWritesEachKindOfFormulaBlockAtTheSelectionAndRewritesItOnChange()
        {
            // The boolean passed to Picked is false to write a new block at the selection and true
            // to change the selected one. At an empty cell, true writes nothing.
            Excel.Select("A20");
            Excel.Picked("Quote", false, "NPBLJAN-27", "Bid");
            Until(() => Excel.Value("B21") == "78.25", "no quote from the new quote formula");
            Assert.StartsWith("=TortatiaQuote(", Excel.Formula("A20"));
            Excel.Picked("Quote", true, "TTFFEB-27", "Ask");
            Until(() => Excel.Value("B21") == "33.35", "the changed quote formula brought no quote");
            Assert.Equal("TTFFEB-27", Excel.Value("A21"));
            Assert.Equal("Ask", Excel.Value("B20"));

            Excel.Select("D20");
            Excel.Picked("Ohlc", false, "NPBLDEC-26", "Date,Close");
            Until(() => Excel.Formula("D20").StartsWith("=TortatiaOHLC("), "no OHLC formula");
            // The OHLC block lists the symbol and its option values in the cells below the
            // formula.
            Assert.Equal(new[] { "NPBLDEC-26", "descending", "skipdays", "none" }, new[] { Excel.Value("D21"), Excel.Value("D24"), Excel.Value("D25"), Excel.Value("D26") });
            Until(() =>
            {
                Excel.Select("D20");
                return Excel.Said().ToLowerInvariant().Contains("contract picker: editexistinghistoryformula(npbldec-26, [date,close]");
            }, "the OHLC formula is not followed");
            Excel.Picked("Ohlc", true, "NPBLJAN-27", "Date,Close");
            Until(() => Excel.Value("D21") == "NPBLJAN-27" && Excel.Formula("D20").StartsWith("=TortatiaOHLC("), "the OHLC formula was not rewritten");
            // D40 holds no formula, so a change request there leaves it empty.
            Excel.Select("D40");
            Excel.Picked("Ohlc", true, "NPBLJAN-27", "Date,Close");
            Assert.Equal("", Excel.Formula("D40"));

            // Spot, trade and funda blocks are written in turn; only the last, funda, is waited
            // for before all three are checked.
            Excel.Select("G20");
            Excel.Picked("Spot", false, "SYS", "Base");
            Excel.Select("J20");
            Excel.Picked("Trade", false, "NPBLJAN-27", "Price");
            Excel.Select("M20");
            Excel.Picked("Funda", false, "NPWIND", "00:00-06:00");
            Until(() => Excel.Formula("M21").StartsWith("=TortatiaFunda("), "no funda formula");
            Assert.StartsWith("=TortatiaSpot(", Excel.Formula("G20"));
            Assert.Equal(new[] { "SYS", "EUR" }, new[] { Excel.Value("G21"), Excel.Value("G25") });
            Assert.StartsWith("=TortatiaTrades(", Excel.Formula("J20"));
            Assert.Equal("T5", Excel.Value("J22"));
            Assert.Equal(new[] { "Wind", "NPWIND" }, new[] { Excel.Value("M20"), Excel.Value("M22") });
        }

        [Fact]
        public void ThePickerMarksTheCellsANewFormulaWillFillWhileMarkingIsOn()
        {
            Excel.Select("B30");
            // Both blocks are waited for by one far cell each; the lists below then fix which
            // cells are marked and which are not.
            Excel.PickingOhlc(2, 3, 1);
            Until(() => Excel.Marked("J30") && Excel.Marked("G36"), "the second block is not marked");
            foreach (var cell in new[] { "B30", "E30", "B31", "B36", "G30" }) Assert.True(Excel.Marked(cell), cell);
            foreach (var cell in new[] { "F30", "K30", "B37", "C31" }) Assert.False(Excel.Marked(cell), cell);
            // Closing the picker must clear every mark.
            Excel.PickerClosed();
            Until(() => !Excel.Marked("B30"), "the marks stayed after the picker closed");

            // One press turns marking off. With it off, a new pick marks nothing, and the finally
            // block turns it back on for later tests.
            Assert.Contains("Pressed=False", Excel.Ribbon("tglMarkSubscriptionCells"));
            try
            {
                Excel.PickingOhlc(1, 1, 0);
                System.Threading.Thread.Sleep(1000);
                Assert.False(Excel.Marked("B30"));
            }
            finally
            {
                Excel.Ribbon("tglMarkSubscriptionCells");
            }
        }
    }

    [Collection("Logging")]
    public class SettingsTests
    {
        [Fact]
        public void PreferencesAndRibbonTogglesComeBackAtTheNextStart()
        {
            // A fresh temporary folder is shared by two add-in runs against one local data server,
            // so the second run sees only what the first saved.
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            using (var server = new DataServer(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json")))
            {
                server.Start();
                try
                {
                    using (var first = new AddInDomain(folder, server.BaseUrl))
                    {
                        // The second sign-in is made without remembering. Each toggle is pressed
                        // once from its starting state and must report the state checked below.
                        first.Host.PreferencesSaved(false, "RoyalBlue");
                        first.Host.SignedInRemembering("demo", "demo", true);
                        first.Host.SignedInRemembering("demo", "demo", false);
                        foreach (var toggle in new[] { "tglBlinkOnUpdate", "tglAutofit", "tglMarkSubscriptionCells" })
                        {
                            Assert.Contains("Pressed=False", first.Host.Ribbon(toggle));
                        }
                        Assert.Contains("Pressed=True", first.Host.Ribbon("tglPauseAll"));
                        first.Host.Quit();
                    }
                    using (var second = new AddInDomain(folder, server.BaseUrl))
                    {
                        // The ribbon is read at the start of the second run, before anything
                        // changes it.
                        var ribbon = second.Host.Ribbon();
                        // The login saved by the first run must reflect the last sign-in, the one
                        // made without remembering.
                        Assert.Equal("/", second.Host.SavedLogin());
                        // The second run hasn't signed in, so selecting a cell must send no picker
                        // notification.
                        second.Host.Select("B2");
                        System.Threading.Thread.Sleep(1000);
                        Assert.DoesNotContain("NoRequestsSelected", second.Host.Said());
                        second.Host.Quit();
                        foreach (var shown in new[] { "tglBlinkOnUpdate \"Blink on update\" Pressed=False", "tglAutofit \"Autofit\" Pressed=False",
                                     "tglMarkSubscriptionCells \"Mark subscription cells\" Pressed=False", "tglPauseAll \"Pause all\" Pressed=True",
                                     "ddBlinkColor \"Blink colour\" SelectedItemIndex=3" })
                        {
                            Assert.Contains(shown, ribbon);
                        }
                    }
                    // The log configuration the runs leave in the folder must have file logging
                    // disabled.
                    Assert.Contains("Enabled = False", File.ReadAllText(folder + @"\Tortatia\SOLRIMEX\LogConfiguration\logToFile.sic"));
                }
                finally
                {
                    if (Directory.Exists(folder)) Directory.Delete(folder, true);
                }
            }
        }
    }
}
