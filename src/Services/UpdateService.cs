/*
 * Checks a remote feed for a newer build number, then downloads, checks and installs a replacement
 * executable, and reports each step to the Hub through status text, events and SystemIssues
 * banners. CheckAndApplyAsync and CheckNowAsync both call FetchLatestVersionAsync, then
 * MayAttempt, then DownloadAndApplyAsync. That last method writes a batch script that waits for
 * this process to exit, swaps the exe and rolls it back unless MarkStartupVerified writes its
 * marker within 30 seconds. State that must survive restarts lives in small files in the app's
 * LocalApplicationData folder: the failure record, the attempt counter, the startup marker and
 * update.log.
 */
using System.Text.Json;
using System.Reflection;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Windows;

namespace MidaLix.Services;

public static class UpdateService
{
    // Set where the new files are published. Override at runtime with the
    // ICE_UPDATE_FEED environment variable or by writing the URL to
    // %LocalAppData%\MidaLix\update_feed.txt.
    private const string DefaultBase
        = "https://updates.example/downloads/windows";

    /// <summary>
    /// Shared by CheckAndApplyAsync and CheckNowAsync so only one check runs at a time; each sets
    /// it on entry and clears it in its finally block.
    /// </summary>
    private static bool _busy;
    /// <summary>
    /// SystemIssues key for update failures; RecordFailure, RestoreIssues and ClearFailure all use
    /// it.
    /// </summary>
    public const string UpdateIssueKey = "update";
    /// <summary>
    /// SystemIssues key raised when neither feed gives a usable version; ShouldRetrySoon treats it
    /// as a reason to retry soon.
    /// </summary>
    public const string FeedIssueKey = "update.feed";
    /// <summary>
    /// SystemIssues key raised by MayAttempt when it refuses a target; ClearAttemptState resolves
    /// it.
    /// </summary>
    public const string RefusedIssueKey = "update.refused";
    /// <summary>
    /// With 2, a target that has already been installed twice without taking is refused on the
    /// third try.
    /// </summary>
    private const int MaxAttemptsPerTarget = 2;

    public static int VersionCode =>
        Assembly.GetExecutingAssembly().GetName().Version?.Major ?? 0;

    /// <summary>
    /// Progress line shown in the Hub ("Checking for updates…" →
    /// "You're on the latest version." / "Downloading update… 34%" / "Installing update…").
    /// </summary>
    public static event Action<string>? StatusChanged;

    /// <summary>
    /// Visible feedback for an update check.
    /// </summary>
    private static void Report(string s)
    {
        // Set before the event fires so handlers that read CurrentStatus see the new text; handler
        // exceptions are swallowed so a broken subscriber cannot stop an update step.
        CurrentStatus = s;
        try { StatusChanged?.Invoke(s); } catch { }
    }

    private static void DiagLog(string s)
    {
        try
        {
            // Each line gets a local timestamp; any I/O error is swallowed so diagnostics never
            // interrupt the update path.
            File.AppendAllText(
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                             "MidaLix", "update.log"),
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {s}{Environment.NewLine}");
        }
        catch { }
    }

