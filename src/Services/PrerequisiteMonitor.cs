using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace MidaLix.Services
{
    /// <summary>
    /// Watches the things this PC NEEDS to do its job — a working Windows
    /// PowerShell, WebView2, free disk space, write access to its own folders,
    /// and the Windows tools the updater's helper script runs. Each failing
    /// check is reported to SystemIssues, and it is marked resolved once the
    /// check passes again.
    ///
    /// The checks run on a background timer, never on the UI thread, so they
    /// cannot make a screen stutter.
    /// </summary>
    public static class PrerequisiteMonitor
    {
        /// <summary>
        /// Every key starts with "prereq.", which the re-scheduling in Tick relies on to tell a
        /// broken prerequisite from other SystemIssues entries; a new key without that prefix would
        /// never tighten the cadence.
        /// </summary>
        public const string PowerShellKey = "prereq.powershell";
        public const string WebView2Key   = "prereq.webview2";
        public const string DiskKey       = "prereq.disk";
        public const string DataFolderKey = "prereq.datafolder";
        public const string InstallFolderKey = "prereq.installfolder";
        public const string ToolsKey      = "prereq.tools";

        /// <summary>
        /// Replaced on every Schedule call; only one timer is armed at a time, and it fires once,
        /// with no period.
        /// </summary>
        private static System.Threading.Timer?       _timer;
        /// <summary>
        /// Counts every RunOnce call, including direct calls from outside the timer, and numbers
        /// the summary log line.
        /// </summary>
        private static int                           _runs;
        /// <summary>True once a PowerShell problem was reported, so the check
        /// that CLEARS it also kicks the pending update (see RunOnce).</summary>
        private static bool                          _psWasBroken;

        /// <summary>How often to re-check: every 10 minutes while everything
        /// passes, every 2 minutes while a prerequisite is broken.</summary>
        private static TimeSpan HealthyInterval => IntervalOr(TimeSpan.FromMinutes(10));
        /// <summary>
        /// With the override set, both intervals collapse to the same value, so the cadence no
        /// longer adapts.
        /// </summary>
        private static TimeSpan FailingInterval => IntervalOr(TimeSpan.FromMinutes(2));

        /// <summary>ICE_PREREQ_INTERVAL_SECONDS overrides both intervals (min 1 s).</summary>
        private static TimeSpan IntervalOr(TimeSpan dflt)
        {
            // A missing, non-numeric, zero or negative value keeps the default; for example "30"
            // gives 30 seconds for both intervals.
            if (!int.TryParse(Environment.GetEnvironmentVariable("ICE_PREREQ_INTERVAL_SECONDS"), out int s) || s < 1)
                return dflt;
            return TimeSpan.FromSeconds(s);
        }

        /// <summary>Begin background checking shortly after launch.</summary>
        public static void Start()
        {
            // The first run also goes through Tick, so it arms the adaptive cadence that follows.
            Schedule(TimeSpan.FromSeconds(3)); // let the app finish launching first
        }

        /// <summary>(Re)arm the timer. Every 10 minutes when everything checks out;
        /// every 2 minutes while any prerequisite is reported broken, so a problem
        /// is noticed and reported quickly. The interval adapts as problems are
        /// found and fixed, without restarting anything.</summary>
        private static void Schedule(TimeSpan due)
        {
            try
            {
                // Disposing the previous one-shot timer keeps at most one callback pending;
                // Schedule is called from that timer's own callback, after its work is done.
                _timer?.Dispose();
                // InfiniteTimeSpan as the period makes the timer one-shot, so Tick alone decides
                // when the next run happens.
                _timer = new System.Threading.Timer(_ => Tick(), null, due, System.Threading.Timeout.InfiniteTimeSpan);
            }
            catch (Exception ex) { AppLog.Write("PrerequisiteMonitor", ex); }
        }

        private static void Tick()
        {
            // RunOnce can also be called directly, so two runs can overlap; the counter is
            // interlocked, but _psWasBroken is a plain field.
            try { RunOnce(); }
            catch (Exception ex) { AppLog.Write("PrerequisiteMonitor", ex); }
            finally
            {
                // Re-arm AFTER the check finishes, so a slow run never overlaps
                // the next; and tighten the cadence while something is broken.
                Schedule(SystemIssues.Active.Any(i => i.Key.StartsWith("prereq.", StringComparison.Ordinal))
                    ? FailingInterval : HealthyInterval);
            }
        }

        /// <summary>Every key this monitor owns — evaluated and resolved even on a
        /// clean PC, so a fixed problem disappears from the panel by itself.</summary>
        private static readonly string[] AllKeys =
            { PowerShellKey, WebView2Key, DiskKey, DataFolderKey, InstallFolderKey, ToolsKey };

        /// <summary>Re-check everything and publish the result.</summary>
        public static IReadOnlyList<Finding> RunOnce()
        {
            // Interlocked because RunOnce is public and may run on another thread while the timer
            // also fires.
            int run = Interlocked.Increment(ref _runs);
            var findings = Evaluate();
            // Only the keys of failing checks; every owned key missing from this set is resolved
            // below.
            var broken = new HashSet<string>(findings.Select(f => f.Key));

            foreach (var f in findings)
                SystemIssues.Report(f.Key, f.Severity, f.Title, f.Detail);
            // Resolve runs for every owned key on every run, whether or not it was reported
            // before, so a recovered check clears itself without any extra state.
            foreach (var key in AllKeys)
                if (!broken.Contains(key))
                    SystemIssues.Resolve(key);

            // One summary line for every run that found a problem.
            if (findings.Count > 0)
                AppLog.Write("PrerequisiteMonitor",
                    $"check #{run}: {findings.Count} problem(s): " +
                    string.Join(" | ", findings.Select(f => f.Title)));

            // The update retry fires only on a broken→working change seen by RunOnce; a problem
            // reported through ReportPowerShell alone does not set _psWasBroken.
            bool psBroken = broken.Contains(PowerShellKey);
            if (_psWasBroken && !psBroken)
            {
                // Recovered — retry the waiting update now instead of leaving it
                // until the next scheduled update check.
                AppLog.Write("PrerequisiteMonitor", "PowerShell is working again; retrying the pending update check.");
                // Not awaited; the check continues in the background and its result does not
                // affect this run.
                UpdateService.CheckAndApplyAsync();
            }
            // Updated after the retry decision, so the retry fires once per recovery, not on every
            // later healthy run.
            _psWasBroken = psBroken;
            return findings;
        }

        /// <summary>The currently-failing prerequisites, worst first.</summary>
        public static IReadOnlyList<Finding> Evaluate()
        {
            // The order of these calls is the order findings are reported and listed in the
            // summary line.
            var list = new List<Finding>();
            Add(CheckPowerShellFinding(), list);
            Add(CheckWebView2(), list);
            Add(CheckDisk(), list);
            Add(CheckDataFolder(), list);
            Add(CheckInstallFolder(), list);
            Add(CheckTools(), list);
            return list;
        }

        /// <summary>Run the one-shot PowerShell probe and classify it with the same
        /// wording the update flow's own report uses.</summary>
        private static Finding? CheckPowerShellFinding()
        {
            // Probes "powershell.exe" by name, so the result depends on how the process resolves
            // that name.
            var (state, detail) = UpdateService.CheckPowerShellDetailed("powershell.exe");
            return DescribePowerShell(state, detail);
        }

        /// <summary>
        /// Report a PowerShell state learned OUTSIDE the monitor, such as by the
        /// update flow, so the panel shows the true reason immediately. The next
        /// monitor run re-checks anyway.
        /// </summary>
        public static void ReportPowerShell(UpdateService.PowerShellState state, string detail)
        {
            // Ok maps to null and nothing is reported; this path never resolves the key, and
            // clearing it is left to the next RunOnce.
            var f = DescribePowerShell(state, detail);
            if (f != null) SystemIssues.Report(f.Key, f.Severity, f.Title, f.Detail);
        }

        /// <summary>Map a PowerShellState to a user-facing finding (null = Ok), with
        /// the fix guidance each failure needs.</summary>
        public static Finding? DescribePowerShell(UpdateService.PowerShellState state, string detail)
        {
            switch (state)
            {
                case UpdateService.PowerShellState.Ok:
                    return null;

                case UpdateService.PowerShellState.NotInstalled:
                    return new Finding(PowerShellKey, IssueSeverity.Error,
                        "PowerShell is not installed on this PC.",
                        "Software updates cannot be installed because Windows PowerShell (powershell.exe) was not found. It is part of Windows 10 and 11: open an administrator Command Prompt and run 'sfc /scannow' to restore it, or on an older Windows install Windows Management Framework 5.1 from Microsoft. This warning stays until PowerShell works. The app re-checks every couple of minutes and installs any waiting update by itself as soon as it does.");

                case UpdateService.PowerShellState.Blocked:
                    return new Finding(PowerShellKey, IssueSeverity.Error,
                        "PowerShell is blocked on this PC.",
                        $"Windows or security software refused to run powershell.exe ({detail}) — typically an AppLocker or Software Restriction Policy, or antivirus. Software updates cannot be installed until an administrator allows powershell.exe for this user. This warning stays until PowerShell works. The app re-checks every couple of minutes and installs any waiting update by itself as soon as it does.");

                case UpdateService.PowerShellState.Unresponsive:
                    return new Finding(PowerShellKey, IssueSeverity.Error,
                        "PowerShell is not responding on this PC.",
                        $"{detail}. Software updates cannot be installed while it hangs. Restart the PC; if it persists, check for security software scanning powershell.exe or a damaged Windows installation ('sfc /scannow'). This warning stays until PowerShell works. The app re-checks every couple of minutes and installs any waiting update by itself as soon as it does.");

                // Any state not listed above, including ones added to PowerShellState later, falls
                // here and is still reported as an error.
                default:
                    return new Finding(PowerShellKey, IssueSeverity.Error,
                        "PowerShell is failing on this PC.",
                        $"{detail}. Software updates cannot be installed until powershell.exe runs normally; it may be restricted by policy or damaged ('sfc /scannow' in an administrator Command Prompt repairs Windows files). This warning stays until PowerShell works. The app re-checks every couple of minutes and installs any waiting update by itself as soon as it does.");
            }
        }

        private static Finding? CheckWebView2()
        {
            try
            {
                // An empty or whitespace version is treated the same as a missing runtime.
                string v = Microsoft.Web.WebView2.Core.CoreWebView2Environment.GetAvailableBrowserVersionString();
                return string.IsNullOrWhiteSpace(v) ? NoWebView2("no version was reported") : null;
            }
            catch (Exception ex)
            {
                // The "installed" wording is chosen by exception type name; any other failure
                // passes its own message through, without the trailing period.
                return NoWebView2(ex.GetType().Name.Contains("RuntimeNotFound")
                    ? "it is not installed"
                    : ex.Message.TrimEnd('.', ' '));
            }
        }

        private static Finding NoWebView2(string why) => new(WebView2Key, IssueSeverity.Error,
            "Microsoft Edge WebView2 Runtime is missing.",
            $"Tickers, clocks and web applets cannot display ({why}), and a screen that uses them may show 'Ready to Load' although content is assigned. Install the Evergreen WebView2 Runtime from Microsoft on this PC.");

        private static Finding? CheckDisk()
        {
            try
            {
                // The drive that holds the app's data folder.
                string? root = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
                // No root, such as for a relative path, means the drive cannot be checked, and no
                // finding is made.
                if (string.IsNullOrEmpty(root)) return null;
                var drive = new DriveInfo(root);
                // A drive that is not ready gives no finding; the limit is 1 GiB (1,073,741,824
                // bytes).
                if (!drive.IsReady || drive.AvailableFreeSpace >= MediaCacheService.MinimumFreeBytes) return null;
                return new(DiskKey, IssueSeverity.Error,
                    $"Disk {root} is almost full.",
                    $"Only {drive.AvailableFreeSpace / (1024 * 1024)} MB free on {root}. New content and software updates will NOT download until at least 1 GB is free; screens keep playing what is already cached. Free up space on this PC.");
            }
            catch { return null; }
        }

        private static Finding? CheckDataFolder()
        {
            // Same folder that SettingsStore writes settings.json into.
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MidaLix");
            try
            {
                // Created first so a folder that does not exist yet is not reported as unwritable.
                Directory.CreateDirectory(dir);
                if (UpdateService.IsWritable(dir)) return null;
                return NoDataFolder(dir, "it is not writable");
            }
            catch (Exception ex) { return NoDataFolder(dir, ex.Message.TrimEnd('.', ' ')); }
        }

        private static Finding NoDataFolder(string dir, string why) => new(DataFolderKey, IssueSeverity.Error,
            "This PC cannot save the app's data.",
            $"The folder {dir} cannot be written ({why}). Pairings, settings, logs and the offline media cache cannot be saved, so screens may " +
            "lose their pairing after a restart and this problem's own log lines may be lost. Check the folder's permissions, or free disk space.");

        private static Finding? CheckInstallFolder()
        {
            try
            {
                string exe = Environment.ProcessPath ?? "";
                // No process path means the folder cannot be tested, and the check reports
                // nothing.
                if (exe.Length == 0) return null;                       // no process path — nothing to test
                string dir = Path.GetDirectoryName(exe)!;
                if (UpdateService.IsWritable(dir)) return null;
                // A Warning, not an Error; the app still runs, it just cannot replace itself.
                return new(InstallFolderKey, IssueSeverity.Warning,
                    "Automatic updates are not possible on this copy.",
                    $"The program is installed in a protected folder ({dir}) that this user cannot write to, so it cannot replace itself. Install new versions manually, or move the program to a folder this user can write to.");
            }
            catch { return null; }
        }

        private static Finding? CheckTools()
        {
            string sys = Environment.SystemDirectory;
            // Only the system directory is searched, not PATH; the finding lists each missing
            // file, e.g. "cmd.exe, timeout.exe".
            var missing = new[] { "cmd.exe", "tasklist.exe", "taskkill.exe", "timeout.exe" }
                .Where(t => !File.Exists(Path.Combine(sys, t))).ToArray();
            if (missing.Length == 0) return null;
            return new(ToolsKey, IssueSeverity.Error,
                "Windows tools needed for updates are missing.",
                $"Not found in {sys}: {string.Join(", ", missing)}. The updater's helper script needs them, so software updates will fail or misbehave. " +
                "These are standard Windows components — repair Windows ('sfc /scannow' in an administrator Command Prompt) or restore them.");
        }

        private static void Add(Finding? f, List<Finding> list) { if (f != null) list.Add(f); }

        public sealed record Finding(string Key, IssueSeverity Severity, string Title, string Detail);
    }
}
