/*
 * Takes results from the data access layer, turns them into table data through one mapper per data
 * kind, and hands them to the table data receiver. When data can't be sent it sends a "Paused" or
 * error message instead. OHLC, spot, forecast and quote results are mapped and forwarded at once
 * on the caller's thread. Trade and funda results are merged into a per-subscription cache on a
 * background task. With a poll interval of zero the whole cache is pushed after each batch;
 * otherwise a timer sends each cache whose HasBeenPolled flag was cleared by a write since its
 * last send.
 */
using SOLRIMEX.ServiceLayer.Funda;
using SOLRIMEX.ServiceLayer.Forecast;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using SOLRIMEX.ServiceLayer.Ohlc;
using SOLRIMEX.ServiceLayer.Quote;
using SOLRIMEX.ServiceLayer.Spot;
using SOLRIMEX.ServiceLayer.Trade;
using IDataAccessLayer;
using JalnoTix.Interfaces;
using System.Timers;
using IDataAccessLayer.Funda;
using System.Threading.Tasks;

namespace SOLRIMEX.ServiceLayer
{
    public class DataDispatcher : IDataDispatcher
    {
        /// <summary>
        /// Each mapper turns raw data-access results of one kind into the shape the table data
        /// receiver takes.
        /// </summary>
        private readonly IQuoteMapper _quoteMapper;
        private readonly IOhlcMapper _ohlcMapper;

        private readonly ISpotMapper _spotMapper;
        private readonly ITradeMapper _tradeMapper;
        private readonly IFundaMapper _fundaMapper;
        private readonly IForecastMapper _forecastMapper;
        /// <summary>
        /// Gets every mapped result and every per-request message; the status receiver below only
        /// gets queue counts.
        /// </summary>
        private readonly IReceiveTableData _tableDataReceiver;
        private readonly IReceiveSignalrStatusData _signalrStatusDataReceiver;
        /// <summary>
        /// Supplies the trade and funda subscription dictionaries that the poll timer walks.
        /// </summary>
        private readonly IRequestCollection _requestCollection;
        private readonly IJalnoTix _logger;
        /// <summary>
        /// Raises PollQueueTimerOnElapsed on a thread-pool thread once per poll interval. It is
        /// started only when the interval is positive and is stopped while paused.
        /// </summary>
        private readonly Timer _pollQueueTimer;
        /// <summary>
        /// Poll interval in seconds, read once at construction. Zero means trade and funda caches
        /// are pushed after each batch instead of being polled.
        /// </summary>
        private readonly int _pollInterval;
        private readonly object _tradeCacheLock = new object();
        /// <summary>
        /// Set by Pause and cleared by Resume. While set, OHLC, spot, trade and funda data gets a
        /// "Paused" message instead of a send; quote and forecast data don't check it.
        /// </summary>
        private bool _isPaused;
        
        /// <summary>
        /// Every dependency is stored as given; the only work done here is reading the poll
        /// interval and arming the timer.
        /// </summary>
        public DataDispatcher(IQuoteMapper quoteMapper, 
            IOhlcMapper ohlcMapper, 
            ISpotMapper spotMapper, 
            ITradeMapper tradeMapper, 
            IFundaMapper fundaMapper, 
            IForecastMapper forecastMapper, 
            IReceiveTableData tableDataReceiver, 
            IReceiveSignalrStatusData signalrStatusDataReceiver,
            IServiceSettingsHandler serviceSettingsHandler, 
            IRequestCollection requestCollection, 
            IJalnoTix logger)
        {
            _quoteMapper = quoteMapper;
            _ohlcMapper = ohlcMapper;
            _spotMapper = spotMapper;
            _tradeMapper = tradeMapper;
            _fundaMapper = fundaMapper;
            _forecastMapper = forecastMapper;
            _tableDataReceiver = tableDataReceiver;
            _signalrStatusDataReceiver = signalrStatusDataReceiver;
            _requestCollection = requestCollection;
            _logger = logger;

            // Settings are read only here, so a later SetSettings on the handler doesn't change
            // this dispatcher's polling.
            _pollInterval = serviceSettingsHandler.GetSettings().PollInterval;
            _pollQueueTimer = new Timer();
            // The handler is attached in every case; whether it ever fires depends only on Start
            // being called here or in Resume.
            _pollQueueTimer.Elapsed += PollQueueTimerOnElapsed;
            // if the interval is 0 we will not poll
            // The interval is in second so we have to multiply with 1000
            if (_pollInterval > 0)
            {
                // A PollInterval of 5 gives an Interval of 5000 ms. The timer repeats by default,
                // so each elapse is followed by another until Stop is called.
                _pollQueueTimer.Interval = _pollInterval * 1000;
                _pollQueueTimer.Start();
            }
        }

