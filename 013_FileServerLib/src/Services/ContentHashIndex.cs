using System.Buffers.Binary;
using System.Collections;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;

namespace FileServerLib.Services;

/// <summary>
/// Owns the SHA-256 content-hash table. This is a durable file-path → (size, mtime, SHA-256) index.
/// A re-hash of an unchanged file returns the stored digest instead of re-reading the bytes. The
/// table also holds the "known-good" baselines that the Integrity Scrubber (FIM) verifies against.
///
/// The table is a keyed record store (see <see cref="KeyedRecordStore"/>) over all the content roots
/// (see <see cref="IndexScope"/> for what is and is not hashed). Each path has a fixed 64-byte value:
/// <code>
///   value =  i64  size                (little-endian, 8 bytes)
///         +  i64  mtimeUtcTicks       (little-endian, 8 bytes - compared via DateTime.Ticks)
///         + 32 B  SHA-256 digest      (raw bytes)
///         + i64  hashedAtUtcTicks     (when these bytes were read and hashed)
///         + i64  verifiedAtUtcTicks   (last time the current file content was confirmed to match)
/// </code>
/// GetOrCompute hashes the file and stores the result keyed by *(canonical relative path)*. It then
/// returns that result. Reads stream in 1 MiB chunks, so large files are never loaded into memory.
///
/// A change to a file's size or mtime invalidates its entry. Vault objects are excluded entirely
/// (hashing them would defeat their at-rest encryption).
///
/// Concurrency: the canonical path is the table key end to end. Duplicate in-flight computations for
/// the same canonical path are coalesced through <see cref="System.Lazy{T}"/>. The digest is stored
/// only when the file's size and mtime are unchanged across the read. A table entry therefore always
/// means *digest of this file at this size and mtime*.
/// </summary>
public sealed class ContentHashIndex : IDisposable
{
    /// <summary>Schema 1 is the keyed-store value layout above.</summary>
    private const ushort Schema = 1;
    /// <summary>
    /// The sum of the value fields: 8 size + 8 mtime + 32 digest + 8 hashedAt + 8 verifiedAt = 64
    /// bytes.
    /// </summary>
    private const int ValueLength = 64;
    /// <summary>
    /// 1 MiB = 1,048,576 bytes per read, so a 10 GiB file takes 10,240 reads and never more than
    /// one buffer in memory.
    /// </summary>
    private const int ReadBufferSize = 1024 * 1024;
    /// <summary>
    /// Caps the background queue. Once it is full, Enqueue refuses new paths instead of growing
    /// without bound.
    /// </summary>
    private const int MaxQueue = 100_000;

    /// <summary>
    /// Keyed by canonical path with the same comparer as the queue. Path spellings that the
    /// comparer treats as equal then share one in-flight computation.
    /// </summary>
    private readonly ConcurrentDictionary<string, Lazy<ContentHashEntry>> _inflight = new(IndexScope.PathComparer);
    private readonly Queue<string> _queue = [];
    private readonly HashSet<string> _queued = new(IndexScope.PathComparer);
    private readonly object _queueLock = new();
    private readonly SemaphoreSlim _signal = new(0);
    private readonly CancellationTokenSource _cts = new();
    private readonly string _rootDirectory;
    private readonly StorageRouter? _router;
    private readonly KeyedRecordStore _store;
    private Thread? _worker;
    private int _workerStarted;
    private int _busyWorker;
    private bool _disposed;

    /// <summary>
    /// Background hashing rhythm, enforced inside the read loop. The worker alternates a slice of
    /// reading with an equal pause (DutyCycle 0.5). It never pulls more than 96 MiB/s off the source
    /// drive: a checksum that takes a weekend beats one that saturates the disk the files are served
    /// from. Scrub verification and serve-time hashing stay unpaced.
    /// </summary>
    public BackgroundGovernor Governor { get; } = new() { DutyCycle = 0.5, MaxBytesPerSecond = 96L << 20 };

    public event EventHandler<string>? LogMessage;

    /// <summary>Lifecycle event hub. A first-pass mismatch publishes security.integrity_mismatch
    /// (an attack indicator by its nature).</summary>
    public ServerEventHub? Events { get; set; }

    public ContentHashIndex(string rootDirectory, StorageRouter? router = null, int maxEntries = 500_000)
    {
        _rootDirectory = Path.GetFullPath(rootDirectory);
        _router = router;
        _store = new KeyedRecordStore(Path.Combine(_rootDirectory, ".fsdata", "content-hashes.bin"),
            Schema, ValueLength, maxEntries)
        {
            Log = message => LogMessage?.Invoke(this, message)
        };
        try { _store.Load(); }
        catch (Exception ex)
        {
            // The index rebuilds on demand, so this is recorded rather than fatal.
            LogMessage?.Invoke(this, $"[ContentHash] Could not load the hash table ({ex.Message}); it will be rebuilt on demand.");
        }
    }

