using System;
using System.IO;
using System.Text.Json;

namespace MidaLix.Services
{
    /// <summary>
    /// Deserialized from settings.json; a property missing from the file keeps its default below.
    /// </summary>
    public class AppSettings
    {
        // When enabled, the app starts again after a Windows reboot or
        // log-in. Default is ON because these are 24/7 hub players — a reboot
        // (Windows Update, power cut) would otherwise leave the screen dead
        // until someone launches the app by hand.
        public bool AutoStart { get; set; } = true;

        /// <summary>Maximum Mbps used for content downloads. 0 means unthrottled.</summary>
        public int SpeedLimitMbps { get; set; } = 0;
    }

    public static class SettingsStore
    {
        /// <summary>
        /// Same MidaLix data folder that PrerequisiteMonitor checks for write access.
        /// </summary>
        private static readonly string Path = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MidaLix",
            "settings.json");

        private static AppSettings? _cache;

        /// <summary>
        /// Loaded once on first access; later edits to the file are not re-read.
        /// </summary>
        public static AppSettings Current => _cache ??= Load();

        private static AppSettings Load()
        {
            try
            {
                // A missing, unreadable or invalid file, or JSON null, all fall back to defaults
                // without any error.
                if (File.Exists(Path))
                    return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(Path)) ?? new AppSettings();
            }
            catch { }
            return new AppSettings();
        }

        public static void Save()
        {
            try
            {
                // Creates the MidaLix folder when settings are saved before anything else made
                // it.
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
                File.WriteAllText(Path, JsonSerializer.Serialize(Current, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception) { /* swallow */ }
        }
    }
}
