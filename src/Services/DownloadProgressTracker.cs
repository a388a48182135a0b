namespace MidaLix.Services;

/// <summary>
/// One immutable reading of a download's progress. <see cref="ByteMode"/> tells
/// whether the sizes are authoritative (every file's Content-Length known) or the
/// file-count fallback applies.
/// </summary>
public readonly record struct DownloadSnapshot(
    int Percent,
    long DoneBytes,
    long TotalBytes,
    bool ByteMode,
    int FilesDone,
    int FilesTotal,
    string CurrentFile,
    int CurrentIndex)
{
    /// <summary>"367.2 MB / 5.0 GB" in byte mode, else "2 / 3 files".</summary>
    public string CountText => ByteMode
        ? $"{DownloadProgress.FormatBytes(DoneBytes)} / {DownloadProgress.FormatBytes(TotalBytes)}"
        : $"{FilesDone} / {FilesTotal} files";
}

/// <summary>
/// Progress for the setup-window download. Byte counts with authoritative per-file
/// sizes pace the whole download. When any size is unknown, totals stay unknown and
/// the count fallback applies.
/// </summary>
public sealed class DownloadProgressTracker
{
    private readonly MediaCacheService _cache;
    private readonly IReadOnlyList<(string Url, string File)> _files;

    // Published by SizeAsync off-thread; read by the UI thread. Volatile array-reference
    // assignment is atomic, so a snapshot sees either null or a complete size array.
    private volatile long[]? _sizes;

    public DownloadProgressTracker(MediaCacheService cache, IReadOnlyList<(string Url, string File)> files)
    {
        _cache = cache;
        _files = files;
    }

    /// <summary>Authoritative sizes when every file reports Content-Length (cache hits
    /// answer from disk — zero network round-trips); otherwise totals stay unknown.</summary>
    public async Task SizeAsync()
    {
        try
        {
            // Sizes are fetched for all files in parallel; a single exception from any HEAD
            // request abandons byte mode entirely.
            var sizes = await Task.WhenAll(_files.Select(async f =>
                _cache.IsCached(f.Url) ? _cache.BytesOnDisk(f.Url) : await MediaCacheService.HeadContentLengthAsync(f.Url)));
            // A null or zero size for any file keeps _sizes null, so the tracker never mixes known
            // and unknown sizes.
            if (sizes.All(s => s is > 0))
                _sizes = sizes.Select(s => s!.Value).ToArray();
        }
        catch { /* progress totals stay unknown; the count fallback applies */ }
    }

    /// <summary>One UI-thread reading: percent, bytes, and which file is downloading.</summary>
    public DownloadSnapshot Snapshot()
    {
        // One read of the volatile field, so the whole loop uses the same array even if SizeAsync
        // publishes mid-loop.
        var sizes = _sizes;
        var done = 0;
        var curIdx = -1;
        var curName = "";
        long bytesDone = 0, bytesTotal = 0;
        for (var i = 0; i < _files.Count; i++)
        {
            var cached = _cache.IsCached(_files[i].Url);
            if (cached) done++;
            else if (curIdx < 0) { curIdx = i; curName = _files[i].File; }
            if (sizes != null)
            {
                bytesTotal += sizes[i];
                // A finished file counts its authoritative size; an in-flight one counts
                // partial bytes capped at its size.
                bytesDone += cached ? sizes[i] : Math.Min(_cache.BytesOnDisk(_files[i].Url), sizes[i]);
            }
        }

        // Falls back to counting files, e.g. 2 of 3 cached → 66%.
        var byteMode = sizes != null && bytesTotal > 0;
        return new DownloadSnapshot(
            byteMode ? DownloadProgress.Percent(bytesDone, bytesTotal) : DownloadProgress.Percent(done, _files.Count),
            bytesDone, bytesTotal, byteMode,
            done, _files.Count, curName, curIdx < 0 ? _files.Count - 1 : curIdx);
    }
}
