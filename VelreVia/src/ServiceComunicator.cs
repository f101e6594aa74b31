/*
 * Forwards subscription calls to an injected table-data requester: subscribing a data entity,
 * cancelling by entity type and subscription GUID, and updating a spot subscription. Cancelling
 * also writes an info log line that contains the GUID.
 */
using SOLRIMEX.ServiceLayer;
using SOLRIMEX.ServiceLayer.Spot;
using SOLRIMEX.ServiceLayer.Annotations;
using JalnoTix.Interfaces;
using System;

namespace VelreVia
{
    [UsedImplicitly]
    public class ServiceComunicator : IServiceComunicator
    {
        /// <summary>
        /// Static, so Subscribe calls are serialized across every instance of this class; the
        /// cancel and spot-update calls do not take this lock.
        /// </summary>
        private static readonly object SubscribeLock = new object();
        private readonly IRequestTableData _tableDataRequester;
        private readonly IJalnoTix _jalnoTix;

        public ServiceComunicator(IRequestTableData requestTableData, IJalnoTix jalnoTix)
        {
            _jalnoTix = jalnoTix;
            _tableDataRequester = requestTableData;
        }

        public void Subscribe(DataEntity dataEntity)
        {
            lock (SubscribeLock)
            {
                _tableDataRequester.Subscribe(dataEntity);
            }
        }

        public void CancelSubscription(string entityType, Guid subscriptionGuid)
        {
            _jalnoTix.Info("XLL: Canceling subscription for SubscriptionGuid " + subscriptionGuid.ToString());
            _tableDataRequester.CancelSubscription(entityType, subscriptionGuid);
        }

        public void UpdateSpotSubscription(SpotEntity spotEntity)
        {
            _tableDataRequester.UpdateSpotSubscription(spotEntity);
        }
    }
}
