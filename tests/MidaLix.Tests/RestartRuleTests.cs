using MidaLix.Services;
using Xunit;

namespace MidaLix.Tests;

/// <summary>Remote restart: what the server's answers mean and the guards before a restart.</summary>
public class RestartRuleTests
{
    [Fact]
    public void Check_and_ack_responses_accept_only_their_exact_shapes()
    {
        Assert.Equal(42, RemoteRestartService.ParseCheckResponse("""{ "restart": true, "command_id": 42 }"""));
        Assert.Equal(42, RemoteRestartService.ParseCheckResponse("""{ "restart": true, "command_id": "42" }"""));
        Assert.Null(RemoteRestartService.ParseCheckResponse("""{ "restart": "true", "command_id": 42 }"""));
        Assert.Null(RemoteRestartService.ParseCheckResponse("""{ "restart": true, "command_id": 0 }"""));
        Assert.Null(RemoteRestartService.ParseCheckResponse("""{ "restart": true }"""));
        Assert.Null(RemoteRestartService.ParseCheckResponse("[42]"));

        Assert.True(RemoteRestartService.ParseAckResponse("""{ "ok": true }"""));
        Assert.False(RemoteRestartService.ParseAckResponse("""{ "ok": "true" }"""));
        Assert.False(RemoteRestartService.ParseAckResponse("""{ "ok": false }"""));
        Assert.False(RemoteRestartService.ParseAckResponse("[true]"));
    }

    [Fact]
    public async Task Guards_hold_back_blank_codes_early_checks_throttled_checks_and_unconfirmed_acks()
    {
        var state = new RemoteRestartState();
        var started = new DateTime(2026, 12, 13, 8, 0, 0, DateTimeKind.Utc);
        var now = started.AddHours(1);
        long? pending = null;
        bool ackConfirmed = false;
        int checks = 0, restarts = 0;
        Task<RestartOutcome> Handle(string code, DateTime at) => RemoteRestartService.HandleAsync(state, code,
            () => { checks++; return Task.FromResult(pending); },
            _ => Task.FromResult(ackConfirmed),
            () => { restarts++; return Task.CompletedTask; }, at, started);

        Assert.Equal(RestartOutcome.Skipped, await Handle(" ", now));
        Assert.Equal(RestartOutcome.Skipped, await Handle("1111111", started.AddSeconds(59)));
        Assert.Equal(0, checks);

        Assert.Equal(RestartOutcome.NoCommand, await Handle("1111111", now));
        Assert.Equal(RestartOutcome.Skipped, await Handle("1111111", now.AddSeconds(24)));
        Assert.Equal(1, checks);

        pending = 5;
        Assert.Equal(RestartOutcome.AckFailed, await Handle("1111111", now.AddSeconds(25)));
        ackConfirmed = true;
        Assert.Equal(RestartOutcome.Restarted, await Handle("1111111", now.AddSeconds(50)));
        Assert.Equal(RestartOutcome.Duplicate, await Handle("1111111", now.AddSeconds(75)));
        Assert.Equal(1, restarts);
    }
}
