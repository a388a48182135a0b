using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Threading;

namespace MidaLix.Services
{
    /// <summary>
    /// Notices when the UI thread has stopped pumping messages and ends the process after
    /// scheduling a fresh launch of the same executable, so the signage comes back without
    /// anyone having to visit the site.
    ///
    /// <para>
    /// The relaunch is done by a small batch script written next to the executable: it waits
    /// until this process has exited, starts the executable again and deletes itself. A
    /// restart-loop guard stops relaunching when hangs keep recurring within a short window.
    /// </para>
    /// </summary>
    public static class UiHangWatchdog
    {
        /// <summary>How often the probe runs, posted from a background thread.</summary>
        private const int ProbeIntervalMs = 15_000;

        /// <summary>
        /// How long to wait for the dispatcher to actually run the no-op before calling it a
        /// miss. Deliberately generous relative to a normal dispatch: a UI thread busy with a
        /// startup render needs to not be mistaken for a hang, and a false positive here kills
        /// a healthy process.
        /// </summary>
        private const int ProbeTimeoutMs = 20_000;

        /// <summary>
        /// How many consecutive missed probes before acting. <c>3 × ≈ProbeIntervalMs</c> ≈ 45s
        /// of continuous non-response — long enough that a slow startup render or a momentary
        /// dispatcher backlog can't trip it, short enough that a real wedge is back within a
        /// minute rather than hours.
        /// </summary>
        private const int MissesBeforeRestart = 3;

        /// <summary>
        /// How many <i>consecutive</i> healthy probes it takes to clear the restart-loop
        /// history. Only a sustained, unbroken stretch of healthy probes
        /// (~<c>20 × ProbeIntervalMs</c> ≈ 5 minutes) — not a single isolated one — is enough
        /// to prove a restart genuinely worked.
        /// </summary>
        private const int SuccessesBeforeHistoryReset = 20;

        private static Timer? _timer;
        private static Dispatcher? _dispatcher;
        private static int _consecutiveMisses;
        private static int _consecutiveSuccesses;
        private static volatile bool _restarting;

        /// <summary>
        /// Maximum UI-hang-driven restarts allowed within <see cref="RestartLoopWindow"/>
        /// before the watchdog stops self-healing and leaves the process as it is, rather
        /// than spinning forever on a hang that a relaunch can't actually fix.
        /// </summary>
        private const int MaxRestartsInWindow = 3;

        /// <summary>
        /// Starts the watchdog on a background <see cref="System.Threading.Timer"/>, which
        /// runs on a thread-pool thread, so the watchdog keeps firing even when the UI thread
        /// is the very thing wedged. The first probe doesn't fire until a full interval has
        /// elapsed.
        /// </summary>
        public static void Start(Dispatcher uiDispatcher)
        {
            if (_timer != null) return; // idempotent
            _dispatcher = uiDispatcher;
            // A one-shot timer, re-armed only at the end of each probe, so a probe blocked for up
            // to ProbeTimeoutMs never overlaps the next one.
            _timer = new Timer(Probe, null, ProbeIntervalMs, Timeout.Infinite);
        }

        private static void Probe(object? state)
        {
            // Once a restart is under way, any stray callback must not count further misses or
            // schedule another relaunch.
            if (_restarting || _dispatcher is null) return;

            try
            {
                // Set by the dispatcher only when the no-op actually ran; a Completed status alone
                // is not taken as proof.
                bool completed = false;
                // A no-op posted at Background priority — low enough that input, rendering and
                // timers all run ahead of it, so it only completes once the dispatcher has
                // genuinely caught up with everything else.
                var result = _dispatcher.BeginInvoke(
                    DispatcherPriority.Background,
                    new Action(() => { completed = true; }));

                if (result.Wait(TimeSpan.FromMilliseconds(ProbeTimeoutMs)) == DispatcherOperationStatus.Completed
                    && completed)
                {
                    // Any healthy probe resets the miss count, so only three misses in a row
                    // trigger a restart, not three scattered ones.
                    if (_consecutiveMisses > 0)
                        AppLog.Write("UiHangWatchdog",
                            $"UI thread recovered after {_consecutiveMisses} miss(es).");
                    _consecutiveMisses = 0;
                    // Once a run of healthy probes is sustained, let the restart-loop record
                    // fade so it doesn't trip the safety net over a later, unrelated hang.
                    if (++_consecutiveSuccesses == SuccessesBeforeHistoryReset)
                        ClearRestartHistoryIfSustainedHealthy();
                    _timer?.Change(ProbeIntervalMs, Timeout.Infinite);
                    return;
                }
            }
            catch (Exception e)
            {
                // A thrown exception from Wait/BeginInvoke (e.g. the dispatcher being shut
                // down) is treated the same as a timeout — this thread never throws out of
                // its own timer callback, which would otherwise kill the watchdog silently.
                AppLog.Write("UiHangWatchdog", "Probe threw (" + e.Message + ") — treating as a miss.");
            }

            // Any miss breaks the healthy streak, so clearing the history needs another 20
            // unbroken successes.
            _consecutiveSuccesses = 0;
            _consecutiveMisses++;
            AppLog.Write("UiHangWatchdog",
                $"UI thread did not complete a no-op within {ProbeTimeoutMs}ms " +
                $"(miss {_consecutiveMisses}/{MissesBeforeRestart}).");

            // With 15s intervals and up to 20s waits, three misses mean roughly 45s or more with
            // no dispatch before acting.
            if (_consecutiveMisses >= MissesBeforeRestart)
                ForceRestart();
            else
                _timer?.Change(ProbeIntervalMs, Timeout.Infinite);
        }

