/*
 * Contract for turning a raw spot result into mapped spot data.
 */
using IDataAccessLayer.Spot;

namespace SOLRIMEX.ServiceLayer.Spot
{
    public interface ISpotMapper
    {
        MappedSpotData MapResult(SpotDataResult spotDataResult);
    }
}
