// Console stand-ins for the add-in's three WPF windows, which cannot run here: the login window
// (ILoginFormHandler), the request overview (IRequestOverivew) and the contract picker
// (IContractPicker). The login one asks for username and password on the console, or takes them
// from the command line the first time; the other two say what they were asked.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using CompositionRoot;
using ContractPickerWpf;
using ContractPickerWpf.Windows.Preferences;
using VelreVia.Authentication;
using VelreVia.Requests;
using ZalriTia;

namespace Workbook
{
    /// <summary>
    /// Stands in for the login window. A prompt runs on a worker task and loops: each round takes
    /// credentials, raises CredentialsEntered, and goes round again until a sign-in succeeds or an
    /// empty line cancels.
    /// </summary>
    public class ConsoleLogin : ILoginFormHandler
    {
        /// <summary>
        /// Lines handed over by Answer. Ask blocks on Take until one arrives, so the console reader
        /// and the prompt task meet here.
        /// </summary>
        private readonly BlockingCollection<string> _answers = new BlockingCollection<string>();
        /// <summary>
        /// Command-line credentials, used once: the first prompt swaps them for null, so every
        /// later round asks.
        /// </summary>
        private string[] _commandLine;
        /// <summary>
        /// The number of Ask calls waiting for a line; Ask raises it and Answer lowers it.
        /// </summary>
        private int _asking;
        /// <summary>
        /// 1 while a prompt is running, 0 otherwise; it is swapped atomically so only one prompt
        /// runs at a time.
        /// </summary>
        private int _open;
        /// <summary>
        /// Written by AuthenticationSucceeded, possibly on another thread, and read by the prompt
        /// loop; volatile so the loop sees the write.
        /// </summary>
        private volatile bool _signedIn;

        public ConsoleLogin(string username = null, string password = null)
        {
            // A null username means no command-line credentials, and a missing password becomes
            // empty. For example, ("user1", null) gives { "user1", "" }.
            _commandLine = username == null ? null : new[] { username, password ?? "" };
        }

        public event EventHandler OnVissible;
        public event EventHandler OnHidden;
        public event EventHandler OnLoginSucceeded;
        public event EventHandler<CredentialsInput> CredentialsEntered;

        /// <summary>Whether a prompt waits for the next typed line.</summary>
        public bool IsAsking => _asking > 0;

        /// <summary>
        /// The count is lowered before the line is queued, so IsAsking turns false as the line is
        /// handed over. If no prompt is waiting, the count drops below zero and the line waits for
        /// the next Ask.
        /// </summary>
        public void Answer(string line)
        {
            Interlocked.Decrement(ref _asking);
            _answers.Add(line);
        }

