/*
 * Wraps the dashboard's HTTP endpoints in async methods that post or get JSON and turn each reply
 * into a small result: a record, a flag, an id or null. Every call shares one static HttpClient
 * and builds its URL from ApiBase, which is read again on each call. No exception escapes: each
 * method catches any failure and returns a fallback value, so callers get a usable answer even
 * when offline. Only the acknowledgement and plan-info calls check the HTTP status; the others
 * read the body whatever the status is.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using MidaLix.Models;

namespace MidaLix.Services;

/// <summary>HTTP client for the dashboard API — pairing, check-pairing, unpair,
/// restart-check, device-info and account-plan-info.</summary>
public class ApiClient
{
    private const string DefaultApiBase = "https://signage-dashboard.example/dashboard/api";

    /// <summary>The dashboard API base; the ICE_API_BASE environment variable overrides it.</summary>
    internal static string ApiBase
    {
        get
        {
            // Read on every access, so a changed variable takes effect on the next request;
            // whitespace and trailing slashes are removed so paths join with one slash, e.g. a
            // value ending in "/api/ " becomes one ending in "/api".
            var env = Environment.GetEnvironmentVariable("ICE_API_BASE");
            return string.IsNullOrWhiteSpace(env) ? DefaultApiBase : env.Trim().TrimEnd('/');
        }
    }

    /// <summary>
    /// Static, so all ApiClient instances reuse one client and its connections; the 20-second
    /// timeout bounds every request, including those given a shorter token of their own.
    /// </summary>
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };

    public record PairResult(bool Success, string Message);

    public async Task<PairResult> PairScreenAsync(string pairingCode, string deviceId, string deviceInfo)
    {
        // The deviceInfo argument is sent under the platform key.
        var payload = new { pairing_code = pairingCode, device_id = deviceId, platform = deviceInfo };
        try
        {
            using var resp = await _http.PostAsJsonAsync($"{ApiBase}/pair-screen.php", payload);
            // Success is true only when the reply holds a boolean success of true; a non-boolean
            // value or a body that is not JSON throws into the catch, so such replies are also
            // reported as a network error.
            var node = await resp.Content.ReadFromJsonAsync<JsonElement>();
            return new PairResult(
                node.TryGetProperty("success", out var s) && s.GetBoolean(),
                node.TryGetProperty("message", out var m) ? m.GetString() ?? "" : "");
        }
        catch (Exception ex)
        {
            return new PairResult(false, "Network error: " + ex.Message);
        }
    }

    public record CheckPairingResult(bool Paired, string Status);

    public async Task<CheckPairingResult> CheckPairingAsync(string pairingCode)
    {
        try
        {
            var payload = new { pairing_code = pairingCode };
            using var resp = await _http.PostAsJsonAsync($"{ApiBase}/check-pairing.php", payload);
            var node = await resp.Content.ReadFromJsonAsync<JsonElement>();
            // A missing or null status reads as pending, and any failure also gives not paired and
            // pending, so callers cannot tell it from a real pending reply.
            bool paired = node.TryGetProperty("paired", out var p) && p.GetBoolean();
            string status = node.TryGetProperty("status", out var st) ? st.GetString() ?? "pending" : "pending";
            return new CheckPairingResult(paired, status);
        }
        catch { return new CheckPairingResult(false, "pending"); }
    }

    /// <summary>Best-effort — returns false if the call fails for any reason.</summary>
    public async Task<bool> UnpairScreenAsync(string pairingCode, string deviceId)
    {
        try
        {
            var payload = new { pairing_code = pairingCode, device_id = deviceId };
            using var resp = await _http.PostAsJsonAsync($"{ApiBase}/unpair-screen.php", payload);
            // True only on an explicit success of true in the body; the HTTP status is not looked
            // at.
            var node = await resp.Content.ReadFromJsonAsync<JsonElement>();
            return node.TryGetProperty("success", out var s) && s.GetBoolean();
        }
        catch { return false; }
    }

    /// <summary>Returns the pending command id, or null if none / unreachable.</summary>
    public async Task<long?> CheckRestartAsync(string pairingCode)
    {
        try
        {
            var payload = new { pairing_code = pairingCode };
            using var resp = await _http.PostAsJsonAsync($"{ApiBase}/restart-check.php", payload);
            // The raw body goes to RemoteRestartService.ParseCheckResponse and its result is
            // returned as is; only a failure raised here or inside the parse becomes null.
            var body = await resp.Content.ReadAsStringAsync();
            return RemoteRestartService.ParseCheckResponse(body);
        }
        catch { return null; }
    }

    /// <summary>Best-effort same as every other call here.</summary>
    public async Task<bool> AckRestartAsync(string pairingCode, long commandId)
    {
        try
        {
            // A hung acknowledgement must not keep a commanded restart waiting indefinitely.
            using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(5));
            var payload = new { pairing_code = pairingCode, command_id = commandId };
            // Posts to the same restart-check endpoint as CheckRestartAsync, told apart by the
            // command_id field. The 5-second token covers both the post and the body read;
            // cancellation throws, and the catch turns that into false.
            using var resp = await _http.PostAsJsonAsync($"{ApiBase}/restart-check.php", payload, cts.Token);
            return resp.IsSuccessStatusCode && RemoteRestartService.ParseAckResponse(await resp.Content.ReadAsStringAsync(cts.Token));
        }
        catch { return false; }
    }

    /// <summary>Sends hardware model and manufacturer, OS version, app version, network
    /// details and unattended-restart readiness to the dashboard. Best-effort.</summary>
    public async Task SendDeviceInfoAsync(string pairingCode, string deviceId)
    {
        try
        {
            // The provider calls sit inside the try, so a failure while gathering details silently
            // drops the whole report.
            var (manufacturer, model) = DeviceInfoProvider.Hardware();
            var (networkType, networkName, ipAddress) = DeviceInfoProvider.Network();
            var restartReadiness = UnattendedRestartCheck.Evaluate();
            // The provider's "—" placeholder is sent as null, network types other than Wi-Fi and
            // Ethernet go as unknown, and the readiness warning is sent only when the device will
            // not recover unattended.
            var payload = new
            {
                pairing_code = pairingCode,
                device_id = deviceId,
                platform = "windows",
                device_info = new
                {
                    // Hardware model, falling back to the computer name; the manufacturer goes as
                    // the device type, falling back to "PC".
                    model = string.IsNullOrWhiteSpace(model) ? DeviceInfoProvider.MachineName : model,
                    device_type = string.IsNullOrWhiteSpace(manufacturer) ? "PC" : manufacturer,
                    os_version = DeviceInfoProvider.OsVersionShort,
                    app_version = DeviceInfoProvider.AppVersion,
                },
                network_name = networkName == "—" ? null : networkName,
                network_type = networkType switch
                {
                    "Wi-Fi" => "wifi",
                    "Ethernet" => "ethernet",
                    _ => "unknown",
                },
                ip_address = ipAddress == "—" ? null : ipAddress,
                will_recover_unattended = restartReadiness.WillRecoverUnattended,
                restart_readiness_message = restartReadiness.WillRecoverUnattended ? null : restartReadiness.Warning,
            };
            // The response is neither read nor checked, only released.
            using var resp = await _http.PostAsJsonAsync($"{ApiBase}/device-info.php", payload);
        }
        catch { /* non-fatal */ }
    }

    public async Task<PlanInfo?> GetAccountPlanInfoAsync(string accountToken)
    {
        try
        {
            using var resp = await _http.GetAsync($"{ApiBase}/account-plan-info.php?token={accountToken}");
            if (!resp.IsSuccessStatusCode) return null;
            // GetProperty throws when a field is missing, and the typed getters throw on a wrong
            // type, so all three fields must be present and well typed or the method returns null.
            var node = await resp.Content.ReadFromJsonAsync<JsonElement>();
            return new PlanInfo
            {
                PlanName = node.GetProperty("plan_name").GetString() ?? "",
                ScreensUsed = node.GetProperty("screens_used").GetInt32(),
                ScreenLimit = node.GetProperty("screen_limit").GetInt32(),
            };
        }
        catch { return null; }
    }
}
