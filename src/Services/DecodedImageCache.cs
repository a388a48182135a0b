/*
 * Caches decoded, frozen bitmaps by path and target width, and evicts least recently used entries
 * when an instance goes over its byte budget. An instance built without a fixed budget joins a
 * static pool that splits 256 MB evenly among its members. Joining or disposing rebalances every
 * pooled instance and evicts from each at once. Get stamps each hit with a rising clock tick, and
 * eviction uses that tick to pick the oldest entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Imaging;

namespace MidaLix.Services
{
    public sealed class DecodedImageCache : IDisposable
    {
        private readonly record struct Entry(BitmapSource Frame, long Bytes, long Tick);

        private static readonly object PoolLock = new();
        private static readonly List<DecodedImageCache> Pooled = new();

        private const long SharedBudgetBytes = 256L * 1024 * 1024;

        private readonly bool _sharesPool;
        private readonly Dictionary<string, Entry> _entries = new(StringComparer.OrdinalIgnoreCase);
        private long _budgetBytes;
        private long _usedBytes;
        private long _clock;

        public DecodedImageCache(int? fixedBudgetMb = null)
        {
            if (fixedBudgetMb is { } mb)
            {
                _budgetBytes = (long)mb * 1024 * 1024;
                return;
            }

            _sharesPool = true;
            lock (PoolLock)
            {
                Pooled.Add(this);
                RebalancePool();
            }
        }

        private static void RebalancePool()
        {
            // With three pooled instances, each gets 256 MB / 3, about 85.3 MB, so adding an
            // instance can shrink the others and trigger evictions.
            var perInstance = SharedBudgetBytes / Math.Max(1, Pooled.Count);
            foreach (var cache in Pooled)
            {
                cache._budgetBytes = perInstance;
                cache.EvictUntilWithinBudget();
            }
        }

        public void Dispose()
        {
            Clear();
            if (!_sharesPool) return;
            lock (PoolLock)
            {
                Pooled.Remove(this);
                RebalancePool();
            }
        }

        public static long TotalUsedBytes
        {
            get { lock (PoolLock) return Pooled.Sum(c => c._usedBytes); }
        }

        public BitmapSource Get(string localPath, int targetWidthPx)
        {
            // The key combines path and width, so the same file at two widths is cached twice; the
            // dictionary comparer ignores case.
            var key = $"{localPath}|{targetWidthPx}";
            if (_entries.TryGetValue(key, out var hit))
            {
                _entries[key] = hit with { Tick = ++_clock };
                return hit.Frame;
            }

            var frame = Decode(localPath, targetWidthPx);
            var size = EstimateBytes(frame);

            // A frame larger than the whole budget is returned without being cached, so it never
            // evicts everything else.
            if (size <= _budgetBytes)
            {
                _entries[key] = new Entry(frame, size, ++_clock);
                _usedBytes += size;
                EvictUntilWithinBudget();
            }

            return frame;
        }

        public void Clear()
        {
            _entries.Clear();
            _usedBytes = 0;
        }

        public long UsedBytes => _usedBytes;

        private static BitmapSource Decode(string localPath, int targetWidthPx)
        {
            var img = new BitmapImage();
            img.BeginInit();
            // OnLoad reads the whole image during EndInit, so the file is not held open
            // afterwards.
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.CreateOptions = BitmapCreateOptions.None;
            if (targetWidthPx > 0)
            {
                const int maxDimension = 7680;
                // Height scales in proportion; widths above 7680 are capped, and zero or negative
                // widths decode at full size.
                img.DecodePixelWidth = Math.Min(targetWidthPx, maxDimension);
            }
            img.UriSource = new Uri(localPath);
            img.EndInit();
            // Freezing makes the bitmap read-only so it can be used from other threads.
            img.Freeze();
            return img;
        }

        /// <summary>
        /// Assumes four bytes per pixel: a 1920x1080 frame counts as 8,294,400 bytes.
        /// </summary>
        private static long EstimateBytes(BitmapSource f) =>
            (long)f.PixelWidth * f.PixelHeight * 4L;

        private void EvictUntilWithinBudget()
        {
            // At least one entry is always kept, even if it alone exceeds a shrunken budget. Each
            // pass sorts all entries to find the smallest tick.
            while (_usedBytes > _budgetBytes && _entries.Count > 1)
            {
                var oldest = _entries.OrderBy(kv => kv.Value.Tick).First();
                _usedBytes -= oldest.Value.Bytes;
                _entries.Remove(oldest.Key);
            }
        }
    }
}