        private string[] Ask()
        {
            Interlocked.Increment(ref _asking);
            Console.WriteLine("login: type username and password on one line (an empty line cancels)");
            // Splits at the first space only, so "user1 pa ss" gives ["user1", "pa ss"]. An empty
            // or null line gives no parts, which the caller treats as cancel.
            return (_answers.Take() ?? "").Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// As the login window: what is entered goes out through CredentialsEntered, and the
        /// username to the add-in's configuration as CurrentUser; no username cancels.
        /// </summary>
        public Task<CredentialsInput> PromptForUsernameAndPassword(string reasonForRequest)
        {
            // The whole exchange runs on a pool thread, so the caller gets a task at once.
            return Task.Run(() =>
            {
                Console.WriteLine("login: " + reasonForRequest);
                OnVissible?.Invoke(this, EventArgs.Empty);
                // As the one login window, a prompt that comes while it is shown, or while the
                // credentials it handed over are checked, only brings it to the front.
                if (Interlocked.Exchange(ref _open, 1) == 1)
                {
                    // A prompt that arrives while another is open completes with null, not with
                    // credentials.
                    return null;
                }
                CredentialsInput input;
                do
                {
                    // The command-line values serve only the first round; every later round,
                    // including one after a failed sign-in, reads a new line.
                    var entered = Interlocked.Exchange(ref _commandLine, null) ?? Ask();
                    input = entered.Length == 0 ? new CredentialsInput { Canceled = true }
                        : new CredentialsInput { Username = entered[0], Password = entered.Length > 1 ? entered[1] : "" };
                    if (!input.Canceled)
                    {
                        // The username is saved before the credentials go out, so it is kept even
                        // when that sign-in fails.
                        SaveCurrentUser(input.Username);
                    }
                    // Cleared before each try, so the loop ends as signed in only if
                    // AuthenticationSucceeded has run by the time the CredentialsEntered handlers
                    // return.
                    _signedIn = false;
                    CredentialsEntered?.Invoke(this, input);
                }
                // After a failed sign-in the window stays open with the server's answer and waits
                // for new input.
                while (!input.Canceled && !_signedIn);
                // Reopened for later prompts whether the loop ended by success or by cancel.
                Interlocked.Exchange(ref _open, 0);
                // On success AuthenticationSucceeded has already raised OnHidden, so here only a
                // cancel raises it.
                if (input.Canceled)
                {
                    OnHidden?.Invoke(this, EventArgs.Empty);
                }
                return input;
            });
        }

        /// <summary>
        /// Writes CurrentUser into the executable's appSettings, adding the key the first time,
        /// then reloads the section so AppSettings in this process reads the new value.
        /// </summary>
        private static void SaveCurrentUser(string username)
        {
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            var settings = config.AppSettings.Settings;
            if (settings["CurrentUser"] == null)
            {
                settings.Add("CurrentUser", username);
            }
            else
            {
                settings["CurrentUser"].Value = username;
            }
            config.Save(ConfigurationSaveMode.Modified);
            ConfigurationManager.RefreshSection(config.AppSettings.SectionInformation.Name);
            // Mono's RefreshSection does nothing; putting the saved configuration in place of the
            // one Mono keeps gives AppSettings the new value, as RefreshSection does on .NET.
            var system = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static)?.GetValue(null);
            // If either field is not found, the null-conditional calls skip the replacement.
            system?.GetType().GetField("cfg", BindingFlags.NonPublic | BindingFlags.Instance)?.SetValue(system, config);
        }

        public void AuthenticationSucceeded()
        {
            // Set before the events are raised, so the prompt loop stops once its
            // CredentialsEntered handlers return.
            _signedIn = true;
            Console.WriteLine("login: signed in");
            OnHidden?.Invoke(this, EventArgs.Empty);
            OnLoginSucceeded?.Invoke(this, EventArgs.Empty);
        }

        public void ServerAskedClientToDisconnect()
        {
            Console.WriteLine("login: the server closed the connection (the same user signed in elsewhere)");
            // Only shows the window again; no prompt is started here.
            OnVissible?.Invoke(this, EventArgs.Empty);
        }
    }

    public static class ConsoleStandIns
    {
        /// <summary>Puts the console stand-ins in place of the three WPF windows in NinjectMapper's kernel.</summary>
        public static void Bind(ConsoleLogin login)
        {
            // Rebind replaces earlier bindings with fixed instances. Objects resolved before this
            // call keep whatever they were given, so it must run before those interfaces are first
            // resolved.
            NinjectMapper.Kernel.Rebind<ILoginFormHandler>().ToConstant(login);
            NinjectMapper.Kernel.Rebind<IRequestOverivew>().ToConstant(new ConsoleRequestOverview());
            NinjectMapper.Kernel.Rebind<IContractPicker>().ToConstant(new ConsoleContractPicker());
        }
    }

    internal static class Say
    {
        public static void What(string window, string call, params object[] arguments)
        {
            // Prints one call as "window: call(args)": string lists show as [a,b] and null as
            // "null". A plain string is not a list of strings, so it prints as is. For example,
            // ("contract picker", "Hide") prints "contract picker: Hide()".
            Console.WriteLine(window + ": " + call + "(" + string.Join(", ", arguments.Select(a => a is IEnumerable<string> list ? "[" + string.Join(",", list) + "]" : a ?? "null")) + ")");
        }
    }

