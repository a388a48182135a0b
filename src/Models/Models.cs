using System.Text.Json.Serialization;

namespace MidaLix.Models;

/// <summary>
/// A display discovered on this PC.
/// </summary>
public class DetectedDisplay
{
    public string StableId { get; set; } = "";
    public required string DeviceName { get; init; }
    public PortType Port { get; set; } = PortType.Unknown;
    public required string DisplayLabel { get; set; }
    public int WidthPx { get; set; }
    public int HeightPx { get; set; }
    // Virtual-screen coordinates.
    public int LeftPx { get; set; }
    public int TopPx { get; set; }
    public bool IsSelected { get; set; }
    public PairState State { get; set; }

    /// <summary>The code of the Screen paired with this display.</summary>
    public string? ScreenCode { get; set; }

    /// <summary>The operator-visible Screen name when <see cref="ScreenCode"/> is set.</summary>
    public string? PairedScreenName { get; set; }

    /// <summary>Live status text for this Screen while it is showing content.</summary>
    public string? LiveStatus { get; set; }

    /// <summary>
    /// DisplayPortExternal and BuiltIn get their own labels; any other port value, including
    /// Unknown, shows as "Unknown".
    /// </summary>
    public string PortLabel => Port switch
    {
        PortType.Hdmi => "HDMI",
        PortType.DisplayPortExternal => "DisplayPort",
        PortType.BuiltIn => "Internal Display",
        _ => "Unknown"
    };

    /// <summary>
    /// A 1920 by 1080 display reads "1920x1080p".
    /// </summary>
    public string ResolutionLabel => $"{WidthPx}x{HeightPx}p";
}

/// <summary>
/// A player's plan and its screen limit.
/// </summary>
public class PlanInfo
{
    public required string PlanName { get; init; }
    public required int ScreensUsed { get; init; }
    public required int ScreenLimit { get; init; }

    /// <summary>
    /// True once ScreensUsed reaches or passes ScreenLimit: 3 of 3 is true, 2 of 3 is false.
    /// </summary>
    public bool AtOrNearLimit => ScreensUsed >= ScreenLimit;
}
