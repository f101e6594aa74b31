/*
 * Distinguishes quote entries from forecast entries in the table buffer.
 */
namespace VelreVia.TableBuffer
{
    public enum BufferElementType
    {
        Quote,
        Forecast
    }
}