    /// <summary>Number of distinct paths with a stored digest.</summary>
    public int Count => _store.Count;

    /// <summary>Maximum number of distinct paths the store will retain.</summary>
    public int MaxEntries => _store.MaxEntries;

    /// <summary>How many paths are queued or being hashed in the background.</summary>
    public int PendingCount
    {
        get
        {
            lock (_queueLock)
            {
                // Read under the queue lock, so an item moving from the queue to the worker is
                // counted exactly once and never drops out between the two counts.
                return _queue.Count + Volatile.Read(ref _busyWorker);
            }
        }
    }

    /// <summary>True when the store had to be recovered after damage at startup.</summary>
    public bool RecoveredFromDamage => _store.RecoveredFromDamage;

    /// <summary>
    /// Rebuilt on every call, so roots that the router adds or removes take effect without
    /// restarting the index.
    /// </summary>
    private IReadOnlyList<string> Roots => _router is not null
        ? _router.AllRoots.ToList()
        : [_rootDirectory];

    // --- lookups / reads -------------------------------------------------------------------

    /// <summary>
    /// Returns the stored hash for <paramref name="path"/> only when the cached size and mtime still
    /// match the on-disk file, so a modified file never returns a stale digest. Does not hash anything.
    /// </summary>
    public bool TryGet(string path, out ContentHashEntry entry)
    {
        entry = null!;
        if (!TryResolve(path, out var canonical, out var full)) return false;
        if (!_store.TryGet(canonical, out var raw)) return false;
        var hashed = Decode(canonical, raw);
        try
        {
            var info = new FileInfo(full);
            // Compared to the exact tick. Any mtime change, even one that keeps the length, makes
            // the stored digest unusable.
            if (info.Length != hashed.Size || info.LastWriteTimeUtc.Ticks != hashed.ModifiedUtc.Ticks) return false;
        }
        catch (IOException) { return false; }
        entry = hashed;
        return true;
    }

    /// <summary>
    /// Returns the SHA-256 digest for <paramref name="path"/>. It reuses the stored hash when the file
    /// is unchanged and hashes the file only when the entry is missing or the file was modified.
    /// Returns null when the file is ineligible or cannot be read.
    /// </summary>
    public ContentHashEntry? GetOrCompute(string path, CancellationToken cancellationToken = default, bool paced = false)
    {
        if (!TryResolve(path, out var canonical, out var full)) return null; // ineligible (outside every root / Vault)

        if (_store.TryGet(canonical, out var raw))
        {
            var existing = Decode(canonical, raw);
            try
            {
                var info = new FileInfo(full);
                if (info.Length == existing.Size && info.LastWriteTimeUtc.Ticks == existing.ModifiedUtc.Ticks)
                    return existing;
            }
            catch (IOException) { return null; }
        }

        // Single-flight: at most one hash per path. A concurrent caller (hasher worker, VirusEngine,
        // API) waits on the first caller's result instead of re-hashing. On a Dropbox file,
        // re-hashing is a multi-GB cloud download, so deduplication is the whole point. The lazy
        // stays in the map while its hash runs. Removal is conditional, so a retry recomputes
        // (no negative caching).
        var gate = _inflight.GetOrAdd(canonical, _ => new Lazy<ContentHashEntry?>(
            () => ComputeAndRecord(canonical, full, cancellationToken, paced), LazyThreadSafetyMode.ExecutionAndPublication));
        try
        {
            // Waiters share the first caller's computation, including its cancellation token and
            // pacing. If that computation throws, the Lazy rethrows the same exception to every
            // waiter.
            return gate.Value;
        }
        finally
        {
            // This removes only if the map still holds this exact gate, so it never evicts a newer
            // computation that another caller started. After a failure or cancellation the next
            // call recomputes.
            _inflight.TryRemove(new KeyValuePair<string, Lazy<ContentHashEntry?>>(canonical, gate));
        }
    }

    /// <summary>
    /// If the token is already cancelled, the task is cancelled without starting the hash.
    /// </summary>
    public Task<ContentHashEntry?> GetOrComputeAsync(string path, CancellationToken cancellationToken = default, bool paced = false)
        => Task.Run(() => GetOrCompute(path, cancellationToken, paced), cancellationToken);

