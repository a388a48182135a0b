/*
 * Shows and edits the settings page for one detected display. Once the control has loaded,
 * PopulateAsync fills the screen, device and network labels, selects the saved speed limit and
 * then fetches the playlist to show rotation. Autostart and speed-limit changes are written to
 * SettingsStore at once. Unpair asks for confirmation, then removes this display's local pairing
 * and raises ScreenUnpaired; Back only raises BackRequested, so navigation is left to whoever
 * handles the events.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using MidaLix.Models;
using MidaLix.Services;

namespace MidaLix.Views;

/// <summary>
/// Per-screen settings, parameterised by which physical display this player is
/// showing. The unpair button unpairs this player's own screen, and nothing else.
/// </summary>
public partial class SettingsView : UserControl
{
    private readonly DetectedDisplay _display;
    private readonly ApiClient _api;
    /// <summary>
    /// Stays false while PopulateAsync fills the speed combo, so any SelectionChanged raised by
    /// that setup is ignored instead of saved.
    /// </summary>
    private bool _loaded;

    /// <summary>Raised when the user presses Back.</summary>
    public event Action? BackRequested;

    /// <summary>Raised with the display's stable id after the user unpairs this
    /// screen and its local pairing has been removed.</summary>
    public event Action<string>? ScreenUnpaired;

    private readonly PlaylistService _playlist = new();

    public SettingsView(DetectedDisplay display, ApiClient api)
    {
        InitializeComponent();
        _display = display;
        _api = api;
        // Populate once the control is loaded.
        Loaded += async (_, _) => await PopulateAsync();
    }

    private async Task PopulateAsync()
    {
        // ── This screen ──
        ScreenTitleText.Text = _display.DisplayLabel + " settings";
        ScreenSubtitle.Text = _display.PortLabel + " · Screen " + _display.ScreenCode;
        ScreenCodeText.Text = _display.ScreenCode ?? "—";
        // Only "online", in any letter case, counts as online; any other status is shown as it
        // stands, and a null one as Offline.
        bool online = string.Equals(_display.LiveStatus, "online", StringComparison.OrdinalIgnoreCase);
        ScreenStatusText.Text = online ? "Online" : (_display.LiveStatus ?? "Offline");
        ScreenStatusText.Foreground = (System.Windows.Media.Brush)FindResource(online ? "Status.Online" : "Muted.Text");
        DisplaySourceText.Text = _display.PortLabel;
        ResolutionText.Text = _display.ResolutionLabel;

        // ── Device ──
        MachineText.Text = DeviceInfoProvider.MachineName;
        OsText.Text = DeviceInfoProvider.OsDescription;
        // One compact Network row: interface type plus the adapter's friendly name.
        var (netType, netName, netIp) = DeviceInfoProvider.Network();
        // E.g. type Wi-Fi with adapter Office shows "Wi-Fi · Office"; a "—" name, or one equal to
        // the type, shows the type alone.
        NetworkText.Text = netName == "—" || string.Equals(netName, netType, StringComparison.OrdinalIgnoreCase)
            ? netType
            : $"{netType} · {netName}";
        IpText.Text = netIp;
        VersionText.Text = DeviceInfoProvider.AppVersion;
        AutoStartToggle.IsChecked = SettingsStore.Current.AutoStart;
        int[] options = { 0, 1, 2, 5, 10 };
        foreach (int opt in options)
        {
            SpeedLimitCombo.Items.Add(new ComboBoxItem
            {
                Content = opt == 0 ? "Unlimited" : $"{opt} Mbps",
                Tag = opt,
            });
        }
        // A stored value that is not among the options, e.g. 3, gives IndexOf -1 and so shows
        // Unlimited; because _loaded is still false, the stored 3 is not overwritten.
        SpeedLimitCombo.SelectedIndex = Math.Max(0, Array.IndexOf(options, SettingsStore.Current.SpeedLimitMbps));
        _loaded = true;

        // Rotation reflects the playlist's per-screen orientation; "—" if it could not be fetched.
        if (_display.ScreenCode is { } code)
        {
            // Runs after _loaded is set, so the combo already responds while the fetch is pending;
            // a display with no code leaves RotationText as it was.
            var result = await _playlist.FetchAsync(code);
            RotationText.Text = result.Error is null ? RotationLabel(result.Rotation) : "—";
        }
    }

    /// <summary>
    /// Any value other than 90, 180 or 270, such as -90, shows as landscape.
    /// </summary>
    private static string RotationLabel(int deg) => deg switch
    {
        90 => "Portrait (90°)",
        180 => "Reverse landscape (180°)",
        270 => "Reverse portrait (270°)",
        _ => "Landscape (0°)",
    };

    private void Back_Click(object sender, RoutedEventArgs e) => BackRequested?.Invoke();

    private void UnpairThis_Click(object sender, RoutedEventArgs e)
    {
        if (_display.ScreenCode is not { } code) return;
        if (MessageBox.Show(
                "Unpair " + _display.DisplayLabel + "? It will stop receiving content until paired again.",
                "Confirm Unpair",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        // The server call is not awaited and its result is discarded, so the local pairing is
        // removed and ScreenUnpaired is raised whether or not the dashboard call succeeds.
        _ = _api.UnpairScreenAsync(code, DeviceIdentity.GetOrCreateDeviceId());
        PairedScreensStore.Remove(_display.StableId);
        ScreenUnpaired?.Invoke(_display.StableId);
    }

    private void AutoStart_Click(object sender, RoutedEventArgs e)
    {
        // The preference is saved before the registry is updated; Set swallows registry failures,
        // so the saved setting can differ from the actual Run entry.
        bool on = AutoStartToggle.IsChecked == true;
        SettingsStore.Current.AutoStart = on;
        SettingsStore.Save();
        AutoStartManager.Set(on);
    }

    private void SpeedLimit_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_loaded) return;
        if (SpeedLimitCombo.SelectedItem is ComboBoxItem { Tag: int mbps })
        {
            SettingsStore.Current.SpeedLimitMbps = mbps;
            SettingsStore.Save();
        }
    }

    private async void TestSpeed_Click(object sender, RoutedEventArgs e)
    {
        // Disabling the button keeps a second test from starting while one runs; a result of zero
        // or less is shown as a failure.
        TestSpeedButton.IsEnabled = false;
        SpeedResultText.Text = "Testing…";
        SpeedResultText.Foreground = (System.Windows.Media.Brush)FindResource("Label.Text");
        double mbps = await SpeedTestService.MeasureMbpsAsync();
        SpeedResultText.Foreground = (System.Windows.Media.Brush)FindResource("Body.Text");
        SpeedResultText.Text = mbps > 0 ? $"{mbps:F1} Mbps" : "Test failed";
        TestSpeedButton.IsEnabled = true;
    }
}
