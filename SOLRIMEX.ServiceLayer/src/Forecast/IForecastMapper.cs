/*
 * Contract for turning raw forecast results and forecast removal results into the shapes the table
 * side consumes.
 */
using IDataAccessLayer.Funda;

namespace SOLRIMEX.ServiceLayer.Forecast
{
    public interface IForecastMapper
    {
        MappedForecastData MapResult(FundaDataResult fundaDataResult);
        RemovedForecastData MapRemoveResult(ForecastRemoveResult forecastDataResult);
    }
}
