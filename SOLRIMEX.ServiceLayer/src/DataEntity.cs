/*
 * Base for subscription entities, holding the subscription Guid fixed when the entity is created.
 */
using System;

namespace SOLRIMEX.ServiceLayer
{
    public abstract class DataEntity
    {

        public Guid SubscriptionGuid { get; private set; }

        protected DataEntity(Guid subscriptionGuid)
        {
            SubscriptionGuid = subscriptionGuid;
        }
    }
}
