/*
 * Receives one buffered element, with its id, as new data.
 */
namespace VelreVia.TableBuffer
{
    public interface ITableBufferOutputHandler
    {
        void NewData(int id, TableBufferElement bufferElement);
    }
}
