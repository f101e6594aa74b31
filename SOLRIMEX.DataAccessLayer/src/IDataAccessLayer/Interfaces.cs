using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using IDataAccessLayer.Metadata;
using ZalriTia;

namespace IDataAccessLayer
{
    /// <summary>
    /// The add-in side of the login: asks for credentials and shows request status.
    /// </summary>
    public interface IRequestCredentials
    {
        void AskForCredentials(string reasonForRequest);
        void ServerAskedClientToDisconnect();
        event EventHandler<CredentialsInput> CredentialsEntered;
        void LoginSucceeded();
        void RequestStatus(Guid subscriptionGuid, string statusMessage);
    }

    /// <summary>
    /// The catalogues the picker and the mappers read.
    /// </summary>
    public interface IRequestMetadata
    {
        event EventHandler LoadingMetadataStarted;
        MetadataResult GetMetadata();
        MetadataResult GetMetadataForExpiredSymbols();
        SpotMetadataResult GetSpotMetadata();
        FundaMetadataResult GetFundaMetadata();
        FundaPropertyResult GetFundaProperties();
    }

    /// <summary>
    /// The service layer's entry into the data access layer; the data comes back through the
    /// receivers.
    /// </summary>
    public interface IRequestTortatiaData
    {
        void SubscribeQuotes(Guid subscriptionGuid, List<string> symbols, List<string> fields, MetadataResult metadata);
        void UnsubscribeQuotes(Guid subscriptionGuid);
        void SubscribeOhlc(Guid subscriptionGuid, string symbol, List<string> fields, DateTime from, DateTime? to, string sortType, string missingValueModel, string glueRelative);
        void UnsubscribeOhlc(Guid subscriptionGuid);
        void SubscribeSpot(Guid subscriptionGuid, string spotName, List<string> fields, DateTime from, DateTime? to, string denomination, string sortType);
        void UnsubscribeSpot(Guid subscriptionGuid);
        /// <summary>
        /// from is a date or a trade count such as "T100".
        /// </summary>
        void SubscribeTrade(Guid subscriptionGuid, string symbol, List<string> fields, object from, DateTime? lastModifiedTime, DateTime? to, string sortType);
        void UnsubscribeTrade(Guid subscriptionGuid);
        void SubscribeFunda(Guid subscriptionGuid, string symbol, List<string> fields, DateTime from, DateTime? to, DateTime? lastReceivedDate, string sortType);
        void UnsubscribeFunda(Guid subscriptionGuid);
        void SubscribeForecast(Guid subscriptionGuid, string symbol, List<string> fields, int forecastLength, string sortType);
        void UnsubscribeForecast(Guid subscriptionGuid);
    }

    /// <summary>
    /// Connection-level events of the push connection.
    /// </summary>
    public interface IReceivePushData
    {
        void DisconnectedFromHub();
        void Error(SignalrRequestError error);
        void Error(SignalrConnectionError error);
        void Reconnected();
    }

    /// <exclude />
    public interface ISignalrConsumerStatusReceiver
    {
        void SignalrConsumerQueueCountStatusReceived(int queueCount);
    }

    /// <exclude />
    public interface IManualLogin
    {
        void ShowLoginWindow();
    }

    /// <summary>
    /// What the add-in knows about the machine it runs on.
    /// </summary>
    public interface IClientData
    {
        string SolrimexVersion { get; set; }
        string OS { get; set; }
        bool Is64bit { get; set; }
        string ExcelVersion { get; set; }
    }

    /// <summary>
    /// The signed-in user's roles, e.g. "admin".
    /// </summary>
    public interface IGetRoles
    {
        Task<List<string>> GetRoles();
    }

    /// <summary>
    /// Throws UnableToGetLatestVersionNumberException when the latest version can't be told.
    /// </summary>
    public interface IVersionChecker
    {
        Task<LatestVersionNumber> GetLatestAvailableVersionNumber();
    }
}
