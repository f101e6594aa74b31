/*
 * Code-behind for the login window. It fills the fields from saved settings, stores the username
 * and credential choices on each attempt, and raises LoginDetailsEntered with the typed values. An
 * optional automatic login counts down once a second on a timer whose ticks are posted to the
 * window's dispatcher. Editing a field, the cancel button, closing the window or
 * DisableAndStopAutomaticLogin stops that countdown. Members called from other threads post their
 * UI work to the dispatcher. Closing hides the window rather than destroying it, so the same
 * instance can be shown again.
 */
using System;
using System.Configuration;
using System.Timers;
using System.Windows;
using VelreVia.Ribbon;
using JalnoTix.Interfaces;

namespace VelreVia.Authentication
{
    public partial class LogIn
    {
        public delegate void LoginDetailsEnteredHandler(string username, string password);
        public event LoginDetailsEnteredHandler LoginDetailsEntered;
        public event EventHandler CancelledByUser;
        private readonly ISettingsHandler _settingsHandler;
        private readonly IJalnoTix _jalnoTix;
        private readonly Timer _autoLoginTimer;
        /// <summary>
        /// Ticks left before an automatic login; StopAutomaticLogin resets it to 5.
        /// </summary>
        private int _autoLoginCountdown = 5;
        /// <summary>
        /// Taken by both the start and the stop of the countdown.
        /// </summary>
        private readonly object _stopAutomaticLoginLock = new object();

        public LogIn(ISettingsHandler settingsHandler, IJalnoTix jalnoTix)
        {
            _settingsHandler = settingsHandler;
            _jalnoTix = jalnoTix;
            _jalnoTix.Debug($"XLL: Login window constructor");
            InitializeComponent();
            // A System.Timers.Timer raises Elapsed on a pool thread, which is why the handler goes
            // through Dispatcher.BeginInvoke.
            _autoLoginTimer = new Timer(1000);
            _autoLoginTimer.Elapsed += _autoLoginTimer_Elapsed;
            if (_settingsHandler.GetRememberCredentialsSetting())
            {
                var savedUsername = _settingsHandler.GetSavedUsername();
                var savedPassword = _settingsHandler.GetSavedPassword();

                _jalnoTix.Debug($"XLL: Got username and password from app settings");
                // Fields are filled only when both saved values are non-empty. The automatic-login
                // box is still restored either way.
                if (savedUsername != "" && savedPassword != "")
                {
                    txtUsername.Text = savedUsername;
                    txtPassword.Password = savedPassword;
                    cbxSaveCredentials.IsChecked = true;
                }
                else
                {
                    cbxSaveCredentials.IsChecked = false;
                }
                cbxAutomaticLogin.IsChecked = _settingsHandler.GetAutomaticLoginSetting();
            }
            else
            {
                cbxSaveCredentials.IsChecked = false;
            }
        }

