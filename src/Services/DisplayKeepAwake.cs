using System.Runtime.InteropServices;
using System.Windows.Threading;

namespace MidaLix.Services;

/// <summary>
/// Engages a Windows power request that keeps the display from timing out while a
/// signage window (setup download or playback) is up. When the display powers off,
/// the OS may re-enumerate the panel as a different screen, which breaks a playing
/// billboard. Holding the request keeps the display on so assigned screens stay put.
///
/// <para>Ref-counted: the request engages with the first holder, lets go with the
/// last, and is re-asserted periodically (belt and suspenders against callers that
/// reset the execution state). End tasks / crashes let go automatically — the
/// request ends with the process.</para>
/// </summary>
public static class DisplayKeepAwake
{
    // ES_CONTINUOUS | ES_SYSTEM_REQUIRED | ES_DISPLAY_REQUIRED
    private const uint ES_CONTINUOUS = 0x80000000;
    private const uint ES_SYSTEM_REQUIRED = 0x00000001;
    private const uint ES_DISPLAY_REQUIRED = 0x00000002;

    private static DispatcherTimer? _reassert;
    private static volatile int _holders;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint SetThreadExecutionState(uint esFlags);

    /// <summary>Engage the request; disposing the returned hold releases it
    /// (the request drops when the last hold is released). Call from the UI thread —
    /// the execution state is per thread.</summary>
    public static IDisposable Acquire()
    {
        // The counter is not interlocked, so Acquire and Dispose must run on one thread (the UI
        // thread), as the summary requires.
        if (++_holders == 1)
        {
            Apply();
            // One timer is reused across engage cycles; removing the handler before adding keeps
            // it from firing twice.
            _reassert ??= new DispatcherTimer();
            // Re-asserting every 30 seconds restores the request if other code on this thread
            // resets the execution state.
            _reassert.Interval = TimeSpan.FromSeconds(30);
            _reassert.Tick -= OnReassertTick;
            _reassert.Tick += OnReassertTick;
            _reassert.Start();
        }
        return new Hold();
    }

    /// <summary>Whether at least one hold is outstanding.</summary>
    public static bool IsEngaged => _holders > 0;

    /// <summary>How many holds are outstanding — diagnostics only (lets a test prove
    /// an idle teardown released every hold, e.g. the setup window's download hold).</summary>
    public static int HolderCount => _holders;

    private static void OnReassertTick(object? sender, EventArgs e) => Apply();

    private static void Apply()
        => SetThreadExecutionState(ES_CONTINUOUS | ES_SYSTEM_REQUIRED | ES_DISPLAY_REQUIRED);

    private sealed class Hold : IDisposable
    {
        private bool _released;
        public void Dispose()
        {
            // A hold released twice decrements only once, so a double Dispose cannot drop another
            // holder's request.
            if (_released) return;
            _released = true;
            if (--_holders == 0)
            {
                _reassert?.Stop();
                // ES_CONTINUOUS alone clears the display and system requirements set by Apply.
                SetThreadExecutionState(ES_CONTINUOUS);
            }
        }
    }
}