    // --- Integrity Scrubber (FIM) support -------------------------------------------------

    /// <summary>
    /// Integrity Scrubber: re-reads <paramref name="path"/> and verifies it against the known-good
    /// <see cref="ContentHashEntry"/> baseline. It always hashes the bytes; bypassing the cache is the
    /// point. See <see cref="HashVerifyOutcome"/> for the outcomes. A content change under an
    /// unchanged size/mtime is <see cref="HashVerifyOutcome.Mismatch"/> and is published as an
    /// integrity violation.
    /// </summary>
    public HashVerifyResult Verify(string path, CancellationToken cancellationToken = default, bool paced = true)
    {
        var canonical = PathGuard.NormalizeRelative(path);
        if (canonical == null || !IndexScope.IsEligiblePath(canonical))
            return new HashVerifyResult(HashVerifyOutcome.NotEligible, null, null);

        var roots = Roots;
        var full = IndexScope.ResolveFile(roots, canonical);
        if (full == null)
        {
            // A vanished file keeps no baseline, so a later file at the same path is judged afresh
            // (NoBaseline).
            _store.Remove(canonical); // gone since the digest was taken: drop the now-stale baseline
            return new HashVerifyResult(HashVerifyOutcome.Missing, null, null);
        }
        // The Vault check needs the resolved full path, so it can only run after resolution.
        if (IndexScope.IsInsideVault(full, roots))
            return new HashVerifyResult(HashVerifyOutcome.NotEligible, null, null);

        long size;
        long mtime;
        try
        {
            var info = new FileInfo(full);
            size = info.Length;
            mtime = info.LastWriteTimeUtc.Ticks;
        }
        catch (IOException) { return new HashVerifyResult(HashVerifyOutcome.Busy, null, null); }

        var hash = HashFile(full, size, mtime, cancellationToken, paced);
        if (hash is null) return new HashVerifyResult(HashVerifyOutcome.Busy, null, null); // locked / changed mid-read
        var hex = Bin.ToHex(hash);
        var now = DateTime.UtcNow.Ticks;

        if (!_store.TryGet(canonical, out var raw))
        {
            // The first sighting becomes the baseline. Hashed and verified times are both set to
            // now.
            var fresh = Record(canonical, size, mtime, hash, now, now);
            return new HashVerifyResult(HashVerifyOutcome.NoBaseline, fresh, hex);
        }

        var prior = Decode(canonical, raw);
        if (prior.Size != size || prior.ModifiedUtc.Ticks != mtime)
        {
            // A size or mtime change counts as a legitimate edit. The new content replaces the
            // baseline without raising an alarm.
            var rebased = Record(canonical, size, mtime, hash, now, now);
            return new HashVerifyResult(HashVerifyOutcome.Changed, rebased, hex);
        }
        // Both hex strings come from Bin.ToHex, so an ordinal comparison is exact.
        if (prior.Sha256.Equals(hex, StringComparison.Ordinal))
        {
            // The original hashedAt is kept and only verifiedAt moves forward. The record thus
            // shows when the baseline was taken and when it was last confirmed.
            var confirmed = Record(canonical, size, mtime, hash, prior.HashedAtUtc.Ticks, now);
            return new HashVerifyResult(HashVerifyOutcome.Ok, confirmed, hex);
        }
        // The baseline is left untouched on a mismatch. Every later scrub therefore keeps
        // reporting the file until the baseline is changed.
        PublishMismatch(canonical, prior, hex);
        return new HashVerifyResult(HashVerifyOutcome.Mismatch, prior, hex);
    }

    /// <summary>All stored baselines. Decoded lazily.</summary>
    public IEnumerable<ContentHashEntry> EnumerateEntries()
    {
        foreach (var pair in _store.Snapshot()) yield return Decode(pair.Key, pair.Value);
    }

    /// <summary>Drops the stored digest for one path.</summary>
    public void Invalidate(string path)
    {
        var p = PathGuard.NormalizeRelative(path);
        // The root is never a stored file key. It is rejected here and in InvalidatePrefix.
        if (p != null && p != "/") _store.Remove(p);
    }

    /// <summary>Drops stored digests for a path and everything beneath it.</summary>
    public void InvalidatePrefix(string path)
    {
        var p = PathGuard.NormalizeRelative(path);
        if (p != null && p != "/") _store.RemovePrefix(p);
    }

