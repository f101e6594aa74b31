/*
 * Fetches api/roles over HTTP and deserializes the body as a list of strings.
 * ConfigureAwait(false) lets the continuation run without returning to the caller's
 * synchronization context.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using IDataAccessLayer;
using JalnoTix.Interfaces;
using Newtonsoft.Json;
using SOLRIMEX.DataAccessLayer.Push;
using SOLRIMEX.GlobalSettings;

namespace SOLRIMEX.DataAccessLayer
{
    /// <exclude />
    public class RolesRequester : HttpRequester, IGetRoles
    {
        public RolesRequester(IGlobalSOLRIMEXSettings globalSOLRIMEXSettings, ISignalRConnectionHolder signalRConnectionHolder, IJalnoTix jalnoTix)
            : base(globalSOLRIMEXSettings, signalRConnectionHolder, jalnoTix)
        {
        }

        public async Task<List<string>> GetRoles()
        {
            return JsonConvert.DeserializeObject<List<string>>(await GetAsync("api/roles").ConfigureAwait(false));
        }
    }
}
