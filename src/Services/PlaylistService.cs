using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using MidaLix.Models;

namespace MidaLix.Services;

public class PlaylistResult
{
    public bool Changed { get; init; }
    public string? Hash { get; init; }
    public int Rotation { get; init; }
    public List<PlaylistItem> Items { get; init; } = [];
    public string? Error { get; init; }
}

public class PlaylistService
{
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private static string ApiUrl => $"{ApiClient.ApiBase}/get-playlist-orientation-ping-hash.php";

    /// <summary>The whole server is unreachable — every screen falls back to cached
    /// content. One issue for the lot, never one per screen.</summary>
    public const string ServerKey = "api.server";

    /// <summary>The server is answering but refusing this screen's code — usually the
    /// screen was deleted from the dashboard.</summary>
    public const string ScreenKeyPrefix = "api.screen.";

    /// <summary>Queries the server. The response is a complete snapshot — all items,
    /// rotation, applets.</summary>
    public async Task<PlaylistResult> FetchAsync(string pairingCode, string? currentHash = null)
    {
        try
        {
            var body = new JsonObject
            {
                ["pairing_code"] = pairingCode,
                ["timestamp"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
            };
            if (currentHash != null) body["hash"] = currentHash;

            var content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
            var resp = await _http.PostAsync(ApiUrl, content);
            var json = await resp.Content.ReadAsStringAsync();

            // A non-2xx body is a dashboard error page, not a playlist — say so rather
            // than letting the JSON parser report "not valid JSON".
            if (!resp.IsSuccessStatusCode)
            {
                SystemIssues.Report(ServerKey, IssueSeverity.Warning,
                    "The BelbeBex server is returning errors.",
                    $"The playlist request answered HTTP {(int)resp.StatusCode} ({resp.ReasonPhrase}). " +
                    "Screens keep playing what they already have and keep retrying.");
            }

            // Parsing runs even after a non-2xx status, so an error page that is not JSON throws
            // and lands in the catch as an unreadable reply for this screen.
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            if (resp.IsSuccessStatusCode)
            {
                // The server issue clears only on a success status, and only once the body has
                // parsed as JSON.
                SystemIssues.Resolve(ServerKey);
            }

            // An "error" property wins over any playlist in the same body. Nothing is persisted,
            // so the cached reply from before stays the fallback.
            if (root.TryGetProperty("error", out var err))
            {
                var code = err.GetString();
                SystemIssues.Report(ScreenKeyPrefix + pairingCode, IssueSeverity.Warning,
                    $"The server reported a problem for screen {pairingCode}: {code}.",
                    "The screen keeps playing what it already has. If this is 'not_found', the " +
                    "screen is not paired on the server any more.");
                return new PlaylistResult { Error = code };
            }
            // An error status without an "error" property is no playlist either: the cached reply
            // stays, as after any failure.
            if (!resp.IsSuccessStatusCode) return new PlaylistResult { Changed = false, Hash = currentHash };
            SystemIssues.Resolve(ScreenKeyPrefix + pairingCode);

            // A missing "changed" counts as true, so a server that never sends it always gets a
            // full parse and a fresh copy on disk. It is read as loosely as the item flags.
            var changed = !root.TryGetProperty("changed", out _) || Bool(root, "changed");
            if (!changed)
            {
                // The caller's hash is echoed back so the next request sends the same hash again.
                return new PlaylistResult { Changed = false, Hash = currentHash };
            }

            var result = ParseFullResponse(root);
            // The raw text is saved only after it parsed, so the cache never holds a body that
            // LoadPersisted would fail on.
            PersistRaw(pairingCode, json);
            return result;
        }
        catch (Exception ex)
        {
            // Unreachable and unparseable are answers worth keeping: when the screen can
            // not show new content, there has to be a record of why. These paths are
            // otherwise silent.
            if (ex is HttpRequestException or TaskCanceledException or OperationCanceledException)
            {
                // One issue for the whole server, not one per screen: when this link dies
                // every screen starts, and ten copies of the same problem is just noise.
                SystemIssues.Report(ServerKey, IssueSeverity.Warning,
                    "Can't reach the BelbeBex server.",
                    $"{ex.Message.TrimEnd('.', ' ')}. Screens keep playing their cached content and keep " +
                    "retrying; new content and changes will not arrive until the connection is back. " +
                    "Check this PC's internet connection.");
            }
            else
            {
                AppLog.Write("PlaylistService", $"could not read the playlist response for screen {pairingCode}: {ex}");
                SystemIssues.Report(ScreenKeyPrefix + pairingCode, IssueSeverity.Warning,
                    $"The server's reply for screen {pairingCode} could not be understood.",
                    $"{ex.Message.TrimEnd('.', ' ')}. The screen keeps playing what it already has. See errors.log.");
            }
            // Every failure returns Changed = false with the old hash, so callers keep their
            // current items and never get an empty list.
            return new PlaylistResult { Changed = false, Hash = currentHash };
        }
    }

    private static string PersistPath(string pairingCode)
    {
        // Each screen's cache sits in its own folder named by the sanitized pairing code. Two
        // codes that differ only in stripped characters share one folder.
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MidaLix", "screens", Sanitize(pairingCode));
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, "playlist.json");
    }

