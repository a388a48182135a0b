/*
 * Builds a plain-text field report in memory and then overwrites one file under the local
 * application data folder with it. Write collects device, network and keep-awake facts, the
 * unattended-restart check and the detection service's raw dump. It then resolves the active
 * displays once and checks each StableId against the pairing store and against OpenPlayerKeys.
 * Finally it checks the displays for shared StableIds and lists every store entry with whether a
 * matching panel is connected. OpenPlayerKeys is set from outside; Write only reads whatever value
 * it holds at call time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MidaLix.Models;

namespace MidaLix.Services
{
    /// <summary>
    /// One-shot dump of everything needed to diagnose a pairing mismatch without
    /// package access: raw OS display sources, the resolved identity keys, the
    /// paired-screen store, and whether those keys were actually handed to the
    /// Player. Written to %LOCALAPPDATA%\MidaLix\diagnostics.txt.
    /// </summary>
    public static class FieldDiagnostics
    {
        /// <summary>
        /// File.WriteAllText replaces the file's content, so each Write overwrites the previous
        /// report instead of appending to it.
        /// </summary>
        private static readonly string Path = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MidaLix", "diagnostics.txt");

        // The identity keys for which a Player is currently open. Reported
        // alongside the pairing store, so a paired screen without a Player shows up.
        public static IReadOnlyCollection<string> OpenPlayerKeys { get; set; } = Array.Empty<string>();

        /// <summary>
        /// The report is written only after every section is built, so an exception while gathering
        /// data leaves the previous report file as it was.
        /// </summary>
        public static void Write(DisplayDetectionService detection)
        {
            // Every exception is swallowed, including those from detection, the store and the file
            // write, so a caller cannot tell whether a report was produced.
            try
            {
                var sb = new StringBuilder();
                sb.AppendLine("MidaLix - field diagnostics");
                sb.AppendLine($"generated : {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                sb.AppendLine($"version   : {DeviceInfoProvider.AppVersion}");
                sb.AppendLine($"machine   : {DeviceInfoProvider.MachineName}  ({DeviceInfoProvider.OsVersionShort})");
                var (type, name, ip) = DeviceInfoProvider.Network();
                sb.AppendLine($"network   : {type} / {name} / {ip}");
                sb.AppendLine($"keepawake : {(DisplayKeepAwake.IsEngaged ? "engaged" : "not engaged")}");
                sb.AppendLine();

                // The one question that decides whether a reboot fixes a black wall.
                var unattended = UnattendedRestartCheck.Evaluate();
                sb.AppendLine("-- unattended restart --------------------------------------");
                sb.AppendLine($"start with Windows : {(unattended.StartupRegistered ? "ON" : "OFF")}");
                // The signed-in user name appears only when automatic sign-in is on; when it is
                // off, the line shows just OFF.
                sb.AppendLine($"automatic sign-in  : {(unattended.AutoLogonEnabled ? "ON (as " + unattended.AutoLogonUser + ")" : "OFF")}");
                sb.AppendLine(unattended.WillRecoverUnattended
                    ? "OK - after a reboot this PC signs in and restarts the signage on its own."
                    : "FAIL - after a reboot the screens stay dark until someone signs in at this PC.");
                // The check's warning text is added only in the failing case, indented under the
                // FAIL line.
                if (!unattended.WillRecoverUnattended)
                    sb.AppendLine("   " + unattended.Warning);
                sb.AppendLine();

                sb.AppendLine("-- raw OS sources ------------------------------------------");
                // Trimming the dump's trailing line breaks leaves the following blank line as the
                // only gap before the next section.
                sb.AppendLine(detection.DumpRaw().TrimEnd());
                sb.AppendLine();

                // The displays and the store are read once here, so the per-display, uniqueness
                // and store sections all describe the same snapshot.
                var displays = detection.GetActiveDisplays();
                var pairs = PairedScreensStore.LoadAll();

                sb.AppendLine("-- resolved displays ---------------------------------------");
                if (displays.Count == 0) sb.AppendLine("(none detected)");
                foreach (var d in displays)
                {
                    // Only an ordinal "SLOT-" prefix marks a slot fallback key. Any other StableId
                    // is reported as EDID-resolved.
                    var hasEdid = !d.StableId.StartsWith("SLOT-", StringComparison.Ordinal);
                    var edidNote = hasEdid ? "EDID identity resolved" : "SLOT FALLBACK - correlation miss";

                    string paired;
                    if (pairs.TryGetValue(d.StableId, out var rec))
                        paired = $"paired to screen {rec.ScreenCode} ({rec.Status})";
                    else
                        paired = "not paired";

                    string player;
                    // An open Player takes precedence. A display that is paired but missing from
                    // OpenPlayerKeys gets the "paired but dark" marker, and a display that is not
                    // paired reports no player.
                    if (OpenPlayerKeys.Contains(d.StableId))
                        player = "player OPEN";
                    else if (pairs.ContainsKey(d.StableId))
                        player = "player NOT open  <-- paired but dark";
                    else
                        player = "no player (not paired)";

                    sb.AppendLine($"{d.DisplayLabel}: {d.WidthPx}x{d.HeightPx} @({d.LeftPx},{d.TopPx}) " +
                                  $"port={d.Port} slot={d.DeviceName}");
                    sb.AppendLine($"   StableId = {d.StableId}  [{edidNote}]");
                    sb.AppendLine($"   {paired}  |  {player}");
                }
                sb.AppendLine();

                // The fleet-wide failure signature: two different screens claiming the
                // same StableId. Detected and reported so a pairing sheet full of
                // identical keys cannot hand out a screen code silently.
                var duplicates = displays.GroupBy(d => d.StableId, StringComparer.Ordinal)
                                         .Where(g => g.Count() > 1).ToList();
                sb.AppendLine("-- identity uniqueness -------------------------------------");
                // With no duplicate groups, the number of distinct keys equals the number of
                // displays, so the same count is printed twice. For example, with three panels
                // where two share a key, there is one group, and the FAIL line lists that key
                // followed by both labels.
                if (duplicates.Count == 0)
                {
                    sb.AppendLine($"OK - {displays.Count} display(s), {displays.Count} distinct identity key(s).");
                }
                else
                {
                    sb.AppendLine("FAIL - two or more panels share one identity key. One pairing will drive several screens.");
                    foreach (var g in duplicates)
                        sb.AppendLine($"   {g.Key}  <-  {string.Join(", ", g.Select(x => x.DisplayLabel))}");
                }
                sb.AppendLine();

                sb.AppendLine("-- pairing store -------------------------------------------");
                // The extra note explains that an empty or short store can come from discarding an
                // older-format store on load.
                sb.AppendLine($"entries: {pairs.Count}{(PairedScreensStore.MigrationPurgedStore ? "  (an older-format store was discarded on load - screens need re-pairing once)" : "")}");
                foreach (var kv in pairs)
                {
                    // The == operator compares strings ordinally, so a store key that differs from
                    // a connected panel's StableId only in letter case is flagged as not
                    // connected.
                    var connected = displays.Any(d => d.StableId == kv.Key);
                    sb.AppendLine($"   {kv.Key} -> screen {kv.Value.ScreenCode} ({kv.Value.Status})" +
                                  (connected ? "" : "   [no matching panel connected right now]"));
                }

                // Creates the MidaLix folder if it is missing. The fixed path always has a
                // directory part, so the null-forgiving operator holds.
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
                File.WriteAllText(Path, sb.ToString());
            }
            catch (Exception) { }
        }
    }
}
