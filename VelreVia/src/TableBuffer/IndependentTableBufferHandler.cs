using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using JalnoTix.Interfaces;

namespace VelreVia.TableBuffer
{
    /// <summary>
    /// Collects quote and forecast rows per request under one lock. A timer sends modified buffers
    /// to the output handler every 500 ms.
    /// </summary>
    public class IndependentTableBufferHandler : ITableBufferHandler
    {
        private readonly ITableBufferOutputHandler _tableBufferOutputHandler;
        private readonly IJalnoTix _jalnoTix;
        private readonly ITortatiaTracer _tortatiaTracer;
        private readonly IObservableTextHandler _observableTextHandler;

        private readonly Dictionary<int, TableBufferElement> _feedBufferforRequests;
        private readonly object _feedBufferLock;
        private readonly Timer _timer;
        private bool _paused;

        public IndependentTableBufferHandler(
            ITableBufferOutputHandler tableBufferOutputHandler, 
            IJalnoTix jalnoTix, 
            ITortatiaTracer tortatiaTracer, 
            IObservableTextHandler observableTextHandler)
        {
            _tableBufferOutputHandler = tableBufferOutputHandler;
            _jalnoTix = jalnoTix;
            _tortatiaTracer = tortatiaTracer;
            _observableTextHandler = observableTextHandler;

            _feedBufferforRequests = new Dictionary<int, TableBufferElement>();
            _feedBufferLock = new object();
            _timer = new Timer();
            _timer.Elapsed += TimerOnElapsed;
            _timer.Interval = 500;
            _timer.Start();
        }

        public void SetBufferSize(int requestId, int? numberOfSymbols, int? numberOfFields)
        {
            // A null size keeps that size of the request's buffer. A buffer is only created when
            // both sizes are known. Otherwise the request gets no buffer, and its feeds will be
            // logged as unknown.
            lock (_feedBufferLock)
            {
                if (_feedBufferforRequests.TryGetValue(requestId, out var oldElement))
                {
                    numberOfSymbols = numberOfSymbols ?? oldElement.Data.GetLength(0);
                    numberOfFields = numberOfFields ?? oldElement.Data.GetLength(1);
                }
            }
            if (numberOfSymbols == null || numberOfFields == null)
            {
                return;
            }
            lock (_feedBufferLock)
            {
                var newElement = new TableBufferElement(numberOfSymbols.Value, numberOfFields.Value);
                if (_feedBufferforRequests.ContainsKey(requestId))
                {
                    // Calling this again for the same request replaces the buffer, which drops
                    // rows already held in it.
                    _feedBufferforRequests[requestId] = newElement;
                } else {
                    _feedBufferforRequests.Add(requestId, newElement);
                }
            }
        }

        public void NewQuoteFeed(int requestId, int rowNumber, object[,] rowData)
        {
            _jalnoTix.Debug("XLL: NewQuoteFeed for requestId " + requestId + ". Waiting for lock");
            lock (_feedBufferLock)
            {
                _jalnoTix.Debug("XLL: Quote: Updating row in buffer and mark changed cells as modified");
                try
                {
                    // A feed can arrive after RemoveBuffer has dropped the request. It is logged
                    // and discarded, and no new buffer is made for it.
                    if (_feedBufferforRequests.ContainsKey(requestId))
                    {
                        //set data in buffer
                        _feedBufferforRequests[requestId].ElementType = BufferElementType.Quote;
                        _feedBufferforRequests[requestId].UpdateRows(rowData, rowNumber);
                    }
                    else
                    {
                        //This means that the request has been removed when we receive a feed. Should be a very rare occurance, but due to network latency.
                        _jalnoTix.Warning("XLL: New quote feed on request that no longer exist: Request Id " + requestId);
                    }
                } catch(Exception e)
                {
                    _jalnoTix.Exception(e);
                    _observableTextHandler.Set(requestId, "Problems inserting quote data. Please refresh formula.");
                }
            }
        }

