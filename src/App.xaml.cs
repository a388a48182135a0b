using System;
using System.Threading.Tasks;
using System.Windows;
using MidaLix.Services;

namespace MidaLix
{
    /// <summary>
    /// The start: one instance per session, the background services, the hub window and the
    /// update checks.
    /// </summary>
    public partial class App : Application
    {
        private SingleInstanceGuard? _guard;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            _guard = new SingleInstanceGuard("MidaLix");
            if (!_guard.TryAcquire())
            {
                // A copy is already running: bring its hub forward and leave.
                _guard.SignalRunningInstance();
                Shutdown();
                return;
            }

            DispatcherUnhandledException += (_, a) => AppLog.Write("App.Dispatcher", a.Exception);
            AppDomain.CurrentDomain.UnhandledException += (_, a) => AppLog.Write("App.Domain", (Exception)a.ExceptionObject);
            TaskScheduler.UnobservedTaskException += (_, a) => AppLog.Write("App.Task", a.Exception);

            AutoStartManager.ApplyFromSettings();
            UpdateService.RestoreIssues();
            PrerequisiteMonitor.Start();
            UiHangWatchdog.Start(Dispatcher);

            var hub = new MainWindow();
            MainWindow = hub;
            _guard.SecondInstanceLaunched += () => Dispatcher.BeginInvoke(hub.BringToFront);
            hub.Show();

            UpdateService.MarkStartupVerified();
            RunUpdateChecks();
        }

        /// <summary>An update check now, then every 30 minutes while a retry is due, else every 6 hours.</summary>
        private static async void RunUpdateChecks()
        {
            while (true)
            {
                await UpdateService.CheckAndApplyAsync();
                await Task.Delay(UpdateService.ShouldRetrySoon() ? TimeSpan.FromMinutes(30) : TimeSpan.FromHours(6));
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            _guard?.Dispose();
            base.OnExit(e);
        }
    }
}
