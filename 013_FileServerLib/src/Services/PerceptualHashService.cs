using System.Buffers.Binary;
using System.Numerics;
using System.Runtime.CompilerServices;
using SkiaSharp;

namespace FileServerLib.Services;

/// <summary>
/// Difference hash (dHash) of every image file in the served root. Similar images —
/// re-encodes, resizes, re-crops — produce hashes within a small Hamming distance, so the
/// admin UI can group photo copies that have different paths and different bytes.
///
/// <para>The cache lives in its own store (schema-versioned). Entries are keyed by relative
/// path and validated against size+mtime at lookup, so a rewritten file is re-hashed on
/// demand and removed/renamed paths are pruned by <see cref="NotifyFileChanged"/>.
/// </para>
/// </summary>
public sealed partial class PerceptualHashService : IDisposable
{
    private const ushort Schema = 1;
    /// <summary>
    /// Fixed 32-byte value: size at 0, mtime at 8, hash at 16, status at 24, mean at 25, then 6
    /// padding bytes. The reads and writes below rely on these offsets.
    /// </summary>
    private const int ValueLength = 8 + 8 + 8 + 1 + 1 + 6; // size, mtime, hash, status, mean, padding

    /// <summary>Extensions the decoder is asked about. Anything else is not an image as far
    /// as this service is concerned.</summary>
    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".jpe", ".png", ".gif", ".bmp", ".webp", ".avif", ".heic", ".heif",
        ".tif", ".tiff", ".ico", ".dng"
    };

    private readonly KeyedRecordStore _store;
    private readonly string _rootDirectory;
    private bool _disposed;

    public event EventHandler<string>? LogMessage;

    /// <summary>Pacing for the crawler's hashing work (separate budget from indexing).</summary>
    public BackgroundGovernor Governor { get; } = new() { DutyCycle = 0.5, MaxBytesPerSecond = 0 };

    public PerceptualHashService(string rootDirectory, int maxEntries = 500_000)
    {
        // Made absolute so that every Path.Combine below resolves against the same root, including
        // the cache file under .fsdata.
        _rootDirectory = Path.GetFullPath(rootDirectory);
        _store = new KeyedRecordStore(Path.Combine(_rootDirectory, ".fsdata", "image-hashes.bin"), Schema, ValueLength, maxEntries)
        {
            Log = message => LogMessage?.Invoke(this, message)
        };
        // A cache that fails to load does not stop the service. It starts empty and entries are
        // recomputed as files get hashed.
        try { _store.Load(); }
        catch (Exception ex) { LogMessage?.Invoke(this, $"[ImageHash] Could not load the hash cache ({ex.Message}); it is rebuilt on demand."); }
    }

    /// <summary>Number of cached fingerprints.</summary>
    public int Count => _store.Count;

    public static bool IsImagePath(string path) => ImageExtensions.Contains(Path.GetExtension(path));

    /// <summary>
    /// Cheap freshness probe: the cached hash for this exact size+mtime, without touching
    /// the file. Used by the crawler to know which entries still need hashing.
    /// </summary>
    public bool TryGetCached(string relativePath, long size, long mtimeTicks, out ImageHash hash)
    {
        hash = default;
        if (!_store.TryGet(relativePath, out var value))
        {
            return false;
        }
        // A size or mtime mismatch means the file was rewritten, so it counts as a miss. The stale
        // entry stays until GetOrCompute overwrites it.
        if (BinaryPrimitives.ReadInt64LittleEndian(value.AsSpan(0)) != size
            || BinaryPrimitives.ReadInt64LittleEndian(value.AsSpan(8)) != mtimeTicks)
        {
            return false;
        }
        // Status is stored before mean in the value, the reverse of the constructor's argument
        // order.
        hash = new ImageHash(BinaryPrimitives.ReadUInt64LittleEndian(value.AsSpan(16)), value[25], (ImageHashStatus)value[24]);
        return true;
    }

    /// <summary>
    /// The hash of a file, computing and caching it when the cache has no fresh entry for
    /// this size+mtime.
    /// </summary>
    public ImageHash GetOrCompute(string relativePath, string fullPath, long size, long mtimeTicks)
    {
        if (TryGetCached(relativePath, size, mtimeTicks, out var cached))
        {
            return cached;
        }
        // Undecodable and TooLarge results are cached like Ok ones, so a failing file is not
        // decoded again until its size or mtime changes.
        var hash = Compute(fullPath);
        try
        {
            var info = new FileInfo(fullPath);
            if (info.Length == size && info.LastWriteTimeUtc.Ticks == mtimeTicks)
            {
                // The file did not change while it was being decoded; anything that landed
                // after this point carries new mtimes and will be re-hashed on its next read.
                var value = new byte[ValueLength];
                BinaryPrimitives.WriteInt64LittleEndian(value.AsSpan(0), size);
                BinaryPrimitives.WriteInt64LittleEndian(value.AsSpan(8), mtimeTicks);
                BinaryPrimitives.WriteUInt64LittleEndian(value.AsSpan(16), hash.Hash);
                value[24] = (byte)hash.Status;
                value[25] = hash.Mean;
                _store.Set(relativePath, value);
            }
        }
        catch (IOException) { }
        // If the file vanished or could not be inspected, the hash is still returned but nothing
        // is cached.
        return hash;
    }

    /// <summary>
    /// Drops the cached hash for a path (or, for a directory, its whole subtree) when it no
    /// longer names the same bytes: deleted, replaced or renamed away. A move shows up as
    /// the old path going away and the new path arriving, so both get pruned here.
    /// </summary>
    public void NotifyFileChanged(string relativePath)
    {
        var normalized = PathGuard.NormalizeRelative(relativePath);
        // The root itself is never pruned, and after Dispose the store is no longer touched.
        if (normalized == null || normalized == "/" || _disposed)
        {
            return;
        }
        // The file is already back at this path (a rename that was overwritten in place):
        // its new bytes get re-hashed on the next view, so do not punch a hole now.
        var localPath = Path.Combine(_rootDirectory, normalized.TrimStart('/').Replace('/', Path.DirectorySeparatorChar));
        if (File.Exists(localPath))
        {
            return;
        }
        // The exact key is tried first. Only a name with no extension that matched no entry is
        // treated as a directory and has its subtree removed by prefix.
        if (!_store.Remove(normalized) && string.IsNullOrEmpty(Path.GetExtension(normalized)))
        {
            _store.RemovePrefix(normalized);
        }
    }

    /// <summary>
    /// Decodes the image scaled down to at most 256 pixels on its long side and
    /// fingerprints it, honouring its EXIF orientation. Decode failures map to
    /// <see cref="ImageHashStatus.Undecodable"/>, oversized images to
    /// <see cref="ImageHashStatus.TooLarge"/>.
    /// </summary>
    public static ImageHash Compute(string fullPath)
    {
        if (!SkiaSupport.IsUsable)
        {
            return new ImageHash(0, 0, ImageHashStatus.Undecodable);
        }
        try
        {
            using var codec = SKCodec.Create(fullPath);
            if (codec == null)
            {
                return new ImageHash(0, 0, ImageHashStatus.Undecodable);
            }
            var info = codec.Info;
            if (info.Width <= 0 || info.Height <= 0)
            {
                return new ImageHash(0, 0, ImageHashStatus.Undecodable);
            }
            // Checked from the header before any decoding, e.g. 12000×9000 = 108 million pixels is
            // rejected. The long cast keeps the product from overflowing int.
            if ((long)info.Width * info.Height > 100_000_000)
            {
                return new ImageHash(0, 0, ImageHashStatus.TooLarge);
            }
            // Decode-time scaling is nearly free and keeps the decoded frame small.
            var max = Math.Max(info.Width, info.Height);
            // Example: 4000×3000 gives scale 0.064, about 256×192. Images whose long side is 256
            // or less are decoded at native size.
            var scale = Math.Min(1f, 256f / max);
            var size = scale < 1 ? codec.GetScaledDimensions(scale) : new SKSizeI(info.Width, info.Height);
            if (size.Width <= 0 || size.Height <= 0)
            {
                size = new SKSizeI(info.Width, info.Height);
            }
            // The codec may support only coarser scales than the one requested, so the actual
            // decoded size is checked again. 40 million RGBA pixels is about 160 MB.
            if ((long)size.Width * size.Height > MaxDecodedPixels)
            {
                return new ImageHash(0, 0, ImageHashStatus.TooLarge);
            }
            var pixelInfo = new SKImageInfo(size.Width, size.Height, SKColorType.Rgba8888, SKAlphaType.Unpremul);
            using var decoded = new SKBitmap(pixelInfo);
            var result = codec.GetPixels(pixelInfo, decoded.GetPixels());
            // Truncated files that still produced rows are hashed rather than reported as
            // undecodable.
            if (result != SKCodecResult.Success && result != SKCodecResult.IncompleteInput)
            {
                return new ImageHash(0, 0, ImageHashStatus.Undecodable);
            }
            // The EXIF origin is passed along so the fingerprint follows the displayed
            // orientation.
            var hash = ComputeDHash(decoded, codec.EncodedOrigin, out var mean);
            return new ImageHash(hash, mean, ImageHashStatus.Ok);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Any other exception becomes Undecodable. OutOfMemoryException is excluded by the
            // filter and propagates to the caller.
            return new ImageHash(0, 0, ImageHashStatus.Undecodable);
        }
    }

    /// <summary>
    /// The dHash of an already-decoded bitmap in the given orientation. Exposed separately
    /// so a bitmap the caller decoded anyway is not re-decoded just to hash it.
    /// </summary>
    public static ulong ComputeDHash(SKBitmap bitmap, SKEncodedOrigin origin)
    {
        return ComputeDHash(bitmap, origin, out _);
    }

    /// <summary>
    /// The 64-bit dHash: the image, turned to its displayed orientation, is reduced to a 9×8 grid
    /// of grey values (each cell the average of 4×4 samples); bit i is set when a cell is brighter
    /// than its right neighbour. <paramref name="mean"/> is the average grey of the grid.
    /// </summary>
    public static ulong ComputeDHash(SKBitmap bitmap, SKEncodedOrigin origin, out byte mean)
    {
        const int W = 9, H = 8, S = 4;
        var grid = new double[H, W];
        double total = 0;
        int bw = bitmap.Width, bh = bitmap.Height;
        for (int gy = 0; gy < H; gy++)
        for (int gx = 0; gx < W; gx++)
        {
            double sum = 0;
            for (int sy = 0; sy < S; sy++)
            for (int sx = 0; sx < S; sx++)
            {
                // Display coordinates in [0,1), mapped back to the stored pixel grid.
                double dx = (gx + (sx + 0.5) / S) / W, dy = (gy + (sy + 0.5) / S) / H;
                (double u, double v) = origin switch
                {
                    SKEncodedOrigin.TopRight => (1 - dx, dy),
                    SKEncodedOrigin.BottomRight => (1 - dx, 1 - dy),
                    SKEncodedOrigin.BottomLeft => (dx, 1 - dy),
                    SKEncodedOrigin.LeftTop => (dy, dx),
                    SKEncodedOrigin.RightTop => (dy, 1 - dx),
                    SKEncodedOrigin.RightBottom => (1 - dy, 1 - dx),
                    SKEncodedOrigin.LeftBottom => (1 - dy, dx),
                    _ => (dx, dy)
                };
                int px = Math.Clamp((int)(u * bw), 0, bw - 1), py = Math.Clamp((int)(v * bh), 0, bh - 1);
                var c = bitmap.GetPixel(px, py);
                // Transparent pixels count as white, as they show on a light background.
                double a = c.Alpha / 255.0;
                sum += (0.299 * c.Red + 0.587 * c.Green + 0.114 * c.Blue) * a + 255 * (1 - a);
            }
            grid[gy, gx] = sum / (S * S);
            total += grid[gy, gx];
        }
        mean = (byte)Math.Clamp(Math.Round(total / (W * H)), 0, 255);
        ulong hash = 0;
        int bit = 0;
        for (int gy = 0; gy < H; gy++)
        for (int gx = 0; gx < W - 1; gx++, bit++)
            if (grid[gy, gx] > grid[gy, gx + 1]) hash |= 1UL << bit;
        return hash;
    }

    /// <summary>Hamming distance between two fingerprints (0..64); small distances mean
    /// "looks the same".</summary>
    public static int Distance(ulong a, ulong b) => BitOperations.PopCount(a ^ b);

    /// <summary>Decoded-RGBA ceiling: a decompression bomb must not exhaust memory while
    /// being hashed.</summary>
    private const long MaxDecodedPixels = 40_000_000;

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        // Set before the store is disposed, so NotifyFileChanged returns early from then on.
        _disposed = true;
        _store.Dispose();
    }
}
