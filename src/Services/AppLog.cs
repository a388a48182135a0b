using System;
using System.IO;

namespace MidaLix.Services;

/// <summary>
/// Appends unexpected errors to %LocalAppData%\MidaLix\errors.log so a
/// field-install failure can be diagnosed.
/// Best-effort only: a logging failure must never itself break the app.
/// </summary>
public static class AppLog
{
    /// <summary>
    /// The threshold is 2 × 1024 × 1024 = 2,097,152 bytes.
    /// </summary>
    private const long MaxBytes = 2 * 1024 * 1024;

    private static readonly string LogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "MidaLix", "errors.log");

    private static readonly object Gate = new();

    /// <summary>
    /// A null exception is logged as "(no exception)".
    /// </summary>
    public static void Write(string source, Exception ex) => Write(source, ex?.ToString() ?? "(no exception)");

    public static void Write(string source, string message)
    {
        try
        {
            // The lock keeps rotation and append together, so threads in this process cannot
            // interleave them.
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
                // Rotation happens before appending, so a file over the limit becomes
                // errors.log.1, replacing the previous backup. Only one backup ever exists.
                RotateIfOversized();
                File.AppendAllText(LogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{source}] {message}{Environment.NewLine}");
            }
        }
        catch
        {
            // Logging is best-effort by design.
        }
    }

    private static void RotateIfOversized()
    {
        try
        {
            var info = new FileInfo(LogPath);
            if (!info.Exists || info.Length < MaxBytes) return;
            var backup = LogPath + ".1";
            if (File.Exists(backup)) File.Delete(backup);
            File.Move(LogPath, backup);
        }
        catch
        {
            // Rotation failures are harmless; the next Write simply appends.
        }
    }
}
