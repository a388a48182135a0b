using System.Text.Json.Serialization;

namespace MidaLix.Models;

/// <summary>
/// The JSON mapping for this class comes from property names and the System.Text.Json serializer
/// options.
/// </summary>
public class PlaylistItem
{
    public required string FileType { get; init; } // e.g. "applet"
    public required int DisplayOrder { get; init; }
    public required int DurationSeconds { get; init; }
    public string FileName { get; init; } = "";
    public string FilePath { get; init; } = "";

    public string? WebviewHtml { get; init; }

    // applet fields — populated when fileType == "applet".
    public string? AppletId { get; init; }
    public string? DisplayMode { get; init; }
    public bool CanCoexist { get; init; }
    public AppletLayout? Layout { get; init; }

    // Optional time schedule on ANY item. Absent = always play.
    public ItemSchedule? Schedule { get; init; }

    public bool IsApplet => FileType == "applet";
}

/// <summary>
/// Optional per-item schedule. An absent object means "always play"; every
/// field — and every nested entry — can be omitted.
/// </summary>
public class ItemSchedule
{
    /// <summary>ISO weekdays the item plays, 1 = Mon … 7 = Sun. Empty/absent = every day.</summary>
    public int[] Days { get; init; } = [];

    /// <summary>
    /// Time-of-day windows (local 24h "HH:mm"). Empty/absent = all day; a
    /// window whose start &gt; end wraps past midnight.
    /// </summary>
    public List<TimeWindow> Windows { get; init; } = [];

    /// <summary>Optional active date range (inclusive per-date granularity). Null = no bound.</summary>
    public DateOnly? From { get; init; }

    public DateOnly? To { get; init; }

    /// <summary>True when the item should play at <paramref name="now"/>.</summary>
    public bool IsActive(DateTime now)
    {
        if (Days.Length > 0)
        {
            // DayOfWeek numbers Sunday as 0 and Monday to Saturday as 1 to 6, so only Sunday needs
            // remapping to ISO 7.
            int day = now.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)now.DayOfWeek;
            if (!Days.Contains(day)) return false;
        }

        var today = DateOnly.FromDateTime(now);
        // The date bounds are inclusive, so an item with From equal to To plays only on that one
        // day.
        if (From is { } f && today < f) return false;
        if (To is { } t && today > t) return false;

        // Empty windows = all day; otherwise at least one window must cover
        // this time of day (start inclusive, end exclusive; start > end wraps midnight).
        if (Windows.Count > 0)
        {
            // Seconds are dropped, so a window ending at "23:59" leaves the last minute of the day
            // uncovered.
            int cur = now.Hour * 60 + now.Minute;
            bool any = false;
            foreach (var w in Windows)
            {
                // A window whose start or end cannot be parsed is skipped, so if every window is
                // malformed the item never plays.
                if (!TryMinutes(w.Start, out int s) || !TryMinutes(w.End, out int e)) continue;
                // A window with start equal to end covers no minute at all, because the
                // non-wrapping branch needs cur >= s and cur < s.
                if (s <= e ? cur >= s && cur < e : cur >= s || cur < e)
                {
                    any = true;
                    break;
                }
            }

            if (!any) return false;
        }

        return true;
    }

    private static bool TryMinutes(string hhmm, out int minutes)
    {
        minutes = 0;
        string[] p = hhmm.Split(':');
        if (p.Length != 2 || !int.TryParse(p[0], out int h) || !int.TryParse(p[1], out int m))
            return false;
        // Hours and minutes are not range-checked; "25:00" yields 1500 and no time of day reaches
        // it.
        minutes = h * 60 + m;
        return true;
    }
}

public class TimeWindow
{
    public string Start { get; init; } = "00:00";
    public string End { get; init; } = "23:59";
}

public class AppletLayout
{
    public string Position { get; init; } = "bottom";
    public string Width { get; init; } = "100%";
    public string Height { get; init; } = "10%";
    public int ZIndex { get; init; } = 100;
}