        private void _autoLoginTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Trace: Start shows "(5)"; ticks one to five show 5, 4, 3, 2, 1 and bring the
                // count to 0; the sixth tick, about six seconds in, logs in.
                if (_autoLoginCountdown == 0)
                {
                    btnCancelAutomaticLogin.Content = "Cancel login (5)";
                    // Stopping first resets the count and halts the timer, so one tick yields one
                    // login.
                    StopAutomaticLogin();
                    DoLogIn();
                }
                else
                {
                    btnCancelAutomaticLogin.Content = $"Cancel login ({_autoLoginCountdown})";
                    _autoLoginCountdown--;
                }
            }));
        }

        private void btnLogin_Click(object sender, RoutedEventArgs e)
        {
            DoLogIn();
        }

        private void DoLogIn()
        {
            // The button stays disabled until EnableLoginButtonWithMessage or LoginSucceeded
            // enables it again.
            btnLogin.IsEnabled = false;
            txtBlockStatus.Text = "Authenticating user...";
            // The username is written on every attempt, whether or not credentials are saved.
            SaveSettingToFile("CurrentUser", txtUsername.Text);

            // When IsChecked is null, the stored credentials are left as they are.
            if (cbxSaveCredentials.IsChecked != null)
            {
                if (cbxSaveCredentials.IsChecked.Value)
                {
                    // The automatic-login flag is saved only together with the credentials.
                    var autoLogin = cbxAutomaticLogin.IsChecked != null && cbxAutomaticLogin.IsChecked.Value;
                    _settingsHandler.SaveUsernameAndPassword(txtUsername.Text, txtPassword.Password, autoLogin);
                }
                else
                {
                    _settingsHandler.ForgetUsernameAndPassword();
                }
            }
            LoginDetailsEntered?.Invoke(txtUsername.Text, txtPassword.Password);
        }

        public void EnableLoginButtonWithMessage(string message)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                btnLogin.IsEnabled = true;
                txtBlockStatus.Text = message;
                // A message starting with "no access", in any letter case, skips restarting the
                // countdown, so a refused user is not retried automatically.
                if (message.ToLower().StartsWith("no access"))
                {
                    return;
                }
                lock (_stopAutomaticLoginLock)
                {
                    if (cbxAutomaticLogin.IsChecked != null)
                    {
                        if (cbxAutomaticLogin.IsChecked.Value)
                        {
                            btnCancelAutomaticLogin.Visibility = Visibility.Visible;
                            btnCancelAutomaticLogin.Content = "Cancel login (5)";
                            // Each call while the box is checked starts a new countdown, for
                            // example after a failed attempt.
                            _autoLoginTimer.Start();
                        }
                    }
                }
            }));
        }

        public void LoginSucceeded()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                btnLogin.IsEnabled = true;
                txtBlockStatus.Text = "";
                Close();
            }));
        }
        private void SaveSettingToFile(string key, string value)
        {
            try
            {
                // Opens the executable's own config. It adds the key if it is absent or overwrites
                // it, saves only the changes, and refreshes the section so later reads see the new
                // value.
                var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                var settings = config.AppSettings.Settings;
                if (settings[key] == null)
                {
                    settings.Add(key, value);
                }
                else
                {
                    settings[key].Value = value;
                }
                config.Save(ConfigurationSaveMode.Modified);
                ConfigurationManager.RefreshSection(config.AppSettings.SectionInformation.Name);
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so the login attempt still goes ahead.
                _jalnoTix.Exception("Exception while saving settings to file", ex);
            }
        }

        public event EventHandler Hidden;
        private void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Cancelling the close keeps the window and its dispatcher alive for the next prompt.
            e.Cancel = true;
            // A running countdown ends with the window, so no login follows on the hidden window.
            StopAutomaticLogin();
            Hide();
            // Raised on every close request, including those from LoginSucceeded and the close
            // button.
            Hidden?.Invoke(this,new EventArgs());
        }

        internal void SetOwnerProcess(IntPtr intPtr)
        {
           
        }

        private void BtnCloseWindow_Click(object sender, RoutedEventArgs e)
        {
            // Close runs through OnClosing, so the window is hidden and Hidden fires before
            // CancelledByUser.
            Close();
            CancelledByUser?.Invoke(this,new EventArgs());
        }

        private void btnCancelAutomaticLogin_Click(object sender, RoutedEventArgs e)
        {
            StopAutomaticLogin();
        }

        public void DisableAndStopAutomaticLogin()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Unchecking the box keeps later EnableLoginButtonWithMessage calls from
                // restarting the countdown.
                cbxAutomaticLogin.IsChecked = false;
                StopAutomaticLogin();
            }));

        }

        private void StopAutomaticLogin()
        {
            // Shares the lock with the start in EnableLoginButtonWithMessage, so a start and a
            // stop never run at the same time.
            lock (_stopAutomaticLoginLock)
            {
                btnCancelAutomaticLogin.Visibility = Visibility.Hidden;
                _autoLoginCountdown = 5;
                _autoLoginTimer.Stop();
            }

        }

        private void txtUsername_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Only a running countdown is stopped. The constructor fills the fields before any
            // timer runs, so those changes stop nothing.
            if (_autoLoginTimer.Enabled)
            {
                StopAutomaticLogin();
            }
        }

        private void txtPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (_autoLoginTimer.Enabled)
            {
                StopAutomaticLogin();
            }
        }
    }
}
