using System.Linq;
using System.Text.RegularExpressions;
using MidaLix.Models;

namespace MidaLix.Services;

public sealed record RawPortInfo(string InstanceName, uint VideoOutputTechnology);

public sealed record RawGdiMonitor(
    string DeviceName,
    string MonitorInterfacePath,
    int Left,
    int Top,
    int Width,
    int Height);

/// <summary>
/// Pure display-identity and correlation rules.
///
/// Stable id, in precedence order — the same physical screen must get the *same*
/// id after a reboot and before the OS finishes enumerating:
///  1. a connector UID embedded in the WMI instance path (<c>UID1051963392</c>) —
///     unique per *physical port*, even when the screen reports no serial and its
///     EDID carries a factory default date;
///  2. a vendor serial in EDID ID serialnumber, when valid;
///  3. an instance-path fallback.
/// Monitors swapped between ports are expected to be re-assigned manually.
/// </summary>
public static class DisplayIdentity
{
    /// <summary>Normalize a vendor serial. Returns null for missing/placeholder values
    /// (empty, "0", "N/A", "none", "unknown", "00000000").</summary>
    public static string? NormalizeSerial(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var s = raw.Trim();
        if (s.Length == 0) return null;
        // Any all-zero serial ("0", "00000000", ...) counts as a placeholder.
        if (s.All(c => c == '0')) return null;
        if (s.Equals("n/a", StringComparison.OrdinalIgnoreCase)) return null;
        if (s.Equals("none", StringComparison.OrdinalIgnoreCase)) return null;
        if (s.Equals("unknown", StringComparison.OrdinalIgnoreCase)) return null;
        return s;
    }

    /// <summary>Extracts the stable connector UID from an instance path:
    /// <c>DISPLAY\ABC1234\...&amp;UID1051963392_0&amp;SUBSYSTEM0&amp;REV_01</c> → <c>UID1051963392</c>.
    /// Unlike <c>VIDEO_TARGET_ID</c> (a session-local counter), the UID is tied to the
    /// physical connector and survives reboot and re-plug.</summary>
    public static string? ExtractConnectorUid(string? instanceName)
    {
        if (string.IsNullOrWhiteSpace(instanceName)) return null;
        // Takes the first "UID" followed by digits anywhere in the path, case-insensitively, and
        // returns it upper-cased as "UID" plus the digits.
        var m = Regex.Match(instanceName, @"UID(\d+)", RegexOptions.IgnoreCase);
        return m.Success ? "UID" + m.Groups[1].Value : null;
    }

    /// <summary>Stable identifier for a monitor (see class doc for the precedence).</summary>
    public static string ComputeStableId(RawMonitorIdentity id)
    {
        var manu = Clean(id.Manufacturer);
        var product = Clean(id.ProductCode);

        var uid = ExtractConnectorUid(id.InstanceName);
        // A connector UID wins even when a valid serial exists, so the id follows the port rather
        // than the panel.
        if (uid != null) return $"{manu}-{product}-{uid}";

        var serial = NormalizeSerial(id.Serial);
        if (serial != null) return $"{manu}-{product}-S{Clean(serial)}";

        // Last resort: with no UID and no usable serial, the id depends on the whole cleaned
        // instance path.
        return $"{manu}-{product}-I{Clean(id.InstanceName)}";
    }

    /// <summary>Output-technology code from WmiMonitorConnectionParams.VideoOutputTechnology.</summary>
    public static PortType MapPort(uint tech) => tech switch
    {
        5u => PortType.Hdmi,
        6u => PortType.BuiltIn,              // internal LVDS
        10u => PortType.DisplayPortExternal,
        11u => PortType.BuiltIn,             // embedded DisplayPort
        0x80000000u => PortType.BuiltIn,     // internal / embedded panel
        _ => PortType.Unknown,               // VGA, DVI, UDI, Miracast, …
    };

    /// <summary>PnP instance path → comparable key (hash/backslash/volatile suffix/class-GUID suffix).</summary>
    public static string NormalizeInstance(string? s)
    {
        // Empty or whitespace input yields an empty key, which Correlate treats as "no instance
        // path" and never matches against.
        if (string.IsNullOrWhiteSpace(s)) return "";
        var t = s.Trim().ToUpperInvariant().Replace('#', '\\');
        // Strips the Win32 device-path prefix so a GDI interface path and a WMI instance name
        // compare equal.
        if (t.StartsWith("\\\\?\\", StringComparison.Ordinal)) t = t.Substring(4);
        // Everything from the first "\{" on is the interface-class GUID; only the device part
        // before it identifies the monitor.
        var cut = t.IndexOf("\\{", StringComparison.Ordinal);
        if (cut >= 0) t = t.Substring(0, cut);
        t = t.TrimEnd('\\');
        // Drops a trailing "_digits" suffix, e.g. "...UID4352_0" becomes "...UID4352", so instance
        // names that differ only in it still match.
        return Regex.Replace(t, @"_\d+$", "");
    }

