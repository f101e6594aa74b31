/*
 * Declares access to the add-in's SolrimexSettings. Settings can be changed one flag at a time,
 * for blink, autofit, marking of subscription cells, pause and environment, or all together
 * through SetSettings. It also handles saved credentials and the remember and automatic login
 * preferences. SettingsChanged lets other parts react.
 */
using System;
using System.Drawing;
using SOLRIMEX.GlobalSettings;

namespace VelreVia.Ribbon
{
    public interface ISettingsHandler
    {
        SolrimexSettings GetSettings();
        void UpdateBlink(bool blinkUpdate);
        void UpdateAutoFit(bool autoFit);
        void UpdateMarkSubscriptionCells(bool markSubscriptionCells);
        void SetSettings(bool autofit, bool markSubscriptionCells, Color color, bool blinkOnUpdate, bool logToFile, bool tortatiaSymbols, string liquidity);

        string GetCurrentUsername();
        bool GetRememberCredentialsSetting();
        string GetSavedUsername();
        string GetSavedPassword();
        void SaveUsernameAndPassword(string username, string password, bool automaticLogin);
        bool IsRequestOverviewAvailable();
        event EventHandler SettingsChanged;
        void ForgetUsernameAndPassword();
        bool GetAutomaticLoginSetting();
        void UpdatePauseAll(bool pause);
        void UpdateEnvironment(string environment);
    }
}
