/*
 * Drives the dispatcher from the push side and checks what reaches the table sink. Connection
 * errors, request errors, disconnect and reconnect events and the queue-count status each become
 * one sink call, and a paused dispatcher answers trade data with a "Paused" message until it is
 * resumed. Each test builds its own ServiceLayerRig, so no state is shared between them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using IDataAccessLayer;
using IDataAccessLayer.Trade;
using SOLRIMEX.ServiceLayer;
using SOLRIMEX.ServiceLayer.Trade;
using SOLRIMEX.Tests.AddIn;
using Xunit;

namespace SOLRIMEX.Tests.ServiceLayer
{
    public class DispatcherTests
    {
        [Fact]
        public void ConnectionEventsBecomeStatusTexts()
        {
            var rig = new ServiceLayerRig();
            var id = Guid.NewGuid();
            var push = new PushDataReceiver(rig.Dispatcher);
            push.Error(new SignalrRequestError(id, new Exception("boom")));
            push.Error(new SignalrConnectionError(new Exception("down")));
            push.DisconnectedFromHub();
            push.Reconnected();
            new SignalrConsumerStatusReceiver(rig.Dispatcher).SignalrConsumerQueueCountStatusReceived(5);

            // A request error goes only to the subscription whose id it carries, while a
            // connection error carries no id and goes to all requests at once.
            Assert.Equal(new[] { "An error occured: boom" }, rig.Sink.Messages(id));
            Assert.Equal("An error occured: down", rig.Sink.Calls("MessageForAllRequest").Single()[0]);
            Assert.Single(rig.Sink.Calls("HandleDisconnect"));
            Assert.Single(rig.Sink.Calls("ReconnectedToServer"));
            Assert.Equal(5, rig.Sink.Calls("NewSignalrQueueCountStatus").Single()[0]);
        }

        [Fact]
        public void PauseHoldsTablesBackAndResumeWithoutPollingSendsEachBatchOnce()
        {
            var rig = new ServiceLayerRig(pollInterval: 0);
            var id = Guid.NewGuid();
            rig.Requester.Subscribe(new TradeEntity(id, "X", new List<string> { "TradeId" }, DateTime.Today, null, "ascending", null, new TradeCache()));
            Func<long, TradeDataResult> batch = tradeId => new TradeDataResult
            {
                SubscriptionId = id,
                Elements = new List<TradeDataElement> { new TradeDataElement { TradeId = tradeId, TradeStatus = "A" } }
            };

            rig.Dispatcher.Pause();
            rig.Trades.TradeMessageReceived(batch(1));
            // Delivery happens on a worker thread, so the test polls until the paused message
            // arrives instead of asserting right after the push.
            AddInDomain.Until(() => rig.Sink.Messages(id).Contains("Paused"), 5);
            Assert.Contains("Paused", rig.Sink.Messages(id));

            rig.Dispatcher.Resume();
            rig.Trades.TradeMessageReceived(batch(2));
            rig.Sink.Wait("NewTradeData");
            // The pause gives any second, late NewTradeData call time to be recorded, so Single
            // checks that no extra table follows the first one.
            Thread.Sleep(400);
            Assert.Single(rig.Sink.Calls("NewTradeData"));
        }
    }
}
