using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using MidaLix.Models;
using MidaLix.Services;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace MidaLix.Views
{
    /// <summary>
    /// Fullscreen borderless playback window for ONE signage screen, pinned to that
    /// screen's monitor. One window per paired screen.
    ///
    /// Engine self-contained:
    ///   1) PlaylistService loads the persisted playlist, then the server's
    ///   2) MediaCacheService downloads the media files locally
    ///   3) Playback plays ONLY from local files
    ///   4) Polls server every 5 s (every 30 s once content is applied) for updates
    ///
    /// DecodedImageCache decodes the current image at the monitor's resolution;
    /// the cycle also self-heals via a content watchdog, and repeated
    /// advance requests can never overlap (see CycleGuard).
    /// </summary>
    public partial class PlayerWindow : Window
    {
        private readonly DetectedDisplay _display;
        private readonly PlaylistService _playlist = new PlaylistService();
        private readonly ApiClient _api = new ApiClient();
        private readonly MediaCacheService _cache;
        private readonly DispatcherTimer _imageDurationTimer = new DispatcherTimer();
        private readonly DispatcherTimer _pollTimer = new DispatcherTimer();
        private List<PlaylistItem> _allItems = new();
        private List<PlaylistItem> _cycleItems = new();
        private readonly List<(PlaylistItem item, WebView2 view)> _overlays = new();
        private readonly DispatcherTimer _scheduleTimer = new DispatcherTimer();
        private string _overlaySig = "";
        private string _cycleSig = "";
        private string? _currentHash = null;
        private int _currentIndex = -1;
        private int _cycleGen;
        private bool _tornDown;
        private IDisposable? _keepAwake;
        private bool _closing;
        private int _notFoundStreak;
        private const int NotFoundRepliesBeforeUnpair = 3;
        private int _rotation;
        private int _stageGen;
        private bool _rebuilding;
        private bool _rebuildQueued;
        private bool _rebuildForceQueued;

        private const int WM_SYSCOMMAND = 0x0112;
        private const int SC_SCREENSAVE = 0xF140;
        private const int SC_MONITORPOWER = 0xF170;
        private const uint SWP_NOZORDER = 0x0004;
        private const uint SWP_SHOWWINDOW = 0x0040;

        [DllImport("user32.dll", SetLastError = true)]
        internal static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

        /// <summary>Prepared fullscreen media, keyed by file path and target render width.</summary>
        private readonly DecodedImageCache _images = new DecodedImageCache();

        private static CoreWebView2Environment? _sharedEnv = null;
        private bool _fullscreenAppletReady = false;
        private DateTime _lastRenderUtc = DateTime.UtcNow;

        /// <summary>Side-by-side double-buffered video. Each video is decoded by its OWN
        /// MediaElement; when the next one's FIRST FRAME arrives the two surfaces swap and
        /// the outgoing one is stopped+closed (so it releases its hardware-decoder session —
        /// a stale session is what hung some GPUs on the NEXT video's first frame). A failed
        /// standby source can never clear the visible one.</summary>
        private readonly DispatcherTimer _videoWatchdog = new DispatcherTimer();
        private readonly DispatcherTimer _contentWatchdog = new DispatcherTimer();
        private readonly CycleGuard _cycleGuard = new CycleGuard();
        private bool _videoBIsActive = false;

        // Off-screen while the standby video loads; the swap just moves it back to 0.
        // 20000 px clears any realistic virtual desktop.
        private const double OffscreenWhilePreloading = 20000.0;

        /// <summary>WPF transforms of the two video surfaces (off-screen parking).</summary>
        private readonly TranslateTransform _videoSurfaceOffset = new TranslateTransform();
        private readonly TranslateTransform _videoSurfaceBOffset = new TranslateTransform();

        /// <summary>Generation of the standby video currently loading (discard stale events).</summary>
        private int _pendingVideoGen = -1;

        private bool _currentIsContinuousApplet;

        private const string AppletHost = "applet.belbebex.local";
        private string? _appletHostFolder;
        private int _appletNavCounter;
        private CoreWebView2? _preparedCore;

        private const string AndroidBridgeScript =
            "\n        window.Android = {" +
            "\n            onAppletReady:    function()  { try { chrome.webview.postMessage(JSON.stringify({type:'ready'})); } catch(e){} }," +
            "\n            onAppletComplete: function()  { try { chrome.webview.postMessage(JSON.stringify({type:'complete'})); } catch(e){} }," +
            "\n            onAppletError:    function(m) { try { chrome.webview.postMessage(JSON.stringify({type:'error',message:String(m)})); } catch(e){} }," +
            "\n            onAppletDuration: function(s) { try { chrome.webview.postMessage(JSON.stringify({type:'duration',seconds:s})); } catch(e){} }" +
            "\n        };" +
            "\n        document.addEventListener('keydown', function(e){" +
            "\n            if (e.key === 'Escape' || e.keyCode === 27) { try { chrome.webview.postMessage(JSON.stringify({type:'escape'})); } catch(err){} }" +
            "\n        });";

        private readonly DispatcherTimer _progressTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        private bool _progressWired;
        private bool _progressRefreshing;
        private DownloadProgressTracker? _progress;
        private int _progressGen;
        private bool _progressFullScreen;

        public PlayerWindow(DetectedDisplay display)
        {
            InitializeComponent();
            _display = display;
            // The media cache is per screen code, with "default" when there is none.
            _cache = new MediaCacheService(display.ScreenCode ?? "default");
            WindowStartupLocation = WindowStartupLocation.Manual;
            WindowState = WindowState.Normal;

            SourceInitialized += (_, _) =>
            {
                PositionOnTargetMonitor();
                HookSystemCommandFilter();
            };

            _imageDurationTimer.Tick += (_, _) => AdvanceToNext();

            VideoSurface.MediaEnded += OnVideoEnded;
            VideoSurfaceB.MediaEnded += OnVideoEnded;
            VideoSurface.MediaFailed += OnVideoFailed;
            VideoSurfaceB.MediaFailed += OnVideoFailed;
            VideoSurface.MediaOpened += OnVideoOpened;
            VideoSurfaceB.MediaOpened += OnVideoOpened;
            VideoSurface.RenderTransform = _videoSurfaceOffset;
            VideoSurfaceB.RenderTransform = _videoSurfaceBOffset;

            _videoWatchdog.Interval = TimeSpan.FromSeconds(5);
            _videoWatchdog.Tick += (_, _) => CheckVideoProgress();

            _contentWatchdog.Interval = TimeSpan.FromMinutes(1);
            _contentWatchdog.Tick += (_, _) => CheckStillAlive();

            _pollTimer.Interval = TimeSpan.FromSeconds(5);
            _pollTimer.Tick += async (_, _) => await PollAsync();

            // Schedules switch items on and off over the day: re-evaluate once a minute.
            _scheduleTimer.Interval = TimeSpan.FromSeconds(60);
            _scheduleTimer.Tick += async (_, _) => await RebuildActiveSetAsync(false);

            PreviewKeyDown += (_, e) =>
            {
                if (e.Key == Key.Escape) CloseAndReturnToHub();
            };

            LayoutRoot.SizeChanged += (_, _) => ApplyOverlayLayout();
            WindowRoot.SizeChanged += (_, _) => ApplyRotation();

            Loaded += async (_, _) =>
            {
                Activate();
                Focus();
                ShowReadyToLoad();
                _keepAwake = DisplayKeepAwake.Acquire();

                if (_display.ScreenCode != null)
                    _api.SendDeviceInfoAsync(_display.ScreenCode, DeviceIdentity.GetOrCreateDeviceId());

                // Start from the persisted playlist so the screen plays before the server answers.
                if (_display.ScreenCode != null)
                {
                    var cached = _playlist.LoadPersisted(_display.ScreenCode);
                    bool applied = cached != null && cached.Items.Count > 0;
                    // A persisted playlist counts as applied only if it has items and the apply
                    // succeeded. Only then is its hash kept and polling slowed.
                    if (applied)
                        applied = await ApplyPlaylistAsync(cached!.Items, cached.Rotation);
                    if (applied)
                    {
                        _currentHash = cached!.Hash;
                        SlowDownPoll();
                    }
                }

                await PollAsync();
                // The window may have closed during the first poll, and starting timers after
                // teardown would keep them running.
                if (_tornDown) return;
                _pollTimer.Start();
                _scheduleTimer.Start();
                _contentWatchdog.Start();
            };

            Closed += (_, _) => TearDown();
        }

        private void TearDown()
        {
            // The flag makes teardown run only once, even if Closed and other paths reach it
            // again.
            if (_tornDown) return;
            _tornDown = true;
            try
            {
                _pollTimer.Stop();
                _scheduleTimer.Stop();
                _imageDurationTimer.Stop();
                _videoWatchdog.Stop();
                _contentWatchdog.Stop();
                _progressTimer.Stop();
                _progress = null;

                try { VideoSurface.Stop(); VideoSurface.Close(); VideoSurface.Source = null; } catch { }
                try { VideoSurfaceB.Stop(); VideoSurfaceB.Close(); VideoSurfaceB.Source = null; } catch { }
                ImageSurface.Source = null;
                _images.Dispose();

                foreach (var (_, wv) in _overlays)
                {
                    try
                    {
                        OverlayHost.Children.Remove(wv);
                        wv.Dispose();
                    }
                    catch { }
                }
                _overlays.Clear();

                try
                {
                    if (FullscreenApplet.CoreWebView2 != null)
                    {
                        // The handlers are detached before disposal so that late events do not
                        // reach a torn-down window.
                        FullscreenApplet.CoreWebView2.WebMessageReceived -= OnAppletWebMessage;
                        FullscreenApplet.CoreWebView2.ProcessFailed -= OnAppletProcessFailed;
                    }
                    FullscreenApplet.Dispose();
                }
                catch { }
                _preparedCore = null;
                _fullscreenAppletReady = false;

                _keepAwake?.Dispose();
                _keepAwake = null;
            }
            catch (Exception ex) { AppLog.Write(nameof(PlayerWindow), ex); }
        }

        public bool IsTornDown => _tornDown;

        /// <summary>Swallow screen-saver and monitor power-off commands while the player runs.</summary>
        private void HookSystemCommandFilter()
        {
            (PresentationSource.FromVisual(this) as HwndSource)?.AddHook(
                (IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) =>
                {
                    if (msg == WM_SYSCOMMAND)
                    {
                        // The low four bits of a WM_SYSCOMMAND wParam are reserved by the system,
                        // so the value is masked before comparing it with the SC_ codes.
                        int command = wParam.ToInt32() & 0xFFF0;
                        if (command == SC_SCREENSAVE || command == SC_MONITORPOWER)
                            handled = true;
                    }
                    // Returning zero with handled set swallows the command. Other system commands
                    // pass through untouched.
                    return IntPtr.Zero;
                });
        }

        private void PositionOnTargetMonitor()
        {
            SetWindowPos(new WindowInteropHelper(this).Handle, IntPtr.Zero,
                _display.LeftPx, _display.TopPx, _display.WidthPx, _display.HeightPx,
                SWP_NOZORDER | SWP_SHOWWINDOW);
        }

        public DetectedDisplay TargetDisplay => _display;

        public void Reposition(int left, int top, int width, int height)
        {
            _display.LeftPx = left;
            _display.TopPx = top;
            _display.WidthPx = width;
            _display.HeightPx = height;
            PositionOnTargetMonitor();
        }

        private void SlowDownPoll()
        {
            // The interval is only ever raised, never lowered, so calling this repeatedly is
            // harmless.
            if (_pollTimer.Interval < TimeSpan.FromSeconds(30))
                _pollTimer.Interval = TimeSpan.FromSeconds(30);
        }

        public bool DismissedByOperator { get; private set; }

        private void CloseAndReturnToHub()
        {
            // The flag stops a second close when Escape arrives from both the window and an
            // applet.
            if (_closing) return;
            _closing = true;
            DismissedByOperator = true;
            // The hub is looked up before Close so it can be brought back afterwards.
            var hub = Application.Current?.MainWindow;
            Close();
            if (hub != null && hub != this)
            {
                if (hub.WindowState == WindowState.Minimized)
                    hub.WindowState = WindowState.Normal;
                hub.Activate();
            }
        }

        private async Task PollAsync()
        {
            if (_tornDown || _display.ScreenCode == null) return;

            RemoteRestartService.CheckAsync(_api, _display.ScreenCode);
            var result = await _playlist.FetchAsync(_display.ScreenCode, _currentHash);

            if (result.Error == "not_found" || result.Error == "no_code")
            {
                // A single odd reply must not unpair a working screen.
                if (++_notFoundStreak < NotFoundRepliesBeforeUnpair)
                {
                    SystemIssues.Report("server.notfound." + _display.StableId, IssueSeverity.Warning,
                        $"The server says screen {_display.ScreenCode} is not paired ({_notFoundStreak} of {NotFoundRepliesBeforeUnpair} replies).",
                        "The screen keeps playing what it has. If the server keeps saying this, the pairing is removed from this PC and the player closes. Check that the screen still exists and is assigned in the BelbeBex dashboard.");
                    return;
                }

                string code = _display.ScreenCode;
                SystemIssues.Resolve("server.notfound." + _display.StableId);
                SystemIssues.Resolve(PlaylistService.ScreenKeyPrefix + code);
                SystemIssues.Report("server.unpaired." + _display.StableId, IssueSeverity.Error,
                    "Screen " + code + " was unpaired by the server.",
                    $"The server replied '{result.Error}' {NotFoundRepliesBeforeUnpair} times in a row, so this PC removed the pairing for \"{_display.DisplayLabel}\" and closed its player; the panel is now dark. "
                    + "If that is not intended, check the screen in the BelbeBex dashboard, then pair it again from this PC's Hub.");
                // The pairing is removed before closing, so the screen is not paired again from
                // the stored list.
                PairedScreensStore.Remove(_display.StableId);
                Dispatcher.Invoke(Close);
                return;
            }

            // Any other reply, including other errors, resets the streak. Only consecutive
            // not-found replies lead to unpairing.
            _notFoundStreak = 0;
            SystemIssues.Resolve("server.notfound." + _display.StableId);

            // An unchanged reply, or one whose hash is already applied, leaves playback untouched.
            if (!result.Changed || result.Hash == _currentHash) return;
            if (await ApplyPlaylistAsync(result.Items, result.Rotation))
            {
                _currentHash = result.Hash;
                SlowDownPoll();
            }
        }

        private static int Normalize(int deg)
        {
            // This folds any integer into 0..359 before checking it, including negative values.
            // For example, -90 gives (-90 + 360) % 360 = 270, and 450 gives 90. Any angle that is
            // not a right angle, such as 45, falls back to 0.
            int d = (deg % 360 + 360) % 360;
            return d is 90 or 180 or 270 ? d : 0;
        }

        private void ApplyRotation()
        {
            double w = WindowRoot.ActualWidth;
            double h = WindowRoot.ActualHeight;
            if (w <= 0 || h <= 0) return;

            // Portrait rotations swap the layout's sides before turning it.
            if (_rotation == 90 || _rotation == 270)
            {
                // On a 1920x1080 monitor rotated 90, the layout becomes 1080 wide and 1920 tall,
                // and the 90-degree turn then makes it fill the landscape window.
                LayoutRoot.Width = h;
                LayoutRoot.Height = w;
            }
            else
            {
                LayoutRoot.Width = w;
                LayoutRoot.Height = h;
            }
            // Rotating about the centre keeps the swapped layout centred in WindowRoot. Its
            // alignment is already Center.
            LayoutRoot.RenderTransformOrigin = new Point(0.5, 0.5);
            LayoutRoot.RenderTransform = _rotation == 0 ? Transform.Identity : new RotateTransform(_rotation);
        }

        private async Task<bool> ApplyPlaylistAsync(List<PlaylistItem> all, int rotation)
        {
            // Each apply takes a new generation. Any staging, progress reporting or cleanup
            // started under an older number is discarded once a newer playlist begins.
            int gen = ++_stageGen;
            var mediaUrls = all.Where(i => !i.IsApplet && !string.IsNullOrEmpty(i.FilePath))
                .Select(i => i.FilePath).Distinct().ToList();

            // An empty _allItems means nothing has been applied yet, so the new playlist is used
            // immediately and files are fetched while it plays.
            if (_allItems.Count == 0)
            {
                // Nothing on screen yet: start right away, items show up as their files land.
                _rotation = Normalize(rotation);
                ApplyRotation();
                _allItems = all;
                BeginDownloadProgress(all, mediaUrls, gen, true);
                await RebuildActiveSetAsync(true);
                DemoteSyncOverlayToCard(gen);
                // This is not awaited, so the first playlist starts playing before the download
                // finishes. Failures are reported through EndDownloadProgress, not thrown.
                _ = StageInBackgroundAsync(mediaUrls, gen);
                return true;
            }

            // Content is already playing: keep it until the new playlist is fully on disk.
            BeginDownloadProgress(all, mediaUrls, gen, false);
            bool ok;
            try
            {
                // The progress card is closed on both success and exception, so a throwing
                // download never leaves the timer running.
                ok = await _cache.StageAllAsync(mediaUrls);
            }
            catch
            {
                EndDownloadProgress(gen, false, true);
                throw;
            }
            EndDownloadProgress(gen, ok, true);
            // The generation check comes before the success check, so a superseded playlist is
            // dropped even if all its files arrived.
            if (gen != _stageGen) return false;   // a newer playlist took over meanwhile
            if (!ok) return false;

            _rotation = Normalize(rotation);
            ApplyRotation();
            _allItems = all;
            // Cleanup runs only after the new set is fully staged and accepted, so files still
            // needed by the old playlist stay until then.
            _cache.Cleanup(mediaUrls);
            await RebuildActiveSetAsync(true);
            return true;
        }

        private async Task StageInBackgroundAsync(List<string> urls, int gen)
        {
            try
            {
                bool ok = await _cache.StageAllAsync(urls);
                EndDownloadProgress(gen, ok, false);
                // Files are only cleaned up if no newer playlist has started staging meanwhile,
                // because cleanup keeps just this list's files.
                if (ok && gen == _stageGen)
                    _cache.Cleanup(urls);
            }
            catch
            {
                EndDownloadProgress(gen, false, false);
            }
        }

        private async Task RebuildActiveSetAsync(bool force)
        {
            if (_tornDown) return;
            // A rebuild already running picks this request up when it finishes.
            if (_rebuilding)
            {
                // Requests that arrive during a rebuild collapse into one rerun. If any of them
                // asked for force, the rerun is forced.
                _rebuildQueued = true;
                _rebuildForceQueued |= force;
                return;
            }
            _rebuilding = true;
            try
            {
                do
                {
                    _rebuildQueued = false;
                    // Only the first pass uses the caller's force. Later passes use only what
                    // queued requests asked for.
                    bool forceThis = force || _rebuildForceQueued;
                    _rebuildForceQueued = false;
                    await RebuildActiveSetCoreAsync(forceThis);
                    force = false;
                } while (_rebuildQueued && !_tornDown);
            }
            finally
            {
                _rebuilding = false;
            }
        }

        private async Task RebuildActiveSetCoreAsync(bool force)
        {
            var now = DateTime.Now;
            // An item with no schedule counts as always active.
            var active = _allItems.Where(i => i.Schedule?.IsActive(now) ?? true).ToList();
            var overlays = active.Where(i => i.IsApplet && i.CanCoexist).ToList();
            var cycle = active.Where(i => !i.IsApplet || !i.CanCoexist).ToList();

            string overlaySig = string.Join("|", overlays.Select(ItemKey));
            string cycleSig = string.Join("|", cycle.Select(ItemKey));
            // Force rebuilds both parts even when their signatures are unchanged.
            bool overlaysChanged = force || overlaySig != _overlaySig;
            bool cycleChanged = force || cycleSig != _cycleSig;
            if (!overlaysChanged && !cycleChanged) return;

            _cycleSig = cycleSig;
            if (overlaysChanged)
            {
                // The signature is cleared first, so a failed or interrupted overlay rebuild is
                // seen as changed next time and retried.
                _overlaySig = "";
                try
                {
                    if (await RebuildOverlaysAsync(overlays))
                        _overlaySig = overlaySig;
                }
                catch (Exception) { /* overlays are retried on the next rebuild */ }
            }
            if (_tornDown) return;

            if (cycleChanged)
            {
                _cycleItems = cycle;
                // Bumping the generation makes any in-flight advance and any pending standby video
                // from the previous cycle ignore their results.
                _cycleGen++;
                _imageDurationTimer.Stop();
                StopVideo();
                ReleaseCycleGuard();
                _currentIndex = -1;
                _images.Clear();
                // The idle clock is reset so the content watchdog does not restart a cycle that
                // has just been rebuilt.
                _lastRenderUtc = DateTime.UtcNow;
                if (_cycleItems.Count == 0)
                {
                    HideAllMainSurfaces();
                    if (overlays.Count == 0) ShowReadyToLoad();
                    else HideReadyToLoad();
                }
                else
                {
                    AdvanceToNext();
                }
            }
        }

        private static string ItemKey(PlaylistItem i)
        {
            if (!i.IsApplet)
                return $"m:{i.FilePath}:{i.DisplayOrder}:{i.DurationSeconds}";
            // The html length stands in for its content. An edit that keeps the same length is not
            // seen as a change.
            return $"a:{i.AppletId}:{i.DisplayOrder}:{i.WebviewHtml?.Length ?? 0}";
        }

        private void ReleaseCycleGuard()
        {
            _cycleGuard.ForceRelease();
        }

        private async void AdvanceToNext()
        {
            if (_tornDown) return;
            if (_cycleItems.Count == 0) { HideAllMainSurfaces(); return; }

            // A single advance ends by awaiting render work; repeated/overlapping requests
            // (MediaOpened + watchdog + button + cycle end) must never run it in parallel.
            if (!_cycleGuard.TryEnter(out int myToken)) return;
            int gen = _cycleGen;
            try
            {
                // Try EVERY item: a broken image/video must never leave the display black while
                // other items would render. Only a full pass with nothing showable lands on the
                // "Ready to load" screen.
                for (int attempt = 0; attempt < _cycleItems.Count; attempt++)
                {
                    _imageDurationTimer.Stop();
                    _currentIsContinuousApplet = false;   // overwritten by ShowFullscreenAppletAsync when applicable
                    // _currentIndex starts at -1, so the first advance shows item 0, and the index
                    // wraps back to 0 after the last item.
                    _currentIndex = (_currentIndex + 1) % _cycleItems.Count;
                    var item = _cycleItems[_currentIndex];

                    // Videos are handled separately (see below): the outgoing video keeps
                    // playing until the incoming one renders its first frame, so a hung/slow
                    // source can never leave the screen black.
                    if (item.FileType != "video")
                        StopVideo();

                    try
                    {
                        switch (item.FileType)
                        {
                            case "image": await ShowImageAsync(item); break;
                            case "video": await ShowVideoAsync(item); break;
                            case "applet": await ShowFullscreenAppletAsync(item); break;
                            // A continue inside the switch continues the for loop, so an unknown
                            // type moves on to the next item.
                            default: continue; // unknown type: next item
                        }
                    }
                    catch (Exception)
                    {
                        if (gen != _cycleGen) return;  // a reload restarted the rotation while we loaded
                        continue; // next item
                    }

                    // A newer cycle started while this item loaded, so that cycle's own advance
                    // owns the screen and the timers.
                    if (gen != _cycleGen) return;  // a reload restarted the rotation while we loaded
                    _lastRenderUtc = DateTime.UtcNow;
                    return; // shown something — stop here
                }

                // Full pass, nothing showable (all missing/failed): park on "Ready to load"
                // but keep re-checking — files may finish downloading later.
                if (gen != _cycleGen) return;  // a reload restarted the rotation while we loaded
                ShowReadyToLoad();
                // With nothing to show, the duration timer is reused as a 15-second retry tick
                // that calls AdvanceToNext again.
                _imageDurationTimer.Interval = TimeSpan.FromSeconds(15);
                _imageDurationTimer.Start();
            }
            finally
            {
                _cycleGuard.Exit(myToken);
            }
        }

        private async Task<string?> ResolveLocalPathAsync(string url, TimeSpan limit)
        {
            if (_cache.IsCached(url))
                return await _cache.GetLocalPathAsync(url);
            var fetch = _cache.GetLocalPathAsync(url);
            // The wait is bounded, but the fetch itself is not cancelled and may still finish and
            // cache the file.
            if (await Task.WhenAny(fetch, Task.Delay(limit)) == fetch)
                return await fetch;
            // The download is left running in the background, but a faulted task that nobody
            // observes counts as an unhandled error — observe it explicitly.
            fetch.ContinueWith(t => _ = t.Exception, TaskContinuationOptions.OnlyOnFaulted);
            throw new TimeoutException($"content not ready within {limit.TotalSeconds:F0}s: {url}");
        }

        private async Task ShowImageAsync(PlaylistItem item)
        {
            HideReadyToLoad();

            // 60 s only guards a stalled download.
            string local = await ResolveLocalPathAsync(item.FilePath, TimeSpan.FromSeconds(60));

            // Decode for THIS monitor at its true resolution. On a portrait screen the width
            // to fill is the SHORTER rotated side (height when rotated 90/270).
            int rw = _rotation == 90 || _rotation == 270 ? _display.HeightPx : _display.WidthPx;
            var bmp = _images.Get(local, rw);

            FullscreenApplet.Visibility = Visibility.Collapsed;
            CollapseBothVideoSurfaces();
            ImageSurface.Source = bmp;
            ImageSurface.Visibility = Visibility.Visible;

            // A duration of 0 or less still shows the image for 1 second, so the timer never gets
            // a zero or negative interval.
            _imageDurationTimer.Interval = TimeSpan.FromSeconds(Math.Max(1, item.DurationSeconds));
            _imageDurationTimer.Start();
        }

        private async Task ShowVideoAsync(PlaylistItem item)
        {
            HideReadyToLoad();

            // 3 min covers a large file whose download is still finishing.
            string local = await ResolveLocalPathAsync(item.FilePath, TimeSpan.FromMinutes(3));

            // Double buffer: load the standby MediaElement while the active one keeps playing.
            // Its MediaOpened (first frame decoded) triggers the swap — see OnVideoOpened.
            var standby = StandbyVideo;
            // The pending generation ties the coming MediaOpened or MediaFailed event to this
            // cycle.
            _pendingVideoGen = _cycleGen;
            // Stack UNDERNEATH the active surface, parked far off-screen meanwhile via its
            // transform offset.
            Panel.SetZIndex(standby, -1);
            // The standby surface must be Visible and playing to decode a first frame, so it is
            // moved out of view instead of collapsed.
            OffsetFor(standby).X = OffscreenWhilePreloading;
            standby.Visibility = Visibility.Visible;
            standby.Source = new Uri(local);
            standby.Position = TimeSpan.Zero;
            standby.Play();
            // The watchdog also covers a standby that never opens. If its position does not
            // advance for about 20 seconds, the cycle moves on.
            StartVideoWatchdog(standby);
        }

        private MediaElement ActiveVideo => _videoBIsActive ? VideoSurfaceB : VideoSurface;
        private MediaElement StandbyVideo => _videoBIsActive ? VideoSurface : VideoSurfaceB;

        private TranslateTransform OffsetFor(MediaElement m) => m == VideoSurface ? _videoSurfaceOffset : _videoSurfaceBOffset;

        private void OnVideoOpened(object sender, RoutedEventArgs e)
        {
            if (_tornDown) return;
            var opened = (MediaElement)sender;
            // Only the standby surface opening triggers a swap. A MediaOpened from the active
            // surface is ignored.
            if (opened != StandbyVideo) return;                  // already the active video
            if (_pendingVideoGen != _cycleGen) return;           // a replaced playlist's video

            var outgoing = ActiveVideo;
            // ActiveVideo and StandbyVideo flip here, so the opened surface becomes the active one
            // from this line on.
            _videoBIsActive = !_videoBIsActive;

            FullscreenApplet.Visibility = Visibility.Collapsed;
            ImageSurface.Visibility = Visibility.Collapsed;
            ImageSurface.Source = null;

            // Swap: the outgoing surface is hidden and parked off-screen, the incoming one
            // moves on top into view.
            outgoing.Visibility = Visibility.Collapsed;
            // The outgoing surface goes back to z-index 0 and the incoming one to 1, so the
            // visible video is on top.
            Panel.SetZIndex(outgoing, 0);
            OffsetFor(outgoing).X = OffscreenWhilePreloading;
            Panel.SetZIndex(opened, 1);
            OffsetFor(opened).X = 0;

            // Release the outgoing video's hardware-decoder session.
            try { outgoing.Stop(); outgoing.Close(); outgoing.Source = null; } catch { }

            StartVideoWatchdog(opened);
            _lastRenderUtc = DateTime.UtcNow;
        }

        private void OnVideoEnded(object sender, RoutedEventArgs e)
        {
            // Ignore anything but the video currently on screen.
            if (sender != ActiveVideo) return;
            // Reaching the end of a video advances the cycle, and the next video then preloads in
            // the spare surface.
            AdvanceToNext();
        }

        private void OnVideoFailed(object sender, ExceptionRoutedEventArgs e)
        {
            if (_tornDown) return;
            // Failures from a standby loaded for an older cycle are ignored.
            if (_pendingVideoGen != _cycleGen) return;           // a replaced playlist's video
            var failed = (MediaElement)sender;
            try { failed.Stop(); failed.Close(); failed.Source = null; } catch { }
            AdvanceToNext();
        }

        private void CollapseBothVideoSurfaces()
        {
            _videoWatchdog.Stop();
            _watchdogTarget = null;
            foreach (var m in new[] { VideoSurface, VideoSurfaceB })
            {
                try { m.Stop(); m.Close(); } catch { }
                m.Visibility = Visibility.Collapsed;
            }
        }

        private void StopVideo()
        {
            CollapseBothVideoSurfaces();
        }

        private MediaElement? _watchdogTarget;

        private void StartVideoWatchdog(MediaElement target)
        {
            _watchdogTarget = target;
            // Starting at MinValue makes the first reading count as progress, even at position
            // zero.
            _lastVideoPosition = TimeSpan.MinValue;
            _videoStallTicks = 0;
            _videoWatchdog.Start();
        }

        private TimeSpan _lastVideoPosition = TimeSpan.MinValue;
        private int _videoStallTicks = 0;

        private void CheckVideoProgress()
        {
            var target = _watchdogTarget;
            // A surface collapsed by a swap or stop ends its own watchdog.
            if (target == null || target.Visibility != Visibility.Visible) { _videoWatchdog.Stop(); return; }

            TimeSpan pos;
            try { pos = target.Position; } catch { _videoWatchdog.Stop(); return; }

            if (pos > _lastVideoPosition)
            {
                _lastVideoPosition = pos;
                _videoStallTicks = 0;
                _lastRenderUtc = DateTime.UtcNow;   // content watchdog sees us alive
                return;
            }

            // Position stuck for 4 ticks in a row (~20 s): treat the video as hung and move on.
            if (++_videoStallTicks < 4) return;
            _videoWatchdog.Stop();
            AdvanceToNext();
        }

        // Once-a-minute self-heal for the whole fullscreen cycle: if nothing rendered for
        // too long, restart the rotation.
        private void CheckStillAlive()
        {
            if (_tornDown) return;
            // If the index is out of range, the duration passed to the policy is 0.
            int d = _currentIndex >= 0 && _currentIndex < _cycleItems.Count
                ? _cycleItems[_currentIndex].DurationSeconds : 0;
            var idle = DateTime.UtcNow - _lastRenderUtc;
            if (!ContentWatchdogPolicy.ShouldRestartCycle(
                    _cycleItems.Count, _currentIsContinuousApplet, d, idle))
                return;

            _lastRenderUtc = DateTime.UtcNow;
            // The guard is forced open first, otherwise a hung advance would make this
            // AdvanceToNext return immediately.
            ReleaseCycleGuard();        // if a hung advance still owns the guard, don't lock forever
            _imageDurationTimer.Stop();
            StopVideo();
            AdvanceToNext();
        }

        private async Task ShowFullscreenAppletAsync(PlaylistItem item)
        {
            HideReadyToLoad();
            await EnsureFullscreenAppletAsync();

            // Collapse EVERY other surface, including the video buffers.
            ImageSurface.Visibility = Visibility.Collapsed;
            CollapseBothVideoSurfaces();

            NavigateFullscreenApplet(item.WebviewHtml ?? EmptyAppletHtml("no content"));
            FullscreenApplet.Visibility = Visibility.Visible;

            int dur = item.DurationSeconds;
            // A duration of 0 or less means the applet decides when it is done.
            if (dur <= 0)
            {
                if (_cycleItems.Count <= 1)
                {
                    // Single continuously-running applet: run until it reports completion.
                    _currentIsContinuousApplet = true;
                    return;
                }
                // Mixed playlist: don't trap the whole rotation in one continuous applet.
                // Show it for the standard continuous-applet duration, then move on.
                dur = 60;
            }
            _imageDurationTimer.Interval = TimeSpan.FromSeconds(dur);
            _imageDurationTimer.Start();
        }

        /// <summary>Rebuild the persistent coexisting overlays (do NOT restart on media cycles).</summary>
        private async Task<bool> RebuildOverlaysAsync(List<PlaylistItem> overlays)
        {
            foreach (var (_, wv) in _overlays)
            {
                OverlayHost.Children.Remove(wv);
                wv.Dispose();
            }
            _overlays.Clear();

            if (overlays.Count == 0) { ApplyOverlayLayout(); return true; }

            var env = await GetEnvAsync();
            if (_tornDown) return false;
            // Overlays are added in ascending ZIndex order, with a missing layout counting as 100,
            // so a higher ZIndex is stacked later and therefore on top.
            foreach (var it in overlays.OrderBy(i => i.Layout?.ZIndex ?? 100))
            {
                var wv = new WebView2 { Visibility = Visibility.Visible };
                OverlayHost.Children.Add(wv);
                _overlays.Add((it, wv));
                await wv.EnsureCoreWebView2Async(env);
                // Returning false leaves the overlay signature empty, so the next rebuild tries
                // again.
                if (_tornDown || wv.CoreWebView2 == null) return false;
                // Transparent background so media beneath (video/image/webpage) shows through.
                wv.DefaultBackgroundColor = System.Drawing.Color.Transparent;
                wv.CoreWebView2.NavigateToString(it.WebviewHtml ?? EmptyAppletHtml(it.AppletId ?? "applet"));
            }
            ApplyOverlayLayout();
            return true;
        }

        /// <summary>Park each overlay in its configured zone; "divide" overlays also shrink the
        /// content area so the media never renders underneath them.</summary>
        private void ApplyOverlayLayout()
        {
            double viewportW = LayoutRoot.ActualWidth;
            double viewportH = LayoutRoot.ActualHeight;
            if (viewportW <= 0 || viewportH <= 0) return;

            double top = 0, bottom = 0, left = 0, right = 0;
            foreach (var (item, wv) in _overlays)
            {
                var layout = item.Layout ?? new AppletLayout();
                // "divide" sets the panel's space aside, anything else lays it over the media.
                bool divide = string.Equals(item.DisplayMode, "divide", StringComparison.OrdinalIgnoreCase);
                string pos = layout.Position.ToLowerInvariant();
                // The fallback height is 12% of the viewport, so 1080 gives 129.6 px. The fallback
                // width is 22%, so 1920 gives 422.4 px.
                double h = ParseSize(layout.Height, viewportH, 0.12 * viewportH);
                double w = ParseSize(layout.Width, viewportW, 0.22 * viewportW);

                bool bottomZone = pos.StartsWith("bottom");
                wv.VerticalAlignment = bottomZone ? VerticalAlignment.Bottom : VerticalAlignment.Top;

                if (pos.EndsWith("-right"))
                {
                    wv.HorizontalAlignment = HorizontalAlignment.Right;
                    wv.Width = w;
                }
                else if (pos.EndsWith("-left"))
                {
                    wv.HorizontalAlignment = HorizontalAlignment.Left;
                    wv.Width = w;
                }
                else
                {
                    wv.HorizontalAlignment = HorizontalAlignment.Stretch;
                    // NaN width lets the stretch alignment span the whole viewport.
                    wv.Width = double.NaN; // full width strip
                }

                wv.Height = h;
                if (divide)
                {
                    // Several divided overlays on one edge reserve the tallest of them, not the
                    // sum. Left and right always stay 0.
                    if (bottomZone) bottom = Math.Max(bottom, h);
                    else top = Math.Max(top, h);
                }
            }

            MainContentArea.Margin = new Thickness(left, top, right, bottom);
        }

        /// <summary>Parse size values: "18%" (of total), "120px", "120", or a bare number of pixels.</summary>
        private static double ParseSize(string value, double total, double fallback)
        {
            if (string.IsNullOrWhiteSpace(value)) return fallback;
            value = value.Trim();
            if (value.EndsWith("%"))
                return double.TryParse(value[..^1], NumberStyles.Float, CultureInfo.InvariantCulture, out var pct) ? total * pct / 100.0 : fallback;
            if (value.EndsWith("px")) value = value[..^2];
            return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var px) ? px : fallback;
        }

        private static async Task<CoreWebView2Environment> GetEnvAsync()
        {
            if (_sharedEnv == null)
            {
                var baseDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "MidaLix", "WebView2");
                Directory.CreateDirectory(baseDir);
                var opts = new CoreWebView2EnvironmentOptions
                {
                    AdditionalBrowserArguments = "--autoplay-policy=no-user-gesture-required"
                };
                // The environment is static, so every player window and overlay shares one browser
                // data folder.
                _sharedEnv = await CoreWebView2Environment.CreateAsync(null, baseDir, opts);
            }
            return _sharedEnv;
        }

        private async Task EnsureFullscreenAppletAsync()
        {
            if (_fullscreenAppletReady) return;
            var env = await GetEnvAsync();
            await FullscreenApplet.EnsureCoreWebView2Async(env);
            FullscreenApplet.DefaultBackgroundColor = System.Drawing.Color.Black;
            var core = FullscreenApplet.CoreWebView2;

            // The same core can come back here after a process failure cleared the ready flag,
            // so bridge/host setup runs once per core, never once per apply.
            if (ReferenceEquals(_preparedCore, core)) { _fullscreenAppletReady = true; return; }

            core.Settings.IsWebMessageEnabled = true;
            // Standard fullscreen htmls call Android.onAppletReady()/onAppletComplete() and
            // press Escape to exit fullscreen applets. Injected before every load so the
            // calls are defined BEFORE the page's own scripts even start.
            await core.AddScriptToExecuteOnDocumentCreatedAsync(AndroidBridgeScript);
            core.WebMessageReceived += OnAppletWebMessage;
            core.ProcessFailed += OnAppletProcessFailed;
            _preparedCore = core;

            // Serve each applet html from a per-display folder mapped to a virtual https host.
            string safeKey = new string((_display.ScreenCode ?? "default").Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_').ToArray());
            if (safeKey.Length == 0) safeKey = "default";
            _appletHostFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "MidaLix", "applet_host", safeKey);
            Directory.CreateDirectory(_appletHostFolder);
            core.SetVirtualHostNameToFolderMapping(
                AppletHost, _appletHostFolder, CoreWebView2HostResourceAccessKind.Allow);

            _fullscreenAppletReady = true;
        }

        /// <summary>If an applet's WebView2 process dies (out of memory, crash) no render
        /// exception ever fires — log it and move the cycle on.</summary>
        private void OnAppletProcessFailed(object? sender, CoreWebView2ProcessFailedEventArgs e)
        {
            if (_tornDown) return;
            AppLog.Write(
                nameof(PlayerWindow),
                $"applet WebView2 process failed ({e.ProcessFailedKind}) on screen {_display.ScreenCode ?? "?"} — restarting the cycle.");
            // The next applet slide re-ensures the environment (_fullscreenAppletReady is
            // false); until then the cycle moves to the next item immediately instead of
            // sitting black until the watchdog fires.
            _fullscreenAppletReady = false;
            // The continuous flag is cleared so the content watchdog treats the next item
            // normally.
            _currentIsContinuousApplet = false;
            ReleaseCycleGuard();
            _imageDurationTimer.Stop();
            _lastRenderUtc = DateTime.UtcNow;
            AdvanceToNext();
        }

        private void NavigateFullscreenApplet(string html)
        {
            // The counter gives every navigation a new file name, so the browser never serves an
            // older cached copy under a reused name.
            string file = $"fs_{++_appletNavCounter}.html";
            // The html is written to disk before navigating, because the virtual host serves the
            // file from this folder and the request fails if it is not there yet.
            File.WriteAllText(Path.Combine(_appletHostFolder!, file), html);
            FullscreenApplet.CoreWebView2.Navigate($"https://{AppletHost}/{file}");
            // Housekeeping: the fresh document now references this file, so any older
            // generated copy in the host folder is unreachable — prevents the
            // per-display applet_host folder from growing unbounded.
            try
            {
                // This only deletes when the name differs from the file just written,
                // case-insensitively, so the page being loaded is never removed.
                foreach (var old in Directory.GetFiles(_appletHostFolder!, "fs_*.html"))
                    if (!string.Equals(Path.GetFileName(old), file, StringComparison.OrdinalIgnoreCase))
                        File.Delete(old);
            }
            catch { /* best effort */ }
        }

        private void OnAppletWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            JsonElement msg;
            string? type;
            try
            {
                // A message that is not a JSON string with a "type" property throws here and is
                // ignored.
                using var doc = JsonDocument.Parse(e.TryGetWebMessageAsString());
                type = doc.RootElement.GetProperty("type").GetString();
                msg = doc.RootElement.Clone();
            }
            catch { return; }

            // Any parsed message, of any type, counts as a sign of life.
            _lastRenderUtc = DateTime.UtcNow; // applet messages are proof-of-life for the watchdog

            // Escape key inside an applet page (document-created bridge forwards it).
            if (type == "escape") { CloseAndReturnToHub(); return; }

            // Timing messages only act while the current cycle item is an applet. An escape
            // message still works at any time.
            if (_currentIndex < 0 || _currentIndex >= _cycleItems.Count) return;
            if (!_cycleItems[_currentIndex].IsApplet) return;

            try
            {
                switch (type)
                {
                    case "duration":
                        if (msg.TryGetProperty("seconds", out var d1) && d1.TryGetInt32(out var dur) && dur > 0)
                        {
                            _imageDurationTimer.Stop();
                            // The two extra seconds let the applet finish its own ending before
                            // the cycle moves on.
                            _imageDurationTimer.Interval = TimeSpan.FromSeconds(dur + 2);
                            _imageDurationTimer.Start();
                        }
                        break;
                    case "complete":
                    case "error":
                        _imageDurationTimer.Stop();
                        // Moving on through a 50 ms timer tick runs AdvanceToNext outside this
                        // WebView2 event handler.
                        _imageDurationTimer.Interval = TimeSpan.FromMilliseconds(50);
                        _imageDurationTimer.Start();
                        break;
                }
            }
            catch { /* ignore */ }
        }

        private static string EmptyAppletHtml(string label)
            => $@"<html><body style='margin:0;background:#000;color:#888;display:flex;align-items:center;justify-content:center;height:100vh;font-family:Segoe UI,Arial'>{label}</body></html>";

        private void HideAllMainSurfaces()
        {
            ImageSurface.Visibility = Visibility.Collapsed;
            CollapseBothVideoSurfaces();
            FullscreenApplet.Visibility = Visibility.Collapsed;
        }

        /// <summary>Show the "Ready to load" placeholder instead of any media.</summary>
        private void ShowReadyToLoad()
        {
            HideAllMainSurfaces();
            ReadyToLoadOverlay.Visibility = Visibility.Visible;
        }

        private void HideReadyToLoad()
        {
            ReadyToLoadOverlay.Visibility = Visibility.Collapsed;
        }

        // ------------------------------------------------------------
        // Download progress: the blue FULL-SCREEN overlay while nothing is on screen yet
        // (first-ever download), otherwise a small blue card parked at the bottom-right so
        // screens keep playing and applet positioning is untouched.
        // ------------------------------------------------------------
        private void BeginDownloadProgress(List<PlaylistItem> all, List<string> urls, int gen, bool fullScreen)
        {
            try
            {
                // No progress UI appears when there is nothing to download.
                if (_tornDown || urls.Count == 0 || urls.All(u => _cache.IsCached(u))) return;

                var names = all.Where(i => !i.IsApplet && !string.IsNullOrEmpty(i.FilePath))
                    .GroupBy(i => i.FilePath).ToDictionary(g => g.Key, g => g.First().FileName);
                // When an item has no file name, the URL's last segment is used without its query
                // string. For example, ".../b.mp4?x=1" shows as "b.mp4".
                var entries = urls.Select(u =>
                    (u, names.TryGetValue(u, out var n) && !string.IsNullOrWhiteSpace(n)
                        ? n : Path.GetFileName(u.Split('?')[0]))).ToList();

                var tracker = new DownloadProgressTracker(_cache, entries);
                _progress = tracker;
                _progressGen = gen;
                _progressFullScreen = fullScreen;
                tracker.SizeAsync();   // total-size request in the background

                // The tick handler is attached only once, even though the timer is started for
                // every download.
                if (!_progressWired)
                {
                    _progressTimer.Tick += async (_, _) => await RefreshDownloadProgressAsync();
                    _progressWired = true;
                }
                if (fullScreen) ShowSyncOverlay(); else ShowBgCard();
                _progressTimer.Start();
                _ = RefreshDownloadProgressAsync();   // first reading without waiting a tick
            }
            catch (Exception ex) { AppLog.Write(nameof(PlayerWindow), ex); }
        }

        /// <summary>Called once the first playlist is playing: from here on the small card
        /// shows the remaining download instead of the blue full-screen overlay.</summary>
        private void DemoteSyncOverlayToCard(int gen)
        {
            try
            {
                if (_tornDown || _progress == null || gen != _progressGen
                    || gen != _stageGen || !_progressFullScreen) return;
                _progressFullScreen = false;
                ShowBgCard();
                _ = RefreshDownloadProgressAsync();
            }
            catch (Exception ex) { AppLog.Write(nameof(PlayerWindow), ex); }
        }

        private async Task RefreshDownloadProgressAsync()
        {
            // This skips a tick while the previous snapshot is still running, so refreshes never
            // overlap.
            if (_progressRefreshing) return;
            _progressRefreshing = true;
            try
            {
                var tracker = _progress;
                if (_tornDown || tracker == null) { _progressTimer.Stop(); return; }
                var snap = await Task.Run(tracker.Snapshot);   // cache dir enumeration off the UI thread
                // A tracker replaced during the snapshot must not overwrite the newer download's
                // display.
                if (_tornDown || !ReferenceEquals(tracker, _progress)) return;

                if (_progressFullScreen)
                {
                    SyncPercentText.Text = $"{snap.Percent}%";
                    SyncBar.Value = snap.Percent;
                    SyncCountText.Text = snap.CountText;
                    SyncFileText.Text = string.IsNullOrEmpty(snap.CurrentFile) ? "Finishing..." : snap.CurrentFile;
                }
                else
                {
                    BgPercentText.Text = $"{snap.Percent}%";
                    BgBar.Value = snap.Percent;
                    BgFileText.Text = string.IsNullOrEmpty(snap.CurrentFile) ? ""
                        : $"File {snap.CurrentIndex + 1} of {snap.FilesTotal}: {snap.CurrentFile}";
                    BgCountText.Text = snap.CountText;
                }
            }
            catch (Exception ex) { AppLog.Write(nameof(PlayerWindow), ex); }
            finally { _progressRefreshing = false; }
        }

        private void EndDownloadProgress(int gen, bool ok, bool switching)
        {
            try
            {
                // Only the download that owns the current tracker may close it. Stale calls do
                // nothing.
                if (gen != _progressGen || _progress == null) return;
                _progressTimer.Stop();
                _progress = null;
                if (_tornDown) return;

                // A newer playlist is already staging, so this result is not shown.
                if (gen != _stageGen)
                {
                    // A newer download started for new content: hide the cards now.
                    HideCardsNow();
                    return;
                }

                if (_progressFullScreen)
                {
                    if (ok)
                    {
                        SyncPercentText.Text = "100%";
                        SyncBar.Value = 100;
                        SyncFileText.Text = "All files synced ✓";
                        FadeOutCard(SyncOverlay, 600);
                    }
                    else
                    {
                        SyncFileText.Text = "Download incomplete";
                        SyncCountText.Text = "Missing files will load when played";
                        FadeOutCard(SyncOverlay, 6000);
                    }
                }
                else if (ok)
                {
                    BgTitleText.Text = "Content ready";
                    BgPercentText.Text = "100%";
                    BgBar.Value = 100;
                    BgFileText.Text = "";
                    BgCountText.Text = switching ? "Switching to new content..." : "All files downloaded";
                    FadeOutCard(BgSyncCard, 1500);
                }
                else
                {
                    BgTitleText.Text = "Download paused";
                    BgFileText.Text = "";
                    BgCountText.Text = switching ? "Will retry automatically" : "Missing files will load when played";
                    FadeOutCard(BgSyncCard, 6000);
                }
            }
            catch (Exception ex) { AppLog.Write(nameof(PlayerWindow), ex); }
        }

        // A newer show/fade supersedes a delayed one: a fade scheduled earlier must not hide
        // an overlay that a later download already took over.
        private int _cardToken;

        private void ShowSyncOverlay()
        {
            _cardToken++;
            // Clearing the animation first is needed because a running or held fade would
            // otherwise keep overriding the Opacity set below.
            BgSyncCard.BeginAnimation(UIElement.OpacityProperty, null);
            BgSyncCard.Visibility = Visibility.Collapsed;
            SyncOverlay.BeginAnimation(UIElement.OpacityProperty, null);
            SyncPercentText.Text = "0%";
            SyncBar.Value = 0;
            SyncCountText.Text = "";
            SyncFileText.Text = "Preparing...";
            SyncOverlay.Opacity = 1;
            SyncOverlay.Visibility = Visibility.Visible;
        }

        private void ShowBgCard()
        {
            _cardToken++;
            SyncOverlay.BeginAnimation(UIElement.OpacityProperty, null);
            SyncOverlay.Visibility = Visibility.Collapsed;
            BgSyncCard.BeginAnimation(UIElement.OpacityProperty, null);
            BgTitleText.Text = "Updating content";
            BgPercentText.Text = "0%";
            BgBar.Value = 0;
            BgFileText.Text = "";
            BgCountText.Text = "Checking files...";
            BgSyncCard.Opacity = 1;
            BgSyncCard.Visibility = Visibility.Visible;
        }

        private void HideCardsNow()
        {
            _cardToken++;   // cancels any delayed fade a predecessor scheduled
            SyncOverlay.BeginAnimation(UIElement.OpacityProperty, null);
            BgSyncCard.BeginAnimation(UIElement.OpacityProperty, null);
            SyncOverlay.Visibility = Visibility.Collapsed;
            BgSyncCard.Visibility = Visibility.Collapsed;
        }

        private void FadeOutCard(UIElement card, int delayMs)
        {
            // The token is captured when the fade is scheduled, so any later show or hide makes
            // the completion handler do nothing.
            int token = _cardToken;   // a newer overlay/announcement supersedes this fade
            var anim = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(400))
            {
                BeginTime = TimeSpan.FromMilliseconds(delayMs)
            };
            anim.Completed += (_, _) =>
            {
                if (token != _cardToken || _tornDown) return;
                card.BeginAnimation(UIElement.OpacityProperty, null);
                // Opacity is restored to 1 after collapsing, so the next show starts fully
                // visible.
                card.Opacity = 1;
                card.Visibility = Visibility.Collapsed;
            };
            card.BeginAnimation(UIElement.OpacityProperty, anim);
        }
    }
}
