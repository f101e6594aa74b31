/*
 * Keeps the live OHLC, trade, spot, funda and forecast subscriptions in separate Guid-keyed
 * dictionaries, plus per-request mapping details. Each dictionary has its own lock object, taken
 * by each method that touches it, so work on one kind never waits on another. Adding replaces any
 * entity already stored under the Guid, and getters give null for an unknown Guid. Removing a
 * non-quote subscription drops its mapping details first and then the entity. The completeness
 * checks compare an entity's DateTo with its LastReceivedDate.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using SOLRIMEX.ServiceLayer.Trade;
using SOLRIMEX.ServiceLayer.Funda;
using SOLRIMEX.ServiceLayer.Spot;
using SOLRIMEX.ServiceLayer.Ohlc;
using SOLRIMEX.ServiceLayer.Forecast;

namespace SOLRIMEX.ServiceLayer
{
    /// <summary>
    /// The request collection responsible for keeping track of all subscriptions
    /// </summary>
    public class RequestCollection : IRequestCollection
    {
        /// <summary>
        /// Mapping details per request, set through SetMappingDetails; a quote subscription has
        /// nothing else stored here.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, MappingDetails> _subscriptionsMappingDetails = new ConcurrentDictionary<Guid, MappingDetails>();
        private readonly ConcurrentDictionary<Guid, OhlcEntity> _ohlcSubscriptions = new ConcurrentDictionary<Guid, OhlcEntity>();
        /// <summary>
        /// Also read by the dispatcher's poll timer through
        /// GetAllTradeSubscriptionsThatShouldBePolled, which hands out this dictionary itself.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, TradeEntity> _tradeSubscriptions = new ConcurrentDictionary<Guid, TradeEntity>();
        private readonly ConcurrentDictionary<Guid, SpotEntity> _spotSubscriptions = new ConcurrentDictionary<Guid, SpotEntity>();
        private readonly ConcurrentDictionary<Guid, FundaEntity> _fundaSubscriptions = new ConcurrentDictionary<Guid, FundaEntity>();
        private readonly ConcurrentDictionary<Guid, ForecastEntity> _forecastSubscriptions = new ConcurrentDictionary<Guid, ForecastEntity>();

        /// <summary>
        /// One lock per dictionary. Each is held around a ContainsKey test and the read or write
        /// that follows, so the test can't go stale before the next step.
        /// </summary>
        private readonly object _spotSubscriptionLock;
        private readonly object _fundaSubscriptionLock;
        private readonly object _forecastSubscriptionLock;
        private readonly object _ohlcSubscriptionLock;
        private readonly object _tradeSubscriptionLock;
        private readonly object _subscriptionLock;
        
        /// <summary>
        /// Intance Constructor
        /// </summary>
        public RequestCollection()
        {
            _spotSubscriptionLock = new object();
            _fundaSubscriptionLock = new object();
            _forecastSubscriptionLock = new object();
            _ohlcSubscriptionLock = new object();
            _tradeSubscriptionLock = new object();
            _subscriptionLock = new object();
        }

        /// <summary>
        /// Add or update OHLC Subscription
        /// </summary>
        /// <param name="requestId">The request Guid</param>
        /// <param name="ohlcRequestParameters">The request parameters of the OHLC request</param>
        public void AddOrUpdateOhlcSubscription(Guid requestId, OhlcEntity ohlcRequestParameters)
        {
            // Under the lock the test and the write act as one step, so the call is an upsert: an
            // existing entry is replaced by the new entity object, not merged with it.
            lock (_ohlcSubscriptionLock)
            {
                if (_ohlcSubscriptions.ContainsKey(requestId))
                    _ohlcSubscriptions[requestId] = ohlcRequestParameters;
                else
                    _ohlcSubscriptions.TryAdd(requestId, ohlcRequestParameters);
            }
        }

        public ForecastEntity GetForecastRequest(Guid requestId)
        {
            lock (_forecastSubscriptionLock)
            {
                // Removals take the same lock, so no removal can land between ContainsKey and the
                // indexer read, which would throw KeyNotFoundException.
                if (_forecastSubscriptions.ContainsKey(requestId))
                    return _forecastSubscriptions[requestId];
            }

            return null;
        }

        /// <summary>
        /// Returns the stored entity object itself, so fields changed on it, such as
        /// LastReceivedDate, are what IsFundaSeriesComplete later reads.
        /// </summary>
        public FundaEntity GetFundaEntity(Guid requestId)
        {
            lock (_fundaSubscriptionLock)
            {
                if (_fundaSubscriptions.ContainsKey(requestId))
                    return _fundaSubscriptions[requestId];
            }

            return null;
        }

        public TradeEntity GetTradeRequest(Guid requestId)
        {
            lock (_tradeSubscriptionLock)
            {
                if (_tradeSubscriptions.ContainsKey(requestId))
                {
                    return _tradeSubscriptions[requestId];
                }
            }

            return null;
        }


        public SpotEntity GetSpotRequest(Guid requestId)
        {
            lock (_spotSubscriptionLock)
            {
                if (_spotSubscriptions.ContainsKey(requestId))
                    return _spotSubscriptions[requestId];
            }

            return null;
        }


        public OhlcEntity GetOhlcRequest(Guid requestId)
        {
            lock (_ohlcSubscriptionLock)
            {
                if (_ohlcSubscriptions.ContainsKey(requestId))
                    return _ohlcSubscriptions[requestId];
            }

            return null;
        }

        /// <summary>
        /// Returns the stored dictionary rather than a copy. The caller's enumeration can run
        /// alongside adds and removes, which ConcurrentDictionary enumeration allows without
        /// throwing. Every trade subscription is included; the caller's HasBeenPolled test picks
        /// the changed ones.
        /// </summary>
        public ConcurrentDictionary<Guid, TradeEntity> GetAllTradeSubscriptionsThatShouldBePolled()
        {
            lock (_tradeSubscriptionLock)
            {
                // returns all trade subscriptions
                return _tradeSubscriptions;
            }
        }

        /// <summary>
        /// Same as the trade variant: the live funda dictionary, with every funda subscription in
        /// it.
        /// </summary>
        public ConcurrentDictionary<Guid, FundaEntity> GetAllFundaSubscriptionsThatShouldBePolled()
        {
            lock (_fundaSubscriptionLock)
            {
                // returns all funda subscriptions
                return _fundaSubscriptions;
            }
        }

        public void AddOrUpdateTradeSubscription(Guid requestId, TradeEntity tradeRequestParameters)
        {
            lock (_tradeSubscriptionLock)
            {
                if (_tradeSubscriptions.ContainsKey(requestId))
                {
                    _tradeSubscriptions[requestId] = tradeRequestParameters;
                }
                else
                { 
                    _tradeSubscriptions.TryAdd(requestId, tradeRequestParameters);
                }
            }  
        }

        public void AddOrUpdateSpotSubscription(Guid requestId, SpotEntity spotEntity)
        {
            lock (_spotSubscriptionLock)
            {
                if (_spotSubscriptions.ContainsKey(requestId))
                    _spotSubscriptions[requestId] = spotEntity;
                else
                    _spotSubscriptions.TryAdd(requestId, spotEntity);
            }
        }

        public void AddOrUpdateFundaSubscription(Guid requestId, FundaEntity fundaEntity)
        {
            lock (_fundaSubscriptionLock)
            {
                if (_fundaSubscriptions.ContainsKey(requestId))
                    _fundaSubscriptions[requestId] = fundaEntity;
                else
                    _fundaSubscriptions.TryAdd(requestId, fundaEntity);
            }
        }

        public void AddOrUpdateForecastSubscription(Guid requestId, ForecastEntity forecastEntity)
        {
            lock (_forecastSubscriptionLock)
            {
                if (_forecastSubscriptions.ContainsKey(requestId))
                    _forecastSubscriptions[requestId] = forecastEntity;
                else
                    _forecastSubscriptions.TryAdd(requestId, forecastEntity);
            }
        }

        /// <summary>
        /// An upsert under the details lock, so a second call for the same Guid replaces the first
        /// details.
        /// </summary>
        public void SetMappingDetails(Guid requestId, MappingDetails mappingDetails)
        {
            lock (_subscriptionLock)
            {
                // Update current mapping details, if already existing 
                if (_subscriptionsMappingDetails.ContainsKey(requestId))
                {
                    _subscriptionsMappingDetails[requestId] = mappingDetails;
                }
                else
                {
                    // else create mapping details for request
                    _subscriptionsMappingDetails.TryAdd(requestId, mappingDetails);
                }
            }
        }

        /// <summary>
        /// An unknown Guid leaves everything unchanged, and the removed details are discarded.
        /// </summary>
        private void RemoveSubscriptionDetails(Guid requestId)
        {
            lock (_subscriptionLock)
            {
                // remove mapping and subscription details if existing
                if (_subscriptionsMappingDetails.ContainsKey(requestId))
                {
                    MappingDetails mappingDetails;
                    _subscriptionsMappingDetails.TryRemove(requestId, out mappingDetails);
                }
            }
        }

        /// <summary>
        /// Leaves every per-kind dictionary untouched.
        /// </summary>
        public void RemoveQuoteSubscription(Guid requestId)
        {
            // Only quote request have subscription and mapping details
            RemoveSubscriptionDetails(requestId);
        }

        /// <summary>
        /// Mapping details go first, then the entity, each under its own lock. Between the two
        /// steps the entity can still be found without its mapping details.
        /// </summary>
        public void RemoveTradeSubscription(Guid requestId)
        {
            // Remove mapping and subscription details
            RemoveSubscriptionDetails(requestId);
            lock (_tradeSubscriptionLock)
            {
                if (_tradeSubscriptions.ContainsKey(requestId))
                {
                    TradeEntity trade;
                    _tradeSubscriptions.TryRemove(requestId, out trade);
                }
            }
        }

        public void RemoveFundaSubscription(Guid requestId)
        {
            // Remove mapping and subscription details
            RemoveSubscriptionDetails(requestId);
            lock (_fundaSubscriptionLock)
            {
                if (_fundaSubscriptions.ContainsKey(requestId))
                {
                    FundaEntity fundaEntity;
                    _fundaSubscriptions.TryRemove(requestId, out fundaEntity);
                }
            }
        }

        public void RemoveForecastSubscription(Guid requestId)
        {
            // Remove mapping and subscription details
            RemoveSubscriptionDetails(requestId);
            lock (_forecastSubscriptionLock)
            {
                if (_forecastSubscriptions.ContainsKey(requestId))
                {
                    ForecastEntity forecastEntity;
                    _forecastSubscriptions.TryRemove(requestId, out forecastEntity);
                }
            }
        }

        public void RemoveOhlcSubscription(Guid requestId)
        {
            // Remove mapping and subscription details
            RemoveSubscriptionDetails(requestId);
            lock (_ohlcSubscriptionLock)
            {
                if (_ohlcSubscriptions.ContainsKey(requestId))
                {
                    OhlcEntity ohlcEntity;
                    _ohlcSubscriptions.TryRemove(requestId, out ohlcEntity);
                }
            }
        }

        public void RemoveSpotSubscription(Guid requestId)
        {
            // Remove mapping and subscription details
            RemoveSubscriptionDetails(requestId);
            // Remove spot Subscription
            lock (_spotSubscriptionLock)
            {
                if (_spotSubscriptions.ContainsKey(requestId))
                {
                    SpotEntity spotSubscription;
                    _spotSubscriptions.TryRemove(requestId, out spotSubscription);
                }
            }
        }

        public MappingDetails GetRequestMappingDetails(Guid requestId)
        {
            lock (_subscriptionLock)
            {
                return _subscriptionsMappingDetails.ContainsKey(requestId)
                    ? _subscriptionsMappingDetails[requestId]
                    : null;
            }
        }

        /// <summary>
        /// Complete only when both DateTo and LastReceivedDate are set and the last received point
        /// has reached DateTo. With DateTo at 12:00, a LastReceivedDate of 12:00 or later gives
        /// true and 11:59 gives false, and a null DateTo never completes.
        /// </summary>
        public bool IsOhlcSeriesComplete(Guid requestId)
        {
            lock (_ohlcSubscriptionLock)
            {
                if (_ohlcSubscriptions.ContainsKey(requestId))
                {
                    var ohlcSub = _ohlcSubscriptions[requestId];
                    return ohlcSub.DateTo != null &&
                           ohlcSub.LastReceivedDate != null &&
                           ohlcSub.DateTo <= ohlcSub.LastReceivedDate;
                }
                // An unknown Guid, for example one already removed, is reported as complete.
                return true;
            }
        }

        /// <summary>
        /// Same rule as the OHLC check, applied to the spot entity.
        /// </summary>
        public bool IsSpotSeriesComplete(Guid requestId)
        {
            lock (_spotSubscriptionLock)
            {
                if (_spotSubscriptions.ContainsKey(requestId))
                {
                    var spotSub = _spotSubscriptions[requestId];
                    return spotSub.DateTo != null &&
                           spotSub.LastReceivedDate != null &&
                           spotSub.DateTo <= spotSub.LastReceivedDate;
                }
                return true;
            }
        }

        /// <summary>
        /// Same rule; for funda, LastReceivedDate is the field the dispatcher only moves forward
        /// after each batch.
        /// </summary>
        public bool IsFundaSeriesComplete(Guid requestId)
        {
            lock (_fundaSubscriptionLock)
            {
                if (_fundaSubscriptions.ContainsKey(requestId))
                {
                    var fundaSub = _fundaSubscriptions[requestId];
                    return fundaSub.DateTo != null &&
                           fundaSub.LastReceivedDate != null &&
                           fundaSub.DateTo <= fundaSub.LastReceivedDate;
                }
                return true;
            }
        }

        public bool IstradeSeriesComplete(Guid requestId)
        {
            return false;
        }
    }
}
