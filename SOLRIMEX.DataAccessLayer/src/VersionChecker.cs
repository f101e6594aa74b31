/*
 * Asks the server's api/version endpoint for the newest version and deserializes the body with
 * Json.NET. Any failure in fetching or parsing is rethrown as
 * UnableToGetLatestVersionNumberException, carrying the innermost exception's message. A reply
 * that gives no LatestVersion throws the same type, so a returned value always has LatestVersion
 * set.
 */
using System;
using System.Threading.Tasks;
using IDataAccessLayer;
using JalnoTix.Interfaces;
using Newtonsoft.Json;
using SOLRIMEX.DataAccessLayer.Push;
using SOLRIMEX.GlobalSettings;

namespace SOLRIMEX.DataAccessLayer
{
    /// <exclude />
    public class VersionChecker : HttpRequester, IVersionChecker
    {
        public VersionChecker(IGlobalSOLRIMEXSettings globalSOLRIMEXSettings, ISignalRConnectionHolder signalRConnectionHolder, IJalnoTix jalnoTix)
            : base(globalSOLRIMEXSettings, signalRConnectionHolder, jalnoTix)
        {
        }

        public async Task<LatestVersionNumber> GetLatestAvailableVersionNumber()
        {
            LatestVersionNumber latestVersionNumber;
            try
            {
                latestVersionNumber = JsonConvert.DeserializeObject<LatestVersionNumber>(await GetAsync("api/version").ConfigureAwait(false));
            }
            catch (Exception e)
            {
                throw new UnableToGetLatestVersionNumberException("Unable to get the latest version number: " + e.GetBaseException().Message, e);
            }
            // A body of JSON null deserializes to null, hence the null-conditional check.
            if (latestVersionNumber?.LatestVersion == null)
            {
                throw new UnableToGetLatestVersionNumberException("The server did not tell the latest version number");
            }
            return latestVersionNumber;
        }
    }
}
