/*
 * Keeps the login window on its own STA thread with a dispatcher loop; the window is created on
 * the first prompt and reused after that. PromptForUsernameAndPassword shows the window and awaits
 * a TaskCompletionSource. That source is completed when the user submits or cancels, and then
 * replaced for the next prompt. The same result is also raised through CredentialsEntered. Calls
 * that reach the window from outside go through its dispatcher, and Dispose closes the window and
 * shuts that dispatcher down.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Interop;
using System.Windows.Threading;
using ZalriTia;
using VelreVia.Ribbon;
using JalnoTix.Interfaces;

namespace VelreVia.Authentication
{
    public class LoginFormHandler : ILoginFormHandler, IDisposable
    {
        private LogIn _logIn;
        private Thread _loginThread;
        private readonly ISettingsHandler _settingsHandler;
        private readonly IJalnoTix _jalnoTix;
        /// <summary>
        /// Completed at most once per prompt, then swapped for a fresh one once the prompt has
        /// awaited it.
        /// </summary>
        private TaskCompletionSource<CredentialsInput> _credentialsEnteredTask;

        public event EventHandler OnVissible;
        public event EventHandler OnHidden;
        public event EventHandler OnLoginSucceeded;
        public event EventHandler<CredentialsInput> CredentialsEntered;
        
        public LoginFormHandler(ISettingsHandler settingsHandler, IJalnoTix jalnoTix)
        {
            _settingsHandler = settingsHandler;
            _jalnoTix = jalnoTix;
            _credentialsEnteredTask = new TaskCompletionSource<CredentialsInput>();
        }
        /// <summary>
        /// Read and set only under _createWindowLock, so concurrent prompts start a single window
        /// thread.
        /// </summary>
        private bool _showWindowThreadStarted = false;
        private readonly object _createWindowLock = new object();
        public async Task<CredentialsInput> PromptForUsernameAndPassword(string reasonForRequest)
        {
            _jalnoTix.Debug("XLL: LoginFormHandler.PromptForUsernameAndPassword");
            lock (_createWindowLock)
            {
                if (!_showWindowThreadStarted)
                {
                    _jalnoTix.Debug($"XLL: Creating login window in new thread");
                    var createWindowThread = new Thread(() =>
                    {
                        _logIn = new LogIn(_settingsHandler,_jalnoTix);
                        _logIn.LoginDetailsEntered += _loginForm_LoginDetailsEntered;
                        _logIn.CancelledByUser += _logInCancelledByUser;
                        // The window hides after a sign-in and on cancel alike.
                        _logIn.Hidden += (sender, e) => OnHidden?.Invoke(this, new EventArgs());
                        _jalnoTix.Debug($"XLL: Bringing login window to front");
                        // _logIn was assigned just above, so the null check passes. The queued
                        // work runs once Dispatcher.Run starts.
                        BringToFront(reasonForRequest);
                        OnVissible?.Invoke(this, new EventArgs());
                        _jalnoTix.Debug($"XLL: Dispatcher.Run()");
                        // Blocks this thread and pumps the window's messages until Dispose calls
                        // InvokeShutdown.
                        Dispatcher.Run();
                    });

                    // WPF windows need an STA thread.
                    createWindowThread.SetApartmentState(ApartmentState.STA);
                    createWindowThread.Start();
                    _showWindowThreadStarted = true;
                }
                else
                {
                    _jalnoTix.Debug($"XLL: Bringing login window to front");
                    // Later prompts reuse the existing window, and BringToFront returns without
                    // showing anything while _logIn is still unset.
                    BringToFront(reasonForRequest);
                    OnVissible?.Invoke(this, new EventArgs());
                }
            }

            _jalnoTix.Debug($"XLL: Waiting for credentials input");
            // Completed when the user enters credentials or closes the window; the reply also goes
            // out through CredentialsEntered.
            var result = await _credentialsEnteredTask.Task;
            // A fresh source lets the next prompt wait for its own answer.
            _credentialsEnteredTask = new TaskCompletionSource<CredentialsInput>();
            return result;
        }

        private void _logInCancelledByUser(object sender, EventArgs e)
        {
            // Subscribers run on a new thread, off the window's dispatcher thread. TrySetResult
            // ignores a source that is already completed.
            var thread = new Thread(() =>
            {
                _jalnoTix.Info($"XLL: Login window was closed");
                var credentialsInput = new CredentialsInput { Canceled = true };
                CredentialsEntered?.Invoke(this, credentialsInput);
                _credentialsEnteredTask.TrySetResult(credentialsInput);
            });
            thread.Start();

        }

        private void _loginForm_LoginDetailsEntered(string username, string password)
        {
            // Same pattern as cancellation, with the thread kept in _loginThread.
            _loginThread = new Thread(() =>
            {
                _jalnoTix.Info($"XLL: Login details entered by user. Username: {username}");
                var res = new CredentialsInput()
                {
                    Username = username,
                    Password = password
                };

                CredentialsEntered?.Invoke(this, res);
                _credentialsEnteredTask.TrySetResult(res);
            });
            _loginThread.Start();
        }
        
        public void BringToFront(string reasonForRequest)
        {
            
            // Nothing happens before the window thread has created the window.
            if (_logIn == null || _logIn.Dispatcher == null)
            {

                return;
            }

            _logIn.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                // The owner is the current process's main window handle, and EnsureHandle creates
                // the native handle before Show.
                var interopHelper = new WindowInteropHelper(_logIn) { Owner = Process.GetCurrentProcess().MainWindowHandle };
                interopHelper.EnsureHandle();
                
                _logIn.SetOwnerProcess(interopHelper.Owner);
                _logIn.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
                // Shows the reason text and, if automatic login is checked, starts the countdown.
                _logIn.EnableLoginButtonWithMessage(reasonForRequest);
                _logIn.Show();
                _logIn.Activate();
            }));
        }

        public void AuthenticationFailed(string message)
        {
            // Dereferences _logIn, so a prompt must have created the window first.
            _logIn.EnableLoginButtonWithMessage(message);
        }

        public void AuthenticationSucceeded()
        {
            _jalnoTix.Debug($"XLL: LoginFormHandler.AuthenitcationSucceeded");
            _logIn.LoginSucceeded();
            // Raised at once, while the window's close is still queued on its dispatcher.
            OnLoginSucceeded?.Invoke(this, new EventArgs());
        }

        public void ServerAskedClientToDisconnect()
        {
            _jalnoTix.Info($"XLL: ServerAskedClientToDisconnect");
            // Queued ahead of BringToFront's work, so the box is already unchecked when the reason
            // is shown and no countdown starts.
            _logIn.DisableAndStopAutomaticLogin();
            BringToFront("Your connection was closed by the server. Most likely because another user logged in with the same username as you. Automatic login has been disabled.");
            OnVissible?.Invoke(this, new EventArgs());
        }

        public void Dispose()
        {
            // Captured before posting; if no window was ever created, nothing happens.
            var dispatcher = _logIn?.Dispatcher;
            dispatcher?.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                _logIn.Close();
                // Ends Dispatcher.Run on the window thread, letting that thread finish.
                dispatcher.InvokeShutdown();
            }));
        }
    }
}