        /// <summary>
        /// Called by PushDataReceiver when the push hub connection drops, and passed straight on to
        /// the table data receiver.
        /// </summary>
        public void PushDisconnected()
        {
            _tableDataReceiver.HandleDisconnect();
        }

        /// <summary>
        /// Mapping runs before the pause check, so it is done even while paused. A paused
        /// dispatcher reports "Paused" even when mapping failed, because that check comes first.
        /// </summary>
        public void NewOhlcData(IDataAccessLayer.OHLC.OhlcDataResult ohlcDataResult)
        {
            _logger.Debug("Mapping ohlc data");
            var mappedOhlcData = _ohlcMapper.MapResult(ohlcDataResult);
            _logger.Debug("Mapping done");

            if (_isPaused)
            {
                _tableDataReceiver.MessageForRequest(ohlcDataResult.SubscriptionId, "Paused");
                return;
            }

            if (mappedOhlcData == null)
            {
                _tableDataReceiver.MessageForRequest(ohlcDataResult.SubscriptionId, "An error occured ");
                return;
            }

            // The mapped result's own SubscriptionGuid addresses the receiver, while
            // LastReceivedDate comes from the raw result.
            _tableDataReceiver.NewOhlcData(mappedOhlcData.SubscriptionGuid, mappedOhlcData, ohlcDataResult.LastReceivedDate);
        }

