using System;
using System.Collections.Generic;
using IDataAccessLayer.Metadata;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace IDataAccessLayer
{
    /// <summary>
    /// The contract catalogue; Error is null on success.
    /// </summary>
    public class MetadataResult
    {
        public List<MetadataElement> Elements { get; set; }
        public string Error { get; set; }
    }

    /// <summary>
    /// An error tied to one subscription.
    /// </summary>
    public class SignalrRequestError
    {
        public Guid SubscriptionGuid { get; }
        public Exception Exception { get; }

        public SignalrRequestError(Guid subscriptionGuid, Exception exception)
        {
            SubscriptionGuid = subscriptionGuid;
            Exception = exception;
        }
    }

    /// <summary>
    /// An error of the push connection itself.
    /// </summary>
    public class SignalrConnectionError
    {
        public Exception Exception { get; }

        public SignalrConnectionError(Exception exception)
        {
            Exception = exception;
        }
    }

    /// <exclude />
    public class LatestVersionNumber
    {
        [JsonConverter(typeof(VersionConverter))]
        public Version LatestVersion { get; set; }
    }

    /// <exclude />
    public class UnableToGetLatestVersionNumberException : Exception
    {
        public UnableToGetLatestVersionNumberException(string message, Exception innerException = null) : base(message, innerException)
        {
        }
    }
}