    /// <summary>
    /// A single path was created, modified, or removed. A file that still exists is left to be
    /// rehashed on demand. A missing file's baseline is dropped: exactly when the path was a file,
    /// or as a subtree when no directory remains either.
    /// </summary>
    public void NotifyFileChanged(string relativePath)
    {
        var path = PathGuard.NormalizeRelative(relativePath);
        if (path is null or "/" || _disposed) return;
        try
        {
            var roots = Roots;
            if (IndexScope.ResolveFile(roots, path) != null) return; // changed: rehash on demand
            // Remove returns true only when an exact key existed, which means the path was a
            // hashed file.
            if (_store.Remove(path)) return; // it was a file: one exact key
            // Not a file; if no directory remains either, the whole subtree is gone.
            if (string.IsNullOrEmpty(Path.GetExtension(path)) && IndexScope.ResolveDirectory(roots, path) == null)
                _store.RemovePrefix(path);
        }
        catch (Exception ex)
        {
            LogMessage?.Invoke(this, $"[ContentHash] Could not process change of {path}: {ex.Message}");
        }
    }

    /// <summary>
    /// Queues a path for background hashing. Returns false if full or disposed. Files whose digest is
    /// already present and current are skipped quickly at hash time.
    /// </summary>
    public bool Enqueue(string path)
    {
        var p = PathGuard.NormalizeRelative(path);
        if (p == null || !IndexScope.IsEligiblePath(p) || _disposed) return false;
        lock (_queueLock)
        {
            if (_queue.Count >= MaxQueue) return false;
            // A path that is already queued reports success without a second entry or signal. At
            // capacity, even such a path returns false because the size check comes first.
            if (!_queued.Add(p)) return true;
            _queue.Enqueue(p);
        }
        EnsureWorker();
        // One release per newly queued path keeps the semaphore count equal to the queue length.
        _signal.Release();
        return true;
    }

    // --- internals -------------------------------------------------------------------------

    private bool TryResolve(string path, out string canonical, out string full)
    {
        canonical = string.Empty; full = string.Empty;
        var p = PathGuard.NormalizeRelative(path);
        if (p == null || !IndexScope.IsEligiblePath(p)) return false;
        var roots = Roots;
        var f = IndexScope.ResolveFile(roots, p);
        if (f == null || IndexScope.IsInsideVault(f, roots)) return false;
        canonical = p;
        full = f; // returns the path even if the file is currently locked (FileShare.ReadWrite reads)
        return true;
    }

    private ContentHashEntry? ComputeAndRecord(string canonical, string full, CancellationToken cancellationToken, bool paced)
    {
        long size;
        long mtime;
        try
        {
            var info = new FileInfo(full);
            size = info.Length;
            mtime = info.LastWriteTimeUtc.Ticks;
        }
        catch (IOException) { return null; }

        var hash = HashFile(full, size, mtime, cancellationToken, paced);
        if (hash is null) return null;
        var now = DateTime.UtcNow.Ticks;
        return Record(canonical, size, mtime, hash, now, now);
    }

    private ContentHashEntry Record(string canonical, long size, long mtimeTicks, byte[] hash, long hashedAtTicks, long verifiedAtTicks)
    {
        // Offsets follow the layout: size 0-7, mtime 8-15, digest 16-47, hashedAt 48-55,
        // verifiedAt 56-63.
        var raw = new byte[ValueLength];
        BinaryPrimitives.WriteInt64LittleEndian(raw.AsSpan(0), size);
        BinaryPrimitives.WriteInt64LittleEndian(raw.AsSpan(8), mtimeTicks);
        hash.CopyTo(raw, 16);
        BinaryPrimitives.WriteInt64LittleEndian(raw.AsSpan(48), hashedAtTicks);
        BinaryPrimitives.WriteInt64LittleEndian(raw.AsSpan(56), verifiedAtTicks);
        _store.Set(canonical, raw);
        return Decode(canonical, raw);
    }

    private static ContentHashEntry Decode(string canonical, ReadOnlySpan<byte> raw)
    {
        var size = BinaryPrimitives.ReadInt64LittleEndian(raw[..8]);
        var mtimeTicks = BinaryPrimitives.ReadInt64LittleEndian(raw[8..16]);
        var hashedAt = BinaryPrimitives.ReadInt64LittleEndian(raw[48..56]);
        var verifiedAt = BinaryPrimitives.ReadInt64LittleEndian(raw[56..64]);
        return new ContentHashEntry(
            canonical,
            size,
            new DateTime(mtimeTicks, DateTimeKind.Utc),
            Bin.ToHex(raw.Slice(16, 32)),
            new DateTime(Math.Clamp(hashedAt, DateTime.MinValue.Ticks, DateTime.MaxValue.Ticks), DateTimeKind.Utc),
            new DateTime(Math.Clamp(verifiedAt, DateTime.MinValue.Ticks, DateTime.MaxValue.Ticks), DateTimeKind.Utc));
    }