        /// <summary>
        /// Returns as soon as the task is queued. Mapping failures reach the table only as
        /// messages, and the caller's tradeEntity is the object whose cache and LastModifiedTime
        /// change.
        /// </summary>
        public void NewTradeData(TradeEntity tradeEntity, IDataAccessLayer.Trade.TradeDataResult tradeDataResult)
        {
            /* Run the task asynchronously since mapping data and updating the local cache
             *  might take some time and time is us.
             */
            Task.Factory.StartNew(
            () =>
            {
                // Extract the new or updated trades to be mapped and stored
                foreach (var tradeElement in tradeDataResult.Elements)
                {
                    // 'A' is new or updated trade
                    if (tradeElement.TradeStatus.ToLower() == "a")
                    {
                        // Each new or updated element is mapped on its own. A null result is
                        // reported, and the loop goes on with the rest of the batch.
                        var mappedTradeElement =
                            _tradeMapper.MapResult(tradeDataResult.SubscriptionId, tradeElement);
                        if (mappedTradeElement == null)
                        {
                            _tableDataReceiver.MessageForRequest(tradeDataResult.SubscriptionId,
                                "An error occured ");
                        }
                        else
                        {
                            lock (tradeEntity.Cache.CacheLock)
                            {
                                // The cache is keyed by TradeId, so a later 'A' for the same trade
                                // replaces the earlier row. Clearing HasBeenPolled marks the cache
                                // as changed for the next timer pass.
                                tradeEntity.Cache.AddOrUpdate(tradeElement.TradeId, tradeElement.TradingTime, mappedTradeElement);
                                tradeEntity.Cache.HasBeenPolled = false;
                            }
                        }
                    }
                    // 'R' is deleted trade
                    else if (tradeElement.TradeStatus.ToLower() == "r")
                    {
                        // A removal also counts as a change, so the timer resends the cache
                        // without the row. An element whose status is neither A nor R, in either
                        // case, is skipped.
                        lock (tradeEntity.Cache.CacheLock)
                        {
                            tradeEntity.Cache.Remove(tradeElement.TradeId);
                            tradeEntity.Cache.HasBeenPolled = false;
                        }
                    }
                }
            }).ContinueWith( // This will be part of the task, but execute after task has completed      
                task =>
                {
                    // A failed batch is reported instead of sending the cache as if it were whole.
                    if (task.IsFaulted)
                    {
                        // Any exception thrown in the loop arrives wrapped in task.Exception. Rows
                        // applied before it stay in the cache and stay marked changed, so with
                        // polling on the timer still sends them.
                        _logger.Exception("Mapping trade data failed for subscription " + tradeDataResult.SubscriptionId, task.Exception);
                        _tableDataReceiver.MessageForRequest(tradeDataResult.SubscriptionId, "An error occured ");
                        // Returning here also skips the update below, so LastModifiedTime keeps
                        // its previous value after a failed batch.
                        return;
                    }

                    // If pause option is turned on, no new data should be sent.
                    if (_isPaused)
                    {
                        // Paused trades are still merged into the cache above. Only the send is
                        // withheld, and LastModifiedTime is still advanced below.
                        _tableDataReceiver.MessageForRequest(
                            tradeDataResult.SubscriptionId, "Paused");
                    }
                    else
                    {
                        // With polling off, every batch pushes the whole cache at once; with
                        // polling on, the timer does the sending. The cache is read and sent
                        // under its lock, as the timer does, so another batch is never read
                        // half-applied.
                        if (_pollInterval == 0)
                        {
                            // HasBeenPolled is left untouched on this path; only the timer reads
                            // and sets it.
                            lock (tradeEntity.Cache.CacheLock)
                            {
                                MappedTradeData mappedTradeData;
                                // Any SortType other than exactly "ascending", including null or a
                                // different case, gives descending order.
                                if (tradeEntity.SortType == "ascending")
                                {
                                    mappedTradeData = new MappedTradeData(
                                        tradeDataResult.SubscriptionId,
                                        tradeEntity.Cache.GetAscending());
                                }
                                else
                                {
                                    mappedTradeData = new MappedTradeData(
                                        tradeDataResult.SubscriptionId,
                                        tradeEntity.Cache.GetDescending());
                                }

                                // Here only a null Data array stops the send, while the poll loops
                                // skip arrays with zero rows.
                                if (mappedTradeData.Data != null)
                                {
                                    _tableDataReceiver.NewTradeData(
                                        tradeEntity.SubscriptionGuid, mappedTradeData);
                                }
                                else
                                {
                                    _logger.Warning("No data in trade cache for subscription " + tradeDataResult.SubscriptionId + ". Will not be sent to table data receiver");
                                }
                            }
                        }
                    }

                    // LastModifiedTime only moves forward. With 10:05 stored and a batch maximum
                    // of 10:03 it stays at 10:05, while a null stored value takes the batch value.
                    if (tradeDataResult.LatestModifiedTimeInElements != null)
                    {
                        if (tradeEntity.LastModifiedTime == null ||
                            tradeDataResult.LatestModifiedTimeInElements.Value >
                            tradeEntity.LastModifiedTime.Value)
                        {
                            tradeEntity.LastModifiedTime =
                                tradeDataResult.LatestModifiedTimeInElements.Value;
                        }
                    }
                });
        }