    private static void PersistRaw(string pairingCode, string raw)
    {
        // Cache write failures are dropped. A failed write leaves the previous reply in place.
        try { File.WriteAllText(PersistPath(pairingCode), raw); } catch (Exception) { }
    }

    /// <summary>The verbatim response from the last time this screen asked the server,
    /// parsed the same way the live response is. Null when this screen has never fetched.</summary>
    public PlaylistResult? LoadPersisted(string pairingCode)
    {
        try
        {
            var path = PersistPath(pairingCode);
            if (!File.Exists(path)) return null;
            // A missing, unreadable or corrupt cache file all give null, the same as a screen that
            // has never fetched.
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            return ParseFullResponse(doc.RootElement);
        }
        catch (Exception) { return null; }
    }

    /// <summary>Parses a full response body into a <see cref="PlaylistResult"/>.</summary>
    public static PlaylistResult ParseFullResponse(JsonElement root)
    {
        string? hash = root.TryGetProperty("hash", out var h) ? h.GetString() : null;
        // The root is read with the same tolerant readers as items, so a rotation sent as "90"
        // becomes 90.
        int rotation = Int(root, "rotation", 0);

        var items = new List<PlaylistItem>();
        var skipped = 0;
        if (root.TryGetProperty("playlist", out var pl) && pl.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in pl.EnumerateArray())
            {
                // One bad item is skipped and logged without dropping the rest of the playlist.
                try
                {
                    var parsed = ParseItem(item);
                    if (parsed != null) items.Add(parsed);
                    else skipped++;
                }
                catch (Exception ex)
                {
                    skipped++;
                    AppLog.Write("PlaylistService", $"skipped a playlist item that could not be parsed: {ex.Message}");
                }
            }
        }
        if (skipped > 0)
        {
            AppLog.Write("PlaylistService", $"{skipped} playlist item(s) skipped, {items.Count} kept. The dashboard is sending a shape this client does not understand.");
        }

        // List.Sort is not stable, so items with equal display_order can change their relative
        // order between parses.
        items.Sort((a, b) => a.DisplayOrder.CompareTo(b.DisplayOrder));

