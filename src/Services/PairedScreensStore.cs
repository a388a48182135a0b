using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace MidaLix.Services
{
    /// <summary>The dashboard screen a display is paired with, and its last known status.</summary>
    public sealed record PairedScreen(string ScreenCode, string Status);

    /// <summary>
    /// Which display (by StableId) is paired with which screen code, kept in
    /// %LocalAppData%\MidaLix\paired_screens.json. Read afresh on every call; one lock serves the
    /// hub and every player window.
    /// </summary>
    public static class PairedScreensStore
    {
        /// <summary>
        /// The store's format. A file without this version was keyed by an older display identity
        /// that no longer matches, so it is discarded and the screens are paired again once.
        /// </summary>
        private const int FormatVersion = 2;

        private static readonly string StorePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MidaLix", "paired_screens.json");

        private static readonly object Gate = new();

        /// <summary>True once a file of an older format was found on load and discarded.</summary>
        public static bool MigrationPurgedStore { get; private set; }

        private sealed class StoreFile
        {
            public int Version { get; set; }
            public Dictionary<string, PairedScreen>? Screens { get; set; }
        }

        public static Dictionary<string, PairedScreen> LoadAll()
        {
            lock (Gate) return Read();
        }

        public static void Save(string stableId, string code, string status)
        {
            lock (Gate)
            {
                var all = Read();
                all[stableId] = new PairedScreen(code, status);
                Write(all);
            }
        }

        public static void Remove(string stableId)
        {
            lock (Gate)
            {
                var all = Read();
                if (all.Remove(stableId)) Write(all);
            }
        }

        private static Dictionary<string, PairedScreen> Read()
        {
            try
            {
                if (!File.Exists(StorePath)) return new();
                var file = JsonSerializer.Deserialize<StoreFile>(File.ReadAllText(StorePath));
                if (file?.Version == FormatVersion) return file.Screens ?? new();

                MigrationPurgedStore = true;
                File.Delete(StorePath);
                AppLog.Write("PairedScreensStore", $"discarded a store of an older format (version {file?.Version ?? 0}); screens need pairing again.");
            }
            catch (Exception ex) { AppLog.Write("PairedScreensStore", ex); }
            return new();
        }

        private static void Write(Dictionary<string, PairedScreen> all)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
                File.WriteAllText(StorePath, JsonSerializer.Serialize(
                    new StoreFile { Version = FormatVersion, Screens = all },
                    new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception ex) { AppLog.Write("PairedScreensStore", ex); }
        }
    }
}