        /// <summary>
        /// Runs on a timer thread, possibly alongside batch tasks, which is why each cache is
        /// locked inside the poll methods. An exception in the trade pass skips the funda pass for
        /// that tick, and the next tick tries both again.
        /// </summary>
        private void PollQueueTimerOnElapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                PollTradesForTableDataReceiver();
                PollFundaForTableDataReceiver();
            }
            catch (Exception exception)
            {
                _logger.Exception("Error in PollQueueTimerOnElapsed", exception);
            }
        }

        /// <summary>
        /// Sends each funda cache that changed since its last send. The flag is set before the
        /// empty check, so an empty cache counts as sent until a new write clears the flag.
        /// </summary>
        private void PollFundaForTableDataReceiver()
        {
            // Collect all funda subscriptions
            var fundaSubscriptions =
                _requestCollection.GetAllFundaSubscriptionsThatShouldBePolled();
            // The loop runs over the live dictionary from RequestCollection, so subscriptions
            // added or removed during the pass may or may not be visited. ConcurrentDictionary
            // enumeration doesn't throw on such changes.
            foreach (var fundaSubscription in fundaSubscriptions)
            {
                // The flag test, the flag set and the row read happen under one lock. A batch
                // write therefore lands either before the read and is sent now, or after it and
                // clears the flag for the next tick.
                lock (fundaSubscription.Value.Cache.CacheLock)
                {
                    // Send only if new data is present
                    if (!fundaSubscription.Value.Cache.HasBeenPolled)
                    {
                        fundaSubscription.Value.Cache.HasBeenPolled = true;
                        // Map data by thes sort method set by user
                        if (fundaSubscription.Value.SortType == "ascending")
                        {
                            var data = fundaSubscription.Value.Cache.GetAscending();
                            if (data.GetLength(0) > 0)
                            {
                                // The dictionary key is the subscription Guid, used both to
                                // address the receiver and inside the mapped data.
                                _tableDataReceiver.NewFundaData(fundaSubscription.Key,
                                    new MappedFundaData(fundaSubscription.Key, data));
                            }
                        }
                        else
                        {
                            var data = fundaSubscription.Value.Cache.GetDescending();
                            if (data.GetLength(0) > 0)
                            {
                                _tableDataReceiver.NewFundaData(fundaSubscription.Key,
                                    new MappedFundaData(fundaSubscription.Key, data));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same scheme as the funda pass: each trade subscription whose cache changed is marked
        /// sent, and its rows are pushed in the chosen order if there are any.
        /// </summary>
        private void PollTradesForTableDataReceiver()
        {
            // Collect all trade cache
            var tradeSubscriptions = _requestCollection.GetAllTradeSubscriptionsThatShouldBePolled();

            foreach (var tradeSubscription in tradeSubscriptions)
            {
                lock (tradeSubscription.Value.Cache.CacheLock)
                {
                    // Send only if new data is present
                    if (!tradeSubscription.Value.Cache.HasBeenPolled)
                    {
                        tradeSubscription.Value.Cache.HasBeenPolled = true;
                        // Map data by thes sort method set by user
                        if (tradeSubscription.Value.SortType == "ascending")
                        {
                            var data = tradeSubscription.Value.Cache.GetAscending();
                            // GetLength(0) is the row count of the two-dimensional result. With
                            // zero rows nothing is sent, but the cache stays marked as sent.
                            if (data.GetLength(0) > 0)
                            {
                                _tableDataReceiver.NewTradeData(tradeSubscription.Key,
                                    new MappedTradeData(tradeSubscription.Key, data));
                            }
                        }
                        else
                        {
                            var data = tradeSubscription.Value.Cache.GetDescending();
                            if (data.GetLength(0) > 0)
                            {
                                _tableDataReceiver.NewTradeData(tradeSubscription.Key,
                                    new MappedTradeData(tradeSubscription.Key, data));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same order as OHLC: map, then the pause check, then the null check. A null mapping
        /// result is logged as a warning as well as reported to the table.
        /// </summary>
        public void NewSpotData(IDataAccessLayer.Spot.SpotDataResult spotDataResult)
        {
            _logger.Debug("Mapping spot data for request " + spotDataResult.SubscriptionId);
            var mappedSpotData = _spotMapper.MapResult(spotDataResult);

            if (_isPaused)
            {
                _tableDataReceiver.MessageForRequest(spotDataResult.SubscriptionId, "Paused");
                return;
            }

            if (mappedSpotData == null)
            {
                _logger.Warning("Mapped spot data was null ");
                _tableDataReceiver.MessageForRequest(spotDataResult.SubscriptionId, "An error occured ");
                return;
            }

            _tableDataReceiver.NewSpotData(mappedSpotData.SubscriptionGuid, mappedSpotData, spotDataResult.LastReceivedDate);
        }

        /// <summary>
        /// Works like NewTradeData, but every element is inserted rather than tested for a status.
        /// FieldsAreUnknown chooses between one mapped row per element and one mapped row per field
        /// value.
        /// </summary>
        public void NewFundaData(FundaEntity fundaEntity, IDataAccessLayer.Funda.FundaDataResult fundaDataResult)
        {
            /* Run the task asynchronously since mapping data and updating the local cache
             *  might take some time and time is us.
             */
            Task.Factory.StartNew(
            () =>
            {
                // This method only adds or replaces cache rows; it never removes any.
                foreach (var fundaElement in fundaDataResult.Elements)
                {
                    if (!fundaEntity.FieldsAreUnknown)
                    {
                        var mappedFundaElement =
                            _fundaMapper.MapResult(fundaDataResult.SubscriptionId, fundaElement);
                        if (mappedFundaElement == null)
                        {
                            _tableDataReceiver.MessageForRequest(fundaDataResult.SubscriptionId,
                                "An error occured ");
                            // continue skips the HasBeenPolled reset below, so a failed element on
                            // its own doesn't mark the cache changed.
                            continue;
                        }
                        else
                        {
                            lock (fundaEntity.Cache.CacheLock)
                            {
                                // Fundamental can be or not a time series, so dates might be null;
                                // an element without a date is kept by its as-of date
                                fundaEntity.Cache.AddOrUpdate(
                                    fundaElement.AsOfDate,
                                    fundaElement.Date ?? fundaElement.AsOfDate,
                                    fundaElement.Date ?? fundaElement.AsOfDate,
                                    mappedFundaElement);
                            }
                        }
                    }
                    else
                    {
                        // Unknown fields request a individual field and store them like this
                        foreach (FieldValue fundaValue in fundaElement.FundaValues)
                        {
                            // Each FieldValue becomes its own mapped row, stored with that value's
                            // TimeFrom and TimeTo. A failure for one field is reported, and the
                            // other fields still go in.
                            var mappedFundaElement =
                                _fundaMapper.MapResultForSpecificField(fundaDataResult.SubscriptionId,
                                    fundaElement,
                                    fundaValue);
                            if (mappedFundaElement == null)
                            {
                                _tableDataReceiver.MessageForRequest(fundaDataResult.SubscriptionId,
                                    "An error occured ");
                            }
                            else
                            {
                                lock (fundaEntity.Cache.CacheLock)
                                {
                                    // Fundamental can be or not a time series, so dates might be null
                                    fundaEntity.Cache.AddOrUpdate(
                                        fundaElement.AsOfDate,
                                        fundaValue.TimeFrom,
                                        fundaValue.TimeTo,
                                        mappedFundaElement);
                                }
                            }
                        }
                    }
                    // Cleared after each element's rows are applied, so the next timer pass
                    // resends the cache.
                    fundaEntity.Cache.HasBeenPolled = false;
                };
            }).ContinueWith( // This will be part of the task, but execute after task has completed      
                task =>
                {
                    // As on the trade path, rows applied before a failure stay in the cache, and
                    // LastReceivedDate is left unchanged.
                    if (task.IsFaulted)
                    {
                        _logger.Exception("Mapping funda data failed for subscription " + fundaDataResult.SubscriptionId, task.Exception);
                        _tableDataReceiver.MessageForRequest(fundaDataResult.SubscriptionId, "An error occured ");
                        return;
                    }

                    // If pause option is turned on, no new data should be sent.
                    if (_isPaused)
                    {
                        _tableDataReceiver.MessageForRequest(
                            fundaDataResult.SubscriptionId, "Paused");
                    }
                    else
                    {
                        // With polling off, the whole cache is pushed after every batch, under the
                        // cache lock, so no batch is read half-applied.
                        if (_pollInterval == 0)
                        {
                            lock (fundaEntity.Cache.CacheLock)
                            {
                                MappedFundaData mappedFundaData;
                                if (fundaEntity.SortType == "ascending")
                                {
                                    mappedFundaData = new MappedFundaData(
                                        fundaDataResult.SubscriptionId,
                                        fundaEntity.Cache.GetAscending());
                                }
                                else
                                {
                                    mappedFundaData = new MappedFundaData(
                                        fundaDataResult.SubscriptionId,
                                        fundaEntity.Cache.GetDescending());
                                }

                                // As with trades, only a null Data array stops the push here.
                                if (mappedFundaData.Data != null)
                                {
                                    _tableDataReceiver.NewFundaData(
                                        fundaEntity.SubscriptionGuid, mappedFundaData);
                                }
                                else
                                {
                                    _logger.Warning("No data in funda cache for subscription " + fundaDataResult.SubscriptionId + ". Will not be sent to table data receiver");
                                }
                            }
                        }
                    }

                    // LastReceivedDate only moves forward, the same way as the trade
                    // LastModifiedTime. It is the entity field that
                    // RequestCollection.IsFundaSeriesComplete compares with DateTo.
                    if (fundaDataResult.LastReceivedDate != null)
                    {
                        if (fundaEntity.LastReceivedDate == null ||
                            fundaDataResult.LastReceivedDate.Value >
                            fundaEntity.LastReceivedDate.Value)
                        {
                            fundaEntity.LastReceivedDate =
                                fundaDataResult.LastReceivedDate.Value;
                        }
                    }
                });
        }

        /// <summary>
        /// Unlike OHLC, spot, trade and funda data, forecast data is forwarded without a pause
        /// check.
        /// </summary>
        public void NewForecastData(FundaDataResult forecastDataResult)
        {
            _logger.Debug("Mapping forecast data for request " + forecastDataResult.SubscriptionId);
            var mappedForecastData = _forecastMapper.MapResult(forecastDataResult);
            _tableDataReceiver.NewForecastData(mappedForecastData.SubscriptinGuid, mappedForecastData, forecastDataResult.LastReceivedDate);
        }

        /// <summary>
        /// The remove result is mapped and forwarded as it is; the receiver gets only the mapped
        /// remove data.
        /// </summary>
        public void RemoveForecast(ForecastRemoveResult forecastDataResult)
        {
            _logger.Debug("Mapping RemoveForecast data for request " + forecastDataResult.SubscriptionGuid);
            var mappedRemoveData = _forecastMapper.MapRemoveResult(forecastDataResult);
            _tableDataReceiver.RemoveForecastData(mappedRemoveData);
        }

        /// <summary>
        /// The consumer queue count, passed in by SignalrConsumerStatusReceiver, goes to the status
        /// receiver rather than to the tables.
        /// </summary>
        public void MessageForRequestOverView(int queueCount)
        {
            _signalrStatusDataReceiver.NewSignalrQueueCountStatus(queueCount);
        }

        /// <summary>
        /// Quote results are neither cached nor checked against the pause flag. An empty batch
        /// isn't mapped; the request just gets a "Last update" message with the local time.
        /// </summary>
        public void QuoteDataReceived(IDataAccessLayer.Quote.QuoteDataResult quoteDataResult)
        {
            if (quoteDataResult.Elements.Count == 0)
            {
                _logger.Info("No elements received for request " + quoteDataResult.RequestId);
                _tableDataReceiver.MessageForRequest(quoteDataResult.RequestId, "Last update: " + DateTime.Now.ToString());
                return;
            }

            _logger.Debug("Mapping quote data for request " + quoteDataResult.RequestId);
            var mappedTables = _quoteMapper.MapResultToTables(quoteDataResult.RequestId, quoteDataResult.Elements);
            _logger.Debug("Done mapping quote data for request " + quoteDataResult.RequestId);

            // A null mapping result ends the call with only a debug log, and the table gets no
            // message.
            if (mappedTables == null)
            {
                _logger.Debug("Mapped table was null. Returning.");
                return;
            }

            // The mapper can split one result into several tables, and each is forwarded
            // separately.
            foreach (var table in mappedTables)
            {
                _tableDataReceiver.NewQuoteData(table);
            }
        }

        public void MessageForRequest(Guid subscriptionGuid, string message)
        {
            _tableDataReceiver.MessageForRequest(subscriptionGuid, message);
        }

        /// <summary>
        /// A failure of one request goes only to that subscription, as fixed text followed by the
        /// exception message.
        /// </summary>
        public void Error(SignalrRequestError error)
        {
            _tableDataReceiver.MessageForRequest(error.SubscriptionGuid, "An error occured: " + error.Exception.Message);
        }

        /// <summary>
        /// A connection-level failure is sent to every request at once.
        /// </summary>
        public void Error(IDataAccessLayer.SignalrConnectionError error)
        {
            _tableDataReceiver.MessageForAllRequest("An error occured: " + error.Exception.Message);
        }

        public void ReconnectedToServer()
        {
            _tableDataReceiver.ReconnectedToServer();
        }

        /// <summary>
        /// Stops the timer as well, so no cache is polled while paused, while incoming batches keep
        /// filling the caches.
        /// </summary>
        public void Pause()
        {
            _isPaused = true;
            _pollQueueTimer.Stop();
        }

        /// <summary>
        /// Restarts the timer only if polling was enabled at construction. Caches changed while
        /// paused are still marked unsent, so the first tick after Resume sends them; with polling
        /// off, nothing is sent until the next batch.
        /// </summary>
        public void Resume()
        {

            _isPaused = false;
            if (_pollInterval > 0)
            {
                _pollQueueTimer.Start();
            }
        }
    }
}
