using System;
using Microsoft.Win32;

namespace MidaLix.Services;

/// <summary>
/// Registers/removes MidaLix as a per-user Run-key autostart entry.
/// HKCU\...\Run (user-level, no elevation) is used rather than HKLM\...\Run
/// (machine-wide, needs admin).
/// Best-effort: a failure to write the registry is swallowed rather than
/// crashing — autostart is a convenience, not core functionality.
/// </summary>
public static class AutoStartManager
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "MidaLix";

    public static bool IsEnabled()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: false);
            // An empty or non-string value counts as disabled.
            return key?.GetValue(ValueName) is string path && !string.IsNullOrEmpty(path);
        }
        catch
        {
            return false;
        }
    }

    public static void Set(bool enabled)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
            // If the Run key cannot be opened, nothing is written and no error is raised.
            if (key is null) return;

            if (enabled)
            {
                string? exePath = Environment.ProcessPath;
                // Environment.ProcessPath can be null. In that case enabling writes nothing.
                if (!string.IsNullOrEmpty(exePath))
                {
                    // The path is quoted so Windows reads a path containing spaces as one
                    // executable.
                    key.SetValue(ValueName, $"\"{exePath}\"");
                }
            }
            else if (key.GetValue(ValueName) is not null)
            {
                key.DeleteValue(ValueName, throwOnMissingValue: false);
            }
        }
        catch (Exception)
        {
            // Autostart is best-effort by design.
        }
    }

    /// <summary>Applies the saved autostart preference.</summary>
    public static void ApplyFromSettings() => Set(SettingsStore.Current.AutoStart);
}
