using System.Text.Json;
using MidaLix.Models;
using MidaLix.Services;
using Xunit;

namespace MidaLix.Tests;

/// <summary>The rules playback rests on: schedules, the playlist parser and the cycle's guards.</summary>
public class PlaybackRuleTests
{
    private static readonly DateTime Sunday = new(2026, 12, 13, 12, 0, 0);

    [Fact]
    public void Schedule_days_count_sunday_as_seven()
    {
        var sundays = new ItemSchedule { Days = [7] };

        Assert.True(sundays.IsActive(Sunday));
        Assert.False(sundays.IsActive(Sunday.AddDays(1)));
        Assert.True(new ItemSchedule { Days = [1] }.IsActive(Sunday.AddDays(1)));
    }

    [Fact]
    public void Schedule_window_that_starts_after_it_ends_wraps_midnight()
    {
        var night = new ItemSchedule { Windows = [new TimeWindow { Start = "22:00", End = "06:00" }] };

        Assert.True(night.IsActive(Sunday.Date.AddHours(23.5)));
        Assert.True(night.IsActive(Sunday.Date.AddMinutes(5 * 60 + 59)));
        Assert.False(night.IsActive(Sunday.Date.AddHours(6)));
        Assert.False(night.IsActive(Sunday));
    }

    [Fact]
    public void Schedule_date_range_includes_both_ends()
    {
        var day = DateOnly.FromDateTime(Sunday);
        var oneDay = new ItemSchedule { From = day, To = day };

        Assert.True(oneDay.IsActive(Sunday.Date));
        Assert.True(oneDay.IsActive(Sunday.Date.AddMinutes(1439)));
        Assert.False(oneDay.IsActive(Sunday.Date.AddDays(1)));
        Assert.False(oneDay.IsActive(Sunday.Date.AddMinutes(-1)));
    }

    [Fact]
    public void Parser_tolerates_strings_skips_unusable_items_and_fills_applet_defaults()
    {
        using var doc = JsonDocument.Parse("""
            { "hash": "h1", "rotation": "270", "playlist": [
              { "file_type": "image", "file_path": "http://x/a.png", "display_order": "2", "duration": "15" },
              { "file_path": "http://x/no-type.png", "display_order": 0 },
              { "file_type": "video", "display_order": 0 },
              { "file_type": "applet", "display_order": 1, "can_coexist": "yes", "layout": { "position": "top-right" },
                "schedule": { "days": [9], "windows": [ { "start": "", "end": "10:00" } ], "date_range": { "from": "soon" } } },
              { "file_type": "image", "file_path": "http://x/b.png", "display_order": 3, "schedule": { "days": [1, 9] } }
            ] }
            """);

        var result = PlaylistService.ParseFullResponse(doc.RootElement);

        Assert.Equal(("h1", 270), (result.Hash, result.Rotation));
        Assert.Equal(new[] { "applet", "image", "image" }, result.Items.Select(i => i.FileType));
        var applet = result.Items[0];
        Assert.Equal(("fullscreen", true, 10), (applet.DisplayMode, applet.CanCoexist, applet.DurationSeconds));
        Assert.Equal(("top-right", "100%", "10%", 100), (applet.Layout!.Position, applet.Layout.Width, applet.Layout.Height, applet.Layout.ZIndex));
        Assert.Null(applet.Schedule);
        Assert.Equal((2, 15), (result.Items[1].DisplayOrder, result.Items[1].DurationSeconds));
        Assert.Equal(new[] { 1 }, result.Items[2].Schedule!.Days);
    }

    [Fact]
    public void Content_watchdog_waits_the_item_duration_plus_margin_but_never_under_the_floor()
    {
        Assert.Equal(TimeSpan.FromMinutes(5), ContentWatchdogPolicy.AllowanceFor(30));
        Assert.Equal(TimeSpan.FromMinutes(5), ContentWatchdogPolicy.AllowanceFor(0));
        Assert.Equal(TimeSpan.FromMinutes(12), ContentWatchdogPolicy.AllowanceFor(600));
        Assert.False(ContentWatchdogPolicy.ShouldRestartCycle(3, false, 600, TimeSpan.FromMinutes(11)));
        Assert.True(ContentWatchdogPolicy.ShouldRestartCycle(3, false, 600, TimeSpan.FromMinutes(12)));
        Assert.False(ContentWatchdogPolicy.ShouldRestartCycle(1, true, 0, TimeSpan.FromHours(5)));
        Assert.False(ContentWatchdogPolicy.ShouldRestartCycle(0, false, 0, TimeSpan.FromHours(5)));
    }

    [Fact]
    public void Cycle_guard_ignores_a_stale_token()
    {
        var guard = new CycleGuard();
        Assert.True(guard.TryEnter(out int first));
        Assert.False(guard.TryEnter(out _));
        guard.Exit(first);

        Assert.True(guard.TryEnter(out int second));
        guard.Exit(first);
        Assert.True(guard.IsHeld);
        guard.Exit(second);
        Assert.False(guard.IsHeld);
    }

    [Fact]
    public void Download_progress_formats_bytes_and_clamps_percent()
    {
        Assert.Equal("0 MB", DownloadProgress.FormatBytes(0));
        Assert.Equal("1 KB", DownloadProgress.FormatBytes(512));
        Assert.Equal("1.0 MB", DownloadProgress.FormatBytes(1024 * 1024));
        Assert.Equal("5.0 GB", DownloadProgress.FormatBytes(5L * 1024 * 1024 * 1024));
        Assert.Equal(0, DownloadProgress.Percent(5, 0));
        Assert.Equal(33, DownloadProgress.Percent(1, 3));
        Assert.Equal(100, DownloadProgress.Percent(150, 100));
        Assert.Equal(0, DownloadProgress.Percent(-5, 100));
    }
}
