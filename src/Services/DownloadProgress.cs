using System.Globalization;

namespace MidaLix.Services;

/// <summary>
/// Pure byte/percent math behind the setup-window download progress.
/// </summary>
public static class DownloadProgress
{
    /// <summary>Human-readable bytes: 0 → "0 MB", 400 MB → "400.0 MB", GiB beyond.</summary>
    public static string FormatBytes(long bytes)
    {
        if (bytes <= 0) return "0 MB";
        // Units are binary: 1,048,576 bytes is "1.0 MB", and anything under 1 MB shows as whole
        // KB, e.g. 512 bytes → "1 KB".
        var kb = bytes / 1024.0;
        var mb = kb / 1024.0;
        var gb = mb / 1024.0;
        return gb >= 1 ? $"{gb.ToString("0.0", CultureInfo.InvariantCulture)} GB"
             : mb >= 1 ? $"{mb.ToString("0.0", CultureInfo.InvariantCulture)} MB"
             : $"{kb.ToString("0", CultureInfo.InvariantCulture)} KB";
    }

    /// <summary>Percent of done/total, clamped to 0-100; 0 when total is unknown.</summary>
    public static int Percent(long done, long total) =>
        total <= 0 ? 0 : (int)Math.Clamp(done * 100 / total, 0, 100);
}
