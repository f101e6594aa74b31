/*
 * Tests login, roles, version and catalogue loading against the shared server. The login test
 * builds its own rig with four queued answers and traces which request each answer serves. The
 * other tests reuse the admin rig's settings and connection holder with new requesters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using IDataAccessLayer;
using SOLRIMEX.DataAccessLayer;
using SOLRIMEX.DataAccessLayer.Metadata;
using SOLRIMEX.DataAccessLayer.Push;
using SOLRIMEX.GlobalSettings;
using SOLRIMEX.Server;
using SOLRIMEX.ServiceLayer.Ohlc;
using SOLRIMEX.ServiceLayer.Quote;
using SOLRIMEX.Tests.ServiceLayer;
using Xunit;
using ZalriTia;

namespace SOLRIMEX.Tests.DataAccess
{
    [Collection("Server")]
    public class SessionTests
    {
        private readonly ServerFixture _server;

        public SessionTests(ServerFixture server)
        {
            _server = server;
        }

        [Fact]
        public void CancelledLoginEndsKeptRequestsAndAWrongPasswordIsAskedAgainUntilSignInRunsTheKeptRequest()
        {
            var cancel = new CredentialsInput { Canceled = true };
            // The answers go out in this order: the OHLC request's prompts take the two cancels,
            // and the quote's prompts take the wrong and then the right password.
            using (var rig = new DalRig(_server.Server.BaseUrl, cancel, cancel, LoginWindow.User("demo", "wrong"), LoginWindow.User("demo", "demo")))
            {
                var ohlc = Guid.NewGuid();
                rig.Table.Subscribe(new OhlcEntity(ohlc, "NPBLJAN-27", new List<string> { "Close" }, new DateTime(2026, 12, 1), null, null, "ascending", "skipdays", "none", new OhlcCache()));
                // Both statuses name the OHLC subscription and say Not authorized.
                Assert.All(rig.Login.Wait("RequestStatus", 2), s => Assert.Equal(new object[] { ohlc, "Not authorized" }, s));

                var quote = Guid.NewGuid();
                rig.Table.Subscribe(new QuoteEntity(quote, new List<string> { "NPBLJAN-27" }, new List<string> { "Bid" }));
                rig.Login.Wait("LoginSucceeded");
                // The last prompt before success is the one that followed the wrong password, and
                // its reason begins with the server's No access.
                Assert.StartsWith("No access", (string)rig.Login.Calls("AskForCredentials").Last()[0]);
                Assert.Equal(78.25, ServiceLayerRig.Rows(((MappedQuoteData)rig.Wait("NewQuoteData", quote)[0][0]).Data).Single().Single());
                // The OHLC request ended with the cancels, so signing in later does not run it.
                Assert.Empty(rig.Calls("NewOhlcData", ohlc));
            }
        }

        [Fact]
        public async Task TheSignedInUsersRolesAndTheLatestVersionComeAndNoServerGivesNoVersion()
        {
            var log = new NullLog();
            var admin = _server.Admin;
            Assert.Equal(new List<string> { "admin" }, await new RolesRequester(admin.Settings, admin.Holder, log).GetRoles());
            Assert.Equal(new Version(1, 2, 0, 0), (await new VersionChecker(admin.Settings, admin.Holder, log).GetLatestAvailableVersionNumber()).LatestVersion);

            // A free port with no server on it, so the version request fails and throws.
            var noServer = new GlobalSOLRIMEXSettings { ServerURL = "http://localhost:" + DataServer.FreePort() + "/" };
            await Assert.ThrowsAsync<UnableToGetLatestVersionNumberException>(() => new VersionChecker(noServer, new SignalRConnectionHolder(noServer, log), log).GetLatestAvailableVersionNumber());
        }

        [Fact]
        public void CataloguesAreLoadedOnceUntilTheCacheIsCleared()
        {
            var admin = _server.Admin;
            var metadata = new MetadataRequester(admin.Settings, admin.Holder, new NullLog());
            var loads = 0;
            // Counts every catalogue load this requester starts.
            metadata.LoadingMetadataStarted += (sender, e) => loads++;

            Assert.Equal(new[] { "NPBLJAN-27", "NPBLQ1-27", "TTFFEB-27" }, metadata.GetMetadata().Elements.Select(e => e.Symbol));
            // Repeated calls give the same cached object and start no new load.
            Assert.Same(metadata.GetMetadata(), metadata.GetMetadata());
            Assert.Equal("NPBLDEC-26", metadata.GetMetadataForExpiredSymbols().Elements.Single().Symbol);
            Assert.Equal(new[] { 10, 10 }, metadata.GetSpotMetadata().Elements.Select(e => e.SourceID));
            Assert.Equal(new[] { "NPWIND", "NPWINDFC" }, metadata.GetFundaMetadata().Elements.Select(e => e.ProductCode));
            Assert.Equal(new[] { "ProductGroup", "ProductCountry", "ProductSource" }, metadata.GetFundaProperties().Properties);
            // One load for each of the five catalogues, however often each one was asked for.
            Assert.Equal(5, loads);

            metadata.ClearCache();
            metadata.GetMetadata();
            // Clearing the cache makes the next call load again, so five loads become six.
            Assert.Equal(6, loads);
        }
    }
}
