// Stand-in for the hosted dashboard server, which can't be had here: a plain local replacement
// that answers the hub's calls so pairing, playback, remote restart, the plan banner, updates and
// the speed test can run against this machine.
//
// State comes from DIR/dashboard.json, read again on every request (editing it is how an operator
// changes a screen), and DIR/media. Pairings, restart acks and device info live in memory.
//   dotnet run --project stubs/Dashboard -- --urls http://127.0.0.1:5080 [--data DIR]
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

int dataArg = Array.IndexOf(args, "--data");
string dataDir = Path.GetFullPath(dataArg >= 0 && dataArg + 1 < args.Length ? args[dataArg + 1] : "data");

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();

var pairings = new ConcurrentDictionary<string, string>();     // screen code -> device id
var acks = new ConcurrentDictionary<string, long>();           // screen code -> last acked command id
var deviceInfo = new ConcurrentDictionary<string, JsonObject>(); // screen code -> last device-info body

JsonObject Dashboard() => JsonNode.Parse(File.ReadAllText(Path.Combine(dataDir, "dashboard.json")))!.AsObject();

JsonObject? FindScreen(string? code) =>
    (Dashboard()["screens"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()
        .FirstOrDefault(s => code != null && Text(s, "code") == code);

var api = app.MapGroup("/dashboard/api");

api.MapPost("/pair-screen.php", (JsonObject body) =>
{
    var code = Text(body, "pairing_code");
    var device = Text(body, "device_id") ?? "";
    if (FindScreen(code) is null)
        return Results.Json(new { success = false, message = "No screen has this pairing code." });
    return pairings.GetOrAdd(code!, device) == device
        ? Results.Json(new { success = true, message = "Screen paired." })
        : Results.Json(new { success = false, message = "This screen is already paired with another device." });
});

api.MapPost("/check-pairing.php", (JsonObject body) =>
{
    bool paired = Text(body, "pairing_code") is { } code && pairings.ContainsKey(code);
    return Results.Json(new { paired, status = paired ? "online" : "pending" });
});

api.MapPost("/unpair-screen.php", (JsonObject body) =>
{
    var code = Text(body, "pairing_code") ?? "";
    bool success = pairings.TryRemove(new KeyValuePair<string, string>(code, Text(body, "device_id") ?? ""));
    return Results.Json(new { success });
});

api.MapPost("/device-info.php", (JsonObject body) =>
{
    deviceInfo[Text(body, "pairing_code") ?? ""] = body;
    return Results.Json(new { success = true });
});

api.MapGet("/account-plan-info.php", () =>
{
    var dashboard = Dashboard();
    return Results.Json(new
    {
        plan_name = Text(dashboard, "plan_name"),
        screens_used = pairings.Count,
        screen_limit = Number(dashboard["screen_limit"]),
    });
});

api.MapPost("/restart-check.php", (JsonObject body) =>
{
    var code = Text(body, "pairing_code") ?? "";
    long pending = Number(FindScreen(code)?["restart_command_id"]);
    bool due = pending > acks.GetValueOrDefault(code);
    if (body["command_id"] is { } commandId)
    {
        // The ack: confirmed only for the command that is pending now.
        bool ok = due && Number(commandId) == pending;
        if (ok) acks[code] = pending;
        return Results.Json(new { ok });
    }
    return due ? Results.Json(new { restart = true, command_id = pending }) : Results.Json(new { restart = false });
});

api.MapPost("/get-playlist-orientation-ping-hash.php", (JsonObject body, HttpRequest request) =>
{
    var code = Text(body, "pairing_code");
    if (string.IsNullOrEmpty(code)) return Results.Json(new { error = "no_code" });
    var screen = FindScreen(code);
    if (screen is null || !pairings.ContainsKey(code)) return Results.Json(new { error = "not_found" });

    var playlist = screen["playlist"]?.DeepClone() as JsonArray ?? new JsonArray();
    foreach (var item in playlist.OfType<JsonObject>())
        if (Text(item, "file_path") is { } path && path.StartsWith('/'))
            item["file_path"] = $"{request.Scheme}://{request.Host}{path}";
    var snapshot = new JsonObject { ["rotation"] = Number(screen["rotation"]), ["playlist"] = playlist };
    var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(snapshot.ToJsonString())))[..16].ToLowerInvariant();

    if (Text(body, "hash") == hash) return Results.Json(new { changed = false, hash });
    snapshot["changed"] = true;
    snapshot["hash"] = hash;
    return Results.Json(snapshot);
});

app.MapMethods("/media/{name}", new[] { "GET", "HEAD" }, (string name) =>
    ServeFile(Path.Combine(dataDir, "media", Path.GetFileName(name))));

app.MapGet("/downloads/windows/version.php", () => Text(Dashboard(), "latest_version"));
app.MapGet("/downloads/windows/version.txt", () => Text(Dashboard(), "latest_version"));
app.MapGet("/downloads/windows/MidaLix.exe", () => ServeFile(Path.Combine(dataDir, "MidaLix.exe")));

app.MapGet("/speedtest", async (HttpResponse response) =>
{
    const int size = 16 * 1024 * 1024;
    var chunk = new byte[64 * 1024];
    response.ContentType = "application/octet-stream";
    response.ContentLength = size;
    for (int sent = 0; sent < size; sent += chunk.Length)
        await response.Body.WriteAsync(chunk, response.HttpContext.RequestAborted);
});

app.Run();

static IResult ServeFile(string path) =>
    File.Exists(path) ? Results.File(path, "application/octet-stream") : Results.NotFound();

static string? Text(JsonObject o, string name) => o[name] is JsonValue v ? v.ToString() : null;

static long Number(JsonNode? node) => node is JsonValue v && long.TryParse(v.ToString(), out var n) ? n : 0;