        /// <summary>
        /// Kept under LocalApplicationData rather than in memory, because the count has to survive
        /// the kill and relaunch it is counting.
        /// </summary>
        private static string RestartStatePath =>
            System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "MidaLix", "hang_restart_state.txt");

        /// <summary>
        /// Deletes the restart-loop history file once the process has stayed healthy for
        /// <see cref="SuccessesBeforeHistoryReset"/> probes in a row.
        /// </summary>
        private static void ClearRestartHistoryIfSustainedHealthy()
        {
            try
            {
                var path = RestartStatePath;
                if (System.IO.File.Exists(path))
                {
                    System.IO.File.Delete(path);
                    AppLog.Write("UiHangWatchdog",
                        $"{SuccessesBeforeHistoryReset} consecutive healthy probes — restart history cleared.");
                }
            }
            catch { }
        }

        private static int RecordRestartAndGetCount()
        {
            var path = RestartStatePath;
            int count = 0;
            var windowStart = DateTime.UtcNow;
            try
            {
                if (System.IO.File.Exists(path))
                {
                    // The file holds "count windowStart", e.g. "2 2024-…Z"; a missing, unreadable
                    // or expired record restarts the count at 1 with the window starting now.
                    var parts = System.IO.File.ReadAllText(path).Split(' ', 2);
                    if (parts.Length == 2 && int.TryParse(parts[0], out var prev)
                        && DateTime.TryParse(parts[1], null, System.Globalization.DateTimeStyles.RoundtripKind, out var prevStart)
                        && DateTime.UtcNow - prevStart < RestartLoopWindow)
                    {
                        count = prev;
                        windowStart = prevStart;
                    }
                }
            }
            catch { }

            count++;
            try
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
                // Round-trip ("o") format with a UTC time so the RoundtripKind parse above reads
                // the same instant back.
                System.IO.File.WriteAllText(path, $"{count} {windowStart:o}");
            }
            catch { }

            return count;
        }

        private static void ForceRestart()
        {
            if (_restarting) return;
            // Set before any slow work so a concurrent Probe returns at once; the timer is
            // disposed so no further probes fire.
            _restarting = true;
            _timer?.Dispose();
            _timer = null;

            int restartCount = RecordRestartAndGetCount();

            // Restart-loop safety net: if this is the Nth+ hang in a short window and a fresh
            // process still hung 45s in, more automatic restarts won't help — stop here rather
            // than spinning forever.
            if (restartCount > MaxRestartsInWindow)
            {
                AppLog.Write("UiHangWatchdog",
                    $"UI thread unresponsive again, but this is restart #{restartCount} within " +
                    $"{RestartLoopWindow.TotalMinutes:F0} minutes — likely a hang caused by specific " +
                    "content or state, not a transient condition another restart would fix. NOT " +
                    "restarting again; leaving the process as-is so it doesn't spin all night. This " +
                    "needs investigation on site, not another automatic recovery.");
                return;
            }

            AppLog.Write("UiHangWatchdog",
                $"UI thread unresponsive for ~{MissesBeforeRestart * ProbeIntervalMs / 1000}s straight. " +
                $"Scheduling a relaunch and terminating this process. (Restart {restartCount} of " +
                $"{MaxRestartsInWindow} allowed within {RestartLoopWindow.TotalMinutes:F0} minutes.)");

            ScheduleRelaunch();

            try
            {
                // A clean shutdown could block forever on the same wedged dispatcher, so kill
                // the process outright.
                Process.GetCurrentProcess().Kill();
            }
            catch
            {
                // Fallback when Kill itself throws, so the process still ends.
                Environment.Exit(1);
            }
        }

        /// <summary>
        /// Schedules a fresh launch of this executable once this process has exited; also used by
        /// the remote-restart command. A failure is logged and the caller ends the process anyway.
        /// </summary>
        internal static void ScheduleRelaunch()
        {
            // A throwaway script waits for this process to disappear, starts the executable
            // again and deletes itself.
            try
            {
                var exePath = Environment.ProcessPath;
                if (!string.IsNullOrEmpty(exePath))
                {
                    var exeDir = System.IO.Path.GetDirectoryName(exePath);
                    int pid = Environment.ProcessId;
                    // A fresh GUID per script keeps a leftover script from an earlier restart from
                    // being overwritten while it may still run.
                    var scriptPath = System.IO.Path.Combine(exeDir!, $"hub_hangrestart_{Guid.NewGuid():N}.bat");
                    // The script polls tasklist once a second until this PID is gone, so the new
                    // instance never starts beside the old one; it then deletes itself.
                    var script =
                        "@echo off\r\n:wait\r\n" +
                        $"tasklist /FI \"PID eq {pid}\" 2>nul | find \"{pid}\" >nul\r\n" +
                        "if not errorlevel 1 ( timeout /t 1 /nobreak >nul & goto wait )\r\n" +
                        "start \"\" \"" + exePath + "\"\r\n" +
                        "del \"%~f0\"\r\n";
                    System.IO.File.WriteAllText(scriptPath, script);
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = "cmd.exe",
                        Arguments = "/c \"" + scriptPath + "\"",
                        CreateNoWindow = true,
                        UseShellExecute = false,
                        WorkingDirectory = exeDir,
                    });
                }
            }
            catch (Exception e)
            {
                // The process is killed even when no relaunch could be scheduled; staying wedged
                // is worse than staying down.
                AppLog.Write("UiHangWatchdog", "Failed to schedule relaunch (" + e.Message + "). Terminating anyway.");
            }
        }

        /// <summary>
        /// The window within which restarts are counted against <see cref="MaxRestartsInWindow"/>.
        /// </summary>
        private static readonly TimeSpan RestartLoopWindow = TimeSpan.FromMinutes(15);
    }
}
