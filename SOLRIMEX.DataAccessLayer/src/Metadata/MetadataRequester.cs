/*
 * Serves five server catalogues through one memoizing helper. Each getter passes its field by
 * reference, a loader built on HttpRequester.Get with a parser and an error factory, and a
 * selector for the result's Error. All loads and ClearCache run under one lock, so concurrent
 * callers wait for a load in progress. A catalogue is fetched again only while its field is null.
 */
using System;
using IDataAccessLayer;
using IDataAccessLayer.Metadata;
using JalnoTix.Interfaces;
using SOLRIMEX.DataAccessLayer.Push;
using SOLRIMEX.GlobalSettings;

namespace SOLRIMEX.DataAccessLayer.Metadata
{
    /// <summary>
    /// Loads each catalogue from the server once and keeps it until ClearCache; a catalogue that
    /// came back with an error is loaded again at the next call.
    /// </summary>
    public class MetadataRequester : HttpRequester, IRequestMetadata, ICacheMetadata
    {
        /// <summary>
        /// One lock covers all five fields, so loading one catalogue also holds up readers of the
        /// others.
        /// </summary>
        private readonly object _cacheLock = new object();
        private MetadataResult _metadata;
        private MetadataResult _metadataForExpiredSymbols;
        private SpotMetadataResult _spotMetadata;
        private FundaMetadataResult _fundaMetadata;
        private FundaPropertyResult _fundaProperties;

        public event EventHandler LoadingMetadataStarted;

        public MetadataRequester(IGlobalSOLRIMEXSettings globalSOLRIMEXSettings, ISignalRConnectionHolder signalRConnectionHolder, IJalnoTix jalnoTix)
            : base(globalSOLRIMEXSettings, signalRConnectionHolder, jalnoTix)
        {
        }

        private T Cached<T>(ref T cache, Func<T> load, Func<T, string> error) where T : class
        {
            lock (_cacheLock)
            {
                // Only a successful result is stored. One with Error set is returned to this
                // caller but leaves the field null, so the next call fetches again.
                if (cache == null)
                {
                    // Raised only when a fetch is about to happen, and while the lock is held.
                    LoadingMetadataStarted?.Invoke(this, EventArgs.Empty);
                    var result = load();
                    if (error(result) == null)
                    {
                        cache = result;
                    }
                    return result;
                }
                return cache;
            }
        }

        public MetadataResult GetMetadata()
        {
            return Cached(ref _metadata, () => Get(JsonParser.ParseJsonToMetdataElement, message => new MetadataResult { Error = message }, "api/metadata"), r => r.Error);
        }

        public MetadataResult GetMetadataForExpiredSymbols()
        {
            return Cached(ref _metadataForExpiredSymbols, () => Get(JsonParser.ParseJsonToMetdataElement, message => new MetadataResult { Error = message }, "api/metadata/expired"), r => r.Error);
        }

        public SpotMetadataResult GetSpotMetadata()
        {
            // The spot parser returns a bare list, so it is wrapped in a result here; Error stays
            // null on success.
            return Cached(ref _spotMetadata, () => Get(json => new SpotMetadataResult { Elements = JsonParser.ParseJsonToSpotMetdataElement(json) }, message => new SpotMetadataResult { Error = message }, "api/metadata/spot"), r => r.Error);
        }

        public FundaMetadataResult GetFundaMetadata()
        {
            return Cached(ref _fundaMetadata, () => Get(JsonParser.ParseJsonToFundaMetadataResult, message => new FundaMetadataResult { Error = message }, "api/metadata/funda"), r => r.Error);
        }

        public FundaPropertyResult GetFundaProperties()
        {
            return Cached(ref _fundaProperties, () => Get(JsonParser.ParseJsonToFundaPropertiesResult, message => new FundaPropertyResult { Error = message }, "api/metadata/fundaproperties"), r => r.Error);
        }

        public void ClearCache()
        {
            // Taking the lock means a load already in progress finishes storing before the reset,
            // so its result does not survive the clear.
            lock (_cacheLock)
            {
                _metadata = null;
                _metadataForExpiredSymbols = null;
                _spotMetadata = null;
                _fundaMetadata = null;
                _fundaProperties = null;
            }
        }
    }
}
