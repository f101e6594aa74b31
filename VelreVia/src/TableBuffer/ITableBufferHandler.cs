/*
 * Declares per-request table buffers. Optional symbol and field counts set their size, quote and
 * forecast rows feed in, forecast rows are removed by date in a column, and buffering can be
 * paused.
 */
namespace VelreVia.TableBuffer
{
    public interface ITableBufferHandler
    {
        void SetBufferSize(int requestId, int? numberOfSymbols, int? numberOfFields);
        void NewQuoteFeed(int requestId, int rowNumber, object[,] rowData);
        void RemoveBuffer(int requestId);
        void NewForecastFeed(int requestId, int rowNumber, object[,] data);
        void RemoveForecast(int requestId, int dateDolumnNumber, string dateToSearchFor);
        void Pause(bool pressed);
    }
}
