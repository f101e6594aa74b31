/*
 * Base for the HTTP readers. GetAsync builds the query string, adds Basic authorization from the
 * connection holder's current credentials and returns the response body; it throws on a transport
 * failure or a non-success status. Get runs it synchronously and hands the text to a parser. It
 * logs any exception, from the call or from the parser, and turns it into an error result. Day and
 * Time format optional dates for the query.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using JalnoTix.Interfaces;
using SOLRIMEX.DataAccessLayer.Push;
using SOLRIMEX.GlobalSettings;

namespace SOLRIMEX.DataAccessLayer
{
    /// <summary>
    /// GETs JSON from ServerURL, with the signed-in user's credentials as HTTP Basic authorization.
    /// </summary>
    public abstract class HttpRequester
    {
        /// <summary>
        /// One client is shared by every instance and subclass, so connections are reused across
        /// requests.
        /// </summary>
        private static readonly HttpClient HttpClient = new HttpClient();
        private readonly IGlobalSOLRIMEXSettings _globalSOLRIMEXSettings;
        private readonly ISignalRConnectionHolder _signalRConnectionHolder;
        protected readonly IJalnoTix JalnoTix;

        protected HttpRequester(IGlobalSOLRIMEXSettings globalSOLRIMEXSettings, ISignalRConnectionHolder signalRConnectionHolder, IJalnoTix jalnoTix)
        {
            _globalSOLRIMEXSettings = globalSOLRIMEXSettings;
            _signalRConnectionHolder = signalRConnectionHolder;
            JalnoTix = jalnoTix;
        }

        /// <summary>
        /// query holds names and values in turn; a null value is left out. Throws when the call
        /// fails.
        /// </summary>
        protected async Task<string> GetAsync(string path, params string[] query)
        {
            // Pair i is name query[2i] and value query[2i+1]; integer division drops an odd
            // trailing name. E.g. ("symbol","A B","to",null) gives "symbol=A%20B". Names are not
            // escaped.
            var queryString = string.Join("&", Enumerable.Range(0, query.Length / 2)
                .Where(i => query[2 * i + 1] != null)
                .Select(i => query[2 * i] + "=" + Uri.EscapeDataString(query[2 * i + 1])));
            // The path is appended to ServerURL as is, so any separator between them has to come
            // from ServerURL.
            var request = new HttpRequestMessage(HttpMethod.Get, _globalSOLRIMEXSettings.ServerURL + path + (queryString.Length > 0 ? "?" + queryString : ""));
            var credentials = _signalRConnectionHolder.Credentials;
            if (credentials != null)
            {
                // Credentials are read on every request, so a new sign-in applies to the next
                // call; with no credentials the request goes out unauthenticated.
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic",
                    Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials.Username + ":" + credentials.Password)));
            }
            using (var response = await HttpClient.SendAsync(request).ConfigureAwait(false))
            {
                // A non-2xx status throws here, and Get turns that into an error result.
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// A failed call gives the result that error makes of its message.
        /// </summary>
        protected T Get<T>(Func<string, T> parse, Func<string, T> error, string path, params string[] query)
        {
            try
            {
                // Blocks the caller until the body is read; ConfigureAwait(false) inside GetAsync
                // keeps the continuations off the caller's captured context.
                return parse(GetAsync(path, query).GetAwaiter().GetResult());
            }
            catch (Exception e)
            {
                JalnoTix.Exception("DAL: GET " + path + " failed", e);
                // GetBaseException unwraps to the innermost cause, so the message names the
                // underlying failure.
                return error(e.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Null in, null out, so an absent date drops its parameter from the query.
        /// </summary>
        protected static string Day(DateTime? date)
        {
            return date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        protected static string Time(DateTime? time)
        {
            return time?.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
        }
    }
}