    /// <summary>Hashes the file's current bytes. Returns null when the file is gone or locked, or
    /// when its size/mtime changed while it was being read (such a digest must never be stored
    /// against the final size).</summary>
    private byte[]? HashFile(string full, long expectedSize, long expectedMtimeTicks, CancellationToken cancellationToken, bool paced)
    {
        try
        {
            using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            using var stream = new FileStream(full, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete, 1, FileOptions.SequentialScan);
            var buffer = new byte[ReadBufferSize];
            long read = 0;
            var sw = Stopwatch.StartNew();
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (paced && !Governor.WaitWhilePaused(cancellationToken)) return null; // shutting down: no digest to store
                // Restarted just before the read, so Throttle sees only the read time and not the
                // pause.
                sw.Restart();
                var n = stream.Read(buffer, 0, buffer.Length);
                if (n <= 0) break;
                hasher.AppendData(buffer, 0, n);
                read += n;
                if (paced) Governor.Throttle(sw.Elapsed, n, cancellationToken);
            }
            var info = new FileInfo(full);
            // The byte count read is also checked. A file that was truncated and refilled to the
            // same length within one mtime tick then still fails.
            if (read != expectedSize || info.Length != expectedSize || info.LastWriteTimeUtc.Ticks != expectedMtimeTicks)
                return null; // changed mid-read; decline rather than store a mismatched digest
            return hasher.GetHashAndReset();
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null; // file vanished / locked mid-read / Dropbox hiccup
        }
    }

    /// <summary>Publishes a tamper suspect: a file whose digest changed although its size and mtime
    /// did not (disk corruption or deliberate tampering). Always logged.</summary>
    private void PublishMismatch(string canonical, ContentHashEntry baseline, string actualHex)
    {
        var message = $"Content of {canonical} differs from its recorded hash although size and modification time are unchanged (possible disk corruption or tampering).";
        LogMessage?.Invoke(this, $"[Integrity] {message}");
        // With no hub attached, the mismatch is only logged.
        Events?.Publish("security.integrity_mismatch", null, canonical, message, data: new Dictionary<string, object?>
        {
            ["expectedSha256"] = baseline.Sha256,
            ["actualSha256"] = actualHex,
            ["size"] = baseline.Size,
            ["recordedAtUtc"] = baseline.HashedAtUtc
        });
    }

    private void EnsureWorker()
    {
        // Only the first caller creates the thread. Later calls return at once.
        if (Interlocked.CompareExchange(ref _workerStarted, 1, 0) != 0) return;
        _worker = new Thread(WorkerLoop)
        {
            IsBackground = true,
            Name = "FileServer content hasher",
            Priority = ThreadPriority.BelowNormal
        };
        _worker.Start();
    }

    private void WorkerLoop()
    {
        var ct = _cts.Token;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // Each wait consumes one release. On shutdown it throws and the outer catch ends
                // the loop.
                _signal.Wait(ct);
                string? path;
                lock (_queueLock)
                {
                    path = _queue.Count > 0 ? _queue.Dequeue() : null;
                    if (path != null)
                    {
                        // The path leaves the dedupe set at dequeue, so it can be queued again
                        // while it is being hashed.
                        _queued.Remove(path);
                        // Set under the same lock as the dequeue to keep PendingCount consistent.
                        Volatile.Write(ref _busyWorker, 1);
                    }
                }
                if (path is not null)
                {
                    try
                    {
                        if (!Governor.WaitWhilePaused(ct)) break;
                        // Goes through GetOrCompute, so a queued path that is already current
                        // costs only a stat, and the worker shares work with concurrent callers.
                        GetOrCompute(path, ct, paced: true);
                    }
                    catch (OperationCanceledException) { break; }
                    catch (Exception ex)
                    {
                        LogMessage?.Invoke(this, $"[ContentHash] Could not hash {path}: {ex.Message}");
                    }
                    finally
                    {
                        Volatile.Write(ref _busyWorker, 0);
                    }
                }
            }
        }
        catch (OperationCanceledException) { /* shutting down */ }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        try { _cts.Cancel(); } catch { }
        // The wait is bounded. The thread is a background thread and does not keep the process
        // alive.
        _worker?.Join(TimeSpan.FromSeconds(2));
        _store.Dispose();
        _cts.Dispose();
        _signal.Dispose();
    }
}
