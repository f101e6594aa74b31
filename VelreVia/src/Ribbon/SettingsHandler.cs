/*
 * Loads add-in settings once at construction, keeps them in one shared SolrimexSettings instance,
 * and writes changes back to user-scoped Settings.Default. The constructor first upgrades stored
 * user settings if they are flagged for it. It then merges them with ZeroAsBlank and PollInterval
 * read from appSettings and passes those two values to the service layer. The Update methods and
 * SetSettings change the shared instance and save at once, so callers that hold the object from
 * GetSettings see new values without reloading. Only SetSettings raises SettingsChanged. Saved
 * passwords are encrypted with Windows DPAPI for the current user and stored as Base64.
 */
using System;
using JalnoTix.Interfaces;
using SOLRIMEX.ServiceLayer;
using System.Configuration;
using System.Drawing;
using System.Security.Cryptography;
using System.Text;
using VelreVia.Properties;
using VelreVia.Ribbon;

namespace VelreVia.Ribbon
{
    public class SettingsHandler : ISettingsHandler
    {
        private readonly IJalnoTix _logger;
        /// <summary>
        /// Assigned only in the constructor; every later change mutates this same object, which
        /// GetSettings hands out by reference.
        /// </summary>
        private SolrimexSettings _solrimexSettings;
        /// <summary>
        /// Raised only by SetSettings, after the values have been saved.
        /// </summary>
        public event EventHandler SettingsChanged;

        public SettingsHandler(IServiceSettingsHandler serviceSettingsHandler, IJalnoTix logger)
        {
            _logger = logger;
            // The upgrade must run before GetSettingsFromFile, or the stored user values would not
            // be in place when they are read. Clearing the flag before Save stops the upgrade from
            // running again on the next start.
            if (Settings.Default.UpgradeRequired)
            {
                _logger.Info("XLL: Upgrade of settings required");
                Settings.Default.Upgrade();
                Settings.Default.UpgradeRequired = false;
                Settings.Default.Save();
                _logger.Info("XLL: Upgrade of settings done");
            }

            _logger.Info("XLL: Getting settings from file");
            _solrimexSettings = GetSettingsFromFile();
            _logger.Info("XLL: Current settings:");
            _logger.LogObject(_solrimexSettings);

            // The service layer gets these two values only here, and nothing in this class changes
            // them later, so new appSettings values apply only when a new handler is constructed.
            var serviceSettings = new ServiceSettings(_solrimexSettings.ZeroAsBlank, _solrimexSettings.PollInterval);
            serviceSettingsHandler.SetSettings(serviceSettings);
        }

        public SolrimexSettings GetSettings()
        {
            return _solrimexSettings;
        }

        
        /// <summary>
        /// User-scoped values come from Settings.Default, while ZeroAsBlank and PollInterval come
        /// from appSettings; a missing key gives null, which maps to false and 0.
        /// </summary>
        private SolrimexSettings GetSettingsFromFile()
        {
            var solrimexSettings = new SolrimexSettings();

            solrimexSettings.BlinkOnUpdate = Settings.Default.Blink;
            solrimexSettings.Autofit = Settings.Default.Autofit;
            solrimexSettings.MarkSubscriptionCells = Settings.Default.MarkSubscriptionCells;
            solrimexSettings.TortatiaSymbols = Settings.Default.TortatiaSymbols;
            solrimexSettings.Liquidity = Settings.Default.Liquidity;
            solrimexSettings.LogToFile = Settings.Default.LogToFile;
            solrimexSettings.BlinkColor = GetColorByName(Settings.Default.BlinkColor);
            solrimexSettings.RequestOverviewAvailable = Settings.Default.RequestOverviewAvailable;
            solrimexSettings.PauseAll = Settings.Default.PauseAll;

            var zeroAsBlank = GetKeySettingFromFile("ZeroAsBlank");
            var pollInterval = GetKeySettingFromFile("PollInterval");
            
            if (string.IsNullOrEmpty(zeroAsBlank))
            {
                solrimexSettings.ZeroAsBlank = false;
            }
            else
            {
                // Text that is not "True" or "False" (case ignored) makes Convert.ToBoolean throw
                // FormatException, which escapes the constructor.
                solrimexSettings.ZeroAsBlank = Convert.ToBoolean(zeroAsBlank);
            }

            if (string.IsNullOrEmpty(pollInterval))
            {
                solrimexSettings.PollInterval = 0;
            }
            else
            {
                // Non-numeric text such as "abc" makes Convert.ToInt32 throw FormatException out
                // of the constructor.
                solrimexSettings.PollInterval = Convert.ToInt32(pollInterval);
            }
            
            return solrimexSettings;
        }