        return new PlaylistResult
        {
            Changed = true,
            Hash = hash,
            Rotation = rotation,
            Items = items
        };
    }

    private static PlaylistItem? ParseItem(JsonElement item)
    {
        var fileType = Str(item, "file_type") ?? "";
        // An item with no file_type is skipped and counted in the skipped total.
        if (fileType.Length == 0) return null;

        var order = Int(item, "display_order", 0);
        // A missing or unreadable duration defaults to 10 seconds.
        var duration = Int(item, "duration", 10);
        var schedule = ParseSchedule(item);

        // Applets need no file_path. Every other type without a usable file_path is skipped.
        if (fileType == "applet")
        {
            return new PlaylistItem
            {
                FileType = "applet",
                DisplayOrder = order,
                DurationSeconds = duration,
                AppletId = Str(item, "applet_id"),
                DisplayMode = Str(item, "display_mode") ?? "fullscreen",
                CanCoexist = Bool(item, "can_coexist"),
                WebviewHtml = Str(item, "webview_html"),
                Layout = ParseLayout(item),
                Schedule = schedule,
            };
        }

        var filePath = Str(item, "file_path");
        if (string.IsNullOrWhiteSpace(filePath)) return null;
        return new PlaylistItem
        {
            FileType = fileType,
            FileName = Str(item, "file_name") ?? "",
            FilePath = filePath,
            DisplayOrder = order,
            DurationSeconds = duration,
            Schedule = schedule
        };
    }

    // ---- tolerant JSON readers: the dashboard is the source, and it is not always typed ----

    private static string? Str(JsonElement o, string name)
    {
        if (!o.TryGetProperty(name, out var p)) return null;
        return p.ValueKind switch
        {
            JsonValueKind.String => p.GetString(),
            JsonValueKind.Number => p.GetRawText(),
            _ => null
        };
    }

    private static int Int(JsonElement o, string name, int fallback)
    {
        if (!o.TryGetProperty(name, out var p)) return fallback;
        return p.ValueKind switch
        {
            JsonValueKind.Number => p.TryGetInt32(out var n) ? n : fallback,
            JsonValueKind.String => int.TryParse(p.GetString(), out var n) ? n : fallback,
            _ => fallback
        };
    }

    /// <summary>Booleans arrive as true, 1, "1", "true" or "yes". Anything else is false,
    /// which keeps an item with a malformed flag from darkening a screen.</summary>
    private static bool Bool(JsonElement o, string name)
    {
        if (!o.TryGetProperty(name, out var p)) return false;
        return p.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Number => p.TryGetInt32(out var n) && n != 0,
            JsonValueKind.String => p.GetString()?.Trim().ToLowerInvariant() is "1" or "true" or "yes",
            _ => false
        };
    }

    /// <summary>Normalizes a pairing code into a folder-safe directory name.</summary>
    private static string Sanitize(string s) =>
        new(s.Where(ch => char.IsLetterOrDigit(ch) || ch == '-' || ch == '_').ToArray());

    private static ItemSchedule? ParseSchedule(JsonElement item)
    {
        if (!item.TryGetProperty("schedule", out var sc) || sc.ValueKind != JsonValueKind.Object) return null;
        int[] days = [];
        if (sc.TryGetProperty("days", out var d) && d.ValueKind == JsonValueKind.Array)
            days = d.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.Number).Select(x => x.GetInt32())
                    .Where(n => n >= 1 && n <= 7).ToArray();
        var windows = new List<TimeWindow>();
        if (sc.TryGetProperty("windows", out var ws) && ws.ValueKind == JsonValueKind.Array)
            foreach (var w in ws.EnumerateArray())
            {
                if (w.ValueKind != JsonValueKind.Object) continue;
                // A start or end that is not a JSON string throws here and drops the item. Times
                // are kept as raw text and not checked.
                var start = w.TryGetProperty("start", out var s) ? s.GetString() : null;
                var end = w.TryGetProperty("end", out var e) ? e.GetString() : null;
                if (!string.IsNullOrWhiteSpace(start) && !string.IsNullOrWhiteSpace(end))
                    windows.Add(new TimeWindow { Start = start, End = end });
            }
        DateOnly? from = null, to = null;
        if (sc.TryGetProperty("date_range", out var dr) && dr.ValueKind == JsonValueKind.Object)
        {
            // A date that fails to parse is left out, which leaves that side of the range open.
            if (dr.TryGetProperty("from", out var f) && DateOnly.TryParse(f.GetString(), out var fd)) from = fd;
            if (dr.TryGetProperty("to", out var t) && DateOnly.TryParse(t.GetString(), out var td)) to = td;
        }
        // A schedule object with no usable parts becomes null, so the item has no schedule limits
        // at all.
        if (days.Length == 0 && windows.Count == 0 && from == null && to == null) return null;
        return new ItemSchedule { Days = days, Windows = windows, From = from, To = to };
    }

    private static AppletLayout? ParseLayout(JsonElement item)
    {
        if (!item.TryGetProperty("layout", out var l) || l.ValueKind != JsonValueKind.Object) return null;
        return new AppletLayout
        {
            Position = l.TryGetProperty("position", out var p) && p.ValueKind == JsonValueKind.String ? p.GetString()! : "bottom",
            Width    = l.TryGetProperty("width", out var w)    && w.ValueKind == JsonValueKind.String ? w.GetString()! : "100%",
            Height   = l.TryGetProperty("height", out var h)   && h.ValueKind == JsonValueKind.String ? h.GetString()! : "10%",
            ZIndex   = l.TryGetProperty("zIndex", out var z)   && z.ValueKind == JsonValueKind.Number ? z.GetInt32() : 100
        };
    }
}
