/*
 * Starts a data entity's subscription, cancels one by entity type and Guid, and updates spot
 * subscriptions.
 */
using System;
using SOLRIMEX.ServiceLayer;
using SOLRIMEX.ServiceLayer.Spot;

namespace VelreVia
{
    public interface IServiceComunicator
    {
        void Subscribe(DataEntity dataEntity);
        void CancelSubscription(string entityType, Guid subscriptionGuid);
        void UpdateSpotSubscription(SpotEntity spotEntity);
    }
}
