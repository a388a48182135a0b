using MidaLix.Models;
using MidaLix.Services;
using Xunit;

namespace MidaLix.Tests;

/// <summary>See the connected screens, pair one (the part on this PC) and keep players in step.</summary>
public class HubTests
{
    private const string InterfaceClass = "{e6f07b5f-ee97-4a90-b076-33f57bf4eaa7}";

    [Fact]
    public void Correlate_gives_one_display_per_monitor_with_stable_ids_ports_and_fallbacks()
    {
        var identities = new[]
        {
            new RawMonitorIdentity("DEL", "4123", "0", @"DISPLAY\DEL4123\5&1a2b3c&0&UID4352_0"),
            new RawMonitorIdentity("BOE", "0A1B", "ABC123", @"DISPLAY\BOE0A1B\4&9f&0&UID265988_0"),
        };
        var ports = new[]
        {
            new RawPortInfo(@"DISPLAY\DEL4123\5&1a2b3c&0&UID4352_0", 5),
            new RawPortInfo(@"DISPLAY\BOE0A1B\4&9f&0&UID265988_0", 0x80000000),
        };
        var monitors = new[]
        {
            new RawGdiMonitor(@"\\.\DISPLAY1", @"\\?\DISPLAY#DEL4123#5&1a2b3c&0&UID4352#" + InterfaceClass, 0, 0, 1920, 1080),
            new RawGdiMonitor(@"\\.\DISPLAY2", @"\\?\DISPLAY#BOE0A1B#4&9f&0&UID265988#" + InterfaceClass, 1920, 0, 1366, 768),
            new RawGdiMonitor(@"\\.\DISPLAY3", "", 3286, 0, 1280, 720),
        };

        var displays = DisplayIdentity.Correlate(identities, ports, monitors);

        Assert.Equal(3, displays.Count);
        Assert.Equal("DEL-4123-UID4352", displays[0].StableId);
        Assert.Equal(PortType.Hdmi, displays[0].Port);
        Assert.True(displays[0].IsSelected);
        Assert.Equal((1920, 1080, "Display 1"), (displays[0].WidthPx, displays[0].HeightPx, displays[0].DisplayLabel));
        Assert.Equal(PortType.BuiltIn, displays[1].Port);
        Assert.False(displays[1].IsSelected);
        Assert.Equal("SLOT-DISPLAY3", displays[2].StableId);
        Assert.Equal(PortType.Unknown, displays[2].Port);
    }

    [Fact]
    public void Correlate_suffixes_every_display_that_shares_a_stable_id()
    {
        // Two identical panels whose connectors report the same UID on different adapters.
        var identities = new[]
        {
            new RawMonitorIdentity("DEL", "4123", "", @"DISPLAY\DEL4123\5&AA&0&UID4352_0"),
            new RawMonitorIdentity("DEL", "4123", "", @"DISPLAY\DEL4123\5&BB&0&UID4352_0"),
        };
        var monitors = new[]
        {
            new RawGdiMonitor(@"\\.\DISPLAY1", @"\\?\DISPLAY#DEL4123#5&AA&0&UID4352#" + InterfaceClass, 0, 0, 1920, 1080),
            new RawGdiMonitor(@"\\.\DISPLAY2", @"\\?\DISPLAY#DEL4123#5&BB&0&UID4352#" + InterfaceClass, 1920, 0, 1920, 1080),
        };

        var displays = DisplayIdentity.Correlate(identities, Array.Empty<RawPortInfo>(), monitors);

        Assert.All(displays, d => Assert.Matches("^DEL-4123-UID4352-X[0-9A-F]{8}$", d.StableId));
        Assert.NotEqual(displays[0].StableId, displays[1].StableId);
    }

    [Fact]
    public void Pairing_store_saves_removes_and_discards_an_older_format()
    {
        PairedScreensStore.Save("DEL-4123-UID4352", "1234567", "online");
        PairedScreensStore.Save("SLOT-DISPLAY2", "7654321", "pending");
        PairedScreensStore.Remove("SLOT-DISPLAY2");

        var all = PairedScreensStore.LoadAll();
        Assert.Equal(new PairedScreen("1234567", "online"), all["DEL-4123-UID4352"]);
        Assert.False(all.ContainsKey("SLOT-DISPLAY2"));

        var path = Path.Combine(TestSetup.DataFolder, "paired_screens.json");
        File.WriteAllText(path, """{ "\\\\.\\DISPLAY1": { "ScreenCode": "1234567", "Status": "online" } }""");
        Assert.Empty(PairedScreensStore.LoadAll());
        Assert.True(PairedScreensStore.MigrationPurgedStore);
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void Reconcile_opens_closes_moves_and_reopens_a_changed_code()
    {
        var desired = new List<DesiredScreen>
        {
            new("NEW", "1111111", 0, 0, 1920, 1080),
            new("MOVED", "2222222", 1920, 0, 1920, 1080),
            new("RECODED", "3333333", 3840, 0, 1920, 1080),
            new("SAME", "4444444", 5760, 0, 1920, 1080),
        };
        var open = new Dictionary<string, OpenPlayerState>
        {
            ["MOVED"] = new("2222222", 0, 0, 1920, 1080),
            ["RECODED"] = new("9999999", 3840, 0, 1920, 1080),
            ["SAME"] = new("4444444", 5760, 0, 1920, 1080),
            ["GONE"] = new("5555555", 0, 1080, 1920, 1080),
        };

        var actions = PlayerReconciler.Reconcile(desired, open);

        Assert.Equal(new[] { "NEW", "RECODED" }, actions.ToOpen.Select(d => d.StableId));
        Assert.Equal(new[] { "RECODED", "GONE" }, actions.ToClose);
        Assert.Equal(new[] { "MOVED" }, actions.ToMove.Select(d => d.StableId));
    }
}
