using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace MidaLix.Services
{
    /// <summary>
    /// Media cache for one display scope. Files are named by a URL hash, written to a unique .part
    /// file and moved into place only once complete, so a partial file never sits at the final
    /// path.
    /// </summary>
    public class MediaCacheService
    {
        /// <summary>
        /// Refuse new downloads below this much free space on the cache drive.
        /// 1 GB is deliberately generous — it leaves comfortable headroom for the
        /// Windows Update and log growth that would otherwise quietly fill the
        /// shared system drive.
        /// </summary>
        internal const long MinimumFreeBytes = 1L * 1024 * 1024 * 1024;

        private readonly string CacheDir;
        private readonly string ScopeKey;
        private static readonly HttpClient _http = new HttpClient
        {
            // A single large file can legitimately run for minutes on a slow site link.
            Timeout = TimeSpan.FromMinutes(10)
        };

        // Scopes whose screen has been unpaired: their cache must never be recreated.
        private static readonly ConcurrentDictionary<string, byte> _unpairedScopes = new();

        // One lock per scope. Deletion (unpair / MarkUnpaired...) and download
        // creation of the scope directory must not interleave, or an unpair can
        // "succeed" while a download silently recreates the folder.
        private static readonly ConcurrentDictionary<string, object> _scopeLocks = new();

        // Single-flight downloads: at most one GET per (scope, url) at a time.
        // Overlapping stage requests would otherwise each open their own
        // connection and pull the same file. Keyed by the cache path, which is
        // already unique per scope+url; waiters share the task.
        private static readonly Dictionary<string, Task> _inFlightDownloads = new();
        private static readonly object _inFlightLock = new();

        // Content-Length per URL, measured once per process.
        private static readonly ConcurrentDictionary<string, long> _knownSizes = new();

        public MediaCacheService(string scopeKey)
        {
            // The key is normalized once here; every lock, mark and issue id uses this form so two
            // spellings of one scope share them.
            ScopeKey = NormalizeScopeKey(scopeKey);
            // The raw key is passed on because GetCacheDirFor normalizes it itself; both routes
            // end in the same folder.
            CacheDir = GetCacheDirFor(scopeKey);
            // Re-configured screen (e.g. repaired): allow caching again.
            ClearUnpairedMark(scopeKey);
        }

        private static string NormalizeScopeKey(string scopeKey)
        {
            // Identity scope key: stable per display panel (EDID-derived).
            // Keep it filesystem-safe and predictable.
            var safe = new string((scopeKey ?? "").Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_').ToArray());
            // Null, empty or all-symbol keys collapse to "default", so all such callers share one
            // cache folder.
            return string.IsNullOrWhiteSpace(safe) ? "default" : safe;
        }

        public static string GetCacheDirFor(string scopeKey)
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "MidaLix", "media_cache", NormalizeScopeKey(scopeKey));
        }

        private static object ScopeLock(string normalizedKey)
            => _scopeLocks.GetOrAdd(normalizedKey, _ => new object());

        /// <summary>
        /// Mark a scope as unpaired and delete its cache. Resurrection is prevented
        /// synchronously, and DownloadAtomicAsync re-checks inside the same lock, so
        /// a download already in flight cannot recreate the folder after the delete.
        /// </summary>
        public static void MarkUnpairedAndDelete(string scopeKey)
        {
            var key = NormalizeScopeKey(scopeKey);
            lock (ScopeLock(key))
            {
                // The mark is set before the delete and under the scope lock, so a download
                // entering its own locked check afterwards is refused.
                _unpairedScopes[key] = 1;
                // This screen is no longer deployed — retire any cache alert it
                // raised rather than leaving an issue that nothing will ever clear.
                SystemIssues.Resolve($"media.{key}");
                try
                {
                    var dir = GetCacheDirFor(scopeKey);
                    if (Directory.Exists(dir))
                        Directory.Delete(dir, recursive: true);
                }
                catch { }
            }
        }

        private static void ClearUnpairedMark(string scopeKey)
        {
            _unpairedScopes.TryRemove(NormalizeScopeKey(scopeKey), out _);
        }

        /// <summary>
        /// Local path for url, downloading once. Safe under concurrency: callers for
        /// the same URL all await one shared in-flight download instead of opening
        /// parallel connections (the per-file .part rename also handles rare
        /// cross-process contention).
        /// </summary>
        public async Task<string> GetLocalPathAsync(string fileUrl)
        {
            var local = LocalPathFor(fileUrl);
            if (IsComplete(local)) return local;

            await GetOrStartDownloadAsync(fileUrl, local);
            return local;
        }

        private Task GetOrStartDownloadAsync(string url, string local)
        {
            lock (_inFlightLock)
            {
                // A second caller for the same path gets the running task, including its eventual
                // exception.
                if (_inFlightDownloads.TryGetValue(local, out var existing)) return existing;

                var task = DownloadAndUntrackAsync(url, local);
                // A download that failed before its first await (low disk space, an unpaired
                // scope) has already untracked itself; tracking it now would replay that failure.
                if (!task.IsCompleted) _inFlightDownloads[local] = task;
                return task;
            }
        }

        private async Task DownloadAndUntrackAsync(string url, string local)
        {
            try { await DownloadAtomicAsync(url, local); }
            finally
            {
                // Removal runs on success and failure alike, so a failed download can be retried
                // by the next call instead of replaying the stored fault.
                lock (_inFlightLock) { _inFlightDownloads.Remove(local); }
            }
        }

        public bool IsCached(string fileUrl) => IsComplete(LocalPathFor(fileUrl));

        public long BytesOnDisk(string fileUrl)
        {
            try
            {
                var local = LocalPathFor(fileUrl);
                if (File.Exists(local)) return new FileInfo(local).Length;
                if (!Directory.Exists(CacheDir)) return 0;
                // Only the largest .part file is reported, since each attempt writes its own
                // uniquely named part file; this shows progress of the furthest one.
                var staged = Directory.GetFiles(CacheDir, Path.GetFileName(local) + ".*.part");
                long best = 0;
                foreach (var s in staged)
                {
                    try { best = Math.Max(best, new FileInfo(s).Length); }
                    catch { }
                }
                return best;
            }
            catch { return 0; }
        }

        // HEAD the source for Content-Length (remembered per URL). Used only to
        // show how much will be downloaded; null is normal when the server does
        // not report a length.
        public static async Task<long?> HeadContentLengthAsync(string fileUrl)
        {
            // Only successful, positive lengths are remembered; failures are retried on every
            // call.
            if (_knownSizes.TryGetValue(fileUrl, out var cached)) return cached;
            try
            {
                using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(8));
                using var req = new HttpRequestMessage(HttpMethod.Head, fileUrl);
                using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token);
                if (resp.IsSuccessStatusCode && resp.Content.Headers.ContentLength is long len && len > 0)
                {
                    _knownSizes[fileUrl] = len;
                    return len;
                }
            }
            catch { /* HEAD unsupported / offline — caller falls back */ }
            return null;
        }

        /// <summary>
        /// Stage every URL: already-cached files are skipped. Any file that could
        /// not be downloaded is reported as an issue; the issue is resolved once
        /// every file is present.
        /// </summary>
        public async Task<bool> StageAllAsync(IEnumerable<string> urls)
        {
            bool allPresent = true;
            // Blank URLs are skipped and duplicates fetched once; a file already complete is not
            // revisited.
            foreach (var url in urls.Where(u => !string.IsNullOrWhiteSpace(u)).Distinct())
            {
                var local = LocalPathFor(url);
                if (IsComplete(local)) continue;
                try
                {
                    await GetOrStartDownloadAsync(url, local);
                }
                catch (Exception ex)
                {
                    allPresent = false;
                    // A cancelled download is an unpair or a shutdown, not a fault.
                    if (ex is not OperationCanceledException)
                    {
                        SystemIssues.Report(
                            $"media.{ScopeKey}", IssueSeverity.Warning,
                            $"Screen {ScopeKey}: new content could not be downloaded.",
                            $"{Path.GetFileName(url.Split('?')[0])}: {ex.Message.TrimEnd('.', ' ')}. The screen keeps playing its previous content and retries at the next check.");
                    }
                }
            }

            // The issue is cleared only when every URL succeeded in this pass, so one failure
            // keeps any earlier alert open.
            if (allPresent) SystemIssues.Resolve($"media.{ScopeKey}");
            return allPresent;
        }

        public void Cleanup(IEnumerable<string> keepUrls)
        {
            try
            {
                if (!Directory.Exists(CacheDir)) return;
                var keep = new HashSet<string>(
                    keepUrls.Where(u => !string.IsNullOrWhiteSpace(u)).Select(LocalPathFor),
                    StringComparer.OrdinalIgnoreCase);

                foreach (var f in Directory.GetFiles(CacheDir))
                {
                    // Every .part file is removed, including one a running download may still be
                    // writing, so Cleanup is best run when no stage is in progress.
                    if (f.EndsWith(".part", StringComparison.OrdinalIgnoreCase)) { TryDelete(f); continue; }
                    if (!keep.Contains(f)) TryDelete(f);
                }
            }
            catch { }
        }

        // Refusing before the write turns a download that would fill the drive
        // into an explicit, attributable error.
        private void EnsureDiskSpace(string url)
        {
            try
            {
                var root = Path.GetPathRoot(Path.GetFullPath(CacheDir));
                if (string.IsNullOrEmpty(root)) return;
                var drive = new DriveInfo(root);
                // Example: with 800 MB free the check throws and the message reads "only 800 MB
                // free"; the division floors to whole MB.
                if (drive.IsReady && drive.AvailableFreeSpace < MinimumFreeBytes)
                    throw new IOException(
                        $"only {drive.AvailableFreeSpace / (1024 * 1024)} MB free on {root} — refusing to download {url}. " +
                        "Clear disk space on this PC; cached content keeps playing meanwhile.");
            }
            catch (IOException) { throw; }
            catch { }   // an unreadable drive must not block downloading
        }

        private async Task DownloadAtomicAsync(string url, string finalPath)
        {
            // The space check runs before the lock and before any network request, so a full drive
            // costs no traffic.
            EnsureDiskSpace(url);
            var key = ScopeKey;
            lock (ScopeLock(key))
            {
                if (_unpairedScopes.ContainsKey(key))
                    throw new OperationCanceledException($"Screen '{key}' was unpaired; refusing to (re)create its cache folder.");
                // Folder creation happens inside the same lock as the unpaired check, so it cannot
                // follow a delete of an unpaired scope.
                Directory.CreateDirectory(CacheDir);
            }
            // A GUID suffix gives each attempt its own part file, so two processes fetching one
            // URL never write the same file.
            var partPath = $"{finalPath}.{Guid.NewGuid():N}.part";

            // ResponseHeadersRead streams the body rather than buffering it, so a
            // large file is never held in memory as a whole.
            using var resp = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            resp.EnsureSuccessStatusCode();
            var expected = resp.Content.Headers.ContentLength;

            await using (var http = await resp.Content.ReadAsStreamAsync())
            await using (var fs = File.Create(partPath))
            {
                // The client's timeout ends with the headers; a body that brings nothing for as long
                // fails the copy instead of holding this download and its waiters forever.
                await CopyPacedAsync(http, fs, SettingsStore.Current.SpeedLimitMbps, _http.Timeout);
            }

            // Without a Content-Length no size check is possible and whatever arrived is accepted.
            if (expected != null && new FileInfo(partPath).Length != expected)
            {
                var got = new FileInfo(partPath).Length;
                TryDelete(partPath);
                throw new IOException($"Incomplete download for {url}: {got}/{expected} bytes");
            }

            // overwrite lets a concurrent finisher's identical file be replaced instead of failing
            // the move.
            File.Move(partPath, finalPath, overwrite: true);
        }

        /// <summary>
        /// Copy a source stream to a destination at no more than mbps megabits/sec.
        /// mbps &lt;= 0 means unlimited.
        ///
        /// Pacing is deadline-based: after each chunk we sleep until the copied
        /// byte count matches the elapsed time, so a slow chunk borrows from the
        /// next instead of accumulating drift. A read that brings nothing for stallTimeout fails
        /// the copy.
        /// </summary>
        public static async Task CopyPacedAsync(Stream src, Stream dst, int mbps, TimeSpan stallTimeout)
        {
            // Megabits in decimal units: 10 Mbps gives 1,250,000 bytes per second.
            double bytesPerSecond = mbps * 1_000_000.0 / 8.0;
            var buffer = new byte[65536];
            var clock = System.Diagnostics.Stopwatch.StartNew();
            long written = 0;
            using var stall = new System.Threading.CancellationTokenSource(stallTimeout);

            int read;
            while ((read = await src.ReadAsync(buffer, stall.Token)) > 0)
            {
                stall.CancelAfter(stallTimeout);
                await dst.WriteAsync(buffer.AsMemory(0, read));
                written += read;
                if (mbps <= 0) continue;   // unlimited: only the stall bound applies

                var budgetedSeconds = written / bytesPerSecond;
                var wait = budgetedSeconds - clock.Elapsed.TotalSeconds;
                // Each sleep is capped at one second and waits under a millisecond are skipped;
                // the loop catches up on later chunks.
                if (wait > 0.001)
                    await Task.Delay(TimeSpan.FromSeconds(Math.Min(wait, 1.0)));
            }
        }

        /// <summary>
        /// A zero-length file counts as missing, so an empty download is fetched again.
        /// </summary>
        private static bool IsComplete(string path) => File.Exists(path) && new FileInfo(path).Length > 0;

        private string LocalPathFor(string url)
        {
            var name = Hash(url);
            var ext = Path.GetExtension(url.Split('?')[0]);
            // Extensions longer than six characters, or none, become ".bin" so odd URL tails
            // cannot shape the file name.
            if (string.IsNullOrEmpty(ext) || ext.Length > 6) ext = ".bin";
            return Path.Combine(CacheDir, $"{name}{ext}");
        }

        private static void TryDelete(string p) { try { if (File.Exists(p)) File.Delete(p); } catch { } }

        private static string Hash(string input)
        {
            var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(input));
            // Only the first 16 hex digits (64 bits) of the SHA-256 are kept; the extension is
            // appended separately.
            return Convert.ToHexString(bytes)[..16];
        }
    }
}