        private string GetKeySettingFromFile(string key)
        {
            return ConfigurationManager.AppSettings[key];
        }

        /// <summary>
        /// Clears both stored credentials and both login flags in a single Save, so
        /// GetAutomaticLoginSetting and GetRememberCredentialsSetting return false afterwards.
        /// </summary>
        public void ForgetUsernameAndPassword()
        {
            Settings.Default.Username = "";
            Settings.Default.Password = "";
            Settings.Default.RememberCredentials = false;
            Settings.Default.AutomaticLogin = false;
            Settings.Default.Save();
        }

        public bool GetAutomaticLoginSetting()
        {
            return Settings.Default.AutomaticLogin;
        }

        /// <summary>
        /// Like the other single-value updates, this changes the shared object first, so
        /// GetSettings holders see it at once, then saves; none of them raises SettingsChanged.
        /// </summary>
        public void UpdateBlink(bool blinkUpdate)
        {
            _solrimexSettings.BlinkOnUpdate = blinkUpdate;
            Settings.Default.Blink = blinkUpdate;
            Settings.Default.Save();
        }

        public void UpdateAutoFit(bool autoFit)
        {
            _solrimexSettings.Autofit = autoFit;
            Settings.Default.Autofit = autoFit;
            Settings.Default.Save();
        }

        public void UpdateMarkSubscriptionCells(bool markSubscriptionCells)
        {
            _solrimexSettings.MarkSubscriptionCells = markSubscriptionCells;
            Settings.Default.MarkSubscriptionCells = markSubscriptionCells;
            Settings.Default.Save();
        }

        /// <summary>
        /// Maps a stored name back to a color, and only Red, Orange, Yellow and RoyalBlue
        /// round-trip. For example, SetSettings with Color.Green saves "Green", which reads back as
        /// Yellow after a restart; null also gives Yellow.
        /// </summary>
        private Color GetColorByName(string colorName)
        {
            switch (colorName)
            {
                case "Red":
                    return Color.Red;
                case "Orange":
                    return Color.Orange;
                case "Yellow":
                    return Color.Yellow;
                case "RoyalBlue":
                    return Color.RoyalBlue;
                default:
                    return Color.Yellow;
            }
        }

        public void SetSettings(bool autofit, bool markSubscriptionCells, Color color, bool blinkOnUpdate, bool logToFile, bool tortatiaSymbols, string liquidity)
        {
            // This configuration object is used only to log its file path.
            var configFile = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal);
            _logger.Info("XLL: Saving settings to " + configFile.FilePath);
            
            // ZeroAsBlank, PollInterval, RequestOverviewAvailable and PauseAll are not touched
            // here. The in-memory copy is updated before saving and before the event, so handlers
            // read the new values.
            _solrimexSettings.BlinkOnUpdate = blinkOnUpdate;
            _solrimexSettings.BlinkColor = color;
            _solrimexSettings.Autofit = autofit;
            _solrimexSettings.LogToFile = logToFile;
            _solrimexSettings.MarkSubscriptionCells = markSubscriptionCells;
            _solrimexSettings.TortatiaSymbols = tortatiaSymbols;
            _solrimexSettings.Liquidity = liquidity;
			