    /// <summary>Pure correlation: raw per-monitor data → ordered DetectedDisplays.
    /// One display per GDI adapter; the adapter is matched to its EDID identity and
    /// video port by instance path. Unmatched adapters degrade to a slot id based on
    /// the device name, marked with "-X&lt;digest&gt;" on collision, never disabled.</summary>
    public static List<DetectedDisplay> Correlate(
        IReadOnlyList<RawMonitorIdentity> identities,
        IReadOnlyList<RawPortInfo> ports,
        IReadOnlyList<RawGdiMonitor> gdiMonitors)
    {
        var list = new List<DetectedDisplay>();
        var normalizedInstances = new List<string>();
        var n = 0;
        foreach (var g in gdiMonitors)
        {
            // Labels are 1-based in GDI enumeration order and are not part of the stable id.
            n++;
            var gInst = NormalizeInstance(g.MonitorInterfacePath);
            RawMonitorIdentity? matched = null;
            // An empty key is never compared, so adapters without an interface path cannot match
            // identities that have no instance name.
            if (gInst.Length > 0)
                foreach (var id in identities)
                    if (NormalizeInstance(id.InstanceName) == gInst) { matched = id; break; }

            var port = PortType.Unknown;
            string stableId;
            if (matched != null)
            {
                stableId = ComputeStableId(matched);
                // The port is looked up by the identity's own instance name, not the GDI path.
                var idInst = NormalizeInstance(matched.InstanceName);
                foreach (var p in ports)
                    if (NormalizeInstance(p.InstanceName) == idInst) { port = MapPort(p.VideoOutputTechnology); break; }
            }
            else
            {
                // Without an EDID match the id comes only from the device name, so it can change
                // if the OS renumbers adapters.
                stableId = "SLOT-" + Clean(g.DeviceName);
            }

            list.Add(new DetectedDisplay
            {
                DeviceName = g.DeviceName,
                DisplayLabel = $"Display {n}",
                StableId = stableId,
                Port = port,
                WidthPx = g.Width,
                HeightPx = g.Height,
                LeftPx = g.Left,
                TopPx = g.Top,
                // Everything assignable by default except the built-in panel, which is
                // excluded by default only — the admin may opt it back in.
                IsSelected = port != PortType.BuiltIn,
            });
            // Kept index-aligned with list, so EnforceUniqueIds can find each display's instance
            // key by position.
            normalizedInstances.Add(gInst.Length > 0 ? gInst : NormalizeInstance(g.DeviceName));
        }

        EnforceUniqueIds(list, normalizedInstances);
        return list;
    }

    /// <summary> A stable id must never be shared by two displays: duplicates are suffixed
    /// so every entry keeps its own assignment. </summary>
    private static void EnforceUniqueIds(List<DetectedDisplay> displays, List<string> instances)
    {
        // Every member of a colliding group is suffixed, including the first, so no display keeps
        // the bare id.
        var collisions = displays.Select((d, i) => (d, i))
            .GroupBy(x => x.d.StableId, StringComparer.Ordinal)
            .Where(g => g.Count() > 1)
            .ToList();
        foreach (var g in collisions)
        {
            foreach (var (d, i) in g)
            {
                // Two displays with the same key would still share a suffix; the digest only
                // separates different instance keys.
                var basis = instances[i].Length > 0 ? instances[i] : NormalizeInstance(d.DeviceName);
                d.StableId = d.StableId + "-X" + ShortDigest(basis);
            }
        }
    }

    /// <summary>Deterministic 8-hex-char digest for collision suffixes (SHA-256, hex,
    /// first 8 chars — not GetHashCode).</summary>
    public static string ShortDigest(string input)
    {
        var bytes = System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(input));
        // 4 hash bytes give 8 upper-case hex characters; unlike GetHashCode, the result is the
        // same in every process.
        return Convert.ToHexString(bytes)[..8];
    }

    private static string Clean(string s)
    {
        // Missing parts become "x" so the id keeps its three dash-separated fields.
        if (string.IsNullOrWhiteSpace(s)) return "x";
        // Keeps letters and digits only, so dashes inside a value cannot add extra fields to the
        // id.
        return new string(s.Trim().Where(char.IsLetterOrDigit).ToArray());
    }
}
