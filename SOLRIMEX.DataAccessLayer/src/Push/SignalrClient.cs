/*
 * Wraps a SignalR hub connection supplied by a connection holder and turns server pushes into
 * string events raised on one background consumer thread. Most push callbacks only put a typed
 * element on a blocking queue. A task started in the constructor drains that queue in arrival
 * order and raises the matching event, logging any exception a subscriber throws and going on with
 * the next element. Subscribe and unsubscribe methods call named server methods on six hub
 * proxies, picking a "NoLimit" variant when no end date is given. When the holder reinitializes
 * its connection, the lifecycle handlers and proxies are built again on the new connection, and a
 * timer reports the queue length every five seconds.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Timers;
using IDataAccessLayer;
using ZalriTia;
using JalnoTix.Interfaces;
using Microsoft.AspNet.SignalR.Client;
using Newtonsoft.Json;
using Timer = System.Timers.Timer;

namespace SOLRIMEX.DataAccessLayer.Push
{
    public class SignalrClient : ISignalrClient
    {
        /// <summary>
        /// Unbounded, because it is built with the default constructor, so Add from SignalR
        /// callback threads returns at once. RunExcelQueueTask is its only consumer and takes
        /// elements in the order they were added.
        /// </summary>
        private readonly BlockingCollection<SignalRConsumerElement> _signalRConsumerQueue;
        private readonly ISignalRConnectionHolder _signalRConnectionHolder;
        private readonly IMaster _master;

        private readonly IJalnoTix _jalnoTix;
        /// <summary>
        /// Replaced each time the holder reinitializes. The six proxies below are always created
        /// from the connection held here at that moment.
        /// </summary>
        private HubConnection _hubConnection;
        private IHubProxy _quoteHubProxy;
        private IHubProxy _historyHubProxy;
        private IHubProxy _spotHubProxy;
        private IHubProxy _fundaHubProxy;
        private IHubProxy _forecastHubProxy;
        private IHubProxy _tradeHubProxy;
        /// <summary>
        /// Set when _hubConnection_Closed raises Disconnected, and cleared when the state becomes
        /// Connected. Until then, further Closed notifications are ignored, so subscribers see one
        /// Disconnected per outage.
        /// </summary>
        private bool _inReconnectMode;
        public event EventHandler<string> NewQuote;
        public event EventHandler<string> NewOhlc;
        public event EventHandler<string> NewSpot;
        public event EventHandler<string> NewFunda;

        public event EventHandler<string> NewForecast;
        public event EventHandler<string> RemovedForecast;

        public event EventHandler<string> NewTrade;
        public event EventHandler<string> RemoveTrade;

        /// <summary>
        /// Raised from the timer's thread pool callback, not from the consumer thread, with a
        /// snapshot count that may already be stale.
        /// </summary>
        public event EventHandler<int> SignalrConsumerQueueCount;

        public event EventHandler Disconnected;
        public event EventHandler<SignalrRequestError> Error;
        public event EventHandler<SignalrConnectionError> ConnectionError;
        public event EventHandler Reconnected;
        public SignalrClient(ISignalRConnectionHolder signalRConnectionHolder, IMaster master, IJalnoTix jalnoTix)
        {
            // The timer is kept only by its Elapsed subscription. Its 5000 ms interval means the
            // first count is reported five seconds after construction and then repeats.
            var pollQueueTimer = new Timer();
            pollQueueTimer.Elapsed += PollQueueTimerOnElapsed;
            pollQueueTimer.Interval = 5000;
            pollQueueTimer.Start();

            _signalRConsumerQueue = new BlockingCollection<SignalRConsumerElement>();
            _signalRConnectionHolder = signalRConnectionHolder;
            _master = master;
            _jalnoTix = jalnoTix;

            // The queue is assigned above before this call, because the push callbacks registered
            // here add to it. Elements that arrive before the consumer task starts simply wait in
            // the queue.
            SetUpConnectionEventsAndBuildHubs();
            _signalRConnectionHolder.ConnectionReinitialized += SignalRConnectionHolderOnConnectionReinitialized;
            // This sets a process-wide static, so it raises the per-host HTTP connection limit for
            // every ServicePointManager user in the process, not only for this client.
            ServicePointManager.DefaultConnectionLimit = 1000;

            // StartNew is called without a LongRunning option, so this loop holds a thread pool
            // thread for as long as the queue is being consumed.
            Task.Factory.StartNew(RunExcelQueueTask);
            _signalRConnectionHolder.ServerAskedClientToDisconnect += SignalrClient_ServerAskedClientToDisconnect;
        }

        private void SignalrClient_ServerAskedClientToDisconnect(object sender, EventArgs e)
        {
            _master.ServerAskedClientToDisconnect();
        }

        private void PollQueueTimerOnElapsed(object sender, ElapsedEventArgs elapsedEventArgs)
        {
            var count = _signalRConsumerQueue.Count;
            SignalrConsumerQueueCount?.Invoke(this, count);
        }
        /// <summary>
        /// Blocks in GetConsumingEnumerable until an element arrives. Subscribers run one after
        /// another on this thread, so a slow NewQuote handler also delays trades, spots and all
        /// other types, and the count reported by the timer grows meanwhile. Each case has its own
        /// try, so one failing subscriber does not stop the loop.
        /// </summary>
        private void RunExcelQueueTask()
        {
            try
            {
                foreach (var element in _signalRConsumerQueue.GetConsumingEnumerable())
                {
                    switch (element.ConsumerElementType)
                    {
                        case SignalRConsumerElementType.Quote:
                            try
                            {
                                _jalnoTix.Debug("DAL: SignalR queue handler: NewQuote start");
                                // Message is typed object, and ToString gives the text form of
                                // whatever the push callback passed in. This string is the only
                                // payload subscribers get.
                                NewQuote?.Invoke(this, element.Message.ToString());

                                _jalnoTix.Debug("DAL: SignalR queue handler: NewQuote end");
                            }
                            catch (Exception e)
                            {
                                _jalnoTix.Exception("DAL: Exception when handling NewQoute", e);
                            }
                            break;
                        case SignalRConsumerElementType.Spot:
                            try
                            {
                                _jalnoTix.Debug("DAL: SignalR queue handler: NewSpot start");
                                NewSpot?.Invoke(this, element.Message.ToString());

                                _jalnoTix.Debug("DAL: SignalR queue handler: NewSpot end");
                            }
                            catch (Exception e)
                            {
                                _jalnoTix.Exception("DAL: Exception when handling NewSpot", e);
                            }
                            break;
                        case SignalRConsumerElementType.Ohlc:
                            try
                            {
                                _jalnoTix.Debug("DAL: SignalR queue handler: NewOhlc start");
                                NewOhlc?.Invoke(this, element.Message.ToString());

                                _jalnoTix.Debug("DAL: SignalR queue handler: NewOhlc end");
                            }
                            catch (Exception e)
                            {
                                _jalnoTix.Exception("DAL: Exception when handling NewOhlc", e);
                            }
                            break;
                        case SignalRConsumerElementType.Funda:
                            try
                            {
                                _jalnoTix.Debug("DAL: SignalR queue handler: NewFunda start");
                                NewFunda?.Invoke(this, element.Message.ToString());

                                _jalnoTix.Debug("DAL: SignalR queue handler: NewFunda end");
                            }
                            catch (Exception e)
                            {
                                _jalnoTix.Exception("DAL: Exception when handling NewFunda", e);
                            }
                            break;
                        case SignalRConsumerElementType.Forecast:
                            try
                            {
                                _jalnoTix.Debug("DAL: SignalR queue handler: NewForecast start");
                                NewForecast?.Invoke(this, element.Message.ToString());
                                _jalnoTix.Debug("DAL: SignalR queue handler: NewForecast end");
                            }
                            catch (Exception e)
                            {
                                _jalnoTix.Exception("DAL: Exception when handling NewForecast", e);
                            }
                            break;
                        case SignalRConsumerElementType.RemoveForecast:
                            try
                            {
                                _jalnoTix.Debug("DAL: SignalR queue handler: RemovedForecast start");
                                RemovedForecast?.Invoke(this, element.Message.ToString());
                                _jalnoTix.Debug("DAL: SignalR queue handler: RemovedForecast end");
                            }
                            catch (Exception e)
                            {
                                _jalnoTix.Exception("DAL: Exception when handling RemoveForecast: ", e);
                            }
                            break;
                        case SignalRConsumerElementType.Trade:
                            try
                            {
                                _jalnoTix.Debug("DAL: SignalR queue handler: NewTrade start");
                                NewTrade?.Invoke(this, element.Message.ToString());

                                _jalnoTix.Debug("DAL: SignalR queue handler: NewTrade end");
                            }
                            catch (Exception e)
                            {
                                _jalnoTix.Exception("DAL: Exception when handling NewTrade", e);
                            }
                            break;
                        case SignalRConsumerElementType.RemoveTrade:
                            try
                            {
                                _jalnoTix.Debug("DAL: SignalR queue handler: RemovedTrade start");
                                RemoveTrade?.Invoke(this, element.Message.ToString());
                                _jalnoTix.Debug("DAL: SignalR queue handler: RmovedTrade end");
                            }
                            catch (Exception e)
                            {
                                _jalnoTix.Exception("DAL: Exception when handling RemoveTrade", e);
                            }
                            break;
                        // An element whose type has no case is logged and dropped, and the loop
                        // continues with the next element.
                        default:
                            _jalnoTix.Warning("DAL: SignalR queue handler: Unknown ConsumerElementType");
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                // Only exceptions from the enumeration itself, or from the logging calls in the
                // loop, reach here. Once the loop has left, nothing raises the push events any
                // more, while callbacks keep adding to the queue.
                _jalnoTix.Exception("DAL: signalRConsumerQueue died", e);
            }
            _jalnoTix.Warning("DAL: signalRConsumerQueue ended");
        }

        /// <summary>
        /// Rebuilds the proxies and lifecycle handlers on the connection that the holder now
        /// returns. Subscriptions made on the previous proxies are not sent again here.
        /// </summary>
        private void SignalRConnectionHolderOnConnectionReinitialized(object sender, EventArgs eventArgs)
        {
            SetUpConnectionEventsAndBuildHubs();
        }

        /// <summary>
        /// Must have run before any Subscribe or Unsubscribe call, because the proxy fields are
        /// null until then. The constructor runs it once, and the holder's ConnectionReinitialized
        /// event runs it again.
        /// </summary>
        private void SetUpConnectionEventsAndBuildHubs()
        {
            _hubConnection = _signalRConnectionHolder.Get();
            _hubConnection.ConnectionSlow += _hubConnection_ConnectionSlow;
            _hubConnection.Closed += _hubConnection_Closed;
            _hubConnection.Error += _hubConnection_Error;
            _hubConnection.StateChanged += _hubConnection_StateChanged;
            _hubConnection.Reconnecting += HubConnectionOnReconnecting;
            _hubConnection.Reconnected += _hubConnection_Reconnected;

            /*
             * Quote push
            */
            _quoteHubProxy = _hubConnection.CreateHubProxy("QuoteDataHub");

            _quoteHubProxy.On("NewQuote", (x) =>
            {
                Consume(x);
            });

            // On the quote, history, spot and funda hubs, "RemovedMessage" is only logged and
            // never reaches the queue or any event.
            _quoteHubProxy.On("RemovedMessage", (x) =>
            {
                RemovedMessage(x);
            });

            /*
             * History push
            */
            _historyHubProxy = _hubConnection.CreateHubProxy("HistoryDataHub");

            _historyHubProxy.On("NewOhlc", (x) =>
            {
                ConsumeOhlcMessage(x);
            });

            _historyHubProxy.On("RemovedMessage", (x) =>
            {
                RemovedMessage(x);
            });

            /*
             * Spot push
            */
            _spotHubProxy = _hubConnection.CreateHubProxy("SpotDataHub");

            _spotHubProxy.On("NewSpot", (x) =>
            {
                ConsumeSpotMessage(x);
            });

            _spotHubProxy.On("RemovedMessage", (x) =>
            {
                RemovedMessage(x);
            });

            /*
             * Funda push
            */
            _fundaHubProxy = _hubConnection.CreateHubProxy("FundaDataHub");

            _fundaHubProxy.On("NewFunda", (x) =>
            {
                ConsumeFundaMessage(x);
            });

            _fundaHubProxy.On("RemovedMessage", (x) =>
            {
                RemovedMessage(x);
            });

            /*
             * Forecast push
            */
            _forecastHubProxy = _hubConnection.CreateHubProxy("ForecastDataHub");

            _forecastHubProxy.On("NewForecast", (x) =>
            {
                ConsumeForecastMessage(x);
            });

            // The forecast hub handles the same server method name differently: it goes through
            // the queue and raises RemovedForecast.
            _forecastHubProxy.On("RemovedMessage", (x) =>
            {
                RemovedForecastMessage(x);
            });

            /*
             * Trade push
            */
            _tradeHubProxy = _hubConnection.CreateHubProxy("TradeDataHub");

            _tradeHubProxy.On("NewTrade", (x) =>
            {
                ConsumeTradeMessage(x);
            });

            // The trade hub uses its own name, "RemovedTradeMessage", and the matching removals
            // are queued as RemoveTrade elements.
            _tradeHubProxy.On("RemovedTradeMessage", (x) =>
            {
                RemovedTradeMessage(x);
            });
        }

        /// <summary>
        /// Count() walks both sequences once for the log line, and serialization for Invoke walks
        /// them again. Of all the subscribe methods, only this one watches the server call. On
        /// failure it unwraps to the innermost exception, so an aggregate wrapping A wrapping B
        /// reports B. The continuation raises Error on a thread pool thread, outside the consumer
        /// thread.
        /// </summary>
        public void SubscribeToQuotes(Guid subscriptionId, IEnumerable<string> symbolList, IEnumerable<string> fieldList)
        {
            _jalnoTix.Info($"DAL: SingalR: Subsribe with subscription ID {subscriptionId}. {symbolList.Count()} symbols and {fieldList.Count()} fields.");
            _quoteHubProxy.Invoke("Subscribe", "SOLRIMEX", subscriptionId, symbolList, fieldList).ContinueWith(task =>
            {
                if (task.IsFaulted)
                {
                    _jalnoTix.Info("DAL: Subscribe to quote failed");
                    Exception err = task.Exception;

                    while (err != null && err.InnerException != null)
                    {
                        err = err.InnerException;
                    }

                    _jalnoTix.Exception(err);
                    Error?.Invoke(this, new SignalrRequestError(subscriptionId, err));
                }
            });
        }

        /// <summary>
        /// Only sends while the state is Connected; in any other state the call does nothing and
        /// logs nothing. The returned task is not observed, so a failed unsubscribe is not
        /// reported.
        /// </summary>
        public void UnsubscribeQuotes(Guid subscriptionId)
        {
            if (_hubConnection.State == ConnectionState.Connected)
            {
                _jalnoTix.Info($"DAL: SingalR: Unsubscribe to subscription ID {subscriptionId}. ");
                _quoteHubProxy.Invoke("Unsubscribe", "SOLRIMEX", subscriptionId);
            }
        }



        /*
        *  History handlers
*/

        public void SubscribeOhlcData(Guid subscriptionId,
            string symbol,
            IEnumerable<string> fields,
            DateTime? toDate,
            string sortType,
            string missingValuesModel,
            string glueRelative)
        {
            // A null toDate selects the NoLimit server method, which takes the same arguments
            // minus toDate. Argument order must match the server method's parameters, because
            // Invoke passes them by position.
            if (toDate != null)
                _historyHubProxy.Invoke("SubscribeOhlc", "SOLRIMEX", subscriptionId, symbol, fields, toDate, sortType, missingValuesModel, glueRelative);

            else
                _historyHubProxy.Invoke("SubscribeOhlcNoLimit", "SOLRIMEX", subscriptionId, symbol, fields, sortType, missingValuesModel, glueRelative);

        }

        public void UnsubscribeOhlc(Guid subscriptionId)
        {
            if (_hubConnection.State == ConnectionState.Connected)
            {
                _jalnoTix.Info($"DAL: SingalR: Unsubscribe to subscription ID {subscriptionId}. ");
                _historyHubProxy.Invoke("Unsubscribe", "SOLRIMEX", subscriptionId);
            }
        }

        /*
         *  Trade handlers
         */

        public void SubscribeTradeData(Guid subscriptionId, string symbol, IEnumerable<string> fields, DateTime? toDate, string sortType, DateTime? latestModifiedTime)
        {
            // A null latestModifiedTime is replaced with a fixed early DateTime, so both server
            // methods always receive a value in that position.
            if (latestModifiedTime == null)
                latestModifiedTime = new DateTime(1900, 1, 1);

            // Same pattern as the OHLC subscription: toDate present means "SubscribeTrades" with
            // toDate, toDate null means "SubscribeTradesNoLimit" without it.
            if (toDate != null)
                _tradeHubProxy.Invoke("SubscribeTrades", "SOLRIMEX", subscriptionId, symbol, fields, toDate, sortType, latestModifiedTime);
            else
                _tradeHubProxy.Invoke("SubscribeTradesNoLimit", "SOLRIMEX", subscriptionId, symbol, fields, sortType, latestModifiedTime);
        }

        public void UnsubscribeTrade(Guid subscriptionId)
        {
            if (_hubConnection.State == ConnectionState.Connected)
            {
                _jalnoTix.Info($"DAL: SingalR: Unsubscribe to subscription ID {subscriptionId}. ");
                _tradeHubProxy.Invoke("Unsubscribe", "SOLRIMEX", subscriptionId);
            }
        }



        /*
        *  Spot handlers
        */

        public void SubscribeSpotData(Guid subscriptionId, string spotName, List<string> fields, DateTime? toDate, string denomination, string sortType)
        {

            // When toDate is null, denomination and sortType move up one position in the
            // "SubscribeSpotDataNoLimit" call.
            if (toDate != null)
                _spotHubProxy.Invoke("SubscribeSpotData", "SOLRIMEX", subscriptionId, spotName, fields, toDate, denomination, sortType);
            else
                _spotHubProxy.Invoke("SubscribeSpotDataNoLimit", "SOLRIMEX", subscriptionId, spotName, fields, denomination, sortType);
        }


        public void UnsubscribeSpot(Guid subscriptionId)
        {
            if (_hubConnection.State == ConnectionState.Connected)
            {
                _jalnoTix.Info($"DAL: SingalR: Unsubscribe to subscription ID {subscriptionId}. ");
                _spotHubProxy.Invoke("Unsubscribe", "SOLRIMEX", subscriptionId);
            }
        }
        /*
        *  Funda handlers
        */

        public void SubscribeFundaData(Guid subscriptionId, string symbol, List<string> fields, DateTime fromDate, DateTime? toDate, string sortType)
        {
            // fromDate is always sent. toDate only decides which server method is called and
            // whether it is included.
            if (toDate != null)
                _fundaHubProxy.Invoke("SubscribeFundamental", "SOLRIMEX", subscriptionId, symbol, fields, fromDate, toDate, sortType);
            else
                _fundaHubProxy.Invoke("SubscribeFundamentalNoLimit", "SOLRIMEX", subscriptionId, symbol, fields, fromDate, sortType);
        }



        public void UnsubscribeFunda(Guid subscriptionId)
        {
            if (_hubConnection.State == ConnectionState.Connected)
            {
                _jalnoTix.Info($"DAL: SingalR: Unsubscribe to subscription ID {subscriptionId}. ");
                _fundaHubProxy.Invoke("Unsubscribe", "SOLRIMEX", subscriptionId);
            }
        }

        /*
         *  Forecast handling
*/

        public void SubscribeForecastData(Guid subscriptionId, string symbol, List<string> fields, int forecastLength, string sortType)
        {
            // Forecasts have a single server method with no NoLimit variant. The range is set by
            // forecastLength instead of a date.
            _forecastHubProxy.Invoke("SubscribeForecast", "SOLRIMEX", subscriptionId, symbol, fields, forecastLength, sortType);
        }

        public void UnsubscribeForecast(Guid subscriptionId)
        {
            if (_hubConnection.State == ConnectionState.Connected)
            {
                _jalnoTix.Info($"DAL: SingalR: Unsubscribe to subscription ID {subscriptionId}. ");
                _forecastHubProxy.Invoke("Unsubscribe", "SOLRIMEX", subscriptionId);
            }
        }





        /// <summary>
        /// Called on SignalR's receive threads. The type tag given here alone decides which event
        /// RunExcelQueueTask raises for this payload.
        /// </summary>
        private void Consume(object messages)
        {
            _signalRConsumerQueue.Add(new SignalRConsumerElement(SignalRConsumerElementType.Quote, messages));
        }

        private void ConsumeOhlcMessage(object message)
        {
            _signalRConsumerQueue.Add(new SignalRConsumerElement(SignalRConsumerElementType.Ohlc, message));
        }

        private void ConsumeSpotMessage(object message)
        {
            _signalRConsumerQueue.Add(new SignalRConsumerElement(SignalRConsumerElementType.Spot, message));
        }

        private void ConsumeFundaMessage(object message)
        {
            _signalRConsumerQueue.Add(new SignalRConsumerElement(SignalRConsumerElementType.Funda, message));
        }

        private void ConsumeForecastMessage(object message)
        {
            _signalRConsumerQueue.Add(new SignalRConsumerElement(SignalRConsumerElementType.Forecast, message));
        }

        private void ConsumeTradeMessage(object message)
        {
            _signalRConsumerQueue.Add(new SignalRConsumerElement(SignalRConsumerElementType.Trade, message));
        }

        private void RemovedTradeMessage(object message)
        {
            _signalRConsumerQueue.Add(new SignalRConsumerElement(SignalRConsumerElementType.RemoveTrade, message));
        }

        /// <summary>
        /// The parameter is dynamic, so the string concatenation is bound at runtime. Nothing is
        /// queued and no event is raised.
        /// </summary>
        private void RemovedMessage(dynamic message)
        {
            _jalnoTix.Debug("DAL: Message was removed from sync (could be because of change in groups): " + message);
        }

        /// <summary>
        /// Passing a dynamic argument makes the constructor call bind at runtime. The element is
        /// queued as RemoveForecast like any typed push.
        /// </summary>
        private void RemovedForecastMessage(dynamic message)
        {
            _signalRConsumerQueue.Add(new SignalRConsumerElement(SignalRConsumerElementType.RemoveForecast, message));
        }

        private void _hubConnection_Reconnected()
        {
            // Raised directly on the SignalR event thread, not through the queue, so it can
            // overtake queued pushes.
            Reconnected?.Invoke(this, new EventArgs());
        }

        private void HubConnectionOnReconnecting()
        {
            // Stopping as soon as reconnecting begins stops the built-in reconnect attempt. Stop
            // then leads to Closed, where the guards in _hubConnection_Closed decide whether
            // subscribers get Disconnected and can set up the connection again.
            _jalnoTix.Warning("DAL: SignalR in reconnecting state. Close connection");
            _hubConnection.Stop();
        }

        private void _hubConnection_StateChanged(StateChange stateChange)
        {
            _jalnoTix.Info($"DAL: Hub connection state changed from {stateChange.OldState} to {stateChange.NewState}");
            // Clearing the flag only on a transition to Connected re-arms Disconnected for the
            // next outage.
            if (stateChange.NewState == ConnectionState.Connected)
            {
                _inReconnectMode = false;
            }
        }

        private void _hubConnection_Error(Exception exception)
        {
            // Forwarded through the virtual OnConnectionError so that a derived class can change
            // or add to how connection errors are raised.
            OnConnectionError(new SignalrConnectionError(exception));
        }

        /// <summary>
        /// Slow-connection notifications are subscribed to but deliberately ignored.
        /// </summary>
        private void _hubConnection_ConnectionSlow()
        {
        }

        /// <summary>
        /// Returns quietly while the holder is disposing, while it is not connected to its session
        /// hub, or while an earlier close has not yet been followed by Connected. For example, two
        /// Closed notifications in a row raise Disconnected only once.
        /// </summary>
        private void _hubConnection_Closed()
        {
            if (_signalRConnectionHolder.IsDisposing())
            {
                return;
            }
            if (!_signalRConnectionHolder.IsConnectedToSessionHub)
            {
                return;
            }
            if (_inReconnectMode)
            {
                return;
            }
            _inReconnectMode = true;
            _jalnoTix.Warning("DAL: SignalR hub connection was closed");
            Disconnected?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Reads the state of the current connection field, so after a reinitialization this
        /// reflects the new connection.
        /// </summary>
        public bool IsConnected()
        {
            return _hubConnection.State == ConnectionState.Connected;
        }

        /// <summary>
        /// Raises ConnectionError with the wrapped exception. Derived classes override this to
        /// intercept connection errors.
        /// </summary>
        protected virtual void OnConnectionError(SignalrConnectionError e)
        {
            ConnectionError?.Invoke(this, e);
        }

    }
}
