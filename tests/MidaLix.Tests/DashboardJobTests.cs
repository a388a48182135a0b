using MidaLix.Services;
using Xunit;

namespace MidaLix.Tests;

/// <summary>The jobs that talk to the dashboard, each against its own stand-in.</summary>
public class DashboardJobTests
{
    private const string Device = "device-under-test";

    [Fact]
    public async Task Pair_a_screen_with_a_known_code_and_refuse_an_unknown_one()
    {
        using var server = new DashboardServer();
        var api = new ApiClient();

        var unknown = await api.PairScreenAsync("7654321", Device, DeviceIdentity.GetDeviceInfoString());
        var known = await api.PairScreenAsync("1111111", Device, DeviceIdentity.GetDeviceInfoString());
        var check = await api.CheckPairingAsync("1111111");

        Assert.False(unknown.Success);
        Assert.Equal("No screen has this pairing code.", unknown.Message);
        Assert.True(known.Success, known.Message);
        Assert.Equal(new ApiClient.CheckPairingResult(true, "online"), check);
    }

    [Fact]
    public async Task Unpair_a_screen_and_its_cache_is_gone_for_good()
    {
        using var server = new DashboardServer();
        var api = new ApiClient();
        await api.PairScreenAsync("1111111", Device, "");
        var cache = new MediaCacheService("1111111");
        var urls = new[] { server.BaseUrl + "/media/a.png" };
        Assert.True(await cache.StageAllAsync(urls));

        Assert.True(await api.UnpairScreenAsync("1111111", Device));
        MediaCacheService.MarkUnpairedAndDelete("1111111");

        Assert.False((await api.CheckPairingAsync("1111111")).Paired);
        Assert.False(Directory.Exists(MediaCacheService.GetCacheDirFor("1111111")));
        Assert.False(await cache.StageAllAsync(urls));
        Assert.False(Directory.Exists(MediaCacheService.GetCacheDirFor("1111111")));
        Assert.True(await new MediaCacheService("1111111").StageAllAsync(urls));   // paired again
    }

    [Fact]
    public async Task Play_a_screen_fetches_stages_and_keeps_its_playlist()
    {
        using var server = new DashboardServer();
        await new ApiClient().PairScreenAsync("1111111", Device, "");
        var playlist = new PlaylistService();

        var result = await playlist.FetchAsync("1111111");
        Assert.Null(result.Error);
        Assert.Equal(90, result.Rotation);
        Assert.Equal(new[] { "a.png", "b.mp4" }, result.Items.Select(i => i.FileName));

        var cache = new MediaCacheService("1111111");
        var files = result.Items.Select(i => (i.FilePath, i.FileName)).ToList();
        var progress = new DownloadProgressTracker(cache, files);
        await progress.SizeAsync();
        Assert.True(await cache.StageAllAsync(files.Select(f => f.FilePath)));
        Assert.Equal(5000, new FileInfo(await cache.GetLocalPathAsync(files[1].FilePath)).Length);
        var snapshot = progress.Snapshot();
        Assert.Equal((100, true, 8000L), (snapshot.Percent, snapshot.ByteMode, snapshot.TotalBytes));

        var again = await playlist.FetchAsync("1111111", result.Hash);
        Assert.False(again.Changed);
        Assert.Equal(result.Hash, again.Hash);
        var persisted = playlist.LoadPersisted("1111111");
        Assert.Equal(result.Items.Select(i => i.FilePath), persisted!.Items.Select(i => i.FilePath));

        var gone = await playlist.FetchAsync("9999999");
        Assert.Equal("not_found", gone.Error);
        Assert.True(SystemIssues.IsActive(PlaylistService.ScreenKeyPrefix + "9999999"));

        using (var failing = new OneReplyServer(500, """{ "message": "maintenance" }"""))
        {
            Environment.SetEnvironmentVariable("ICE_API_BASE", failing.BaseUrl);
            var kept = await playlist.FetchAsync("1111111", result.Hash);
            Assert.Equal((false, result.Hash), (kept.Changed, kept.Hash));
            Assert.Equal(2, playlist.LoadPersisted("1111111")!.Items.Count);
        }
        using (var loose = new OneReplyServer(200, """{ "changed": 1, "playlist": [ { "file_type": "image", "file_path": "/c.png" } ] }"""))
        {
            Environment.SetEnvironmentVariable("ICE_API_BASE", loose.BaseUrl);
            Assert.Equal("/c.png", (await playlist.FetchAsync("1111111", result.Hash)).Items.Single().FilePath);
        }
    }

    [Fact]
    public async Task Remote_restart_is_acknowledged_then_obeyed_once()
    {
        using var server = new DashboardServer();
        server.WriteDashboard(DashboardServer.SampleDashboard.Replace("\"restart_command_id\": 0", "\"restart_command_id\": 7"));
        var api = new ApiClient();
        var state = new RemoteRestartState();
        var started = DateTime.UtcNow.AddHours(-1);
        int restarts = 0;
        Task<RestartOutcome> Check(DateTime now) => RemoteRestartService.HandleAsync(state, "1111111",
            () => api.CheckRestartAsync("1111111"), id => api.AckRestartAsync("1111111", id),
            () => { restarts++; return Task.CompletedTask; }, now, started);

        Assert.Equal(RestartOutcome.Restarted, await Check(DateTime.UtcNow));
        Assert.Equal(RestartOutcome.NoCommand, await Check(DateTime.UtcNow.AddMinutes(1)));
        Assert.Equal(1, restarts);
        Assert.Equal(7, state.LastHandledId);
    }

    [Fact]
    public async Task Software_update_check_reports_current_and_a_dead_feed()
    {
        var server = new DashboardServer();

        await UpdateService.CheckNowAsync();
        Assert.Equal("You're on the latest version.", UpdateService.CurrentStatus);
        Assert.False(SystemIssues.IsActive(UpdateService.FeedIssueKey));

        server.Dispose();
        await UpdateService.CheckNowAsync();
        Assert.Equal("Couldn't check for updates.", UpdateService.CurrentStatus);
        Assert.True(SystemIssues.IsActive(UpdateService.FeedIssueKey));
        Assert.True(UpdateService.ShouldRetrySoon());
    }

    [Fact]
    public async Task Speed_test_measures_the_download()
    {
        using var server = new DashboardServer();

        Assert.True(await SpeedTestService.MeasureMbpsAsync() > 0);

        using var stalled = new OneReplyServer(200, "the first bytes", stall: true);
        Environment.SetEnvironmentVariable("ICE_SPEEDTEST_URL", stalled.BaseUrl);
        var measure = SpeedTestService.MeasureMbpsAsync();
        Assert.Same(measure, await Task.WhenAny(measure, Task.Delay(TimeSpan.FromSeconds(40))));
        Assert.Equal(0, await measure);
    }

    [Fact]
    public async Task Plan_info_counts_the_paired_screens_against_the_limit()
    {
        using var server = new DashboardServer();
        var api = new ApiClient();
        await api.PairScreenAsync("1111111", Device, "");

        var one = await api.GetAccountPlanInfoAsync("");
        await api.PairScreenAsync("2222222", Device, "");
        var two = await api.GetAccountPlanInfoAsync("");

        Assert.Equal(("Starter", 1, 2, false), (one!.PlanName, one.ScreensUsed, one.ScreenLimit, one.AtOrNearLimit));
        Assert.True(two!.AtOrNearLimit);
    }
}
