using System.Windows;

namespace MidaLix.Services
{
    /// <summary>
    /// Restarts the app in place: the same relaunch script as <see cref="UiHangWatchdog"/>, then
    /// a clean shutdown.
    /// </summary>
    public static class MemoryWatchdog
    {
        /// <summary>
        /// Obeys an acknowledged remote restart command. Called on a pool thread: the relaunch
        /// waits for this process to exit, and the shutdown runs on the UI thread.
        /// </summary>
        public static void RestartForRemoteCommand()
        {
            AppLog.Write("MemoryWatchdog", "Restarting for a remote restart command.");
            UiHangWatchdog.ScheduleRelaunch();
            Application.Current?.Dispatcher.Invoke(() => Application.Current.Shutdown());
        }
    }
}
