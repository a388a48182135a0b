using System;

namespace MidaLix.Services;

/// <summary>
/// Decides when a playback cycle that has stopped advancing should be restarted:
/// once nothing has rendered for the current item's own duration plus a
/// two-minute margin. Blank, zero or negative durations get the five-minute
/// floor instead. Empty cycles and continuous applets are never restarted.
/// </summary>
public static class ContentWatchdogPolicy
{
    public static readonly TimeSpan MinimumAllowance = TimeSpan.FromMinutes(5);
    public static readonly TimeSpan Margin = TimeSpan.FromSeconds(120);

    public static bool ShouldRestartCycle(
        int cycleItemCount,
        bool currentIsContinuousApplet,
        int currentDurationSeconds,
        TimeSpan sinceLastRender)
    {
        // A zero or negative item count means there is nothing to restart.
        if (cycleItemCount <= 0) return false;
        if (currentIsContinuousApplet) return false;
        // The check uses >=, so the restart fires at exactly the allowance.
        return sinceLastRender >= AllowanceFor(currentDurationSeconds);
    }

    public static TimeSpan AllowanceFor(int currentDurationSeconds)
    {
        if (currentDurationSeconds <= 0) return MinimumAllowance;

        var dwell = TimeSpan.FromSeconds(currentDurationSeconds) + Margin;
        // For example, a 30 s item gives 30 + 120 = 150 s, which is under the floor, so the result
        // is 5 min. A 600 s item gives 720 s, or 12 min.
        return dwell > MinimumAllowance ? dwell : MinimumAllowance;
    }
}