    public class ConsoleRequestOverview : IRequestOverivew
    {
        /// <summary>
        /// The last counts printed, so that only changes are printed.
        /// </summary>
        private int _proxyQueueCount, _signalrQueueCount;

        public void Show() => Say.What("request overview", "Show");
        public void Refresh() => Say.What("request overview", "Refresh");
        public void SelectSubscription(int requestId) => Say.What("request overview", "SelectSubscription", requestId);

        public void UpdateSignalrConsumerQueueCount(int queueCoount)
        {
            // Exchange stores the new count and returns the old one, so a repeated count prints
            // nothing. For example, 3, 3, 4 prints 3 and then 4, and a first count of 0 prints
            // nothing because the field starts at 0.
            if (Interlocked.Exchange(ref _signalrQueueCount, queueCoount) != queueCoount) Say.What("request overview", "UpdateSignalrConsumerQueueCount", queueCoount);
        }

        public void UpdateProxyQueueCount(int queueCount)
        {
            if (Interlocked.Exchange(ref _proxyQueueCount, queueCount) != queueCount) Say.What("request overview", "UpdateProxyQueueCount", queueCount);
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Each picker call only prints its name and arguments; no window opens and nothing reaches the
    /// add-in.
    /// </summary>
    public class ConsoleContractPicker : IContractPicker
    {
        /// <summary>
        /// Only the picker type is printed, not the preference arguments.
        /// </summary>
        public void Show(ContractPicker.ContractPickerType contractPickerType, PreferenceCustomEventArgs preferenceCustomEventArgs) => Say.What("contract picker", "Show", contractPickerType);
        public void Hide() => Say.What("contract picker", "Hide");
        public void StopHide() => Say.What("contract picker", "StopHide");
        public void EditExistingQuoteFormula(List<string> currentSymbols, List<string> currentFields, int requestId) =>
            Say.What("contract picker", "EditExistingQuoteFormula", currentSymbols, currentFields, requestId);
        public void EditExistingHistoryFormula(string currentSymbol, List<string> currentFields, DateTime fromDate, DateTime? toDate, string sortType, string missingValueModel, int requestId, string glued) =>
            Say.What("contract picker", "EditExistingHistoryFormula", currentSymbol, currentFields, fromDate, toDate, sortType, missingValueModel, requestId, glued);
        public void EditExistingTradeFormula(string currentSymbol, List<string> currentFields, object fromDate, DateTime? toDate, string sortType, int requestId, string glued) =>
            Say.What("contract picker", "EditExistingTradeFormula", currentSymbol, currentFields, fromDate, toDate, sortType, requestId, glued);
        public void EditExistingSpotFormula(string spotName, List<string> fields, DateTime fromDate, DateTime? toDate, string sortType, string denomination, int requestId) =>
            Say.What("contract picker", "EditExistingSpotFormula", spotName, fields, fromDate, toDate, sortType, denomination, requestId);
        public void EditExistingFundaFormula(string currentSymbol, List<string> fields, DateTime fromDate, DateTime? toDate, string sortType, int requestId) =>
            Say.What("contract picker", "EditExistingFundaFormula", currentSymbol, fields, fromDate, toDate, sortType, requestId);
        public void EditExistingFundaForecastFormula(string symbol, List<string> fields, string sortOrder, int requestId, int? forecastLength) =>
            Say.What("contract picker", "EditExistingFundaForecastFormula", symbol, fields, sortOrder, requestId, forecastLength);
        public void NoRequestsSelected() => Say.What("contract picker", "NoRequestsSelected");
        public void SetOwnerProcess(IntPtr ownerWindowHandle) => Say.What("contract picker", "SetOwnerProcess", ownerWindowHandle);
        public void GetMetadataAfterReconnect() => Say.What("contract picker", "GetMetadataAfterReconnect");

        public void Dispose()
        {
        }
    }
}
