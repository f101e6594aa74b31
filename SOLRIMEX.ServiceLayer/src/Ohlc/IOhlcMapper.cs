/*
 * Contract for turning a raw OHLC result into mapped OHLC data.
 */
using IDataAccessLayer.OHLC;

namespace SOLRIMEX.ServiceLayer.Ohlc
{
    public interface IOhlcMapper
    {
        MappedOhlcData MapResult(OhlcDataResult ohlcDataResult);
    }
}
