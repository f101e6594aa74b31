/*
 * Joins the data access and service layers against a live data server so tests can subscribe and
 * watch what reaches the tables. A subscription made through DalRig.Table passes through the
 * request handlers and the data requester to the server over HTTP or SignalR. The data comes back
 * through the receivers, the dispatcher and its mappers to the TableSink, where Calls and Wait
 * find it by subscription. LoginWindow answers each login prompt from a queue given up front, so a
 * test fixes the whole sequence of answers before any request. ServerFixture starts one server and
 * one admin rig for every class in the Server collection, and Post changes the server's data
 * through its admin routes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using IDataAccessLayer;
using SOLRIMEX.DataAccessLayer;
using SOLRIMEX.DataAccessLayer.Funda;
using SOLRIMEX.DataAccessLayer.Metadata;
using SOLRIMEX.DataAccessLayer.Ohlc;
using SOLRIMEX.DataAccessLayer.Push;
using SOLRIMEX.DataAccessLayer.Spot;
using SOLRIMEX.DataAccessLayer.Trade;
using SOLRIMEX.GlobalSettings;
using SOLRIMEX.Server;
using SOLRIMEX.ServiceLayer;
using SOLRIMEX.ServiceLayer.Forecast;
using SOLRIMEX.ServiceLayer.Funda;
using SOLRIMEX.ServiceLayer.Ohlc;
using SOLRIMEX.ServiceLayer.Quote;
using SOLRIMEX.ServiceLayer.Spot;
using SOLRIMEX.ServiceLayer.Trade;
using SOLRIMEX.Tests.AddIn;
using SOLRIMEX.Tests.ServiceLayer;
using Xunit;
using ZalriTia;

namespace SOLRIMEX.Tests.DataAccess
{
    /// <summary>
    /// The login window as the data access layer sees it: each prompt takes the next answer and
    /// hands it back on its own thread, as the window does.
    /// </summary>
    public class LoginWindow : Recorder, IRequestCredentials
    {
        /// <summary>
        /// Answers in the order given; each prompt uses one, and prompts after the last get none.
        /// </summary>
        private readonly Queue<CredentialsInput> _answers;

        public LoginWindow(params CredentialsInput[] answers)
        {
            _answers = new Queue<CredentialsInput>(answers);
        }

        public event EventHandler<CredentialsInput> CredentialsEntered;

        public void AskForCredentials(string reasonForRequest)
        {
            Record("AskForCredentials", reasonForRequest);
            // The check and the dequeue are one step under the lock, so two prompts at once never
            // take the same answer or dequeue from an empty queue.
            lock (_answers)
            {
                // With no answers left the prompt is recorded but never answered.
                if (_answers.Count == 0) return;
                var answer = _answers.Dequeue();
                // The event is raised on a new thread, so AskForCredentials can return before the
                // handler runs, and a caller cannot count on the answer having arrived when the
                // call returns.
                new Thread(() => CredentialsEntered?.Invoke(this, answer)).Start();
            }
        }

        public void ServerAskedClientToDisconnect() { Record("ServerAskedClientToDisconnect"); }
        public void LoginSucceeded() { Record("LoginSucceeded"); }
        public void RequestStatus(Guid subscriptionGuid, string statusMessage) { Record("RequestStatus", subscriptionGuid, statusMessage); }

        /// <summary>
        /// Builds answers for the constructor; a cancel is built directly with Canceled set.
        /// </summary>
        public static CredentialsInput User(string name, string password) { return new CredentialsInput { Username = name, Password = password }; }
    }

    /// <summary>
    /// The data access layer and the service layer joined as the composition root joins them,
    /// with the tables going to a sink.
    /// </summary>
    public class DalRig : IDisposable
    {
        public readonly LoginWindow Login;
        public readonly TableSink Sink = new TableSink();
        public readonly SignalRConnectionHolder Holder;
        public readonly MetadataRequester Metadata;
        public readonly IManualLogin ManualLogin;
        public readonly TableDataRequester Table;
        public readonly GlobalSOLRIMEXSettings Settings;

        public DalRig(string serverUrl, params CredentialsInput[] answers)
        {
            // Every part logs to a NullLog.
            var log = new NullLog();
            Settings = new GlobalSOLRIMEXSettings { ServerURL = serverUrl };
            Login = new LoginWindow(answers);
            Holder = new SignalRConnectionHolder(Settings, log);
            // The login window is passed into the Authorizor, which is how credential prompts
            // reach the queued answers.
            var master = new Master(new Authorizor(Holder, Login, log), log);
            var signalrClient = new SignalrClient(Holder, master, log);
            Metadata = new MetadataRequester(Settings, Holder, log);
            ManualLogin = new ManualLogin(master);

            // One request collection is shared by the mappers, receivers and request handlers, so
            // all of them see the same requests.
            var collection = new RequestCollection();
            var serviceSettings = new ServiceSettingsHandler();
            serviceSettings.SetSettings(new ServiceSettings(false, 0));
            // The sink fills two of the dispatcher's parameters, so calls made through either are
            // recorded in one place.
            var dispatcher = new DataDispatcher(new QuoteMapper(collection, Metadata, serviceSettings, log), new OhlcMapper(collection, log),
                new SpotMapper(collection, log), new TradeMapper(collection, log), new FundaMapper(collection, Metadata, log),
                new ForecastMapper(collection, Metadata, log), Sink, Sink, serviceSettings, collection, log);
            var dal = new TortatiaDataRequester(master, signalrClient, Login, new OhlcHttpRequester(Settings, Holder, log),
                new SpotHttpRequester(Settings, Holder, log), new TradeHttpRequester(Settings, Holder, log), new FundaHttpRequester(Settings, Holder, log),
                new QuoteCacheHandler(), new QuoteReceiver(dispatcher), new OhlcReceiver(dispatcher, collection), new SpotReceiver(dispatcher, collection),
                new TradeReceiver(dispatcher, collection), new FundaReceiver(dispatcher, collection, log), new SignalrConsumerStatusReceiver(dispatcher),
                new PushDataReceiver(dispatcher), log);
            // Table is the entry point tests subscribe and cancel through; each kind of data has
            // its own handler.
            Table = new TableDataRequester(new QuoteRequestHandler(log, log, collection, dal, Metadata),
                new OhlcRequestHandler(log, log, dispatcher, collection, dal), new SpotRequestHandler(log, log, dispatcher, collection, dal),
                new FundaRequestHandler(log, log, dispatcher, collection, dal), new TradeRequestHandler(log, log, dispatcher, collection, dal), log);
        }

        /// <summary>
        /// The calls of one subscription.
        /// </summary>
        public List<object[]> Calls(string name, Guid subscriptionGuid)
        {
            // Finds the subscription id in a call's first argument, which is either the Guid
            // itself, a MappedQuoteData or a RemovedForecastData. Each cast gives null on a
            // mismatch, and a call where all three are null never equals the id, so it is left
            // out.
            return Sink.Calls(name).Where(c => (c[0] as Guid? ?? (c[0] as MappedQuoteData)?.SubscriptionGuid ?? (c[0] as RemovedForecastData)?.subscriptionGuid) == subscriptionGuid).ToList();
        }

        public List<object[]> Wait(string name, Guid subscriptionGuid, int count = 1)
        {
            // Polls for up to 30 and then asserts, so a timeout fails with the count that did
            // come; more calls than asked for are returned too.
            AddInDomain.Until(() => Calls(name, subscriptionGuid).Count >= count, 30);
            var calls = Calls(name, subscriptionGuid);
            Assert.True(calls.Count >= count, name + " came " + calls.Count + " times");
            return calls;
        }

        public void Dispose()
        {
            // Disposing the rig disposes its connection holder.
            Holder.Dispose();
        }
    }

    /// <summary>
    /// The data server hosted in process on a free loopback port, and a rig signed in on it as
    /// admin.
    /// </summary>
    public class ServerFixture : IDisposable
    {
        public readonly DataServer Server;
        public readonly DalRig Admin;

        public ServerFixture()
        {
            // Serves the data in data.json next to the test binaries.
            Server = new DataServer(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json"));
            Server.Start();
            Admin = new DalRig(Server.BaseUrl, LoginWindow.User("admin", "admin"));
            // Opening the login makes the window take the queued admin answer, and waiting for
            // LoginSucceeded means every test in the collection starts signed in.
            Admin.ManualLogin.ShowLoginWindow();
            Admin.Login.Wait("LoginSucceeded");
        }

        /// <summary>
        /// The push subscription is made a moment after the history has come, so the row is
        /// posted again until its push has come.
        /// </summary>
        public List<object[]> PostUntilPushed(string kind, string row, string name, Guid subscriptionGuid, int count)
        {
            // Posts at most five times, each post followed by a wait of up to 1 for the count. The
            // loop stops as soon as the count is reached, and Admin.Wait then asserts it with its
            // longer wait. Every post sends the same row, so a test using this must expect the
            // same result from one post or from several.
            for (var i = 0; i < 5 && Admin.Calls(name, subscriptionGuid).Count < count; i++)
            {
                Post(Server, kind, row);
                AddInDomain.Until(() => Admin.Calls(name, subscriptionGuid).Count >= count, 1);
            }
            return Admin.Wait(name, subscriptionGuid, count);
        }

        public static void Post(DataServer server, string kind, string row)
        {
            using (var client = new HttpClient())
            {
                // Blocks on the response and throws unless the status is a success, so a rejected
                // row fails the test at once.
                client.PostAsync(server.BaseUrl + "admin/" + kind, new StringContent(row, Encoding.UTF8, "application/json")).Result.EnsureSuccessStatusCode();
            }
        }

        public void Dispose()
        {
            // The rig is disposed before the server it is connected to.
            Admin.Dispose();
            Server.Dispose();
        }
    }

    /// <summary>
    /// Ties ServerFixture to every class marked with the Server collection, and all of them share
    /// the one instance.
    /// </summary>
    [CollectionDefinition("Server")]
    public class ServerCollection : ICollectionFixture<ServerFixture>
    {
    }
}
