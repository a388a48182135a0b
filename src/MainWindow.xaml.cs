using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using MidaLix.Models;
using MidaLix.Services;
using MidaLix.Views;

namespace MidaLix
{
    /// <summary>
    /// The hub: shows the screen list and swaps to pairing or settings and back. It owns one
    /// player window per paired, connected display, keyed by StableId, and keeps them matched to
    /// the displays every 5 seconds and right after a pair or unpair.
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly DisplayDetectionService _detection = new DisplayDetectionService();
        private readonly ApiClient _api = new ApiClient();
        private readonly SelectDisplaysView _list;
        private readonly Dictionary<string, PlayerWindow> _players = new Dictionary<string, PlayerWindow>();
        private readonly DispatcherTimer _reconcileTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };

        // Players the operator closed with Escape stay closed until the app restarts or that
        // screen is paired again.
        private readonly HashSet<string> _dismissed = new HashSet<string>();

        // The open set the diagnostics file last described; null until it is first written.
        private string? _writtenOpenSet;

        public MainWindow()
        {
            InitializeComponent();
            _list = new SelectDisplaysView(_detection, _api);
            _list.PairRequested += ShowPairing;
            _list.OpenSettingsRequested += ShowSettings;
            _list.Unpaired += d => ClosePlayer(d.StableId);
            ShowList();

            _reconcileTimer.Tick += (_, _) => ReconcilePlayers();
            Loaded += (_, _) =>
            {
                ReconcilePlayers();
                _reconcileTimer.Start();
            };
        }

        /// <summary>Brings the hub forward, e.g. when the app is launched a second time.</summary>
        public void BringToFront()
        {
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Show();
            Activate();
        }

        private void ShowList() => Host.Content = _list;

        private void ShowPairing(DetectedDisplay display)
        {
            var view = new PairScreenView(display, _api);
            view.BackRequested += (_, _) => ShowList();
            view.PairedSuccessfully += (_, _) =>
            {
                _dismissed.Remove(display.StableId);
                ShowList();
                ReconcilePlayers();
            };
            Host.Content = view;
        }

        private void ShowSettings(DetectedDisplay display)
        {
            var view = new SettingsView(display, _api);
            view.BackRequested += ShowList;
            view.ScreenUnpaired += stableId =>
            {
                ClosePlayer(stableId);
                ShowList();
            };
            Host.Content = view;
        }

        private void ClosePlayer(string stableId)
        {
            if (_players.Remove(stableId, out var player)) player.Close();
            ReconcilePlayers();
        }

        private void ReconcilePlayers()
        {
            try
            {
                foreach (var (stableId, player) in _players.Where(kv => kv.Value.IsTornDown).ToList())
                {
                    if (player.DismissedByOperator) _dismissed.Add(stableId);
                    _players.Remove(stableId);
                }

                var paired = PairedScreensStore.LoadAll();
                var displays = _detection.GetActiveDisplays()
                    .Where(d => paired.ContainsKey(d.StableId) && !_dismissed.Contains(d.StableId))
                    .DistinctBy(d => d.StableId)
                    .ToDictionary(d => d.StableId);
                var desired = displays.Values
                    .Select(d => new DesiredScreen(d.StableId, paired[d.StableId].ScreenCode, d.LeftPx, d.TopPx, d.WidthPx, d.HeightPx))
                    .ToList();
                var open = _players.ToDictionary(kv => kv.Key, kv =>
                {
                    var t = kv.Value.TargetDisplay;
                    return new OpenPlayerState(t.ScreenCode, t.LeftPx, t.TopPx, t.WidthPx, t.HeightPx);
                });

                var actions = PlayerReconciler.Reconcile(desired, open);
                // Closes first: a changed code closes and reopens the same StableId.
                foreach (var stableId in actions.ToClose)
                    if (_players.Remove(stableId, out var player)) player.Close();
                foreach (var want in actions.ToOpen)
                {
                    var display = displays[want.StableId];
                    display.ScreenCode = want.ScreenCode;
                    display.State = PairState.Paired;
                    var player = new PlayerWindow(display);
                    _players[want.StableId] = player;
                    player.Show();
                }
                foreach (var move in actions.ToMove)
                    _players[move.StableId].Reposition(move.Left, move.Top, move.Width, move.Height);

                var openSet = string.Join("|", _players.Keys.Order(StringComparer.Ordinal));
                if (openSet == _writtenOpenSet) return;
                _writtenOpenSet = openSet;
                FieldDiagnostics.OpenPlayerKeys = _players.Keys.ToList();
                FieldDiagnostics.Write(_detection);
            }
            catch (Exception ex) { AppLog.Write("MainWindow.ReconcilePlayers", ex); }
        }
    }
}