    private static string BaseUrl
    {
        get
        {
            // Order of precedence is the environment variable, then the feed file, then
            // DefaultBase. A trailing slash is trimmed so the URLs built below have exactly one
            // slash before the file name.
            var env = Environment.GetEnvironmentVariable("ICE_UPDATE_FEED");
            if (!string.IsNullOrWhiteSpace(env)) return env.Trim().TrimEnd('/');

            try
            {
                var f = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                     "MidaLix", "update_feed.txt");
                // A missing, unreadable or blank feed file falls through to DefaultBase.
                if (File.Exists(f))
                {
                    var t = File.ReadAllText(f).Trim();
                    if (t.Length > 0) return t.TrimEnd('/');
                }
            }
            catch { }

            return DefaultBase;
        }
    }

    /// <summary>
    /// The device id is URL-escaped so it can be passed safely as a query value.
    /// </summary>
    private static string VersionUrl
        => $"{BaseUrl}/version.php?device_id={Uri.EscapeDataString(DeviceIdentity.GetOrCreateDeviceId())}";
    /// <summary>
    /// Fallback feed, used only when version.php fails or returns no number.
    /// </summary>
    private static string LegacyVersionUrl => $"{BaseUrl}/version.txt";
    /// <summary>
    /// Download location of the replacement exe, shared by every version.
    /// </summary>
    private static string ExeUrl => $"{BaseUrl}/MidaLix.exe";

    /// <summary>
    /// Flag the Hub writes once it has started. If the updated build dies during start-up,
    /// this file stays absent, and the update helper puts the previous exe back rather than
    /// leaving the device on a build that cannot start. The replaced exe is kept as
    /// .prev.exe until then.
    /// </summary>
    public static void MarkStartupVerified()
    {
        try
        {
            // The folder may not exist yet on a fresh install.
            Directory.CreateDirectory(Path.GetDirectoryName(StartupVerifiedMarkerPath)!);
            // The helper script only tests whether this file exists; the version and UTC time are
            // written for diagnostics.
            File.WriteAllText(StartupVerifiedMarkerPath, $"{VersionCode} {DateTime.UtcNow:O}");
        }
        catch { }
    }
    private static string StartupVerifiedMarkerPath
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "MidaLix", "startup_ok.marker");

    /// <summary>
    /// The last update failure, read from the Hub's data folder. The helper
    /// script is a separate process and cannot raise the banner, so it records
    /// the failure in a file and the app picks it up on the next start.
    /// A newer running version clears it, so it never outlives the problem it describes.
    /// </summary>
    private static string FailurePath
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "MidaLix", "update_error.txt");

    /// <summary>
    /// Raised when the failure status changes, so the Hub banner can appear
    /// without waiting for the next app start.
    /// </summary>
    public static event Action? FailureChanged;

    /// <summary>
    /// Record an update failure so the Hub banner names it.
    /// </summary>
    /// <param name="kind">
    /// The shape of the failure: "folder", "download", "rollback", "helper" or "other".
    /// </param>
    public static void RecordFailure(int targetVersion, string summary, string detail, string kind = "other")
    {
        // Logged first, so update.log has the failure even if writing the record file fails.
        DiagLog($"UPDATE FAILURE (target {targetVersion}, {kind}): {summary} {detail}");
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FailurePath)!);
            // One key=value pair per line, in the format ReadFailure parses; OneLine keeps
            // multi-line text from breaking that format.
            File.WriteAllLines(FailurePath, new[]
            {
                $"target={targetVersion}",
                $"when={DateTime.Now:yyyy-MM-dd HH:mm:ss}",
                $"kind={kind}",
                $"summary={OneLine(summary)}",
                $"detail={OneLine(detail)}"
            });
        }
        catch { }

        // Raises the banner in this process right away; the file lets RestoreIssues raise it again
        // after a restart.
        SystemIssues.Report(UpdateIssueKey, IssueSeverity.Error, summary, detail);
        try { FailureChanged?.Invoke(); } catch { }
    }

    public static void RestoreIssues()
    {
        // Re-raises the banner from the stored record, including one the helper script wrote after
        // a rollback. The recorded time is appended in parentheses when present.
        if (ReadFailure() is { } f)
            SystemIssues.Report(
                UpdateIssueKey,
                IssueSeverity.Error,
                f.Summary,
                f.Detail + (f.When.Length > 0 ? " (" + f.When + ")" : ""));
    }

    public static bool ShouldRetrySoon()
    {
        // True while the feed issue is active; otherwise true only if the stored failure is a
        // download failure. ReadFailure may delete a stale record as a side effect.
        if (!SystemIssues.IsActive(FeedIssueKey)) return ReadFailure()?.Kind == "download";
        return true;
    }

    /// <summary>
    /// A null becomes an empty string, and line breaks become spaces, so each value fits on one
    /// key=value line.
    /// </summary>
    private static string OneLine(string s)
        => (s ?? "").Replace("\r", " ").Replace("\n", " ").Trim();

    /// <summary>
    /// Kind defaults to "other", matching records that lack a kind line.
    /// </summary>
    public sealed record UpdateFailure(int TargetVersion, string When, string Summary, string Detail, string Kind = "other");

    /// <summary>
    /// The current unfixed failure, or null when there isn't one.
    /// Clears itself once the target version or a newer one is running, so a stale message
    /// never persists after a successful update.
    /// </summary>
    public static UpdateFailure? ReadFailure()
    {
        try
        {
            // No file means no pending failure.
            if (!File.Exists(FailurePath)) return null;
            var lines = File.ReadAllLines(FailurePath);
            var kv = new Dictionary<string, string>();
            foreach (var line in lines)
            {
                var i = line.IndexOf('=');
                // Splits at the first '=', so "summary=a=b" stores "a=b". A line that starts with
                // '=' or has none is skipped.
                if (i > 0) kv[line[..i].Trim()] = line[(i + 1)..].Trim();
            }
            // A missing or non-numeric target leaves 0, and such a record is never cleared by the
            // version check below.
            int.TryParse(kv.GetValueOrDefault("target"), out var target);

            // Already on (or past) that version — the failure is history.
            if (target > 0 && VersionCode >= target) { ClearFailure(); return null; }

            // Without a summary there is nothing to show, so null is returned but the file is left
            // in place.
            var summary = kv.GetValueOrDefault("summary") ?? "";
            if (summary.Length == 0) return null;

            return new UpdateFailure(target, kv.GetValueOrDefault("when") ?? "", summary,
                kv.GetValueOrDefault("detail") ?? "",
                // Older records have no kind line.
                kv.GetValueOrDefault("kind") ?? "other");
        }
        catch
        {
            // Any read or parse error counts as no failure.
            return null;
        }
    }

    /// <summary>
    /// Remove the failure record once it has been resolved.
    /// </summary>
    public static void ClearFailure()
    {
        try
        {
            // Deleting the file stops RestoreIssues from raising the banner again on the next
            // start.
            if (File.Exists(FailurePath)) File.Delete(FailurePath);
        }
        catch { }
        // Resolves the banner and notifies listeners even when there was no file to delete.
        SystemIssues.Resolve(UpdateIssueKey);
        try { FailureChanged?.Invoke(); } catch { }
    }

    /// <summary>
    /// Confirm that Windows PowerShell can actually start.
    /// </summary>
    public static (bool ok, string problem) CheckPowerShell(string fileName = "powershell.exe")
    {
        // Collapses the detailed state to a pass/fail pair; the detail text is empty on success.
        var (state, detail) = CheckPowerShellDetailed(fileName);
        return (state == PowerShellState.Ok, detail);
    }

    public static PowerShellState ClassifyStartError(int nativeErrorCode)
    {
        // Native codes 2 and 3 map to NotInstalled, and 5, 1260 and 1261 map to Blocked; any other
        // code maps to Failed.
        return nativeErrorCode switch
        {
            2 or 3 => PowerShellState.NotInstalled,

            5 or 1260 or 1261 => PowerShellState.Blocked,

            _ => PowerShellState.Failed
        };
    }

    public static (PowerShellState state, string detail) CheckPowerShellDetailed(string fileName = "powershell.exe")
    {
        try
        {
            // Runs a command that only exits with code 0, so success depends purely on PowerShell
            // starting and finishing cleanly, with no profile scripts and no window.
            var psi = new ProcessStartInfo
            {
                FileName = fileName,
                Arguments = "-NoProfile -NonInteractive -Command \"exit 0\"",
                CreateNoWindow = true,
                UseShellExecute = false
            };
            using var p = Process.Start(psi);
            if (p == null) return (PowerShellState.Failed, $"{fileName} could not be started");
            // Waits at most 20 seconds, then kills the process and reports it as Unresponsive.
            if (!p.WaitForExit(20000))
            {
                try { p.Kill(); } catch { }
                return (PowerShellState.Unresponsive, $"{fileName} did not respond within 20 seconds");
            }
            return p.ExitCode == 0
                ? (PowerShellState.Ok, "")
                : (PowerShellState.Failed, $"{fileName} exited with error code {p.ExitCode}");
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            // Process.Start throws Win32Exception when the executable cannot be launched; its
            // native code chooses the state and wording.
            var state = ClassifyStartError(ex.NativeErrorCode);
            var detail = state switch
            {
                PowerShellState.NotInstalled => $"{fileName} was not found on this PC",
                PowerShellState.Blocked => $"{fileName} is blocked on this PC (Windows error {ex.NativeErrorCode}: access denied or blocked by policy)",
                _ => $"{fileName} could not be started (Windows error {ex.NativeErrorCode}: {ex.Message.TrimEnd('.', ' ')})"
            };
            return (state, detail);
        }
        catch (Exception ex)
        {
            // Any other error counts as Failed, with its message trimmed of trailing dots and
            // spaces.
            return (PowerShellState.Failed, ex.Message.TrimEnd('.', ' '));
        }
    }

    private static string AttemptStatePath
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "MidaLix", "update_attempt.txt");

    private static (int target, int count) ReadAttemptState()
    {
        try
        {
            // The file holds "target count", for example "42 1"; a missing file or any other shape
            // gives (0, 0).
            var parts = File.ReadAllText(AttemptStatePath).Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 2 && int.TryParse(parts[0], out var t) && int.TryParse(parts[1], out var n))
                return (t, n);
        }
        catch { }
        return (0, 0);
    }

    private static void WriteAttemptState(int target, int attempts)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(AttemptStatePath)!);
            // Overwrites the whole file each time, so only the latest target is tracked.
            File.WriteAllText(AttemptStatePath, $"{target} {attempts}");
        }
        catch { }
    }


    private static void ClearAttemptState()
    {
        // Also resolves the refused banner, since a reset counter means nothing is being refused.
        try { if (File.Exists(AttemptStatePath)) File.Delete(AttemptStatePath); } catch { }
        SystemIssues.Resolve(RefusedIssueKey);
    }

    /// <returns>False when this version was already installed repeatedly and did not
    /// take — the case that must stop the restart loop and say so.</returns>
    public static bool MayAttempt(int latest)
    {
        // If the recorded target is already running, the counter is stale; it is cleared and the
        // attempt allowed.
        var (target, count) = ReadAttemptState();
        if (target != 0 && VersionCode >= target)
        {
            ClearAttemptState();
            return true;
        }
        // For example, state "42 2" while this build reports 41 and the feed says 42: the count
        // reaches MaxAttemptsPerTarget, so the update is refused. A different latest version is
        // always allowed.
        if (target == latest && count >= MaxAttemptsPerTarget)
        {
            DiagLog($"REFUSING update to {latest}: installed it {count} time(s) and this build still " +
                    $"reports {VersionCode}. The published exe's version does not match version.txt — " +
                    $"fix the release, not this PC. Not retrying (an update that cannot take would " +
                    $"restart this wall indefinitely).");
            // The short status points to update.log, and the banner below carries the full
            // explanation.
            Report("Update available but not installable — see update.log.");
            SystemIssues.Report(RefusedIssueKey, IssueSeverity.Error,
                $"Update to version {latest} is not being installed any more.",
                $"It was installed {count} time(s) and this PC still reports version " +
                $"{VersionCode}, so the update does not take (the published exe's version does not " +
                $"match the version the server announces, or the new build keeps being rolled " +
                $"back). Automatic retries are stopped so the screens are not restarted over and " +
                $"over. Fix the release on the server, or reinstall this PC manually. See update.log.");
            return false;
        }
        return true;
    }

    public static void RecordUpdateApplied(int latest)
    {
        var (target, count) = ReadAttemptState();
        // Increments the count for a repeat target, otherwise starts at 1; state "42 1" with
        // latest 42 becomes "42 2", and with latest 43 becomes "43 1".
        WriteAttemptState(latest, target == latest ? count + 1 : 1);
    }

    public static async Task CheckAndApplyAsync()
    {
        // A check already in progress makes this automatic call return silently.
        if (_busy) return;
        _busy = true;
        int latest = 0;
        try
        {
            // When the fetch fails (-1), neither branch runs, so the stored failure and attempt
            // state are left as they were.
            latest = await FetchLatestVersionAsync();
            if (latest > VersionCode && MayAttempt(latest))
                await DownloadAndApplyAsync(latest);
            else if (latest > 0 && latest <= VersionCode)
            {
                // Already current, so any pending attempt count and failure banner are outdated.
                ClearAttemptState();
                ClearFailure();
            }
        }
        catch (Exception ex)
        {
            DiagLog("CheckAndApply EXCEPTION: " + ex.Message);
            // Recorded only when a newer version was found, so an exception during the version
            // fetch itself adds no download failure.
            if (latest > VersionCode) RecordDownloadFailure(latest, ex);
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// Check for an update right now, loud this time. Used by the
    /// manual "Check for Updates" button.
    /// </summary>
    public static async Task CheckNowAsync()
    {
        // The manual button re-shows the current progress line rather than starting a second
        // check.
        if (_busy) { Report(CurrentStatus is { Length: > 0 } ? CurrentStatus : "An update is already in progress…"); return; }
        _busy = true;
        int latest = 0;
        try
        {
            Report("Checking for updates…");
            latest = await FetchLatestVersionAsync();
            // FetchLatestVersionAsync has already raised the feed banner with the reason.
            if (latest < 0) { Report("Couldn't check for updates."); return; }

            // Being current clears old attempts and failures, as in CheckAndApplyAsync.
            if (latest <= VersionCode)
            {
                ClearAttemptState();
                ClearFailure();
                Report("You're on the latest version.");
                return;
            }

            if (!MayAttempt(latest))
                return; // MayAttempt already said why, on the Hub's banner

            await DownloadAndApplyAsync(latest);
        }
        catch (Exception ex)
        {
            DiagLog($"CheckNow EXCEPTION: {ex}");
            // Same rule as the automatic path: a download failure is recorded only when a newer
            // version was known.
            if (latest > VersionCode) RecordDownloadFailure(latest, ex);
            Report("Couldn't check for updates.");
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// Uses kind "download", which is what ShouldRetrySoon looks for.
    /// </summary>
    private static void RecordDownloadFailure(int latest, Exception ex)
    {
        RecordFailure(
            latest,
            $"Update to version {latest} could not be downloaded or verified.",
            $"{ex.Message} The current version {VersionCode} is still running and nothing was changed. " +
            $"It will be retried automatically every 30 minutes, or use Check for updates.",
            kind: "download");
    }

    private static async Task<int> FetchLatestVersionAsync()
    {
        // Kept so that, if both feeds fail, the banner can name each feed's problem.
        string phpProblem;
        try
        {
            var latest = (await Http.GetStringAsync(VersionUrl)).Trim();
            if (int.TryParse(latest, out var v))
            {
                // A usable answer from either feed resolves an earlier feed warning.
                SystemIssues.Resolve(FeedIssueKey);
                return v;
            }
            // Short caps the quoted reply at 40 characters so an HTML error page cannot flood the
            // log or banner.
            phpProblem = $"version.php answered with something that is not a version number ('{Short(latest)}')";
            DiagLog(phpProblem + "; falling back to version.txt");
        }
        catch (Exception ex)
        {
            phpProblem = $"version.php: {ex.Message.TrimEnd('.', ' ')}";
            DiagLog($"version.php check failed ({ex.Message}); falling back to version.txt");
        }

        // The legacy plain-text feed.
        string txtProblem;
        try
        {
            // Same parsing as version.php, but without the device id query.
            var latest = (await Http.GetStringAsync(LegacyVersionUrl)).Trim();
            if (int.TryParse(latest, out var v))
            {
                SystemIssues.Resolve(FeedIssueKey);
                return v;
            }
            txtProblem = $"version.txt answered with something that is not a version number ('{Short(latest)}')";
        }
        catch (Exception ex)
        {
            txtProblem = $"version.txt: {ex.Message.TrimEnd('.', ' ')}";
        }

        // Both feeds failed: the problem is logged, a warning banner is raised, and -1 is returned
        // for callers to treat as no answer.
        DiagLog($"UPDATE CHECK FAILED — {phpProblem}; {txtProblem}");
        SystemIssues.Report(
            FeedIssueKey,
            IssueSeverity.Warning,
            "Can't check for software updates.",
            $"The update server could not be reached or gave an unusable answer ({phpProblem}; {txtProblem}). " +
            $"This PC is on version {VersionCode} and will keep trying every 30 minutes and each time it starts.");
        return -1;
    }

    /// <summary>
    /// A 50-character reply becomes its first 40 characters plus an ellipsis; shorter replies are
    /// returned unchanged.
    /// </summary>
    private static string Short(string s) => s.Length > 40 ? s[..40] + "…" : s;

    private static async Task DownloadAndApplyAsync(int targetVersion)
    {
        // Without a known path to the running exe there is nothing to replace, so the method
        // returns without reporting.
        var currentExe = Environment.ProcessPath;
        if (string.IsNullOrEmpty(currentExe)) return;

        var dir = Path.GetDirectoryName(currentExe)!;

        // A folder the program cannot write to means the replace will fail.
        // Say so instead of downloading for nothing.
        if (!IsWritable(dir))
        {
            // Checked before downloading so the user learns about the folder problem without
            // waiting for a large download first.
            DiagLog($"Update available but '{dir}' is not writable by this user — the exe cannot be replaced in place. Install the new version manually. Not downloading.");
            Report("Update needs to be installed manually (this copy is in a protected folder).");
            RecordFailure(targetVersion,
                $"Update to version {targetVersion} was NOT installed: this copy cannot replace itself.",
                $"The program is in a protected folder ({dir}) that this user cannot write to. " +
                $"Install version {targetVersion} manually, or move the program to a writable folder.",
                kind: "folder");
            return;
        }

        // A PowerShell that cannot start means the helper script cannot launch the new exe.
        // Say why instead.
        var (pwshState, pwshProblem) = await Task.Run(() => CheckPowerShellDetailed());
        // Checked up front because the helper script relaunches the exe through PowerShell; the
        // check runs on a worker thread since it can block for up to 20 seconds.
        if (pwshState != PowerShellState.Ok)
        {
            DiagLog($"Update to {targetVersion} not attempted: PowerShell {pwshState} ({pwshProblem}).");
            PrerequisiteMonitor.ReportPowerShell(pwshState, pwshProblem);
            Report("Couldn't install the update — PowerShell problem, see the Hub.");
            return;
        }
        // A working PowerShell means any earlier PowerShell banner is out of date.
        SystemIssues.Resolve(PrerequisiteMonitor.PowerShellKey);

        // Clear leftovers from an interrupted run before taking a new random name.
        foreach (var stale in Directory.GetFiles(dir, "MidaLix.update.*.exe"))
            TryDelete(stale);

        // A random name per run, in the exe's own folder, so the later move is a rename within the
        // same folder.
        var newExe = Path.Combine(dir, $"MidaLix.update.{Guid.NewGuid():N}.exe");
        // -1 means the server sent no length; the percent display and the completeness check both
        // depend on this.
        long total = -1;
        long downloaded = 0;
        using (var resp = await Http.GetAsync(ExeUrl, HttpCompletionOption.ResponseHeadersRead))
        {
            resp.EnsureSuccessStatusCode();
            // ResponseHeadersRead returns once headers arrive, so the body is streamed to disk
            // rather than buffered in memory.
            total = resp.Content.Headers.ContentLength ?? -1;
            await using var src = await resp.Content.ReadAsStreamAsync();
            await using var dst = File.Create(newExe);

            // The file is written chunk by chunk, so memory use stays flat whatever the exe size.
            var buffer = new byte[81920];
            var lastPct = -1;
            // The client's timeout ends with the headers; a body that brings nothing for as long
            // fails the update instead of hanging it.
            using var stall = new CancellationTokenSource(Http.Timeout);
            int read;
            while ((read = await src.ReadAsync(buffer, stall.Token)) > 0)
            {
                // Each chunk that arrives restarts the stall timer, so only a gap of a full
                // Http.Timeout with no data cancels the read.
                stall.CancelAfter(Http.Timeout);
                await dst.WriteAsync(buffer.AsMemory(0, read));
                downloaded += read;

                // A download in silence looks exactly like a hang.
                if (total > 0)
                {
                    // For example, 35,651,584 of 104,857,600 bytes gives 34; the status is
                    // re-reported only when the whole percent changes.
                    var pct = (int)(downloaded * 100 / total);
                    if (pct != lastPct)
                    {
                        lastPct = pct;
                        Report($"Downloading update… {pct}%  ·  {downloaded / 1048576.0:0.0}/{total / 1048576.0:0.0} MB");
                    }
                }
                else
                {
                    Report($"Downloading update… {downloaded / 1048576.0:0.0} MB");
                }
            }
        }

        // Shown before the checks below, which can still throw and turn this into a download
        // failure.
        Report("Installing update… the app will restart.");

        // A body shorter than the announced length is deleted rather than installed.
        if (total > 0 && downloaded != total)
        {
            TryDelete(newExe);
            throw new IOException(
                $"Incomplete update download: {downloaded}/{total} bytes. Not installing a partial exe.");
        }
        // Any file under 1,000,000 bytes is rejected, which catches error pages served with a
        // success status.
        if (new FileInfo(newExe).Length < 1_000_000)
        {
            TryDelete(newExe);
            throw new IOException($"Update file too small");
        }
        // The first two bytes must be 0x4D then 0x5A, otherwise the file is rejected as not an
        // exe.
        using (var check = File.OpenRead(newExe))
            if (check.ReadByte() != 0x4D || check.ReadByte() != 0x5A)
            {
                TryDelete(newExe);
                throw new IOException($"Not a valid exe");
            }

        // These values are built into the script text, because the script runs after this process
        // has exited.
        var pid = Environment.ProcessId;
        var exeName = Path.GetFileName(currentExe);
        var backupExe = currentExe + ".prev.exe";
        var brokenExe = currentExe + ".broken.exe";
        var appData    = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MidaLix");
        var startupMarker = StartupVerifiedMarkerPath;
        var failurePath = FailurePath;
        var logPath = Path.Combine(appData, "update.log");
        // PowerShell must use Start-Process so the new exe gets its own process context.
        var escapedCurrentExe = currentExe.Replace("'", "''");
        // Single quotes in the path are doubled so it stays valid inside PowerShell's
        // single-quoted string; a launch error makes PowerShell exit with code 1.
        var launchCommand = "powershell -NoProfile -NonInteractive -Command " +
                            "\"try { Start-Process -FilePath '" + escapedCurrentExe + "' -ErrorAction Stop } catch { exit 1 }\"";
        var scriptPath = Path.Combine(dir, "ice_update.bat");
        // Steps of the script: poll once per second until this PID is gone; delete any old startup
        // marker so only the new build can create one; move the current exe to .prev.exe and the
        // download into its place; launch it; wait 30 seconds. If the marker exists, drop the
        // backup. Otherwise log, write a rollback record in RecordFailure's format, kill the new
        // exe, keep it as .broken.exe, restore the backup and start it. Finally the script deletes
        // itself.
        var script =
            "@echo off\r\n" +
            ":wait\r\n" +
            $"tasklist /FI \"PID eq {pid}\" 2>nul | find \"{pid}\" >nul\r\n" +
            $"if not errorlevel 1 ( timeout /t 1 /nobreak >nul & goto wait )\r\n" +
            $"if exist \"{startupMarker}\" del /f /q \"{startupMarker}\"\r\n" +
            $"if exist \"{backupExe}\" del /f /q \"{backupExe}\"\r\n" +
            $"move /Y \"{currentExe}\" \"{backupExe}\" >nul\r\n" +
            $"move /Y \"{newExe}\" \"{currentExe}\" >nul\r\n" +
            $"{launchCommand}\r\n" +
            $"timeout /t 30 /nobreak >nul\r\n" +
            $"if exist \"{startupMarker}\" (\r\n" +
            $"    del /f /q \"{backupExe}\" >nul 2>nul\r\n" +
            $") else (\r\n" +
            $"    >> \"{logPath}\" echo %date% %time% ICE-UPD-ROLLBACK: build never reached startup within 30s -- rolling back\r\n" +
            $"    > \"{failurePath}\" echo target={targetVersion}\r\n" +
            $"    >> \"{failurePath}\" echo kind=rollback\r\n" +
            $"    >> \"{failurePath}\" echo when=%date% %time%\r\n" +
            $"    >> \"{failurePath}\" echo summary=Update to version {targetVersion} was rolled back because the new build did not start within 30 seconds.\r\n" +
            $"    >> \"{failurePath}\" echo detail=The previous version {VersionCode} was restored and is running again. The rejected build was kept as {exeName}.broken.exe. See update.log for the ICE-UPD-ROLLBACK line.\r\n" +
            $"    taskkill /IM \"{exeName}\" /F >nul 2>nul\r\n" +
            $"    if exist \"{brokenExe}\" del /f /q \"{brokenExe}\"\r\n" +
            $"    move /Y \"{currentExe}\" \"{brokenExe}\" >nul\r\n" +
            $"    move /Y \"{backupExe}\" \"{currentExe}\" >nul\r\n" +
            $"    start \"\" \"{currentExe}\"\r\n" +
            $")\r\n" +
            $"del \"%~f0\"\r\n";
        // Overwrites any script left by an earlier run.
        File.WriteAllText(scriptPath, script);

        try
        {
            // cmd.exe runs hidden, in the exe's folder, so the update happens without a visible
            // console.
            var psi = new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = $"/c \"{scriptPath}\"",
                CreateNoWindow = true,
                UseShellExecute = false,
                WorkingDirectory = dir
            };
            Process.Start(psi);
        }
        catch (Exception ex)
        {
            // Nothing has been moved yet, so removing the script and download leaves the install
            // unchanged.
            TryDelete(scriptPath);
            TryDelete(newExe);
            RecordFailure(targetVersion,
                $"Update to version {targetVersion} was NOT installed: the update helper could not be started.",
                $"Windows would not run cmd.exe ({ex.Message.TrimEnd('.', ' ')}). cmd.exe is part of Windows — check that it has not " +
                $"been removed or blocked by security software or policy. The current version {VersionCode} is still running and nothing was changed.",
                kind: "helper");
            Report("Couldn't install the update — see the warning in the Hub.");
            return;
        }

        // Counted before shutdown, so MayAttempt can refuse this target once it keeps failing to
        // take.
        RecordUpdateApplied(targetVersion);
        // Shutdown runs on the WPF dispatcher thread; once the process exits, the script's PID
        // wait ends and the swap begins.
        Application.Current?.Dispatcher.Invoke(() => Application.Current.Shutdown());
    }

    private static void TryDelete(string p)
    {
        // Any missing file or delete error is ignored.
        try { if (File.Exists(p)) File.Delete(p); } catch { }
    }

    /// <summary>
    /// Whether this program can replace its own files. In
    /// Program Files only an administrator can, so every update there fails.
    /// </summary>
    internal static bool IsWritable(string dir)
    {
        // A random name, so the probe never collides with a real file or an earlier leftover
        // probe.
        var probe = Path.Combine(dir, $".ice_write_probe_{Guid.NewGuid():N}");
        try
        {
            using (File.Create(probe)) { }
            return true;
        }
        catch
        {
            return false;
        }
        finally
        {
            // The probe is removed whether or not it could be created.
            TryDelete(probe);
        }
    }

    /// <summary>Most recent state for the Hub panel. Empty when there is nothing to report.</summary>
    public static string CurrentStatus { get; private set; } = "";

    /// <summary>
    /// One shared client for the feed and the download; its 15-minute timeout also sets the stall
    /// limit in DownloadAndApplyAsync.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(15) };

    /// <summary>
    /// Result of CheckPowerShellDetailed; only Ok lets an update go ahead.
    /// </summary>
    public enum PowerShellState
    {
        Ok,
        NotInstalled,
        Blocked,
        Unresponsive,
        Failed
    }
}
