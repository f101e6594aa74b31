// ReSharper disable once CheckNamespace
namespace SOLRIMEX.DataAccessLayer.Push
{
    /// <exclude />
    public enum SignalRConsumerElementType
    {
        /// <exclude />
        Quote,

        /// <exclude />
        Ohlc,

        /// <exclude />
        Spot,

        /// <exclude />
        Trade,

        /// <exclude />
        Funda,

        /// <exclude />
        RemoveTrade,

        /// <exclude />
        Forecast,

        /// <exclude />
        RemoveForecast
    }
}
