using MidaLix.Services;
using Xunit;

namespace MidaLix.Tests;

/// <summary>The "needs attention" panel and what feeds it: issues, updates, prerequisites,
/// restart readiness, the media cache, the error log and the diagnostics file.</summary>
public class HealthRuleTests
{
    [Fact]
    public void Issues_report_once_keep_since_and_list_by_severity_then_age()
    {
        int changes = 0;
        void Count() => changes++;
        SystemIssues.Changed += Count;
        try
        {
            SystemIssues.Report("rule.a", IssueSeverity.Warning, "A", "first");
            var since = SystemIssues.Active.Single(i => i.Key == "rule.a").Since;
            Thread.Sleep(20);
            SystemIssues.Report("rule.a", IssueSeverity.Warning, "A", "first");
            Assert.Equal(1, changes);
            SystemIssues.Report("rule.a", IssueSeverity.Warning, "A", "reworded");
            Assert.Equal(2, changes);
            Assert.Equal(since, SystemIssues.Active.Single(i => i.Key == "rule.a").Since);

            Thread.Sleep(20);
            SystemIssues.Report("rule.b", IssueSeverity.Warning, "B", "");
            SystemIssues.Report("rule.c", IssueSeverity.Error, "C", "");
            Assert.Equal(new[] { "rule.c", "rule.a", "rule.b" },
                SystemIssues.Active.Where(i => i.Key.StartsWith("rule.")).Select(i => i.Key));

            SystemIssues.Resolve("rule.c");
            Assert.False(SystemIssues.IsActive("rule.c"));
            SystemIssues.ResolveAll("rule.");
            Assert.DoesNotContain(SystemIssues.Active, i => i.Key.StartsWith("rule."));
        }
        finally { SystemIssues.Changed -= Count; }
    }

    [Fact]
    public void Update_failure_is_restored_at_start_and_cleared_once_its_version_runs()
    {
        UpdateService.RecordFailure(5, "Update to version 5 could not be downloaded.", "Offline.", kind: "download");
        SystemIssues.Resolve(UpdateService.UpdateIssueKey);

        Assert.Equal((5, "download"), (UpdateService.ReadFailure()!.TargetVersion, UpdateService.ReadFailure()!.Kind));
        UpdateService.RestoreIssues();
        Assert.True(SystemIssues.IsActive(UpdateService.UpdateIssueKey));

        UpdateService.RecordFailure(UpdateService.VersionCode, "Rolled back.", "", kind: "rollback");
        Assert.Null(UpdateService.ReadFailure());
        Assert.False(SystemIssues.IsActive(UpdateService.UpdateIssueKey));
    }

    [Fact]
    public void Update_is_refused_after_two_installs_of_the_same_version()
    {
        File.Delete(Path.Combine(TestSetup.DataFolder, "update_attempt.txt"));
        UpdateService.RecordUpdateApplied(9);
        Assert.True(UpdateService.MayAttempt(9));

        UpdateService.RecordUpdateApplied(9);
        Assert.False(UpdateService.MayAttempt(9));
        Assert.True(SystemIssues.IsActive(UpdateService.RefusedIssueKey));
        Assert.True(UpdateService.MayAttempt(10));
    }

    [Fact]
    public void Restart_readiness_names_each_missing_piece()
    {
        Assert.Equal("", new RestartReadiness(true, "kiosk", true).Warning);
        Assert.Contains("automatic sign-in is off and the Hub is not set to launch", new RestartReadiness(false, null, false).Warning);
        Assert.Contains("Windows automatic sign-in is off, so nothing runs", new RestartReadiness(false, null, true).Warning);
        Assert.Contains("Turn on 'Start with Windows'", new RestartReadiness(true, "kiosk", false).Warning);
    }

    [Fact]
    public void Prerequisite_check_reports_missing_powershell_and_webview2_and_resolves_what_passes()
    {
        SystemIssues.Report(PrerequisiteMonitor.DataFolderKey, IssueSeverity.Error, "stale", "");

        var findings = PrerequisiteMonitor.RunOnce();

        Assert.Contains(findings, f => f.Key == PrerequisiteMonitor.PowerShellKey && f.Title == "PowerShell is not installed on this PC.");
        Assert.Contains(findings, f => f.Key == PrerequisiteMonitor.WebView2Key);
        Assert.True(SystemIssues.IsActive(PrerequisiteMonitor.PowerShellKey));
        Assert.True(SystemIssues.IsActive(PrerequisiteMonitor.WebView2Key));
        Assert.False(SystemIssues.IsActive(PrerequisiteMonitor.DataFolderKey));
    }

    [Fact]
    public async Task Media_cache_reports_a_missing_file_until_all_are_present_and_cleans_up_the_rest()
    {
        using var server = new DashboardServer();
        var cache = new MediaCacheService("media-rules");
        string a = server.BaseUrl + "/media/a.png", b = server.BaseUrl + "/media/b.mp4", late = server.BaseUrl + "/media/late.png";

        Assert.False(await cache.StageAllAsync(new[] { a, b, late }));
        Assert.True(SystemIssues.IsActive("media.media-rules"));

        File.WriteAllBytes(Path.Combine(server.DataDir, "media", "late.png"), new byte[100]);
        Assert.True(await cache.StageAllAsync(new[] { a, b, late }));
        Assert.False(SystemIssues.IsActive("media.media-rules"));

        cache.Cleanup(new[] { a, late });
        Assert.Equal((true, false, true), (cache.IsCached(a), cache.IsCached(b), cache.IsCached(late)));

        using var stalled = new OneReplyServer(200, "the first bytes", stall: true);
        await using var body = await new HttpClient().GetStreamAsync(stalled.BaseUrl);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => MediaCacheService.CopyPacedAsync(body, Stream.Null, 0, TimeSpan.FromSeconds(1)));
    }

    [Fact]
    public void Error_log_rotates_at_its_size_limit()
    {
        var log = Path.Combine(TestSetup.DataFolder, "errors.log");
        AppLog.Write("rotation", new string('x', 2 * 1024 * 1024));
        AppLog.Write("rotation", "after the limit");

        Assert.True(new FileInfo(log + ".1").Length > 2 * 1024 * 1024);
        Assert.Contains("after the limit", File.ReadAllText(log));
        Assert.True(new FileInfo(log).Length < 1024);
    }

    [Fact]
    public void Diagnostics_file_lists_the_pairing_store_and_marks_a_pairing_without_a_panel()
    {
        PairedScreensStore.Save("DEL-4123-UID9", "5550001", "online");

        FieldDiagnostics.Write(new DisplayDetectionService());

        var text = File.ReadAllText(Path.Combine(TestSetup.DataFolder, "diagnostics.txt"));
        Assert.Contains("-- pairing store", text);
        Assert.Contains("DEL-4123-UID9 -> screen 5550001 (online)   [no matching panel connected right now]", text);
        PairedScreensStore.Remove("DEL-4123-UID9");
    }
}