        public void NewForecastFeed(int requestId, int rowNumber, object[,] data)
        {
            lock (_feedBufferLock)
            {
                _jalnoTix.Debug("XLL: Forecast: Updating row in buffer and mark changed cells as modified");
                try
                {
                    if (_feedBufferforRequests.ContainsKey(requestId))
                    {
                        //set data in buffer
                        _feedBufferforRequests[requestId].ElementType = BufferElementType.Forecast;
                        _feedBufferforRequests[requestId].UpdateRows(data, rowNumber);

                    }
                    else
                    {
                        //This means that the request has been removed when we receive a feed. Should be a very rare occurance, but due to network latency.
                        _jalnoTix.Warning("XLL: New forecast feed on request that no longer exist: Request Id " + requestId);
                    }
                } catch(Exception e)
                {
                    _jalnoTix.Exception(e);
                    _observableTextHandler.Set(requestId, "Problems inserting forecast data. Please refresh formula.");
                }
            }
        }

        public void RemoveForecast(int requestId, int dateDolumnNumber, String dateToSearchFor)
        {
            lock (_feedBufferLock)
            {
                _jalnoTix.Debug("XLL: RemoveForecast: Removing Forecast and rearranging buffer");
                try
                {
                    if (_feedBufferforRequests.ContainsKey(requestId))
                    {
                        //Find row to remove
                        int rowToRemove = _feedBufferforRequests[requestId].GetRowNumberWhereColumMatchValue(dateDolumnNumber, dateToSearchFor);

                        _feedBufferforRequests[requestId].RemoveDataRearrange(rowToRemove);

                    }
                    else
                    {
                        //This means that the request has been removed when we receive a feed. Should be a very rare occurance, but due to network latency.
                        _jalnoTix.Warning("XLL: RemoveForecast feed on request that no longer exist: Request Id " + requestId);
                    }
                } catch(Exception e)
                {
                    _jalnoTix.Exception(e);
                    _observableTextHandler.Set(requestId, "Problems inserting removing forecast. Please refresh formula.");
                }
            }
        }

        public void RemoveBuffer(int requestId)
        {
            lock (_feedBufferLock)
            {
                _feedBufferforRequests.Remove(requestId);
            }
        }


        /// <summary>
        /// Runs on a thread-pool thread. The timer is stopped while it works, so a slow push cannot
        /// overlap the next tick, and the finally block restarts it unless Pause stopped it.
        /// </summary>
        private void TimerOnElapsed(object sender, ElapsedEventArgs elapsedEventArgs)
        {
            // Checked without the lock to skip empty ticks cheaply. This read can race with a
            // concurrent Add or Remove.
            if (!_feedBufferforRequests.Any())
            {
                return;
            }
            _timer.Stop();
            try
            {
                //Take a look at which rows has been updated and notify excel
                lock (_feedBufferLock)
                {
                    foreach (KeyValuePair<int, TableBufferElement> keyValuePair in _feedBufferforRequests)
                    {
                        var requestId = keyValuePair.Key;
                        var tableBufferElement = keyValuePair.Value;
                        if (tableBufferElement.Modified)
                        {
                            // NewData is called while the lock is held, so feeds wait until the
                            // push has finished.
                            _tableBufferOutputHandler.NewData(requestId, tableBufferElement);
                        }
                    }
                }
            }catch(Exception e)
            {
                _jalnoTix.Exception(e);
            } finally
            {
                lock (_timer)
                {
                    if (!_paused) _timer.Start();
                }
            }
        }

        /// <summary>
        /// While paused no data is pushed, but feeds still fill the buffers. Unpausing sends the
        /// rows that built up in the meantime.
        /// </summary>
        public void Pause(bool pressed)
        {
            lock (_timer)
            {
                _paused = pressed;
                if (pressed)
                {
                    _timer.Stop();
                }
                else
                {
                    _timer.Start();
                }
            }
        }
    }
}