            Settings.Default.Blink = blinkOnUpdate;
            // Color.Name gives "Red" for Color.Red, which GetColorByName maps back.
            Settings.Default.BlinkColor = color.Name;
            Settings.Default.Autofit = autofit;
            Settings.Default.LogToFile = logToFile;
            Settings.Default.MarkSubscriptionCells = markSubscriptionCells;
            Settings.Default.TortatiaSymbols = tortatiaSymbols;
            Settings.Default.Liquidity = liquidity;
            Settings.Default.Save();
            // Subscribers run synchronously on the caller's thread before this method returns.
            SettingsChanged?.Invoke(this, new EventArgs());
        }

        public bool GetRememberCredentialsSetting()
        {
            return Settings.Default.RememberCredentials;
        }

        public string GetSavedUsername()
        {
            return Settings.Default.Username;
        }

        /// <summary>
        /// Returns the decrypted password, or the stored text unchanged when it cannot be decoded
        /// or decrypted.
        /// </summary>
        public string GetSavedPassword()
        {
            return UnprotectPassword(Settings.Default.Password);
        }

        /// <summary>
        /// Null or empty input is stored as it is, so an empty password stays empty. CurrentUser
        /// scope means only the same Windows user account can decrypt the result.
        /// </summary>
        private static string ProtectPassword(string password)
        {
            if (string.IsNullOrEmpty(password))
            {
                return password;
            }

            var protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(protectedBytes);
        }

        /// <summary>
        /// Reverses ProtectPassword: Base64 decode, DPAPI decrypt, then UTF-8 decode.
        /// </summary>
        private static string UnprotectPassword(string storedPassword)
        {
            if (string.IsNullOrEmpty(storedPassword))
            {
                return storedPassword;
            }

            try
            {
                var bytes = ProtectedData.Unprotect(Convert.FromBase64String(storedPassword), null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(bytes);
            }
            catch (FormatException)
            {
                // Text that is not valid Base64 is returned unchanged instead of failing.
                return storedPassword;
            }
            catch (CryptographicException)
            {
                // Decryption fails for data written under another Windows user or not produced by
                // DPAPI; the stored text is returned unchanged.
                return storedPassword;
            }
        }

        /// <summary>
        /// Always sets RememberCredentials to true; the password goes through ProtectPassword
        /// before it is stored.
        /// </summary>
        public void SaveUsernameAndPassword(string username, string password, bool automaticLogin)
        {
            Settings.Default.Username = username;
            Settings.Default.Password = ProtectPassword(password);
            Settings.Default.RememberCredentials = true;
            Settings.Default.AutomaticLogin = automaticLogin;
            Settings.Default.Save();
        }

        /// <summary>
        /// Reads appSettings, not user settings. Any non-empty value is shown after a "Username: "
        /// prefix; otherwise the fixed not-logged-in text is returned.
        /// </summary>
        public string GetCurrentUsername()
        {
            var currentUser = ConfigurationManager.AppSettings["CurrentUser"];

            if (!string.IsNullOrEmpty(currentUser))
            {
                return "Username: " + currentUser;
            }

            return "Username: Not logged in";
        }

        /// <summary>
        /// Read once at construction; no method in this class changes it.
        /// </summary>
        public bool IsRequestOverviewAvailable()
        {
            return _solrimexSettings.RequestOverviewAvailable;
        }
        

        /// <summary>
        /// Environment is saved but not loaded by GetSettingsFromFile, so the in-memory value
        /// starts empty after a restart.
        /// </summary>
        public void UpdatePauseAll(bool pause)
        {
            _solrimexSettings.PauseAll = pause;
            Settings.Default.PauseAll = pause;
            Settings.Default.Save();
        }
        

        /// <summary>
        /// Uses the same in-memory-then-save order as the other Update methods; GetEnvironment
        /// returns the in-memory value.
        /// </summary>
        public void UpdateEnvironment(string environment)
        {
            _solrimexSettings.Environment = environment;
            Settings.Default.Environment = environment;
            Settings.Default.Save();
        }

        public string GetEnvironment()
        {
            return _solrimexSettings.Environment;
        }
    }
}
