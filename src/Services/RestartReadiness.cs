using System;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Win32;

namespace MidaLix.Services
{
    /// <summary>
    /// Whether this PC will be back with its signage up after Windows restarts it unattended —
    /// for a Windows Update install, a power cycle, or any restart with nobody at the keyboard.
    ///
    /// <para>
    /// This is a <i>preflight</i> warning: it only reads and reports. It checks that Windows
    /// signs in automatically and that the Hub is registered to launch at startup; both are
    /// needed for the screens to come back without someone signing in by hand.
    /// </para>
    /// </summary>
    public sealed record RestartReadiness(
        bool AutoLogonEnabled,
        string? AutoLogonUser,
        bool StartupRegistered)
    {
        /// <summary>
        /// True when the PC will come back with somebody already signed in and the Hub
        /// registered to start.
        /// </summary>
        public bool WillRecoverUnattended => AutoLogonEnabled && StartupRegistered;

        /// <summary>
        /// The plain-language warning, or empty when readiness is fine. Worded for an operator,
        /// not a developer: it states the consequence (dark screens) rather than the mechanism.
        /// </summary>
        public string Warning
        {
            get
            {
                // An empty string, not null, means no warning, so callers can test for it with a
                // string check.
                if (WillRecoverUnattended) return "";

                // Be honest about which piece is missing — "set up auto-login" is useless advice
                // when the startup registration is what's absent.
                if (!StartupRegistered && !AutoLogonEnabled)
                    return "This PC will NOT restart the signage after a reboot: automatic sign-in is off and the Hub is not set to launch at startup. The screens would stay dark until someone signs in here.";
                // Reached only when startup is registered, since the both-missing case returned
                // above.
                if (!AutoLogonEnabled)
                    return "This PC will NOT restart the signage after a reboot: Windows automatic sign-in is off, so nothing runs until someone signs in. A Windows Update restart overnight would leave every screen dark until the morning.";
                return "This PC will NOT restart the signage after a reboot: the Hub is not set to launch at startup. Turn on 'Start with Windows' in Settings.";
            }
        }
    }

    public static class UnattendedRestartCheck
    {
        private const string WinlogonKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon";

        /// <summary>
        /// Reads the current state from the registry on every call — never caches, so a
        /// change to the auto-logon or startup settings is noticed.
        /// </summary>
        public static RestartReadiness Evaluate()
        {
            var (enabled, user) = ReadAutoLogon();
            // The startup registration is read afresh on every call as well, alongside the
            // Winlogon values.
            return new RestartReadiness(enabled, user, AutoStartManager.IsEnabled());
        }

        private static (bool Enabled, string? User) ReadAutoLogon()
        {
            try
            {
                // Read from HKLM without write access; this check never changes the settings.
                using var key = Registry.LocalMachine.OpenSubKey(WinlogonKey);
                if (key == null) return (false, null);

                // Accept the flag stored either as a string or as a DWORD.
                var raw = key.GetValue("AutoAdminLogon");
                bool enabled = raw switch
                {
                    string s => s.Trim() == "1",
                    int i => i == 1,
                    _ => false,
                };

                // Auto-logon only counts when an account to sign in with is configured.
                var user = key.GetValue("DefaultUserName") as string;
                // A blank name is treated as absent, so whitespace alone never counts as a
                // configured account.
                if (string.IsNullOrWhiteSpace(user)) user = null;

                // The user is still returned when the flag is off, so a caller can show which
                // account is configured.
                return (enabled && user != null, user);
            }
            catch (Exception)
            {
                // Any registry failure, such as denied access, is reported as auto-logon off,
                // which errs towards showing the warning.
                return (false, null);
            }
        }
    }
}
