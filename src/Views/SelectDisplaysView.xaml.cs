/*
 * Shows one card per detected display and keeps that list current while the control is loaded. On
 * Loaded it hooks the window's display-change message, renders the cards, and subscribes to update
 * and issue notifications; it also polls every 5 seconds. Unloaded undoes all of this.
 * LoadDisplays merges the detected displays with the paired-screen store and compares a signature
 * string to skip rebuilding when nothing relevant changed; BuildCard, BuildStatusLine and
 * BuildActionArea then build each card. Pair, Settings and Unpair are handed to the host through
 * events, and Identify unlocks Pair through a static set of identified screens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using MidaLix.Models;
using MidaLix.Services;

namespace MidaLix.Views
{
    /// <summary>
    /// Lists the connected displays as one card each (status dot + Online/Offline +
    /// resolution, Identify, Settings, Unpair / Pair actions), with the issue strip,
    /// restart readiness banner, plan banner and update link around it.
    /// </summary>
    public partial class SelectDisplaysView : UserControl
    {
        /// <summary>
        /// Source of the active displays, queried on every LoadDisplays call.
        /// </summary>
        private readonly DisplayDetectionService _detection;
        private readonly ApiClient _api;
        /// <summary>
        /// Replaced by the freshly detected list only when the signature differs from the last
        /// rendered one.
        /// </summary>
        private List<DetectedDisplay> _displays = new List<DetectedDisplay>();
        /// <summary>
        /// The Tick handler calls LoadDisplays without force, so a 5-second poll with no change
        /// costs only a detection call and a string compare.
        /// </summary>
        private readonly DispatcherTimer _refreshTimer = new DispatcherTimer();
        /// <summary>
        /// A new timer is created for each final update result; the previous one is stopped first
        /// so it cannot overwrite newer text.
        /// </summary>
        private DispatcherTimer? _updateRevert;

        private const int WM_DISPLAYCHANGE = 0x007E; // an output/resolution/arrangement/orientation change
        /// <summary>
        /// The delegate is kept so that RemoveHook gets the same instance that AddHook got; a
        /// non-null value also means the hook is in place.
        /// </summary>
        private HwndSourceHook? _displayChangeHook;
        /// <summary>
        /// Unhooking removes the hook from the source it was added to, which is kept here.
        /// </summary>
        private HwndSource? _hookedSource;

        /// <summary>
        /// Raised by an enabled Pair button with that card's display; pairing itself is left to the
        /// handler.
        /// </summary>
        public event Action<DetectedDisplay>? PairRequested;
        /// <summary>
        /// Raised after the local unpair cleanup, with the display already reset to Unpaired.
        /// </summary>
        public event Action<DetectedDisplay>? Unpaired;
        /// <summary>
        /// Raised by the gear button on a paired card.
        /// </summary>
        public event Action<DetectedDisplay>? OpenSettingsRequested;

        public SelectDisplaysView(DisplayDetectionService detection, ApiClient api)
        {
            // Named elements such as VersionFooter are only assigned once InitializeComponent has
            // run.
            InitializeComponent();
            _detection = detection;
            _api = api;
            VersionFooter.Text = "Signage Hub  ·  v" + DeviceInfoProvider.AppVersion;
            // Subscribed once here; each Loaded only starts the timer again.
            _refreshTimer.Tick += (_, _) => LoadDisplays();

            // Wire the live checks (display detection + hot-swap, plan, issues, updates)
            // each time this page is loaded.
            Loaded += (_, _) =>
            {
                // If the control has no HwndSource yet, this does nothing, and only the 5-second
                // poll catches topology changes until the next Loaded.
                HookDisplayChangeNotifications();
                LoadDisplays();
                ShowRestartReadiness();
                LoadPlanInfoAsync();
                UpdateService.StatusChanged += OnUpdateStatus;
                // Status changes raised before this subscription would be missed, so the current
                // text is replayed; an empty status shows nothing.
                if (UpdateService.CurrentStatus.Length > 0) OnUpdateStatus(UpdateService.CurrentStatus);

                SystemIssues.Changed += OnIssuesChanged;
                // Renders once now, because Changed only fires on later changes.
                RenderIssues();

                // The interval is set on every Loaded, and the timer restarts after an Unloaded
                // has stopped it.
                _refreshTimer.Interval = TimeSpan.FromSeconds(5);
                _refreshTimer.Start();
            };
            Unloaded += (_, _) =>
            {
                // UpdateService and SystemIssues are static, so their events would otherwise keep
                // this control reachable and keep calling into a view that is no longer shown.
                UpdateService.StatusChanged -= OnUpdateStatus;
                SystemIssues.Changed -= OnIssuesChanged;
                _refreshTimer.Stop();
                _updateRevert?.Stop();
                _rescanFeedbackRevert.Stop();
                UnhookDisplayChangeNotifications();
            };
        }

        /// <summary>
        /// Built-in panels sort last: OrderBy gives them key 1 and every other port key 0, and the
        /// stable sort keeps detection order within each group, so [BuiltIn, HDMI] becomes [HDMI,
        /// BuiltIn].
        /// </summary>
        private void LoadDisplays(bool force = false)
        {
            var realDisplays = _detection.GetActiveDisplays()
                .OrderBy(d => d.Port == PortType.BuiltIn ? 1 : 0)
                .ToList();

            // The stored records are keyed by StableId. A display without a record keeps whatever
            // State detection gave it.
            var dict = PairedScreensStore.LoadAll();
            foreach (var d in realDisplays)
            {
                if (dict.TryGetValue(d.StableId, out var record))
                {
                    d.State = PairState.Paired;
                    d.ScreenCode = record.ScreenCode;
                    d.LiveStatus = record.Status;
                }
            }

            // Fingerprint = displays (incl. their detected size/port) + pairing
            // state/status. A new resolution must never reuse the old cached card
            // (its Pair action would carry the old resolution).
            var newSig = string.Join("|", realDisplays.Select(d =>
                $"{d.StableId}:{d.State}:{d.ScreenCode}:{d.LiveStatus}:{d.WidthPx}x{d.HeightPx}:{d.Port}"));
            // force is needed when something the signature does not include changes, such as a
            // screen newly added to the identified set.
            if (!force && newSig == _renderedSig) return;
            // Recorded before the rebuild, so the next tick with the same displays returns early.
            _renderedSig = newSig;

            _displays = realDisplays;

            // Rebuild the card list in place.
            CardHost.Children.Clear();
            foreach (var d in _displays)
            {
                CardHost.Children.Add(BuildCard(d));
            }

            int paired = _displays.Count(x => x.State == PairState.Paired);
            // With 3 displays and 1 paired this reads "3 connected · 1 paired"; with none paired
            // it reads "3 connected · none paired".
            CountText.Text = $"{_displays.Count} connected  ·  {(paired == 0 ? "none" : paired.ToString())} paired";

            // Report an issue while no display is detected, resolve it once one is.
            if (_displays.Count == 0)
            {
                // The fixed key "display.none" is the same one Resolve uses below, so a later
                // detection clears this issue.
                SystemIssues.Report("display.none", IssueSeverity.Error,
                    "No screens were detected.",
                    "Windows reported no monitors, so no player windows can open. Check the cables and that the TVs/monitors are switched on, then use Rescan. If the screens are connected, display detection itself may be failing — see errors.log.");
            }
            else
            {
                SystemIssues.Resolve("display.none");
            }
        }

        // Rebuild only when displays or pairing state actually changed, see LoadDisplays.
        private string _renderedSig = "\0";

        // Per-physical-screen "has the user identified this one yet" state, keyed by
        // StableId rather than by DetectedDisplay object identity - LoadDisplays()
        // rebuilds that object list every time.
        private static readonly HashSet<string> _identifiedStableIds = new HashSet<string>();

        /// <summary>
        /// Rescan drops the detection cache, forces a rebuild, then shows a temporary "rescanned"
        /// suffix.
        /// </summary>
        private void RescanButton_Click(object sender, RoutedEventArgs e)
        {
            // Force a genuine rescan - drops the cached snapshot first.
            DisplayDetectionService.InvalidateCache();
            // Stopping first restarts the 2-second window on repeated clicks.
            _rescanFeedbackRevert.Stop();
            // Because force always rebuilds, CountText is freshly written here, so the saved text
            // never already carries the suffix.
            LoadDisplays(force: true);

            // Show the feedback for ~2s, so someone who clicked it can tell it worked.
            _countTextBeforeRescan = CountText.Text;
            CountText.Text = _countTextBeforeRescan + "  ·  rescanned";
            // Removing before adding leaves exactly one handler, however many times the button is
            // clicked.
            _rescanFeedbackRevert.Tick -= RevertRescanFeedback;
            _rescanFeedbackRevert.Tick += RevertRescanFeedback;
            _rescanFeedbackRevert.Start();
        }

        private readonly DispatcherTimer _rescanFeedbackRevert = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        private string _countTextBeforeRescan = "";

        /// <summary>
        /// One-shot: stops its timer and restores the count text saved at click time.
        /// </summary>
        private void RevertRescanFeedback(object? sender, EventArgs e)
        {
            _rescanFeedbackRevert.Stop();
            CountText.Text = _countTextBeforeRescan;
        }

        /// <summary>
        /// Hides the restart banner when the check reports unattended recovery, otherwise shows its
        /// warning; an exception leaves the banner as it was.
        /// </summary>
        private void ShowRestartReadiness()
        {
            try
            {
                var readiness = UnattendedRestartCheck.Evaluate();
                if (readiness.WillRecoverUnattended)
                {
                    RestartWarningBanner.Visibility = Visibility.Collapsed;
                    return;
                }
                RestartWarningText.Text = readiness.Warning;
                RestartWarningBanner.Visibility = Visibility.Visible;
            }
            catch (Exception)
            {
            }
        }

        // ---------- structured banner strip ("Needs attention") ----------

        /// <summary>Re-render the banner strip above the card list from the current active issues.</summary>
        private void RenderIssues()
        {
            try
            {
                IssuesHost.Children.Clear();
                foreach (var issue in SystemIssues.Active)
                {
                    // Error issues use the Status.Offline brush as their accent and every other
                    // severity uses Banner.Border; a missing resource throws and is logged by the
                    // catch below.
                    var accent = (Brush)FindResource(issue.Severity == IssueSeverity.Error ? "Status.Offline" : "Banner.Border");
                    var body = new StackPanel();
                    body.Children.Add(new TextBlock { Text = issue.Title, Foreground = accent, FontSize = 12, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
                    // The detail line is added only when Detail is non-empty, followed by Since as
                    // year-month-day and 24-hour time.
                    if (issue.Detail.Length > 0)
                    {
                        body.Children.Add(new TextBlock
                        {
                            Text = $"{issue.Detail}  (since {issue.Since:yyyy-MM-dd HH:mm})",
                            Foreground = (Brush)FindResource("Banner.Text"), FontSize = 12,
                            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0)
                        });
                    }
                    // The 4-pixel left-only border forms the coloured accent stripe.
                    IssuesHost.Children.Add(new Border
                    {
                        Background = (Brush)FindResource("Banner.Bg"),
                        BorderBrush = accent,
                        BorderThickness = new Thickness(4, 0, 0, 0),
                        Padding = new Thickness(14, 10, 14, 10),
                        Margin = new Thickness(32, 10, 32, 0),
                        Child = body
                    });
                }
            }
            catch (Exception ex) { AppLog.Write("SelectDisplaysView.RenderIssues", ex); }
        }

        private void OnIssuesChanged()
        {
            // Queued through the dispatcher because Changed may be raised off the UI thread, and
            // RenderIssues touches UI elements.
            Dispatcher.BeginInvoke((Action)RenderIssues);
        }

        /// <summary>The bottom-right "Check for updates" link — a manual update check.</summary>
        private void CheckUpdate_Click(object sender, MouseButtonEventArgs e)
        {
            // The returned task is not awaited; progress and the result arrive through
            // StatusChanged and OnUpdateStatus.
            UpdateService.CheckNowAsync();
        }

        /// <summary>Shows UpdateService's running status text on the same footer link,
        /// clearing back to the idle caption once an "already current"/"couldn't reach"
        /// result has been shown for a few seconds.</summary>
        private void OnUpdateStatus(string status)
        {
            // Marshalled to the UI thread because the status can come from the update service's
            // own thread.
            Dispatcher.BeginInvoke((Action)(() =>
            {
                _updateRevert?.Stop();
                UpdateLink.Text = status;
                // Only text starting with these prefixes counts as a final result. Any other
                // status stays muted with an arrow cursor until the next status replaces it.
                bool offerClick = status.StartsWith("You're on") || status.StartsWith("Couldn't");
                UpdateLink.Cursor = offerClick ? Cursors.Hand : Cursors.Arrow;
                UpdateLink.Foreground = (Brush)FindResource(offerClick ? "Label.Text" : "Muted.Text");

                if (offerClick)
                {
                    // The link returns to the idle caption 6 seconds after a final result unless a
                    // newer status stops this timer first.
                    _updateRevert = new DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
                    _updateRevert.Tick += (_, _) =>
                    {
                        _updateRevert.Stop();
                        UpdateLink.Text = "Check for updates";
                        UpdateLink.Foreground = (Brush)FindResource("Label.Text");
                        UpdateLink.Cursor = Cursors.Hand;
                    };
                    _updateRevert.Start();
                }
            }));
        }

        // ---------- hot-swap live refresh (display topology change) ----------

        private void HookDisplayChangeNotifications()
        {
            if (_displayChangeHook != null) return; // already hooked (handles Loaded firing more than once)
            // This is the HwndSource of the hosting window; it is null when the control is not
            // presented in one.
            _hookedSource = PresentationSource.FromVisual(this) as HwndSource;
            if (_hookedSource == null) return;
            _displayChangeHook = WndProc;
            _hookedSource.AddHook(_displayChangeHook);
        }

        private void UnhookDisplayChangeNotifications()
        {
            if (_displayChangeHook == null) return;
            // Errors from RemoveHook are ignored, and the fields are cleared regardless so the
            // next Loaded can hook again.
            try { _hookedSource?.RemoveHook(_displayChangeHook); } catch { }
            _displayChangeHook = null;
            _hookedSource = null;
        }

        /// <summary>
        /// Runs for every message of the hosting window and only reacts to display changes. It
        /// returns zero and never sets handled, so other hooks and default processing still see
        /// each message.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_DISPLAYCHANGE)
            {
                // Invoke runs the reload synchronously on the UI thread. Without force, a change
                // that leaves every signature field unchanged does not rebuild, while a new
                // resolution changes WidthPx/HeightPx and does.
                Dispatcher.Invoke(() => LoadDisplays());
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Both glyphs are drawn with an icon font: the monitor glyph with the IconFont resource
        /// below, the gear as button content under the IconButton style.
        /// </summary>
        private static readonly string MonitorGlyph = char.ConvertFromUtf32(0xE7F4);
        private static readonly string GearGlyph = char.ConvertFromUtf32(0xE713);

        /// <summary>
        /// Grid layout: an auto-width icon tile, a star-width name and status column, and an
        /// auto-width action column; unselected displays are drawn at 0.78 opacity.
        /// </summary>
        private FrameworkElement BuildCard(DetectedDisplay d)
        {
            bool paired = d.State == PairState.Paired;

            var border = new Border
            {
                Background = (Brush)FindResource("Card.Bg"),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(16, 14, 16, 14),
                Margin = new Thickness(0, 0, 0, 12),
                Opacity = d.IsSelected ? 1.0 : 0.78
            };

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Monitor icon tile
            var iconTile = new Border
            {
                Width = 46,
                Height = 46,
                CornerRadius = new CornerRadius(10),
                Background = (Brush)FindResource(paired ? "Accent.Soft" : "Tile.Bg"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 16, 0)
            };
            iconTile.Child = new TextBlock
            {
                Text = MonitorGlyph,
                FontFamily = (FontFamily)FindResource("IconFont"),
                FontSize = 22,
                Foreground = (Brush)FindResource(paired ? "Label.Text" : "Icon.Muted"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(iconTile, 0);
            grid.Children.Add(iconTile);

            // Name + status line
            var textPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            var nameText = new TextBlock
            {
                Text = d.DisplayLabel + "  ·  " + d.PortLabel,
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                Foreground = (Brush)FindResource("Body.Text")
            };
            textPanel.Children.Add(nameText);

            textPanel.Children.Add(BuildStatusLine(d));

            Grid.SetColumn(textPanel, 1);
            grid.Children.Add(textPanel);

            // Actions
            var actions = BuildActionArea(d);
            Grid.SetColumn(actions, 2);
            grid.Children.Add(actions);

            border.Child = grid;
            return border;
        }

        /// <summary>
        /// For a paired display, "online" is matched case-insensitively and shows a green dot with
        /// "Online". Any other non-null status is shown verbatim in the muted colour, and a null
        /// status shows "Offline".
        /// </summary>
        private FrameworkElement BuildStatusLine(DetectedDisplay d)
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 5, 0, 0) };

            if (d.State == PairState.Paired)
            {
                bool online = string.Equals(d.LiveStatus, "online", StringComparison.OrdinalIgnoreCase);
                var dotColor = online ? (Brush)FindResource("Status.Online") : (Brush)FindResource("Muted.Text");

                panel.Children.Add(new Border
                {
                    Width = 7,
                    Height = 7,
                    CornerRadius = new CornerRadius(4),
                    Background = dotColor,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 6, 0)
                });

                panel.Children.Add(new TextBlock
                {
                    Text = online ? "Online" : (d.LiveStatus ?? "Offline"),
                    FontSize = 12,
                    Foreground = dotColor,
                    VerticalAlignment = VerticalAlignment.Center
                });

                panel.Children.Add(new TextBlock
                {
                    Text = "  ·  Code " + d.ScreenCode + "  ·  " + d.ResolutionLabel,
                    FontSize = 12,
                    Foreground = (Brush)FindResource("Muted.Text"),
                    VerticalAlignment = VerticalAlignment.Center
                });
            }
            else
            {
                // Any state other than Pending, including Unpaired, shows "Not paired".
                string label = d.State == PairState.Pending ? "Pending" : "Not paired";
                panel.Children.Add(new TextBlock
                {
                    Text = label + "  ·  " + d.ResolutionLabel,
                    FontSize = 12,
                    Foreground = (Brush)FindResource("Muted.Text"),
                    VerticalAlignment = VerticalAlignment.Center
                });
            }

            return panel;
        }

        /// <summary>
        /// Paired cards get Identify, Settings and Unpair; all other cards get Identify and Pair.
        /// </summary>
        private FrameworkElement BuildActionArea(DetectedDisplay d)
        {
            if (d.State == PairState.Paired)
            {
                var row = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

                row.Children.Add(BuildIdentifyButton(d));

                var settingsBtn = new Button
                {
                    Style = (Style)FindResource("IconButton"),
                    Content = GearGlyph,
                    ToolTip = "Settings",
                    Margin = new Thickness(0, 0, 8, 0)
                };
                AutomationProperties.SetName(settingsBtn, "Settings");
                settingsBtn.Click += (_, _) => OpenSettingsRequested?.Invoke(d);
                row.Children.Add(settingsBtn);

                var unpairBtn = new Button
                {
                    Style = (Style)FindResource("OutlineButton"),
                    Content = "Unpair"
                };
                // The confirmation and cleanup happen in UnpairRequested before the host is told
                // through Unpaired.
                unpairBtn.Click += (_, _) => UnpairRequested(d);
                row.Children.Add(unpairBtn);

                return row;
            }
            else
            {
                // Pair is disabled until this specific physical screen has been
                // identified via Identify.
                var row = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                row.Children.Add(BuildIdentifyButton(d));

                // This is read when the card is built, so enabling Pair requires a rebuild, which
                // the Identify handler forces.
                bool identified = _identifiedStableIds.Contains(d.StableId);
                var pairBtn = new Button
                {
                    Style = (Style)FindResource("PrimaryButton"),
                    Content = "Pair",
                    VerticalAlignment = VerticalAlignment.Center,
                    IsEnabled = identified,
                    ToolTip = identified ? null : "Click Identify first, to confirm this is the physical screen you mean to pair."
                };
                AutomationProperties.SetName(pairBtn, identified ? "Pair" : "Pair (click Identify first)");
                // The lambda captures this card's display object, which the next rebuild replaces.
                pairBtn.Click += (_, _) => PairRequested?.Invoke(d);
                row.Children.Add(pairBtn);
                return row;
            }
        }

        private Button BuildIdentifyButton(DetectedDisplay d)
        {
            var identifyBtn = new Button
            {
                Style = (Style)FindResource("OutlineButton"),
                Content = "Identify",
                Margin = new Thickness(0, 0, 8, 0)
            };
            AutomationProperties.SetName(identifyBtn, "Identify");
            identifyBtn.Click += (_, _) =>
            {
                // The overlay opens on every click, not only the first one.
                new IdentifyOverlayWindow(d).Show();
                // Rebuild only the first time this physical screen is identified.
                if (_identifiedStableIds.Add(d.StableId))
                {
                    LoadDisplays(force: true); // enables this card's Pair button now
                }
            };
            return identifyBtn;
        }

        /// <summary>
        /// Does nothing without a screen code or when the user declines the confirmation. Otherwise
        /// the local state is cleared whatever the server replies.
        /// </summary>
        private async void UnpairRequested(DetectedDisplay d)
        {
            if (d.ScreenCode == null) return;

            if (MessageBox.Show(
                    $"Unpair {d.DisplayLabel}? It will stop receiving content until paired again.",
                    "Confirm Unpair", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }

            // The task is discarded, so the server's result or failure is not checked here.
            _ = _api.UnpairScreenAsync(d.ScreenCode, DeviceIdentity.GetOrCreateDeviceId());
            MediaCacheService.MarkUnpairedAndDelete(d.ScreenCode);
            // This must happen before LoadDisplays below, or the reload would find the record and
            // mark the display paired again.
            PairedScreensStore.Remove(d.StableId);

            // The object passed in is reset before Unpaired is raised, so handlers see the
            // unpaired state.
            d.State = PairState.Unpaired;
            d.ScreenCode = null;
            d.LiveStatus = null;

            Unpaired?.Invoke(d);
            // The signature now differs in State and ScreenCode, so this non-forced reload still
            // rebuilds the cards.
            LoadDisplays();
        }

        /// <summary>
        /// Shows the plan banner only when the account is at or near its limit; nothing here hides
        /// it again.
        /// </summary>
        private async Task LoadPlanInfoAsync()
        {
            var plan = await _api.GetAccountPlanInfoAsync("");
            if (plan == null || !plan.AtOrNearLimit) return;

            // Invoke runs the update on the UI thread whichever thread the await resumes on.
            Dispatcher.Invoke(() =>
            {
                // With ScreensUsed 4 and ScreenLimit 5 this reads "… plan — 4 of 5 screens used.
                // Upgrade for more."
                PlanBannerText.Text =
                    $"{plan.PlanName} plan — {plan.ScreensUsed} of {plan.ScreenLimit} screens used. " +
                    "Upgrade for more.";
                PlanBanner.Visibility = Visibility.Visible;
            });
        }
    }
}
