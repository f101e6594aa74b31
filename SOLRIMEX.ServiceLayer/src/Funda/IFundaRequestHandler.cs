/*
 * Contract for managing funda and forecast subscriptions. Subscribe is overloaded by entity type;
 * funda subscriptions can be updated and cancelled, while forecast subscriptions can only be
 * cancelled.
 */
using IDataAccessLayer.Funda;
using System;
using SOLRIMEX.ServiceLayer.Forecast;

namespace SOLRIMEX.ServiceLayer.Funda
{
    public interface IFundaRequestHandler
    {
        void Subscribe(FundaEntity fundaEntity);
        void CancelFundaSubscription(Guid subscriptionGuid);
        void CancelForecastSubscription(Guid subscriptionGuid);
        void UpdateFundaSubscription(FundaEntity fundaRequestParameters);
        void Subscribe(ForecastEntity dataEntity);
    }
}
