/*
 * Serves a photo-library compatibility API over HttpListener and holds the machinery its handlers
 * share. JSON responses are cached as snapshots in three tiers: memory, then disk files checked
 * against a version stamp, then a rebuild; writes go to temp files renamed into place and then
 * into memory. The class also keeps a disk search index whose entries carry per-asset version
 * hashes, builds DTOs for assets, albums, tags, memories, sessions and activities, runs a minimal
 * Socket.IO endpoint, and parses multipart uploads through a temp file. All mutable state lives in
 * the injected ImmichCompatState, so instances built on the same state object share caches, locks
 * and loaded documents. Readings from the memory pressure service shrink or disable the snapshot
 * memory budget, lengthen the sync snapshot TTL and send uploads through a serial gate.
 */
using FileServerLib.Handlers.Immich;

namespace FileServerLib.Handlers;

using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using FileServerLib.Models;
using FileServerLib.Services;
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;
using MetadataExtractor.Formats.QuickTime;

/// <summary>
/// Larger Immich-compatible surface area: search, tags, folders, stacks,
/// timeline, auth/server helpers, comments, memories, activities, etc.
/// </summary>
public abstract class ImmichCompatHandlerBase : Immich.ImmichHandlerBase
{
    protected const long MiB = 1048576L;
    /// <summary>
    /// Upper bound on thumbnail progress records. CompactTransientState trims the oldest finished
    /// records beyond this count.
    /// </summary>
    protected const int MaxThumbProgressEntries = 128;
    protected const string ImmichThumbCacheVersion = "v4";
    protected readonly MobileAssetService _assetService;
    protected readonly string _rootDirectory;
    protected readonly FfmpegService _ffmpegService;
    protected readonly MemoryPressureService _memoryPressureService;
    protected readonly TagService _tagService;
    /// <summary>
    /// Shared mutable state: caches, locks, load flags and loaded documents. Every method here
    /// reads and writes through this object rather than through instance fields.
    /// </summary>
    protected readonly ImmichCompatState _state;

    /// <summary>
    /// Finished thumbnail progress entries not updated within this window are removed by
    /// CleanupStaleThumbnailProgress.
    /// </summary>
    protected static readonly TimeSpan ThumbProgressRetention = TimeSpan.FromMinutes(30);
    /// <summary>
    /// Socket.IO polling sessions expire this long after creation, whether or not they were
    /// confirmed or used since.
    /// </summary>
    protected static readonly TimeSpan SocketIoSessionRetention = TimeSpan.FromMinutes(10);
    protected const int SyncFlushInterval = 32;
    /// <summary>
    /// Name of the folder under .mobile_assets that holds one subfolder per snapshot scope, such as
    /// assets, albums and search.
    /// </summary>
    protected const string SnapshotCacheFolderName = "api_cache";
    /// <summary>
    /// At most two users' snapshots are built at once during PrewarmSnapshotCacheAsync.
    /// </summary>
    protected const int SnapshotPrewarmParallelism = 2;
    /// <summary>
    /// Written into the search index document. A file carrying any other version is discarded on
    /// load, so every entry is rebuilt.
    /// </summary>
    protected const int SearchIndexFormatVersion = 1;
    protected const string MobileMetadataKey = "mobile-app";
    /// <summary>
    /// Caps for the notification, activity and job dictionaries. TrimStateDictionary drops the
    /// oldest entries by CreatedAtUtc beyond these counts, both on load and on persist.
    /// </summary>
    protected const int MaxRuntimeNotificationEntries = 256;
    protected const int MaxRuntimeActivityEntries = 512;
    protected const int MaxRuntimeJobEntries = 256;
    /// <summary>
    /// With no override, the memory budget starts at 32 MiB. An override is clamped to 8..128 MiB.
    /// When a soft limit is known, the dynamic budget is softLimit / 20, clamped to the same range.
    /// </summary>
    protected const long DefaultSnapshotMemoryBudgetBytes = 32 * MiB;
    protected const long MaxSnapshotMemoryBudgetBytes = 128 * MiB;
    protected const long MinSnapshotMemoryBudgetBytes = 8 * MiB;
    protected const int SnapshotMemoryBudgetDivisor = 20;
    /// <summary>
    /// A computed budget is reused for two seconds before the memory status is read again.
    /// </summary>
    protected static readonly TimeSpan SnapshotMemoryPolicyRefreshInterval = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Sync stream snapshot versions are bucketed by this TTL. Under memory pressure the bucket
    /// widens to 45 s, so one snapshot version is reused longer and fewer are built.
    /// </summary>
    protected static readonly TimeSpan DefaultSyncStreamSnapshotTtl = TimeSpan.FromSeconds(15);
    protected static readonly TimeSpan LowMemorySyncStreamSnapshotTtl = TimeSpan.FromSeconds(45);
    /// <summary>
    /// Queue names reported by BuildLegacyQueuesResponse. Each name gets an entry even when no job
    /// was recorded for it.
    /// </summary>
    protected static readonly string[] LegacyQueueNames =
    [
        "thumbnailGeneration",
        "metadataExtraction",
        "videoConversion",
        "faceDetection",
        "facialRecognition",
        "smartSearch",
        "duplicateDetection",
        "backgroundTask",
        "storageTemplateMigration",
        "migration",
        "search",
        "sidecar",
        "library",
        "notifications",
        "backupDatabase",
        "ocr",
        "workflow",
        "editor"
    ];
    /// <summary>
    /// Options used for asset list snapshots: camelCase names, compact output, and null properties
    /// left out.
    /// </summary>
    protected static readonly JsonSerializerOptions _assetJsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Creates the scope folder on every call, so callers can write into
    /// root/.mobile_assets/api_cache/scope without checking that it exists.
    /// </summary>
    protected string GetSnapshotCacheDirectory(string scope)
    {
        var path = Path.Combine(_rootDirectory, ".mobile_assets", SnapshotCacheFolderName, scope);
        System.IO.Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>
    /// Returns a path without an extension. Callers append .json, .stamp or a temp suffix to it.
    /// </summary>
    protected string GetSnapshotBasePath(string scope, string stableKey)
    {
        return Path.Combine(GetSnapshotCacheDirectory(scope), stableKey);
    }

    /// <summary>
    /// Hashes the raw key with SHA-256 and returns 64 uppercase hex characters. This gives a
    /// file-name-safe key of fixed length whatever characters the usernames or filters contain.
    /// </summary>
    protected static string ComputeSnapshotStableKey(string rawKey)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(rawKey));
        return Convert.ToHexString(bytes);
    }

    /// <summary>
    /// Prefixing the scope keeps the same hash under different scopes as separate memory entries.
    /// </summary>
    protected static string GetSnapshotMemoryCacheKey(string scope, string stableKey)
    {
        return scope + ":" + stableKey;
    }

    /// <summary>
    /// Stores the override in bytes; negative input becomes 0, meaning no override. For example, 64
    /// becomes 67108864. It then clears the captured time and budget so the next
    /// GetSnapshotMemoryBudgetBytes recomputes at once, and empties the memory cache so entries
    /// admitted under the old budget are not kept.
    /// </summary>
    public void SetSnapshotMemoryBudgetMb(int memoryBudgetMb)
    {
        Interlocked.Exchange(ref _state.SnapshotMemoryBudgetOverrideBytes, Math.Max(0, memoryBudgetMb) * MiB);
        lock (_state.SnapshotMemoryPolicyLock)
        {
            _state.SnapshotMemoryPolicyCapturedUtc = DateTime.MinValue;
            _state.SnapshotMemoryBudgetBytes = 0;
        }
        ClearSnapshotMemoryCache();
    }

    /// <summary>
    /// Returns the byte budget for in-memory snapshots, recomputing it at most every two seconds. A
    /// result of 0 turns memory caching off. The steps run in order: override or default, then
    /// pressure flags, then soft-limit headroom.
    /// </summary>
    protected long GetSnapshotMemoryBudgetBytes()
    {
        var nowUtc = DateTime.UtcNow;
        lock (_state.SnapshotMemoryPolicyLock)
        {
            // Within the refresh interval the cached value is returned. After
            // SetSnapshotMemoryBudgetMb the captured time is DateTime.MinValue, so this test fails
            // and the budget is recomputed.
            if (nowUtc - _state.SnapshotMemoryPolicyCapturedUtc < SnapshotMemoryPolicyRefreshInterval)
            {
                return _state.SnapshotMemoryBudgetBytes;
            }

            var explicitBudgetBytes = Math.Max(0L, Interlocked.Read(ref _state.SnapshotMemoryBudgetOverrideBytes));
            // An override is clamped to 8..128 MiB, so 4 MiB becomes 8 MiB and 512 MiB becomes 128
            // MiB. With no override the 32 MiB default applies.
            var budgetBytes = explicitBudgetBytes > 0
                ? Math.Clamp(explicitBudgetBytes, MinSnapshotMemoryBudgetBytes, MaxSnapshotMemoryBudgetBytes)
                : DefaultSnapshotMemoryBudgetBytes;

            if (_memoryPressureService != null)
            {
                var status = _memoryPressureService.GetStatus();
                // Low-memory mode, a trim suggestion or an over-budget reading each disable memory
                // caching completely.
                if (status.LowMemoryMode || status.Snapshot.TrimSuggested || status.Snapshot.OverBudget)
                {
                    budgetBytes = 0;
                }
                else if (status.SoftLimitBytes > 0)
                {
                    // Headroom is the soft limit minus the larger of the working set and the
                    // managed heap size.
                    var headroomBytes = status.SoftLimitBytes - Math.Max(status.Snapshot.WorkingSetBytes, status.Snapshot.ManagedBytes);
                    // With less than 8 MiB of headroom, nothing is cached in memory.
                    if (headroomBytes < MinSnapshotMemoryBudgetBytes)
                    {
                        budgetBytes = 0;
                    }
                    else
                    {
                        // Worked case: a 1024 MiB soft limit gives 1024/20 = 51.2 MiB, which is
                        // inside the clamp. With 300 MiB of headroom, half is 150 MiB, so the
                        // effective budget is 51.2 MiB. A 32 MiB override then yields min(32,
                        // 51.2) = 32 MiB; without an override, 51.2 MiB.
                        var dynamicBudgetBytes = Math.Clamp(
                            status.SoftLimitBytes / SnapshotMemoryBudgetDivisor,
                            MinSnapshotMemoryBudgetBytes,
                            MaxSnapshotMemoryBudgetBytes);
                        // Snapshot bytes are limited to at most half of the headroom measured at
                        // this moment.
                        var effectiveDynamicBudgetBytes = Math.Min(dynamicBudgetBytes, headroomBytes / 2);
                        budgetBytes = explicitBudgetBytes > 0
                            ? Math.Min(budgetBytes, effectiveDynamicBudgetBytes)
                            : effectiveDynamicBudgetBytes;
                    }
                }
            }

            // The budget and its capture time are written together under the lock, so readers
            // never pair a new time with an old budget.
            _state.SnapshotMemoryBudgetBytes = Math.Max(0, budgetBytes);
            _state.SnapshotMemoryPolicyCapturedUtc = nowUtc;
            return _state.SnapshotMemoryBudgetBytes;
        }
    }

    /// <summary>
    /// Returns cached bytes only when the stored version equals versionKey exactly. A mismatched
    /// entry is evicted and its size subtracted, which keeps SnapshotMemoryCacheBytes equal to the
    /// sum of the entry sizes. When the budget is 0 the whole cache is cleared first.
    /// </summary>
    protected byte[] TryGetSnapshotFromMemory(string scope, string stableKey, string versionKey)
    {
        if (GetSnapshotMemoryBudgetBytes() <= 0)
        {
            ClearSnapshotMemoryCache();
            return null;
        }

        var cacheKey = GetSnapshotMemoryCacheKey(scope, stableKey);
        lock (_state.SnapshotMemoryCacheLock)
        {
            if (!_state.SnapshotMemoryCache.TryGetValue(cacheKey, out var entry))
            {
                return null;
            }

            if (!string.Equals(entry.VersionKey, versionKey, StringComparison.Ordinal))
            {
                _state.SnapshotMemoryCache.Remove(cacheKey);
                _state.SnapshotMemoryCacheBytes -= entry.SizeBytes;
                return null;
            }

            // Refreshing LastAccessUtc moves this entry to the back of the eviction order used by
            // TryStoreSnapshotInMemory.
            entry.LastAccessUtc = DateTime.UtcNow;
            return entry.JsonBytes;
        }
    }

    /// <summary>
    /// Adds a snapshot to the memory cache, evicting the least recently accessed entries until it
    /// fits within the current budget. When the budget is 0 the cache is cleared and nothing is
    /// stored.
    /// </summary>
    protected void TryStoreSnapshotInMemory(string scope, string stableKey, string versionKey, byte[] jsonBytes)
    {
        var snapshotBudgetBytes = GetSnapshotMemoryBudgetBytes();
        if (snapshotBudgetBytes <= 0)
        {
            ClearSnapshotMemoryCache();
            return;
        }

        var sizeBytes = jsonBytes.LongLength;
        // Empty payloads and payloads larger than the whole budget are not cached. For example, a
        // 40 MiB snapshot under a 32 MiB budget is served from disk only.
        if (sizeBytes <= 0 || sizeBytes > snapshotBudgetBytes)
        {
            return;
        }

        var cacheKey = GetSnapshotMemoryCacheKey(scope, stableKey);
        lock (_state.SnapshotMemoryCacheLock)
        {
            // An older entry under the same key is removed first, so its size is not counted
            // twice.
            if (_state.SnapshotMemoryCache.TryGetValue(cacheKey, out var existing))
            {
                _state.SnapshotMemoryCacheBytes -= existing.SizeBytes;
                _state.SnapshotMemoryCache.Remove(cacheKey);
            }

            // Evicts the entry with the oldest LastAccessUtc, one at a time, scanning the whole
            // dictionary on each pass. Example: budget 32 MiB, 30 MiB held, 5 MiB incoming:
            // entries are dropped until at most 27 MiB remain.
            while (_state.SnapshotMemoryCacheBytes + sizeBytes > snapshotBudgetBytes && _state.SnapshotMemoryCache.Count > 0)
            {
                var oldest = _state.SnapshotMemoryCache
                    .Aggregate((left, right) => left.Value.LastAccessUtc <= right.Value.LastAccessUtc ? left : right);
                _state.SnapshotMemoryCache.Remove(oldest.Key);
                _state.SnapshotMemoryCacheBytes -= oldest.Value.SizeBytes;
            }

            // Final check that the total plus the new entry fits before inserting.
            if (_state.SnapshotMemoryCacheBytes + sizeBytes > snapshotBudgetBytes)
            {
                return;
            }

            _state.SnapshotMemoryCache[cacheKey] = new ImmichCompatModels.SnapshotMemoryEntry
            {
                VersionKey = versionKey,
                JsonBytes = jsonBytes,
                LastAccessUtc = DateTime.UtcNow
            };
            _state.SnapshotMemoryCacheBytes += sizeBytes;
        }
    }

    /// <summary>
    /// Returns the number of entries dropped so CompactTransientState can add it to its total. The
    /// byte counter is reset together with the dictionary.
    /// </summary>
    protected int ClearSnapshotMemoryCache()
    {
        lock (_state.SnapshotMemoryCacheLock)
        {
            var cleared = _state.SnapshotMemoryCache.Count;
            if (cleared == 0)
            {
                return 0;
            }

            _state.SnapshotMemoryCache.Clear();
            _state.SnapshotMemoryCacheBytes = 0;
            return cleared;
        }
    }

    /// <summary>
    /// Drops the in-memory search index; the next GetSearchIndexEntriesAsync reloads it from the
    /// disk file. It waits on the semaphore synchronously, so the calling thread blocks while an
    /// index update holds it.
    /// </summary>
    public int ClearSearchIndexMemoryCache()
    {
        _state.SearchIndexLock.Wait();
        try
        {
            var cleared = _state.SearchIndexEntries?.Count ?? 0;
            _state.SearchIndexEntries = null;
            return cleared;
        }
        finally
        {
            _state.SearchIndexLock.Release();
        }
    }

    /// <summary>
    /// Looks in memory first, then on disk, where the .stamp file's text must equal versionKey
    /// exactly. When memory caching is off it returns only the file path, so the caller streams the
    /// file. Otherwise the bytes are read and promoted into memory. Any I/O or read error is
    /// reported as a miss (null), and the caller rebuilds the snapshot.
    /// </summary>
    protected async Task<ImmichCompatModels.SnapshotPayload> TryReadJsonSnapshotAsync(string scope, string stableKey, string versionKey)
    {
        var memoryBytes = TryGetSnapshotFromMemory(scope, stableKey, versionKey);
        if (memoryBytes != null)
        {
            return new ImmichCompatModels.SnapshotPayload { JsonBytes = memoryBytes };
        }

        var basePath = GetSnapshotBasePath(scope, stableKey);
        var jsonPath = basePath + ".json";
        var stampPath = basePath + ".stamp";

        try
        {
            // Both files must exist. A json file without its stamp counts as stale.
            if (!File.Exists(jsonPath) || !File.Exists(stampPath))
            {
                return null;
            }

            var stampedVersion = await File.ReadAllTextAsync(stampPath);
            if (!string.Equals(stampedVersion, versionKey, StringComparison.Ordinal))
            {
                return null;
            }

            // With memory caching off the file is not loaded, which keeps large payloads out of
            // the heap; the caller sends JsonPath instead.
            if (GetSnapshotMemoryBudgetBytes() <= 0)
            {
                return new ImmichCompatModels.SnapshotPayload { JsonPath = jsonPath };
            }

            var jsonBytes = await File.ReadAllBytesAsync(jsonPath);
            TryStoreSnapshotInMemory(scope, stableKey, versionKey, jsonBytes);
            return new ImmichCompatModels.SnapshotPayload { JsonBytes = jsonBytes };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Applies the same stamp check as TryReadJsonSnapshotAsync but skips the memory cache, for
    /// payloads the caller always streams from disk.
    /// </summary>
    protected async Task<ImmichCompatModels.SnapshotPayload> TryReadFileBackedSnapshotAsync(string scope, string stableKey, string versionKey)
    {
        var basePath = GetSnapshotBasePath(scope, stableKey);
        var jsonPath = basePath + ".json";
        var stampPath = basePath + ".stamp";

        try
        {
            if (!File.Exists(jsonPath) || !File.Exists(stampPath))
            {
                return null;
            }

            var stampedVersion = await File.ReadAllTextAsync(stampPath);
            if (!string.Equals(stampedVersion, versionKey, StringComparison.Ordinal))
            {
                return null;
            }

            return new ImmichCompatModels.SnapshotPayload { JsonPath = jsonPath };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Writes the payload and the stamp under unique temp names, then renames each over its final
    /// path, so readers never open a half-written json file. The stamp is moved last, so a stamp
    /// naming the new version appears only once the new json is in place. Failures delete the temp
    /// files and are swallowed; the snapshot is simply not cached.
    /// </summary>
    protected async Task WriteJsonSnapshotAsync(string scope, string stableKey, string versionKey, byte[] jsonBytes)
    {
        var basePath = GetSnapshotBasePath(scope, stableKey);
        var jsonPath = basePath + ".json";
        var stampPath = basePath + ".stamp";
        // A random GUID suffix keeps concurrent writers of the same key from sharing temp files.
        var tempSuffix = Guid.NewGuid().ToString("N");
        var tempJsonPath = basePath + "." + tempSuffix + ".json.tmp";
        var tempStampPath = basePath + "." + tempSuffix + ".stamp.tmp";

        try
        {
            await File.WriteAllBytesAsync(tempJsonPath, jsonBytes);
            await File.WriteAllTextAsync(tempStampPath, versionKey);
            // Passing true lets the move replace the previous snapshot file.
            File.Move(tempJsonPath, jsonPath, true);
            File.Move(tempStampPath, stampPath, true);
            TryStoreSnapshotInMemory(scope, stableKey, versionKey, jsonBytes);
        }
        catch
        {
            try { File.Delete(tempJsonPath); } catch { }
            try { File.Delete(tempStampPath); } catch { }
        }
    }

    /// <summary>
    /// Commits a json file the caller has already written at tempJsonPath. It writes a new stamp,
    /// then moves the json and the stamp into place in the same order as WriteJsonSnapshotAsync.
    /// Nothing is put in memory. On failure the caller's temp file is deleted as well, so the
    /// caller must not reuse that path.
    /// </summary>
    protected async Task CommitFileBackedSnapshotAsync(string scope, string stableKey, string versionKey, string tempJsonPath)
    {
        var basePath = GetSnapshotBasePath(scope, stableKey);
        var jsonPath = basePath + ".json";
        var stampPath = basePath + ".stamp";
        var tempSuffix = Guid.NewGuid().ToString("N");
        var tempStampPath = basePath + "." + tempSuffix + ".stamp.tmp";

        try
        {
            await File.WriteAllTextAsync(tempStampPath, versionKey);
            File.Move(tempJsonPath, jsonPath, true);
            File.Move(tempStampPath, stampPath, true);
        }
        catch
        {
            try { File.Delete(tempJsonPath); } catch { }
            try { File.Delete(tempStampPath); } catch { }
        }
    }

    /// <summary>
    /// Serializes using the runtime type of data, so properties of anonymous and derived objects
    /// are written. Null data is serialized as object, producing JSON null.
    /// </summary>
    protected static async Task<byte[]> SerializeJsonUtf8Async(object data, JsonSerializerOptions options)
    {
        await using var ms = new MemoryStream();
        await JsonSerializer.SerializeAsync(ms, data, data?.GetType() ?? typeof(object), options);
        return ms.ToArray();
    }

    /// <summary>
    /// A longer TTL under pressure makes the time bucket in GetSyncStreamSnapshotVersionKey change
    /// less often, so fewer snapshots are rebuilt.
    /// </summary>
    protected TimeSpan GetSyncStreamSnapshotTtl()
    {
        if (_memoryPressureService != null)
        {
            var status = _memoryPressureService.GetStatus();
            if (status.LowMemoryMode || status.Snapshot.TrimSuggested || status.Snapshot.OverBudget)
            {
                return LowMemorySyncStreamSnapshotTtl;
            }
        }

        return DefaultSyncStreamSnapshotTtl;
    }

    /// <summary>
    /// Returns the semaphore it acquired; the caller must release that same instance. The size
    /// estimate is at least 8 MiB: an unknown length (-1) or a 2 MiB body counts as 8 MiB, while a
    /// 100 MiB body counts as 100 MiB.
    /// </summary>
    protected async Task<SemaphoreSlim> AcquireUploadPipelineGateAsync(HttpListenerRequest request, string routeTag)
    {
        var estimatedBytes = request.ContentLength64 > 0
            ? Math.Max(MinSnapshotMemoryBudgetBytes, request.ContentLength64)
            : MinSnapshotMemoryBudgetBytes;
        if (_memoryPressureService != null)
        {
            var status = _memoryPressureService.GetStatus();
            var useSerialGate = status.LowMemoryMode ||
                                status.Snapshot.TrimSuggested ||
                                status.Snapshot.OverBudget ||
                                _memoryPressureService.ShouldDeferHeavyOperation(estimatedBytes);
            // Under pressure, or when the service advises deferring work of this size, uploads
            // wait on the serial gate instead of the normal gate.
            if (useSerialGate)
            {
                OnLog($"[UPLOAD] serial gate route={routeTag} bytes={estimatedBytes}");
                await _state.UploadPipelineSerialGate.WaitAsync();
                return _state.UploadPipelineSerialGate;
            }
        }

        await _state.UploadPipelineGate.WaitAsync();
        return _state.UploadPipelineGate;
    }

    /// <summary>
    /// The key changes when the asset, album or partner generation changes, when a reset is
    /// requested, or when the time bucket rolls over. Example: with a 15 s TTL, Unix times 990 to
    /// 1004 fall in bucket 66; with 45 s, times 990 to 1034 fall in bucket 22.
    /// </summary>
    protected string GetSyncStreamSnapshotVersionKey(bool clientWantsReset)
    {
        var ttl = GetSyncStreamSnapshotTtl();
        // Rounding up and a floor of 1 keep the divisor positive for sub-second TTLs.
        var ttlSeconds = Math.Max(1L, (long)Math.Ceiling(ttl.TotalSeconds));
        var bucket = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / ttlSeconds;
        return $"assetGen:{_assetService.CacheGeneration}:albumGen:{_assetService.AlbumGeneration}:partnerGen:{_assetService.PartnersGeneration}:reset:{(clientWantsReset ? 1 : 0)}:bucket:{bucket}";
    }

    /// <summary>
    /// Runs the search index prewarm and then the snapshot prewarm. Errors are logged, not
    /// rethrown. The finally block always clears the active flag and resets the task, so a later
    /// StartSnapshotPrewarm can run again.
    /// </summary>
    protected async Task RunSnapshotPrewarmLifecycleAsync()
    {
        try
        {
            await PrewarmSearchIndexAsync(true);
            await PrewarmSnapshotCacheAsync();
        }
        catch (Exception ex)
        {
            OnLog($"[Immich] Snapshot prewarm failed: {ex.Message}");
        }
        finally
        {
            Interlocked.Exchange(ref _state.SnapshotPrewarmActive, 0);
            _state.SnapshotPrewarmTask = Task.CompletedTask;
        }
    }

    /// <summary>
    /// Returns a completed task when nothing is running, so awaiting callers continue at once;
    /// otherwise returns the running task.
    /// </summary>
    protected Task WaitForSnapshotPrewarmAsync()
    {
        var task = _state.SnapshotPrewarmTask;
        return task.IsCompleted ? Task.CompletedTask : task;
    }

    protected Task WaitForSearchIndexPrewarmAsync()
    {
        var task = _state.SearchIndexPrewarmTask;
        return task.IsCompleted ? Task.CompletedTask : task;
    }

    /// <summary>
    /// The CompareExchange flag allows one snapshot prewarm at a time. A second call returns at
    /// once, even with blockUntilComplete set, and does not wait for the running prewarm.
    /// </summary>
    public void StartSnapshotPrewarm(bool blockUntilComplete = false)
    {
        if (Interlocked.CompareExchange(ref _state.SnapshotPrewarmActive, 1, 0) != 0)
        {
            return;
        }

        var task = Task.Run(RunSnapshotPrewarmLifecycleAsync);
        _state.SnapshotPrewarmTask = task;

        if (blockUntilComplete)
        {
            // Task.Run keeps the prewarm body off the calling thread, which then blocks on the
            // task's result.
            task.GetAwaiter().GetResult();
            return;
        }
    }

    /// <summary>
    /// Unlike StartSnapshotPrewarm, a blocking call that finds a prewarm already running waits for
    /// that running task.
    /// </summary>
    public void StartSearchIndexPrewarm(bool blockUntilComplete = false, bool clearMemoryAfterWarm = true)
    {
        if (Interlocked.CompareExchange(ref _state.SearchIndexPrewarmActive, 1, 0) != 0)
        {
            if (blockUntilComplete)
            {
                WaitForSearchIndexPrewarmAsync().GetAwaiter().GetResult();
            }
            return;
        }

        var task = Task.Run(() => RunSearchIndexPrewarmLifecycleAsync(clearMemoryAfterWarm));
        _state.SearchIndexPrewarmTask = task;

        if (blockUntilComplete)
        {
            task.GetAwaiter().GetResult();
            return;
        }
    }

    /// <summary>
    /// Reports index file facts, the in-memory entry count and the last prewarm fields as an
    /// anonymous object. DateTime.MinValue means the event has not happened and is reported as
    /// null. CompareExchange with (0, 0) serves as an atomic read of the two flags.
    /// </summary>
    public object BuildSearchIndexStatus()
    {
        var indexPath = GetSearchIndexPath();
        var indexExists = File.Exists(indexPath);
        long indexSize = 0;
        DateTime? indexUpdatedAtUtc = null;
        if (indexExists)
        {
            var info = new FileInfo(indexPath);
            indexSize = info.Length;
            indexUpdatedAtUtc = info.LastWriteTimeUtc;
        }

        var inMemoryEntries = 0;
        // Waits on the semaphore synchronously, so the status call waits while an index update
        // holds it.
        _state.SearchIndexLock.Wait();
        try
        {
            inMemoryEntries = _state.SearchIndexEntries?.Count ?? 0;
        }
        finally
        {
            _state.SearchIndexLock.Release();
        }

        lock (_state.SearchIndexStatusLock)
        {
            return new
            {
                prewarmActive = Interlocked.CompareExchange(ref _state.SearchIndexPrewarmActive, 0, 0) != 0,
                snapshotPrewarmActive = Interlocked.CompareExchange(ref _state.SnapshotPrewarmActive, 0, 0) != 0,
                inMemoryEntries,
                indexExists,
                indexPath,
                indexSize,
                indexUpdatedAtUtc,
                lastPrewarmStartedUtc = _state.SearchIndexLastPrewarmStartedUtc == DateTime.MinValue ? (DateTime?)null : _state.SearchIndexLastPrewarmStartedUtc,
                lastPrewarmCompletedUtc = _state.SearchIndexLastPrewarmCompletedUtc == DateTime.MinValue ? (DateTime?)null : _state.SearchIndexLastPrewarmCompletedUtc,
                lastPrewarmDurationMs = _state.SearchIndexLastPrewarmDurationMs,
                lastPrewarmAssetCount = _state.SearchIndexLastPrewarmAssetCount,
                lastPrewarmEntryCount = _state.SearchIndexLastPrewarmEntryCount,
                lastPrewarmError = _state.SearchIndexLastPrewarmError
            };
        }
    }

    /// <summary>
    /// Awaitable counterpart of StartSearchIndexPrewarm: it starts an index update when none is
    /// active, and otherwise awaits the one already running.
    /// </summary>
    protected async Task PrewarmSearchIndexAsync(bool clearMemoryAfterWarm)
    {
        if (Interlocked.CompareExchange(ref _state.SearchIndexPrewarmActive, 1, 0) != 0)
        {
            await WaitForSearchIndexPrewarmAsync();
            return;
        }

        var task = Task.Run(() => RunSearchIndexPrewarmLifecycleAsync(clearMemoryAfterWarm));
        _state.SearchIndexPrewarmTask = task;

        await task;
    }

    /// <summary>
    /// Lists every user's assets (null user), brings the disk index up to date through
    /// GetSearchIndexEntriesAsync, and can then drop the in-memory copy so that only the disk file
    /// holds the index. Start time, completion time, duration, counts and error are recorded under
    /// SearchIndexStatusLock for BuildSearchIndexStatus. The finally block resets the flag and the
    /// task.
    /// </summary>
    protected async Task RunSearchIndexPrewarmLifecycleAsync(bool clearMemoryAfterWarm)
    {
        var stopwatch = Stopwatch.StartNew();
        var assetCount = 0;
        var entryCount = 0;
        string error = null;

        lock (_state.SearchIndexStatusLock)
        {
            _state.SearchIndexLastPrewarmStartedUtc = DateTime.UtcNow;
            // Clearing the error at start means a running prewarm does not show the previous run's
            // error.
            _state.SearchIndexLastPrewarmError = null;
        }

        try
        {
            var assets = await _assetService.ListAssetsAsync(null);
            assetCount = assets.Count;
            var subset = await GetSearchIndexEntriesAsync(assets);
            entryCount = subset.Count;

            if (clearMemoryAfterWarm)
            {
                ClearSearchIndexMemoryCache();
            }

            OnLog($"[SEARCH] disk index prewarm completed assets={assetCount} entries={entryCount} clearMemory={clearMemoryAfterWarm} durationMs={stopwatch.ElapsedMilliseconds}");
        }
        catch (Exception ex)
        {
            error = ex.Message;
            OnLog($"[SEARCH] disk index prewarm failed: {ex.Message}");
        }
        finally
        {
            lock (_state.SearchIndexStatusLock)
            {
                _state.SearchIndexLastPrewarmCompletedUtc = DateTime.UtcNow;
                _state.SearchIndexLastPrewarmDurationMs = stopwatch.ElapsedMilliseconds;
                _state.SearchIndexLastPrewarmAssetCount = assetCount;
                _state.SearchIndexLastPrewarmEntryCount = entryCount;
                _state.SearchIndexLastPrewarmError = error;
            }

            Interlocked.Exchange(ref _state.SearchIndexPrewarmActive, 0);
            _state.SearchIndexPrewarmTask = Task.CompletedTask;
        }
    }

    /// <summary>
    /// The index file lives in the search scope of the snapshot cache folder.
    /// </summary>
    protected string GetSearchIndexPath()
    {
        return Path.Combine(GetSnapshotCacheDirectory("search"), "asset-index-v1.json");
    }

    /// <summary>
    /// Loads the disk index on first use, then reconciles it with the given assets while holding
    /// the index semaphore. New assets and assets whose version hash changed get rebuilt entries,
    /// ids not in the list are removed, and the file is rewritten only when something changed.
    /// Returns a new dictionary holding only the given assets' entries.
    /// </summary>
    protected async Task<Dictionary<string, ImmichCompatModels.SearchIndexEntry>> GetSearchIndexEntriesAsync(List<AssetMeta> assets)
    {
        await _state.SearchIndexLock.WaitAsync();
        try
        {
            if (_state.SearchIndexEntries == null)
            {
                _state.SearchIndexEntries = await LoadSearchIndexEntriesAsync();
                OnLog($"[SEARCH] disk index loaded entries={_state.SearchIndexEntries.Count}");
            }

            var subset = new Dictionary<string, ImmichCompatModels.SearchIndexEntry>(Math.Max(assets.Count, 1), StringComparer.OrdinalIgnoreCase);
            var changedCount = 0;
            // Any indexed id missing from this list is treated as deleted, so the list passed in
            // is taken to be the complete asset set.
            var liveAssetIds = assets.Select(asset => asset.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);

            foreach (var asset in assets)
            {
                var metadata = GetAssetMetadata(asset.RelativePath);
                var versionKey = BuildSearchIndexVersionKey(asset, metadata);

                // An entry is reused only when its VersionKey equals the hash of the asset's
                // current fields and metadata; any difference rebuilds it.
                if (!_state.SearchIndexEntries.TryGetValue(asset.Id, out var entry) ||
                    !string.Equals(entry.VersionKey, versionKey, StringComparison.Ordinal))
                {
                    entry = BuildSearchIndexEntry(asset, metadata, versionKey);
                    _state.SearchIndexEntries[asset.Id] = entry;
                    changedCount++;
                }

                subset[asset.Id] = entry;
            }

            // ToList copies the stale keys first, because the dictionary cannot be modified while
            // it is being enumerated.
            foreach (var assetId in _state.SearchIndexEntries.Keys.Where(assetId => !liveAssetIds.Contains(assetId)).ToList())
            {
                _state.SearchIndexEntries.Remove(assetId);
                changedCount++;
            }

            if (changedCount > 0)
            {
                await SaveSearchIndexEntriesAsync(_state.SearchIndexEntries);
                OnLog($"[SEARCH] disk index updated changed={changedCount} total={_state.SearchIndexEntries.Count}");
            }

            return subset;
        }
        finally
        {
            _state.SearchIndexLock.Release();
        }
    }

    /// <summary>
    /// Returns an empty dictionary when the file is missing, unreadable, unparsable, or of another
    /// format version, so the next reconcile rebuilds every entry. Entries with a blank id or
    /// version are skipped. Duplicate ids, compared case-insensitively, keep the last occurrence.
    /// </summary>
    protected async Task<Dictionary<string, ImmichCompatModels.SearchIndexEntry>> LoadSearchIndexEntriesAsync()
    {
        var path = GetSearchIndexPath();
        if (!File.Exists(path))
        {
            return new Dictionary<string, ImmichCompatModels.SearchIndexEntry>(StringComparer.OrdinalIgnoreCase);
        }

        try
        {
            var json = await File.ReadAllTextAsync(path);
            var document = JsonSerializer.Deserialize<ImmichCompatModels.SearchIndexDocument>(json, _jsonOptions);
            if (document == null || document.Version != SearchIndexFormatVersion)
            {
                return new Dictionary<string, ImmichCompatModels.SearchIndexEntry>(StringComparer.OrdinalIgnoreCase);
            }

            return document.Entries
                .Where(entry => !string.IsNullOrWhiteSpace(entry.AssetId) && !string.IsNullOrWhiteSpace(entry.VersionKey))
                .GroupBy(entry => entry.AssetId, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.Last(), StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            OnLog($"[SEARCH] disk index load failed: {ex.Message}");
            return new Dictionary<string, ImmichCompatModels.SearchIndexEntry>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Writes the entries sorted by asset id to a fixed .tmp path, then renames it over the index.
    /// Failures are only logged, and the in-memory dictionary keeps the changes. The caller in
    /// GetSearchIndexEntriesAsync holds SearchIndexLock, which serializes use of the fixed temp
    /// path.
    /// </summary>
    protected async Task SaveSearchIndexEntriesAsync(Dictionary<string, ImmichCompatModels.SearchIndexEntry> entries)
    {
        try
        {
            var path = GetSearchIndexPath();
            var tempPath = path + ".tmp";
            var document = new ImmichCompatModels.SearchIndexDocument
            {
                Version = SearchIndexFormatVersion,
                UpdatedAtUtc = DateTime.UtcNow,
                Entries = entries.Values.OrderBy(entry => entry.AssetId, StringComparer.OrdinalIgnoreCase).ToList()
            };
            var json = JsonSerializer.Serialize(document, _jsonOptions);
            await File.WriteAllTextAsync(tempPath, json);
            File.Move(tempPath, path, true);
        }
        catch (Exception ex)
        {
            OnLog($"[SEARCH] disk index save failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Joins every field the index entry is built from with '|' and hashes the result with SHA-256
    /// into hex. Dates use UTC ticks and numbers use the invariant culture, so the key does not
    /// vary with time zone or locale. Tags are sorted by id, so tag order does not affect the key.
    /// </summary>
    protected static string BuildSearchIndexVersionKey(AssetMeta asset, FileMetadataWithTags metadata)
    {
        var builder = new StringBuilder(256);
        builder.Append(asset.Id).Append('|')
            .Append(asset.FileCreatedAt.ToUniversalTime().Ticks).Append('|')
            .Append(asset.FileModifiedAt.ToUniversalTime().Ticks).Append('|')
            .Append(asset.OriginalFileName).Append('|')
            .Append(asset.RelativePath).Append('|')
            .Append(asset.DeviceId).Append('|')
            .Append(asset.DeviceAssetId).Append('|')
            .Append(asset.MimeType).Append('|')
            .Append(asset.Type).Append('|')
            .Append(asset.City).Append('|')
            .Append(asset.Country).Append('|')
            .Append(asset.ExifMake).Append('|')
            .Append(asset.ExifModel).Append('|')
            .Append(asset.IsFavorite).Append('|')
            .Append(asset.IsArchived).Append('|')
            .Append(asset.DurationSeconds?.ToString(CultureInfo.InvariantCulture)).Append('|')
            .Append(asset.Latitude?.ToString(CultureInfo.InvariantCulture)).Append('|')
            .Append(asset.Longitude?.ToString(CultureInfo.InvariantCulture));

        // Without metadata this section is absent, so metadata that appears later changes the key.
        if (metadata != null)
        {
            builder.Append('|')
                .Append(metadata.LastModified.ToUniversalTime().Ticks).Append('|')
                .Append(metadata.Rating).Append('|')
                .Append(metadata.Notes);
            foreach (var tag in metadata.Tags.OrderBy(tag => tag.Id, StringComparer.OrdinalIgnoreCase))
            {
                builder.Append('|').Append(tag.Id).Append(':').Append(tag.Name);
            }
        }

        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(builder.ToString()));
        return Convert.ToHexString(bytes);
    }

    /// <summary>
    /// Stores normalized per-field strings plus a combined blob for matching. Tag ids and names are
    /// de-duplicated case-insensitively. TagNames joins the names and normalizes them, so tags
    /// 'Beach' and 'Summer-Trip' give 'beach summer trip'.
    /// </summary>
    protected static ImmichCompatModels.SearchIndexEntry BuildSearchIndexEntry(AssetMeta asset, FileMetadataWithTags metadata, string versionKey)
    {
        var tagIds = metadata?.Tags.Select(tag => tag.Id).Distinct(StringComparer.OrdinalIgnoreCase).ToList() ?? new List<string>();
        var tagNames = metadata?.Tags.Count > 0
            ? string.Join(' ', metadata.Tags.Select(tag => tag.Name))
            : string.Empty;

        return new ImmichCompatModels.SearchIndexEntry
        {
            AssetId = asset.Id,
            VersionKey = versionKey,
            SearchBlob = BuildAssetSearchBlob(asset, metadata),
            OriginalFileName = NormalizeSearchText(asset.OriginalFileName),
            FileNameWithoutExtension = NormalizeSearchText(Path.GetFileNameWithoutExtension(asset.OriginalFileName)),
            RelativePath = NormalizeSearchText(asset.RelativePath),
            DeviceId = NormalizeSearchText(asset.DeviceId),
            City = NormalizeSearchText(asset.City),
            Country = NormalizeSearchText(asset.Country),
            CameraMake = NormalizeSearchText(asset.ExifMake),
            CameraModel = NormalizeSearchText(asset.ExifModel),
            PlaceDisplayName = NormalizeSearchText(BuildPlaceDisplayName(asset)),
            Notes = NormalizeSearchText(metadata?.Notes),
            TagNames = NormalizeSearchText(tagNames),
            TagNameList = metadata?.Tags.Select(tag => tag.Name).Distinct(StringComparer.OrdinalIgnoreCase).ToList() ?? new List<string>(),
            TagIds = tagIds,
            Rating = metadata?.Rating ?? 0
        };
    }

    /// <summary>
    /// Builds one lowercase token string covering names, paths, device, type synonyms, place,
    /// camera, flags, rating, notes, tags, creation and modification dates in several formats, and
    /// duration. A single text match can then find an asset by any of these. Example: a favorite
    /// unrated video gains 'video movie clip footage', 'favorite starred liked' and 'unrated no
    /// rating'.
    /// </summary>
    protected static string BuildAssetSearchBlob(AssetMeta asset, FileMetadataWithTags metadata)
    {
        var normalizedType = NormalizeAssetType(asset.Type);
        // createdDate is the UTC creation time, so dates near midnight can fall on
        // a different day than local time.
        var createdDate = asset.FileCreatedAt.ToUniversalTime();
        var modifiedDate = asset.FileModifiedAt.ToUniversalTime();
        // Any type other than VIDEO, including an empty type, receives the image synonyms.
        var mediaTokens = normalizedType == "VIDEO"
            ? "video movie clip footage"
            : "image photo picture still";
        var locationTokens = HasLocation(asset) ? "location gps geotag map" : string.Empty;
        var durationTokens = asset.DurationSeconds is > 0 ? "duration length runtime" : string.Empty;
        // A rating of 3 adds 'rating 3 star 3 stars'; a missing or zero rating adds 'unrated no
        // rating'.
        var ratingTokens = metadata?.Rating > 0 ? $"rating {metadata.Rating} star {metadata.Rating} stars" : "unrated no rating";
        var notes = metadata?.Notes ?? string.Empty;
        var tags = metadata?.Tags.Count > 0 ? string.Join(' ', metadata.Tags.Select(t => t.Name)) : string.Empty;

        // Empty pieces leave runs of spaces, which NormalizeSearchText collapses into one.
        return NormalizeSearchText(string.Join(' ',
            asset.OriginalFileName,
            Path.GetFileNameWithoutExtension(asset.OriginalFileName),
            Path.GetExtension(asset.OriginalFileName),
            asset.RelativePath,
            asset.DeviceId,
            asset.DeviceAssetId,
            asset.MimeType,
            normalizedType,
            mediaTokens,
            asset.City,
            asset.Country,
            BuildPlaceDisplayName(asset),
            asset.ExifMake,
            asset.ExifModel,
            asset.IsFavorite ? "favorite starred liked" : string.Empty,
            asset.IsArchived ? "archived archive hidden" : string.Empty,
            locationTokens,
            durationTokens,
            ratingTokens,
            notes,
            tags,
            createdDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            createdDate.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture),
            createdDate.ToString("yyyy-MM", CultureInfo.InvariantCulture),
            createdDate.ToString("MMMM yyyy", CultureInfo.InvariantCulture),
            modifiedDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            modifiedDate.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture),
            modifiedDate.ToString("yyyy-MM", CultureInfo.InvariantCulture),
            FormatImmichDuration(asset.DurationSeconds)));
    }

    /// <summary>
    /// Keeps letters and digits, lowercased with invariant rules, and turns every run of other
    /// characters into one space, trimming both ends. Example: '  IMG_0042.JPG ' becomes 'img 0042
    /// jpg'. Null or whitespace input gives an empty string.
    /// </summary>
    protected static string NormalizeSearchText(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var builder = new StringBuilder(value.Length);
        // Starting in the after-separator state drops leading punctuation without emitting a
        // space.
        var lastWasSeparator = true;
        foreach (var ch in value)
        {
            if (char.IsLetterOrDigit(ch))
            {
                builder.Append(char.ToLowerInvariant(ch));
                lastWasSeparator = false;
                continue;
            }

            if (!lastWasSeparator)
            {
                builder.Append(' ');
                lastWasSeparator = true;
            }
        }

        return builder.ToString().Trim();
    }

    /// <summary>
    /// Trims, uppercases, and maps PHOTO and PICTURE to IMAGE and MOVIE and CLIP to VIDEO. Other
    /// values pass through uppercased, so ' audio ' becomes 'AUDIO'.
    /// </summary>
    protected static string NormalizeAssetType(string assetType)
    {
        if (string.IsNullOrWhiteSpace(assetType))
        {
            return string.Empty;
        }

        var normalized = assetType.Trim().ToUpperInvariant();
        return normalized switch
        {
            "PHOTO" => "IMAGE",
            "PICTURE" => "IMAGE",
            "MOVIE" => "VIDEO",
            "CLIP" => "VIDEO",
            _ => normalized
        };
    }

    /// <summary>
    /// The five list filters prewarmed for each user: all, favorites, archived, images and videos.
    /// Prewarmed snapshots are hit only by requests with exactly these filter values, page 1 and no
    /// size limit, because all of them are part of the snapshot key.
    /// </summary>
    protected static IEnumerable<(bool? IsFavorite, bool? IsArchived, string TypeFilter)> GetSnapshotPrewarmAssetVariants()
    {
        yield return (null, null, null);
        yield return (true, null, null);
        yield return (null, true, null);
        yield return (null, null, "IMAGE");
        yield return (null, null, "VIDEO");
    }

    /// <summary>
    /// Produces the key text for one list request, with nulls rendered empty. For example, (user1,
    /// true, null, null, 1, 50, null) gives 'user1|True|||1|50|'. ComputeSnapshotStableKey hashes
    /// it into a file name.
    /// </summary>
    protected static string BuildAssetListFilterKey(
        string username,
        bool? isFavorite,
        bool? isArchived,
        string typeFilter,
        int page,
        int size,
        DateTime? updatedAfter)
    {
        return $"{username}|{isFavorite}|{isArchived}|{typeFilter}|{page}|{size}|{updatedAfter:O}";
    }

    /// <summary>
    /// The ETag combines the cache generation, a hash of the filter key and the request's cache
    /// variant tag. String hash codes are randomized per process in .NET, so these ETags change
    /// after a restart even when the data is the same.
    /// </summary>
    protected string BuildAssetListEtag(string filterKey)
    {
        return $"\"{_assetService.CacheGeneration}-{(uint)filterKey.GetHashCode()}-{ImmichRequestContext.Current.CacheVariantTag}\"";
    }

    /// <summary>
    /// The owner is matched by username only. A share may hold the username or either of the ids
    /// from UsernameToUuid and UsernameToUuidStatic, so all three are compared, case-sensitively.
    /// </summary>
    protected static bool UserCanAccessAlbum(AlbumMeta album, string username)
    {
        var userUuid = UsernameToUuid(username);
        var userUuidStatic = UsernameToUuidStatic(username);
        return album.OwnerId == username || album.SharedWith.Any(s =>
            s.UserId == username ||
            s.UserId == userUuid ||
            s.UserId == userUuidStatic);
    }

    /// <summary>
    /// The username hash makes each viewer's ETag distinct, since the album DTO differs by viewer.
    /// </summary>
    protected string BuildAlbumEtag(AlbumMeta album, string username)
    {
        return $"\"{album.Id}-{_assetService.CacheGeneration}-{album.UpdatedAt.Ticks}-{(uint)username.GetHashCode()}-{ImmichRequestContext.Current.CacheVariantTag}\"";
    }

    /// <summary>
    /// The snapshot version changes with the cache generation, the album update time, the asset
    /// count, the share count, the username or the cache variant.
    /// </summary>
    protected string BuildAlbumSnapshotVersion(AlbumMeta album, string username)
    {
        return $"album:{_assetService.CacheGeneration}:{album.UpdatedAt.Ticks}:{album.AssetIds.Count}:{album.SharedWith.Count}:{username}:{ImmichRequestContext.Current.CacheVariantTag}";
    }

    /// <summary>
    /// Returns either a cached snapshot with a null asset list, or freshly built json bytes
    /// together with the paged assets, so callers needing the asset objects must handle the null
    /// case. Stack states are loaded first, because asset DTOs embed stack info and the stack
    /// version is part of the snapshot version.
    /// </summary>
    protected async Task<(ImmichCompatModels.SnapshotPayload Snapshot, List<AssetMeta> Assets)> GetOrCreateAssetListSnapshotAsync(
        string username,
        bool? isFavorite,
        bool? isArchived,
        string typeFilter,
        int page,
        int size,
        DateTime? updatedAfter)
    {
        await EnsureStackStatesLoadedAsync();

        var filterKey = BuildAssetListFilterKey(username, isFavorite, isArchived, typeFilter, page, size, updatedAfter);
        var assetSnapshotKey = ComputeSnapshotStableKey(filterKey);
        // Including StackStateVersion means every load or persist of stacks invalidates all asset
        // list snapshots.
        var assetSnapshotVersion = $"assets:{_assetService.CacheGeneration}:{Volatile.Read(ref _state.StackStateVersion)}:{ImmichRequestContext.Current.CacheVariantTag}";

        var snapshot = await TryReadJsonSnapshotAsync("assets", assetSnapshotKey, assetSnapshotVersion);
        if (snapshot != null)
        {
            return (snapshot, null);
        }

        var assets = await _assetService.ListAssetsAsync(username);
        // Filters apply in sequence to the user's list. The type comparison is case-insensitive,
        // and updatedAfter is inclusive on FileModifiedAt.
        if (isFavorite.HasValue) assets = assets.Where(a => a.IsFavorite == isFavorite.Value).ToList();
        if (isArchived.HasValue) assets = assets.Where(a => a.IsArchived == isArchived.Value).ToList();
        if (!string.IsNullOrEmpty(typeFilter)) assets = assets.Where(a => a.Type.Equals(typeFilter, StringComparison.OrdinalIgnoreCase)).ToList();
        if (updatedAfter.HasValue) assets = assets.Where(a => a.FileModifiedAt >= updatedAfter.Value).ToList();

        // Pages are 1-based: page 3 with size 50 skips 100 assets and takes 50. A size of
        // int.MaxValue, which the prewarm uses, returns the whole filtered list.
        var paged = size < int.MaxValue
            ? assets.Skip((page - 1) * size).Take(size).ToList()
            : assets;
        var dtos = paged.Select(BuildAssetDto).ToList();
        var jsonBytes = await SerializeJsonUtf8Async(dtos, _assetJsonOptions);
        await WriteJsonSnapshotAsync("assets", assetSnapshotKey, assetSnapshotVersion, jsonBytes);
        return (new ImmichCompatModels.SnapshotPayload { JsonBytes = jsonBytes }, paged);
    }

    /// <summary>
    /// Keyed by album id and username, because permissions and the user list in the DTO depend on
    /// who is viewing. Assets are fetched one by one, and ids that no longer resolve are skipped.
    /// </summary>
    protected async Task<ImmichCompatModels.SnapshotPayload> GetOrCreateAlbumSnapshotAsync(AlbumMeta album, string username)
    {
        var albumSnapshotKey = ComputeSnapshotStableKey($"album:{album.Id}:{username}");
        var albumSnapshotVersion = BuildAlbumSnapshotVersion(album, username);

        var snapshot = await TryReadJsonSnapshotAsync("albums", albumSnapshotKey, albumSnapshotVersion);
        if (snapshot != null)
        {
            return snapshot;
        }

        var assets = new List<object>();
        foreach (var id in album.AssetIds)
        {
            var a = await _assetService.GetAssetMetaAsync(id);
            if (a != null) assets.Add(BuildAssetDto(a));
        }

        var response = BuildAlbumDto(album, UsernameToUuid(album.OwnerId), assets, username);
        var albumJsonBytes = await SerializeJsonUtf8Async(response, _jsonOptions);
        await WriteJsonSnapshotAsync("albums", albumSnapshotKey, albumSnapshotVersion, albumJsonBytes);
        return new ImmichCompatModels.SnapshotPayload { JsonBytes = albumJsonBytes };
    }

    /// <summary>
    /// Builds the album response. A null currentUser counts as the owner. albumUsers lists the
    /// owner first with API role editor, then the current user if not the owner, then the remaining
    /// shared users by username, each username only once. sharedUsers keeps the share order and
    /// uses NormalizeAlbumUserRole.
    /// </summary>
    protected object BuildAlbumDto(
        AlbumMeta a,
        string ownerUuid,
        List<object> assets = null,
        string currentUser = null,
        int? assetCountOverride = null)
    {
        assets ??= new();
        // The owner check here is case-insensitive.
        var isOwner = currentUser == null ||
            a.OwnerId.Equals(currentUser, StringComparison.OrdinalIgnoreCase);
        var users = _userManager.GetAllUsers();
        // ToDictionary throws if two usernames differ only by case, because the comparer is
        // case-insensitive.
        var usersByUsername = users.ToDictionary(u => u.Username, StringComparer.OrdinalIgnoreCase);
        // Both id forms of each username map to that user, so shares stored under either form
        // resolve.
        var usersById = new Dictionary<string, Models.User>(StringComparer.OrdinalIgnoreCase);

        foreach (var user in users)
        {
            usersById[UsernameToUuid(user.Username)] = user;
            usersById[UsernameToUuidStatic(user.Username)] = user;
        }

        var albumOwner = ResolveAlbumUser(a.OwnerId, usersByUsername, usersById);
        AlbumShare currentUserShare = null;
        var sharedUsers = new List<(AlbumShare Share, Models.User User)>();
        foreach (var share in a.SharedWith)
        {
            var sharedUser = ResolveAlbumUser(share.UserId, usersByUsername, usersById);
            // The first share that resolves to the current user supplies myPermissions.
            if (currentUserShare == null &&
                currentUser != null &&
                sharedUser.Username.Equals(currentUser, StringComparison.OrdinalIgnoreCase))
            {
                currentUserShare = share;
            }

            sharedUsers.Add((share, sharedUser));
        }

        var albumUsers = new List<object>
        {
            BuildAlbumUserEntry(albumOwner, NormalizeAlbumUserApiRole("owner", true))
        };
        // seenUsers keeps a user from appearing twice, for example when the owner also has a share
        // entry or two shares resolve to the same user.
        var seenUsers = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            albumOwner.Username
        };

        // A non-owner viewer is listed right after the owner, ahead of the alphabetical rest.
        if (!isOwner && currentUser != null)
        {
            var currentUserEntry = sharedUsers.FirstOrDefault(entry => entry.User.Username.Equals(currentUser, StringComparison.OrdinalIgnoreCase));
            if (currentUserEntry.User != null && seenUsers.Add(currentUserEntry.User.Username))
            {
                albumUsers.Add(BuildAlbumUserEntry(currentUserEntry.User, NormalizeAlbumUserApiRole(currentUserEntry.Share.Role, false)));
            }
        }

        foreach (var entry in sharedUsers.OrderBy(x => x.User.Username, StringComparer.OrdinalIgnoreCase))
        {
            if (!seenUsers.Add(entry.User.Username))
            {
                continue;
            }

            albumUsers.Add(BuildAlbumUserEntry(entry.User, NormalizeAlbumUserApiRole(entry.Share.Role, false)));
        }

        // The thumbnail falls back from the stored id to the first built asset DTO's id, then to
        // the first raw album asset id, then to null. assetCountOverride lets callers report a
        // count without including assets. myPermissions is null for the owner; for others it comes
        // from their share and defaults to false.
        return new Dictionary<string, object>
        {
            ["id"] = a.Id,
            ["albumName"] = a.AlbumName,
            ["description"] = a.Description,
            ["owner"] = BuildUserDto(albumOwner),
            ["ownerId"] = ownerUuid,
            ["albumThumbnailAssetId"] = string.IsNullOrEmpty(a.ThumbnailAssetId)
                ? (assets.Count > 0 ? ((Dictionary<string, object>)assets[0])["id"] : (a.AssetIds.Count > 0 ? a.AssetIds[0] : null))
                : a.ThumbnailAssetId,
            ["createdAt"] = a.CreatedAt.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
            ["updatedAt"] = a.UpdatedAt.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
            ["shared"] = a.SharedWith.Count > 0,
            ["hasSharedLink"] = false,
            ["albumUsers"] = albumUsers,
            ["assets"] = assets,
            ["assetCount"] = assetCountOverride ?? assets.Count,
            ["lastModifiedAssetTimestamp"] = assets.Count > 0 ? a.UpdatedAt.ToString("yyyy-MM-ddTHH:mm:ss.fffZ") : null,
            ["startDate"] = null,
            ["endDate"] = null,
            ["isActivityEnabled"] = a.IsActivityEnabled,
            ["order"] = a.Order,
            ["isOwner"] = isOwner,
            ["myPermissions"] = !isOwner ? new Dictionary<string, object>
            {
                ["canUpload"] = currentUserShare?.CanUpload ?? false,
                ["canEdit"] = currentUserShare?.CanEdit ?? false,
                ["canDelete"] = currentUserShare?.CanDelete ?? false
            } : null,
            ["contributorCounts"] = new List<object>(),
            ["sharedUsers"] = sharedUsers.Select(entry => (object)new Dictionary<string, object>
            {
                // The id here always uses UsernameToUuid, whichever id form the share stored.
                ["id"] = UsernameToUuid(entry.User.Username),
                ["username"] = entry.User.Username,
                ["role"] = NormalizeAlbumUserRole(entry.Share.Role, false),
                ["canUpload"] = entry.Share.CanUpload,
                ["canEdit"] = entry.Share.CanEdit,
                ["canDelete"] = entry.Share.CanDelete,
                ["sharedAt"] = entry.Share.SharedAt.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
            }).ToList()
        };
    }

    /// <summary>
    /// Role for sharedUsers: editor and owner pass through case-insensitively, and anything else,
    /// including null, becomes viewer.
    /// </summary>
    protected static string NormalizeAlbumUserRole(string role, bool isOwner)
    {
        if (isOwner)
        {
            return "owner";
        }

        return role?.ToLowerInvariant() switch
        {
            "editor" => "editor",
            "owner" => "owner",
            _ => "viewer"
        };
    }

    /// <summary>
    /// Role for albumUsers: the owner is reported as editor, and a share whose role text is owner
    /// becomes viewer, since only editor is recognized.
    /// </summary>
    protected static string NormalizeAlbumUserApiRole(string role, bool isOwner)
    {
        if (isOwner)
        {
            return "editor";
        }

        return role?.ToLowerInvariant() switch
        {
            "editor" => "editor",
            _ => "viewer"
        };
    }

    /// <summary>
    /// Sync role: editor stays editor, and every other value, including null, becomes viewer.
    /// </summary>
    protected static string NormalizeSyncAlbumUserRole(string role)
    {
        return role?.ToLowerInvariant() switch
        {
            "editor" => "editor",
            _ => "viewer"
        };
    }

    protected static object BuildAlbumUserEntry(Models.User user, string role)
    {
        return new Dictionary<string, object>
        {
            ["role"] = role,
            ["user"] = BuildUserDto(user)
        };
    }

    /// <summary>
    /// Looks up by username, then by either id form. An unknown id gets a placeholder: an active
    /// read-only user named after the raw id, with a masked password. Callers can therefore always
    /// read Username.
    /// </summary>
    protected static Models.User ResolveAlbumUser(
        string userId,
        IReadOnlyDictionary<string, Models.User> usersByUsername,
        IReadOnlyDictionary<string, Models.User> usersById)
    {
        if (usersByUsername.TryGetValue(userId, out var byUsername))
        {
            return byUsername;
        }

        if (usersById.TryGetValue(userId, out var byId))
        {
            return byId;
        }

        return new Models.User
        {
            Username = userId,
            Password = "***",
            Permissions = Models.FilePermission.ReadOnly,
            IsActive = true,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// A minimal album with fixed timestamps and empty lists, for callers that have only an id, a
    /// name and an owner id. Its owner entries are placeholder users.
    /// </summary>
    protected static object BuildAlbumDto(string id, string name, string ownerId) => new Dictionary<string, object>
    {
        ["id"] = id,
        ["albumName"] = name,
        ["description"] = "",
        ["ownerId"] = ownerId,
        ["albumThumbnailAssetId"] = null,
        ["createdAt"] = "2024-01-01T00:00:00.000Z",
        ["updatedAt"] = "2024-01-01T00:00:00.000Z",
        ["shared"] = false,
        ["hasSharedLink"] = false,
        ["albumUsers"] = new List<object> { BuildAlbumUserEntry(new Models.User { Username = ownerId, Password = "***", Permissions = Models.FilePermission.ReadOnly, IsActive = true, CreatedAt = DateTime.UtcNow }, NormalizeAlbumUserApiRole("owner", true)) },
        ["sharedUsers"] = new List<object>(),
        ["assets"] = new List<object>(),
        ["assetCount"] = 0,
        ["lastModifiedAssetTimestamp"] = null,
        ["startDate"] = null,
        ["endDate"] = null,
        ["isActivityEnabled"] = false,
        ["order"] = "desc",
        ["owner"] = new Dictionary<string, object>
        {
            ["id"] = ownerId,
            ["email"] = "",
            ["name"] = "",
            ["profileImagePath"] = "",
            ["avatarColor"] = "primary",
            ["hasProfileImage"] = false,
            ["profileChangedAt"] = "2024-01-01T00:00:00.000Z"
        }
    };

    /// <summary>
    /// Holds one slot of the gate while work runs, and releases it even when work throws.
    /// </summary>
    protected static async Task RunSnapshotPrewarmWorkAsync(SemaphoreSlim gate, Func<Task> work)
    {
        await gate.WaitAsync();
        try
        {
            await work();
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Builds snapshots for every active user: the five list variants with no paging, then each
    /// album the user can access. Albums are listed once and shared across users. Counts are added
    /// with Interlocked because user tasks run concurrently. A failure stops that user's remaining
    /// snapshots and is logged, without affecting other users.
    /// </summary>
    protected async Task PrewarmSnapshotCacheAsync()
    {
        var users = _userManager.GetAllUsers().Where(u => u.IsActive).ToList();
        if (users.Count == 0)
        {
            return;
        }

        var albums = await _assetService.ListAlbumsAsync(null);

        var totalAssetSnapshots = 0;
        var totalAlbumSnapshots = 0;

        // The gate is disposed when the method returns, after WhenAll, by which point no work
        // holds it.
        using var gate = new SemaphoreSlim(SnapshotPrewarmParallelism);
        OnLog($"[Immich] Snapshot prewarm started for {users.Count} users and {albums.Count} albums.");

        // ToList starts every user's task at once; the gate limits how many proceed past
        // WaitAsync.
        var tasks = users.Select(user => RunSnapshotPrewarmWorkAsync(gate, async () =>
        {
            try
            {
                var userAssetSnapshots = 0;
                foreach (var variant in GetSnapshotPrewarmAssetVariants())
                {
                    await GetOrCreateAssetListSnapshotAsync(
                        user.Username,
                        variant.IsFavorite,
                        variant.IsArchived,
                        variant.TypeFilter,
                        page: 1,
                        size: int.MaxValue,
                        updatedAfter: null);
                    userAssetSnapshots++;
                }

                Interlocked.Add(ref totalAssetSnapshots, userAssetSnapshots);

                var userAlbumSnapshots = 0;
                foreach (var album in albums)
                {
                    if (!UserCanAccessAlbum(album, user.Username))
                    {
                        continue;
                    }

                    await GetOrCreateAlbumSnapshotAsync(album, user.Username);
                    userAlbumSnapshots++;
                }

                Interlocked.Add(ref totalAlbumSnapshots, userAlbumSnapshots);
            }
            catch (Exception ex)
            {
                OnLog($"[Immich] Snapshot prewarm skipped for user {user.Username}: {ex.Message}");
            }
        })).ToList();

        await Task.WhenAll(tasks);
        OnLog($"[Immich] Snapshot prewarm completed: users={users.Count}, assetSnapshots={totalAssetSnapshots}, albumSnapshots={totalAlbumSnapshots}");
    }

    /// <summary>
    /// Uses the storage router's result when a router exists and returns a path. Otherwise it maps
    /// the relative path under the root directory with platform separators, so '/DCIM/a.jpg'
    /// becomes root/DCIM/a.jpg.
    /// </summary>
    protected string ResolveAssetReadPath(string relativePath)
    {
        return _router?.ResolveExisting(relativePath)
            ?? Path.Combine(_rootDirectory, relativePath.TrimStart('/').Replace('/', Path.DirectorySeparatorChar));
    }

    /// <summary>
    /// Removes entries that are not Running and were last updated before the 30-minute cutoff.
    /// Removing while enumerating is allowed on a ConcurrentDictionary, and TryRemove counts only
    /// the entries this call actually removed.
    /// </summary>
    protected int CleanupStaleThumbnailProgress()
    {
        var cutoff = DateTime.UtcNow - ThumbProgressRetention;
        var removed = 0;
        foreach (var item in _state.ThumbProgressByUser)
        {
            if (!item.Value.Running && item.Value.UpdatedAt < cutoff)
            {
                if (_state.ThumbProgressByUser.TryRemove(item.Key, out _))
                {
                    removed++;
                }
            }
        }

        return removed;
    }

    /// <summary>
    /// Sessions are removed 10 minutes after creation, measured from Created, whatever their later
    /// activity.
    /// </summary>
    protected int CleanupStaleSocketIoSessions()
    {
        var cutoff = DateTime.UtcNow - SocketIoSessionRetention;
        var removed = 0;
        foreach (var item in _state.SioSessions)
        {
            if (item.Value.Created < cutoff)
            {
                if (_state.SioSessions.TryRemove(item.Key, out _))
                {
                    removed++;
                }
            }
        }

        return removed;
    }

    /// <summary>
    /// Sheds memory: it drops stale progress entries and sessions, empties the snapshot and search
    /// index memory caches, trims finished progress entries beyond 128 (oldest first), and removes
    /// users with no partners. Returns the total count removed, including the search index entry
    /// count.
    /// </summary>
    public int CompactTransientState()
    {
        var cleaned = 0;
        cleaned += CleanupStaleThumbnailProgress();
        cleaned += CleanupStaleSocketIoSessions();
        cleaned += ClearSnapshotMemoryCache();
        cleaned += ClearSearchIndexMemoryCache();

        const int maxThumbProgressEntries = MaxThumbProgressEntries;

        // Overflow counts all entries, but only finished ones are removable, so fewer than
        // overflow entries may go and the count can stay above 128.
        var overflow = _state.ThumbProgressByUser.Count - maxThumbProgressEntries;
        if (overflow > 0)
        {
            var oldest = _state.ThumbProgressByUser
                .Where(x => !x.Value.Running)
                .OrderBy(x => x.Value.UpdatedAt)
                .Take(overflow);
            foreach (var item in oldest)
            {
                if (_state.ThumbProgressByUser.TryRemove(item.Key, out _))
                {
                    cleaned++;
                }
            }
        }

        // ToList copies the matches before removal, so the dictionary is not changed during the
        // Where enumeration.
        foreach (var item in _state.PartnerRelations.Where(x => x.Value.IsEmpty).ToList())
        {
            if (_state.PartnerRelations.TryRemove(item.Key, out _))
            {
                cleaned++;
            }
        }

        return cleaned;
    }

    /// <summary>
    /// Refreshing UpdatedAt keeps the entry out of the 30-minute cleanup.
    /// </summary>
    protected static void TouchThumbnailProgress(ImmichCompatModels.ThumbGenerationProgress progress)
    {
        progress.UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Stores dependencies as given. The memory pressure, tag and ffmpeg services are null-checked
    /// where they are used in this class, so they may be null.
    /// </summary>
    protected ImmichCompatHandlerBase(
        MobileAssetService assetService,
        UserManager userManager,
        string rootDirectory,
        StorageRouter router,
        FfmpegService ffmpegService,
        MemoryPressureService memoryPressureService,
        TagService tagService,
        ImmichCompatState state)
        : base(userManager, router)
    {
        _assetService = assetService;
        _rootDirectory = rootDirectory;
        _ffmpegService = ffmpegService;
        _memoryPressureService = memoryPressureService;
        _tagService = tagService;
        _state = state;
    }

    /// <summary>
    /// Returns the session encryption key for the bearer token. Failing that, it decodes Basic
    /// credentials, authenticates them, and returns the key for the session token of a successful
    /// login. Malformed base64, credentials without ':' and failed logins all yield null.
    /// </summary>
    protected string GetUserEncryptionKey(HttpListenerRequest request)
    {
        var token = GetBearerToken(request);
        var key = _userManager.GetSessionEncryptionKey(token);
        if (key != null) return key;

        var authHeader = request.Headers["Authorization"];
        if (authHeader?.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase) == true)
        {
            try
            {
                var data = Convert.FromBase64String(authHeader[6..]);
                var cred = Encoding.UTF8.GetString(data);
                // Splitting at the first colon only lets passwords contain colons.
                var parts = cred.Split(':', 2);
                if (parts.Length == 2)
                {
                    var auth = _userManager.Authenticate(parts[0], parts[1]);
                    if (auth.Success && auth.SessionToken != null)
                        return _userManager.GetSessionEncryptionKey(auth.SessionToken);
                }
            }
            catch { }
        }

        return null;
    }

    /// <summary>
    /// Prefers the in-memory bytes, then the file path, each handed to a SendJson overload. A
    /// payload with neither throws InvalidOperationException.
    /// </summary>
    protected static Task SendJson(HttpListenerContext ctx, ImmichCompatModels.SnapshotPayload snapshot)
    {
        if (snapshot.JsonBytes != null)
        {
            return SendJson(ctx, snapshot.JsonBytes);
        }

        if (!string.IsNullOrEmpty(snapshot.JsonPath))
        {
            return SendJson(ctx, snapshot.JsonPath);
        }

        throw new InvalidOperationException("Snapshot payload is empty.");
    }

    /// <summary>
    /// Writes the snapshot body unchanged, with Content-Length set and no chunking. For file
    /// payloads the length is taken from the file when it is opened, and the file is streamed with
    /// sequential-scan hints.
    /// </summary>
    protected static async Task SendJsonLines(HttpListenerResponse response, ImmichCompatModels.SnapshotPayload snapshot)
    {
        if (snapshot.JsonBytes != null)
        {
            response.SendChunked = false;
            response.ContentLength64 = snapshot.JsonBytes.Length;
            await response.OutputStream.WriteAsync(snapshot.JsonBytes, 0, snapshot.JsonBytes.Length);
            await response.OutputStream.FlushAsync();
            return;
        }

        if (!string.IsNullOrEmpty(snapshot.JsonPath))
        {
            await using var input = new FileStream(snapshot.JsonPath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.SequentialScan | FileOptions.Asynchronous);
            response.SendChunked = false;
            response.ContentLength64 = input.Length;
            await input.CopyToAsync(response.OutputStream);
            await response.OutputStream.FlushAsync();
            return;
        }

        throw new InvalidOperationException("Snapshot payload is empty.");
    }

    /// <summary>
    /// Minimal Socket.IO endpoint over Engine.IO polling and WebSocket. Stale sessions are purged
    /// first, and CORS headers allow any origin. A request without sid gets an open packet with a
    /// new sid. A POST is answered 'ok'. The first GET on a known unconfirmed sid gets '40'
    /// (namespace connect) and marks it confirmed. Every other GET, including unknown sids, gets
    /// '6' (noop).
    /// </summary>
    public async Task HandleSocketIoAsync(HttpListenerContext ctx)
    {
        CleanupStaleSocketIoSessions();
        ctx.Response.Headers["Access-Control-Allow-Origin"] = "*";
        ctx.Response.Headers["Access-Control-Allow-Headers"] = "Authorization, Content-Type";

        if (ctx.Request.HttpMethod.Equals("OPTIONS", StringComparison.OrdinalIgnoreCase))
        {
            ctx.Response.StatusCode = 200;
            ctx.Response.ContentLength64 = 0;
            ctx.Response.Close();
            return;
        }

        var q = ctx.Request.QueryString;
        var transport = (q["transport"] ?? "polling").ToLowerInvariant();
        var sid = q["sid"];

        if (transport == "websocket" && ctx.Request.IsWebSocketRequest)
        {
            await HandleSocketIoWebSocketAsync(ctx);
            return;
        }

        // Step 1: No sid -> new session
        if (string.IsNullOrEmpty(sid))
        {
            // A 'N' GUID has 32 hex characters; the sid keeps the first 20.
            var newSid = Guid.NewGuid().ToString("N")[..20];
            _state.SioSessions[newSid] = (DateTime.UtcNow, false);
            // The open packet offers a websocket upgrade and sets a 25 s ping interval, a 5 s ping
            // timeout and a one-million-byte maximum payload.
            var hs = "0{\"sid\":\"" + newSid + "\",\"upgrades\":[\"websocket\"],\"pingInterval\":25000,\"pingTimeout\":5000,\"maxPayload\":1000000}";
            OnLog($"[SOCKETIO] new sid={newSid}");
            await WriteSocketIoText(ctx.Response, hs);
            return;
        }

        // Step 2: POST -> ACK (client sends "40")
        if (ctx.Request.HttpMethod.Equals("POST", StringComparison.OrdinalIgnoreCase))
        {
            // The body is not read or checked. Any POST carrying a sid, known or not, gets the
            // same reply.
            await WriteSocketIoAck(ctx.Response);
            return;
        }

        // Step 3: GET with sid -> Immich sends "40" after receiving "40" from POST
        if (_state.SioSessions.TryGetValue(sid, out var sess) && !sess.Confirmed)
        {
            // The session value is a tuple, so the entry is replaced with Confirmed set to true.
            _state.SioSessions[sid] = (sess.Created, true);
            await WriteSocketIoText(ctx.Response, "40");
            return;
        }

        // Subsequent polls -> noop
        await WriteSocketIoText(ctx.Response, "6");
    }

    /// <summary>
    /// Accepts the WebSocket, answering 400 if that fails. With a sid, the socket is an upgrade
    /// from polling and the server waits for the client's probe. The loop answers '2probe' with
    /// '3probe' and ping '2' with pong '3', ignores upgrade and connect packets, and ends on a
    /// close frame, on any error, or after 60 s without a message.
    /// </summary>
    protected async Task HandleSocketIoWebSocketAsync(HttpListenerContext ctx)
    {
        WebSocket ws;
        try
        {
            var wsCtx = await ctx.AcceptWebSocketAsync(null);
            ws = wsCtx.WebSocket;
        }
        catch
        {
            try { ctx.Response.StatusCode = 400; ctx.Response.Close(); } catch { }
            return;
        }

        var buf = new byte[8192];
        var hasSid = !string.IsNullOrEmpty(ctx.Request.QueryString["sid"]);

        try
        {
            if (!hasSid)
            {
                // No sid: send handshake packet and "40" without waiting to see
                // if the client first sends the WebSocket "probe".
                var newSid = Guid.NewGuid().ToString("N")[..20];
                await SendWsAsync("0{\"sid\":\"" + newSid + "\",\"upgrades\":[],\"pingInterval\":25000,\"pingTimeout\":5000,\"maxPayload\":1000000}");
                await SendWsAsync("40");
            }

            while (ws.State == WebSocketState.Open)
            {
                WebSocketReceiveResult result;
                try
                {
                    // Each receive gets a fresh 60-second token; a silent client causes
                    // cancellation, the handler returns, and the socket is disposed.
                    using var rcts = new CancellationTokenSource(60000);
                    result = await ws.ReceiveAsync(new ArraySegment<byte>(buf), rcts.Token);
                }
                catch { return; }

                if (result.MessageType == WebSocketMessageType.Close)
                {
                    try { await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None); } catch { }
                    return;
                }

                var msg = Encoding.UTF8.GetString(buf, 0, result.Count).Trim();

                // Each message is decoded from a single receive into the 8 KiB buffer and trimmed
                // before matching.
                if (msg == "2probe")
                    await SendWsAsync("3probe");
                else if (msg == "5")
                {
                    // upgrade confirmed
                }
                else if (msg.StartsWith("40"))
                {
                    // connect packet (client asking for / namespace)
                }
                else if (msg == "2")
                    await SendWsAsync("3");
            }
        }
        catch { }
        finally
        {
            try { ws.Dispose(); } catch { }
        }

        async Task SendWsAsync(string text) =>
            await ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), WebSocketMessageType.Text, true, CancellationToken.None);
    }

    /// <summary>
    /// Writes a text Engine.IO payload with its exact length and closes the response even when the
    /// write fails.
    /// </summary>
    protected static async Task WriteSocketIoText(HttpListenerResponse r, string text)
    {
        r.ContentType = "text/plain; charset=UTF-8";
        r.StatusCode = 200;
        var b = Encoding.UTF8.GetBytes(text);
        r.ContentLength64 = b.Length;
        try { await r.OutputStream.WriteAsync(b); }
        finally { r.Close(); }
    }

    /// <summary>
    /// Acknowledges a polling POST with 'ok' as text/html and closes the response afterwards.
    /// </summary>
    protected static async Task WriteSocketIoAck(HttpListenerResponse r)
    {
        r.ContentType = "text/html; charset=UTF-8";
        r.StatusCode = 200;
        var b = Encoding.UTF8.GetBytes("ok");
        r.ContentLength64 = b.Length;
        try { await r.OutputStream.WriteAsync(b); }
        finally { r.Close(); }
    }

    /// <summary>
    /// Builds the asset response. Owner fields are derived from OwnerId: the id comes from
    /// UsernameToUuid, and the email is OwnerId itself if it contains '@', else OwnerId@localhost.
    /// createdAt repeats the file creation time and updatedAt the modification time. visibility is
    /// archive for archived assets, else timeline. Stack info appears only once stack states are
    /// loaded.
    /// </summary>
    protected object BuildAssetDto(AssetMeta a)
    {
        var metadata = GetAssetMetadata(a.RelativePath);
        var ownerUuid = UsernameToUuid(a.OwnerId);
        var created = a.FileCreatedAt.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
        var modified = a.FileModifiedAt.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
        var localDate = a.LocalDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
        return new Dictionary<string, object>
        {
            ["id"] = a.Id,
            ["deviceAssetId"] = a.DeviceAssetId,
            ["deviceId"] = a.DeviceId,
            ["ownerId"] = ownerUuid,
            ["owner"] = new Dictionary<string, object> { ["id"] = ownerUuid, ["name"] = a.OwnerId, ["email"] = a.OwnerId.Contains('@') ? a.OwnerId : a.OwnerId + "@localhost", ["profileImagePath"] = "", ["avatarColor"] = "primary", ["hasProfileImage"] = false, ["profileChangedAt"] = "2024-01-01T00:00:00.000Z" },
            ["createdAt"] = created,
            ["fileCreatedAt"] = created,
            ["fileModifiedAt"] = modified,
            ["localDateTime"] = localDate,
            ["updatedAt"] = modified,
            ["type"] = a.Type,
            ["checksum"] = a.Checksum,
            ["originalFileName"] = a.OriginalFileName,
            ["originalPath"] = a.RelativePath,
            ["originalMimeType"] = a.MimeType,
            ["isFavorite"] = a.IsFavorite,
            ["isArchived"] = a.IsArchived,
            ["isTrashed"] = a.IsTrashed,
            ["isEdited"] = false,
            ["isOffline"] = false,
            ["isExternal"] = false,
            ["visibility"] = a.IsArchived ? "archive" : "timeline",
            ["hasMetadata"] = true,
            ["duration"] = FormatImmichDurationForCurrentClient(a.DurationSeconds),
            ["exifInfo"] = BuildExifDto(a),
            ["people"] = new List<object>(),
            ["faces"] = new List<object>(),
            ["stack"] = BuildAssetStackDto(a.Id),
            ["tags"] = BuildTagDtos(metadata),
            ["unassignedFaces"] = new List<object>(),
            ["resized"] = false,
        };
    }

    /// <summary>
    /// Latitude, longitude, city and country are added only when present, so the client sees
    /// missing keys rather than nulls.
    /// </summary>
    protected static object BuildExifDto(AssetMeta a)
    {
        var exifInfo = new Dictionary<string, object>
        {
            ["fileSizeInByte"] = a.FileSize,
            ["dateTimeOriginal"] = a.FileCreatedAt.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
            ["modifyDate"] = a.FileModifiedAt.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
            ["description"] = ""
        };
        if (a.Latitude.HasValue)
            exifInfo["latitude"] = a.Latitude.Value;
        if (a.Longitude.HasValue)
            exifInfo["longitude"] = a.Longitude.Value;
        if (!string.IsNullOrWhiteSpace(a.City))
            exifInfo["city"] = a.City;
        if (!string.IsNullOrWhiteSpace(a.Country))
            exifInfo["country"] = a.Country;
        return exifInfo;
    }

    /// <summary>
    /// Parses metadata from an in-memory copy of the data; any failure leaves meta as it was.
    /// </summary>
    protected static void ExtractExif(byte[] data, AssetMeta meta)
    {
        try
        {
            using var ms = new MemoryStream(data);
            ExtractExifFromStream(ms, meta);
        }
        catch { }
    }

    /// <summary>
    /// Reads metadata with MetadataExtractor and copies what it finds into meta. It takes the GPS
    /// position, camera make and model from IFD0, the original capture time from the Exif SubIFD,
    /// and video duration from the QuickTime movie header. Missing directories or tags leave those
    /// fields unchanged, and an exception stops further extraction silently.
    /// </summary>
    protected static void ExtractExifFromStream(Stream stream, AssetMeta meta)
    {
        try
        {
            var dirs = ImageMetadataReader.ReadMetadata(stream);
            var gpsDir = dirs.OfType<GpsDirectory>().FirstOrDefault();
            if (gpsDir != null)
            {
                var geoLocation = gpsDir.GetGeoLocation();
                if (geoLocation != null)
                {
                    meta.Latitude = geoLocation.Latitude;
                    meta.Longitude = geoLocation.Longitude;
                }
            }

            var ifd0 = dirs.OfType<ExifIfd0Directory>().FirstOrDefault();
            if (ifd0 != null)
            {
                if (ifd0.ContainsTag(ExifDirectoryBase.TagMake))
                    meta.ExifMake = ifd0.GetObject(ExifDirectoryBase.TagMake)?.ToString();
                if (ifd0.ContainsTag(ExifDirectoryBase.TagModel))
                    meta.ExifModel = ifd0.GetObject(ExifDirectoryBase.TagModel)?.ToString();
            }
            
            var subIfd = dirs.OfType<ExifSubIfdDirectory>().FirstOrDefault();
            if (subIfd != null && subIfd.ContainsTag(ExifDirectoryBase.TagDateTimeOriginal))
            {
                var dtStr = subIfd.GetObject(ExifDirectoryBase.TagDateTimeOriginal)?.ToString();
                if (dtStr != null && DateTime.TryParseExact(dtStr, "yyyy:MM:dd HH:mm:ss",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt))
                {
                    // Exif capture time carries no zone, so it is read as server-local time:
                    // converted to UTC for FileCreatedAt and kept unchanged for LocalDateTime. For
                    // example, 14:30 read on a UTC+2 server gives 12:30 UTC.
                    meta.FileCreatedAt = DateTime.SpecifyKind(dt, DateTimeKind.Local).ToUniversalTime();
                    meta.LocalDateTime = dt;
                }
            }

            var quickTimeHeaderDir = dirs.OfType<QuickTimeMovieHeaderDirectory>().FirstOrDefault();
            if (quickTimeHeaderDir != null)
            {
                var timeScale = quickTimeHeaderDir.GetObject(QuickTimeMovieHeaderDirectory.TagTimeScale);
                var duration = quickTimeHeaderDir.GetObject(QuickTimeMovieHeaderDirectory.TagDuration);
                if (timeScale != null && duration != null)
                {
                    var ts = Convert.ToDouble(timeScale);
                    var d = Convert.ToDouble(duration);
                    if (ts > 0)
                    {
                        // QuickTime durations count time-scale units, so a duration of 90000 with
                        // a time scale of 600 gives 150 seconds. A zero time scale leaves the
                        // duration unset.
                        meta.DurationSeconds = d / ts;
                    }
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Fills missing durations for videos one at a time and saves each asset whose duration was
    /// found. Missing files and per-asset errors are skipped. The type test here is an exact,
    /// case-sensitive 'VIDEO'.
    /// </summary>
    protected async Task EnsureVideoDurationsAsync(IEnumerable<AssetMeta> assets, string encKey)
    {
        var needsProcessing = assets.Where(a => a.Type == "VIDEO" && a.DurationSeconds == null).ToList();
        if (needsProcessing.Count == 0) return;

        foreach (var meta in needsProcessing)
        {
            try
            {
                var path = _assetService.ResolveFilePath(meta.RelativePath);
                if (!File.Exists(path)) continue;

                await TryPopulateVideoDurationAsync(meta, path, encKey);
                if (meta.DurationSeconds.HasValue)
                {
                    await _assetService.SaveAssetMetaAsync(meta);
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Skips non-videos and videos that already have a positive duration. Encrypted assets are
    /// decrypted to a temp file first, or skipped when there is no key. Metadata is read from the
    /// plain file, and ffmpeg probes it only when no positive duration was found. Errors leave the
    /// duration unset.
    /// </summary>
    protected async Task TryPopulateVideoDurationAsync(AssetMeta meta, string fullPath, string encryptionKey)
    {
        if (!string.Equals(meta.Type, "VIDEO", StringComparison.OrdinalIgnoreCase) ||
            meta.DurationSeconds is > 0)
        {
            return;
        }

        string analysisPath = null;
        try
        {
            if (meta.IsEncrypted)
            {
                if (string.IsNullOrWhiteSpace(encryptionKey))
                {
                    return;
                }

                analysisPath = Path.Combine(
                    Path.GetTempPath(),
                    $"immichdur_{Guid.NewGuid():N}{Path.GetExtension(meta.OriginalFileName)}");
                // Release in the finally block pairs with this Register, whatever the outcome.
                TempFiles.Register(analysisPath);
                // These using declarations dispose both streams at the end of the if block, so the
                // decrypted file is closed before it is reopened for reading.
                await using var encryptedStream = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);
                await using var plainStream = new FileStream(analysisPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true);
                await MobileAssetEncryption.DecryptStreamAsync(encryptedStream, plainStream, encryptionKey);
            }

            var resolvedPath = analysisPath ?? fullPath;
            await using (var stream = new FileStream(resolvedPath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true))
            {
                ExtractExifFromStream(stream, meta);
            }

            // The pattern 'is null or <= 0' is tested first, so ffmpeg runs only when no positive
            // duration was found and ffmpeg is installed.
            if (meta.DurationSeconds is null or <= 0 && _ffmpegService != null && _ffmpegService.IsInstalled)
            {
                meta.DurationSeconds = await _ffmpegService.GetMediaDurationSecondsAsync(resolvedPath);
            }
        }
        catch
        {
        }
        finally
        {
            if (!string.IsNullOrWhiteSpace(analysisPath))
            {
                TempFiles.Release(analysisPath);
            }
        }
    }

    /// <summary>
    /// Parses one 'bytes=start-end' range into inclusive offsets clamped to the content; the first
    /// six characters are skipped as the 'bytes=' prefix. With a length of 1000: 'bytes=100-' gives
    /// (100, 999), 'bytes=100-199' gives (100, 199), 'bytes=-200' gives (800, 999), and
    /// 'bytes=900-5000' gives (900, 999). Without a '-', the whole range is returned. A start
    /// beyond the end is pulled down to the end.
    /// </summary>
    protected static (long rangeStart, long rangeEnd) ParseRange(string rangeHeader, long totalLength)
    {
        var range = rangeHeader["bytes=".Length..];
        var parts = range.Split('-', 2);
        var start = 0L;
        var end = totalLength - 1;
        if (parts.Length == 2)
        {
            if (!string.IsNullOrEmpty(parts[0]))
                start = Math.Max(0, long.Parse(parts[0]));
            if (!string.IsNullOrEmpty(parts[1]))
                end = Math.Min(totalLength - 1, long.Parse(parts[1]));
            else
                end = totalLength - 1;
            if (string.IsNullOrEmpty(parts[0]))
            {
                var suffix = long.Parse(parts[1]);
                start = Math.Max(0, totalLength - suffix);
                end = totalLength - 1;
            }
        }
        if (start > end) start = end;
        return (start, end);
    }

    /// <summary>
    /// Returns path if no file exists there. Otherwise it inserts _1, _2 and so on before the
    /// extension until a free name is found, so photo.jpg becomes photo_1.jpg, then photo_2.jpg.
    /// </summary>
    protected static string EnsureUniqueFilePath(string path)
    {
        if (!File.Exists(path))
            return path;
        var dir = Path.GetDirectoryName(path);
        var stem = Path.GetFileNameWithoutExtension(path);
        var ext = Path.GetExtension(path);
        var n = 1;
        do
            path = Path.Combine(dir, $"{stem}_{n++}{ext}");
        while (File.Exists(path));
        return path;
    }

    /// <summary>
    /// Spools the whole body to a registered temp file, then scans it for boundaries. File parts
    /// are recorded as an offset and length into that temp file without copying, and other parts
    /// are read as UTF-8 strings. The result owns the body file, so callers dispose it after use.
    /// Any failure disposes the partial result and rethrows.
    /// </summary>
    protected static async Task<ImmichCompatModels.MultipartData> ParseMultipartAsync(HttpListenerRequest request, long maxBodyBytes = 0, Action<long>? checkBody = null)
    {
        var result = new ImmichCompatModels.MultipartData();
        try
        {
            var ct = request.ContentType ?? "";
            var boundaryIndex = ct.IndexOf("boundary=", StringComparison.OrdinalIgnoreCase);
            if (boundaryIndex < 0)
                return result;

            // The boundary is the text after 'boundary=' with quotes and spaces trimmed.
            // Delimiters in the body are that text prefixed with '--'.
            var boundary = ct[(boundaryIndex + 9)..].Trim('"', ' ');
            var boundaryBytes = Encoding.ASCII.GetBytes("--" + boundary);
            var headerSeparator = "\r\n\r\n"u8.ToArray();

            result.BodyFilePath = Path.Combine(Path.GetTempPath(), "immichmp_" + Guid.NewGuid().ToString("N") + ".tmp");
            TempFiles.Register(result.BodyFilePath);
            await using (var bodyWriter = new FileStream(result.BodyFilePath, FileMode.Create, FileAccess.Write, FileShare.None, 131072, FileOptions.SequentialScan | FileOptions.Asynchronous))
            {
                // maxBodyBytes 0 means no cap; checkBody sees the running byte count.
                var buffer = new byte[131072];
                long total = 0;
                int read;
                while ((read = await request.InputStream.ReadAsync(buffer)) > 0)
                {
                    total += read;
                    // A body over maxBodyBytes raises a 413 rejection before the chunk is written.
                    // checkBody can reject by throwing, which the catch below also handles.
                    if (maxBodyBytes > 0 && total > maxBodyBytes)
                        throw new FileServerLib.Http.RequestRejectedException(413, "Request body too large");
                    checkBody?.Invoke(total);
                    await bodyWriter.WriteAsync(buffer.AsMemory(0, read));
                }
            }

            await using var body = new FileStream(result.BodyFilePath, FileMode.Open, FileAccess.Read, FileShare.Read, 131072, FileOptions.SequentialScan | FileOptions.Asynchronous);
            // Each part runs from the line after its delimiter to just before the next delimiter.
            var partStart = await FindSequenceInFileAsync(body, boundaryBytes, 0);

            while (partStart >= 0)
            {
                var cursor = partStart + boundaryBytes.Length;
                // '--' directly after a delimiter marks the closing boundary and ends parsing.
                if (await MatchesBytesAsync(body, cursor, "--"u8.ToArray()))
                    break;
                if (await MatchesBytesAsync(body, cursor, "\r\n"u8.ToArray()))
                    cursor += 2;

                // Headers end at the first blank line. A part with no blank line, or with no
                // following delimiter, ends parsing.
                var headersEnd = await FindSequenceInFileAsync(body, headerSeparator, cursor);
                if (headersEnd < 0)
                    break;

                var headerBytes = await ReadRangeAsync(body, cursor, headersEnd - cursor);
                var headers = Encoding.UTF8.GetString(headerBytes);
                var dataStart = headersEnd + headerSeparator.Length;
                var nextBoundary = await FindSequenceInFileAsync(body, boundaryBytes, dataStart);
                if (nextBoundary < 0)
                    break;

                var dataEnd = nextBoundary;
                // The CRLF before a delimiter belongs to the delimiter, not to the data. Example:
                // data starting at 200 with the next delimiter at 1210 and CRLF at 1208 gives a
                // length of 1008.
                if (dataEnd >= 2 && await MatchesBytesAsync(body, dataEnd - 2, "\r\n"u8.ToArray()))
                    dataEnd -= 2;
                // This happens only when the data is shorter than the trailing CRLF; such parts
                // are skipped.
                if (dataEnd < dataStart)
                {
                    partStart = nextBoundary;
                    continue;
                }

                // Parts without a quoted name in Content-Disposition are skipped.
                var narrow = Regex.Match(headers, @"Content-Disposition:[^\r\n]*?\bname=""([^""]+)""", RegexOptions.IgnoreCase);
                if (!narrow.Success)
                {
                    partStart = nextBoundary;
                    continue;
                }

                var fieldName = narrow.Groups[1].Value;
                var nf = Regex.Match(headers, @"filename=""([^""]*)""", RegexOptions.IgnoreCase);
                var ctm = Regex.Match(headers, @"Content-Type:\s*([^\r\n]+)", RegexOptions.IgnoreCase);
                var hasContentType = ctm.Success;
                var partContentType = hasContentType ? ctm.Groups[1].Value.Trim() : "";

                var isFilePart = nf.Success ||
                    (hasContentType &&
                     !partContentType.StartsWith("text/", StringComparison.OrdinalIgnoreCase) &&
                     !partContentType.Equals("application/json", StringComparison.OrdinalIgnoreCase));

                if (isFilePart)
                {
                    // Without a filename the field name is used; without a Content-Type the part
                    // is typed application/octet-stream.
                    result.Files[fieldName] = new ImmichCompatModels.MultipartFile
                    {
                        BodyFilePath = result.BodyFilePath,
                        DataOffset = dataStart,
                        Length = dataEnd - dataStart,
                        FileName = nf.Success ? nf.Groups[1].Value : fieldName,
                        ContentType = hasContentType ? partContentType : "application/octet-stream"
                    };
                }
                else
                {
                    var valueBytes = await ReadRangeAsync(body, dataStart, dataEnd - dataStart);
                    result.Fields[fieldName] = Encoding.UTF8.GetString(valueBytes);
                }

                partStart = nextBoundary;
            }

            return result;
        }
        catch
        {
            result.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Returns the absolute offset of the first match of sequence at or after start, or -1. It
    /// reads in 128 KiB chunks and carries the last sequence.Length - 1 bytes into the next round,
    /// so a match that spans two reads is still found. The stream position is moved as a side
    /// effect.
    /// </summary>
    protected static async Task<long> FindSequenceInFileAsync(FileStream stream, byte[] sequence, long start)
    {
        if (sequence.Length == 0)
        {
            return start;
        }

        stream.Seek(start, SeekOrigin.Begin);
        // Room for a full 128 KiB read plus the carried tail.
        var buffer = new byte[131072 + sequence.Length - 1];
        var preserved = 0;
        var absolutePosition = start;

        while (true)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(preserved, buffer.Length - preserved));
            if (read == 0)
            {
                return -1;
            }

            var available = preserved + read;
            var index = buffer.AsSpan(0, available).IndexOf(sequence);
            if (index >= 0)
            {
                // Buffer index 0 corresponds to file offset absolutePosition - preserved.
                return absolutePosition - preserved + index;
            }

            // Early in a search fewer bytes than sequence.Length - 1 may be available, so the
            // carried tail is the smaller of the two.
            preserved = Math.Min(sequence.Length - 1, available);
            if (preserved > 0)
            {
                Buffer.BlockCopy(buffer, available - preserved, buffer, 0, preserved);
            }

            absolutePosition += read;
        }
    }

    /// <summary>
    /// Reads exactly length bytes from start; ReadExactlyAsync throws if the file ends first.
    /// Lengths over int.MaxValue are rejected before allocating.
    /// </summary>
    protected static async Task<byte[]> ReadRangeAsync(FileStream stream, long start, long length)
    {
        if (length <= 0)
        {
            return Array.Empty<byte>();
        }

        if (length > int.MaxValue)
        {
            throw new InvalidOperationException("Multipart field is too large to buffer.");
        }

        var data = new byte[(int)length];
        stream.Seek(start, SeekOrigin.Begin);
        await stream.ReadExactlyAsync(data);
        return data;
    }

    /// <summary>
    /// Returns false instead of reading when the range falls outside the file, so checks near the
    /// end of the file do not throw.
    /// </summary>
    protected static async Task<bool> MatchesBytesAsync(FileStream stream, long start, byte[] expected)
    {
        if (start < 0 || start + expected.Length > stream.Length)
        {
            return false;
        }

        var buffer = new byte[expected.Length];
        stream.Seek(start, SeekOrigin.Begin);
        await stream.ReadExactlyAsync(buffer);
        return buffer.AsSpan().SequenceEqual(expected);
    }

    /// <summary>
    /// Returns the first property among the names that is present and not null. Non-string kinds
    /// come back as their JSON text. A present but blank value returns false without trying the
    /// later names.
    /// </summary>
    protected static bool TryReadString(JsonElement root, out string value, params string[] propertyNames)
    {
        foreach (var propertyName in propertyNames)
        {
            if (!root.TryGetProperty(propertyName, out var property) || property.ValueKind == JsonValueKind.Null)
            {
                continue;
            }

            value = property.ValueKind == JsonValueKind.String
                ? property.GetString()
                : property.ToString();
            return !string.IsNullOrWhiteSpace(value);
        }

        value = null;
        return false;
    }

    /// <summary>
    /// Accepts true and false in any case, plus 1, yes, y and 0, no, n after trimming. Anything
    /// else, including null, returns false with result set to false.
    /// </summary>
    protected static bool TryParseBoolean(string value, out bool result)
    {
        if (bool.TryParse(value, out result))
        {
            return true;
        }

        switch (value?.Trim().ToLowerInvariant())
        {
            case "1":
            case "yes":
            case "y":
                result = true;
                return true;
            case "0":
            case "no":
            case "n":
                result = false;
                return true;
            default:
                result = false;
                return false;
        }
    }

    /// <summary>
    /// Takes the first property that is a JSON boolean or a string TryParseBoolean accepts. Unlike
    /// TryReadString, an unparsable value moves on to the later names.
    /// </summary>
    protected static bool TryReadBoolean(JsonElement root, out bool value, params string[] propertyNames)
    {
        foreach (var propertyName in propertyNames)
        {
            if (!root.TryGetProperty(propertyName, out var property) || property.ValueKind == JsonValueKind.Null)
            {
                continue;
            }

            if (property.ValueKind == JsonValueKind.True || property.ValueKind == JsonValueKind.False)
            {
                value = property.GetBoolean();
                return true;
            }

            if (property.ValueKind == JsonValueKind.String && TryParseBoolean(property.GetString(), out value))
            {
                return true;
            }
        }

        value = false;
        return false;
    }

    /// <summary>
    /// Collects strings from every listed property, whether arrays of strings or single strings.
    /// Each string is split on commas and trimmed, and values are de-duplicated case-insensitively,
    /// keeping the first spelling. Example: names (assetIds, ids) over
    /// {"ids":["a,b","B"],"assetIds":"c"} give [c, a, b]. Non-string array items are ignored.
    /// </summary>
    protected static List<string> ReadStringArray(JsonElement root, params string[] propertyNames)
    {
        var values = new List<string>();
        foreach (var propertyName in propertyNames)
        {
            if (!root.TryGetProperty(propertyName, out var property) || property.ValueKind == JsonValueKind.Null)
            {
                continue;
            }

            if (property.ValueKind == JsonValueKind.Array)
            {
                foreach (var entry in property.EnumerateArray())
                {
                    if (entry.ValueKind == JsonValueKind.String)
                    {
                        AppendDistinctValues(values, SplitValueList(entry.GetString()));
                    }
                }
            }
            else if (property.ValueKind == JsonValueKind.String)
            {
                AppendDistinctValues(values, SplitValueList(property.GetString()));
            }
        }

        return values;
    }

    /// <summary>
    /// Empty and blank pieces are dropped, so 'a,,b ' yields a and b.
    /// </summary>
    protected static IEnumerable<string> SplitValueList(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            yield break;
        }

        foreach (var part in raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (!string.IsNullOrWhiteSpace(part))
            {
                yield return part;
            }
        }
    }

    /// <summary>
    /// A linear Contains with a case-insensitive comparer keeps the first-seen order and spelling.
    /// </summary>
    protected static void AppendDistinctValues(List<string> destination, IEnumerable<string> values)
    {
        foreach (var value in values)
        {
            if (!destination.Contains(value, StringComparer.OrdinalIgnoreCase))
            {
                destination.Add(value);
            }
        }
    }

    /// <summary>
    /// Double-checked load: a quick flag test, then the semaphore and a second test, so the partner
    /// file is read once even when many requests arrive together. Loaded pairs are merged with
    /// TryAdd, keeping entries added before loading finished.
    /// </summary>
    protected async Task EnsurePartnersLoadedAsync()
    {
        if (_state.PartnersLoaded)
            return;

        await _state.PartnerLoadLock.WaitAsync();
        try
        {
            if (_state.PartnersLoaded)
                return;

            var loaded = await _assetService.LoadPartnersAsync();
            foreach (var pair in loaded)
            {
                // GetOrAdd keeps any inner map a concurrent writer already created.
                var innerDict = _state.PartnerRelations.GetOrAdd(pair.Key, _ => new ConcurrentDictionary<string, bool>());
                foreach (var partner in pair.Value)
                    innerDict.TryAdd(partner, true);
            }
            _state.PartnersLoaded = true;
        }
        finally
        {
            _state.PartnerLoadLock.Release();
        }
    }

    /// <summary>
    /// Converts the concurrent partner map to plain lists and hands them to the asset service to
    /// save.
    /// </summary>
    protected async Task PersistPartnersAsync()
    {
        var dict = new Dictionary<string, List<string>>();
        foreach (var outer in _state.PartnerRelations)
        {
            dict[outer.Key] = outer.Value.Keys.ToList();
        }
        await _assetService.SavePartnersAsync(dict);
    }

    /// <summary>
    /// Returns null when no tag service is configured; callers treat null as no metadata.
    /// </summary>
    protected FileMetadataWithTags GetAssetMetadata(string relativePath)
    {
        return _tagService?.GetFileMetadataWithTags(relativePath);
    }

    /// <summary>
    /// Maps incoming field names to canonical keys, taking the first non-blank alias in the listed
    /// order. For example, {assetCreatedAt: ' x ', fileCreatedAt: 'y'} gives createdAt = 'x'.
    /// Lookups use the source dictionary's own comparer.
    /// </summary>
    protected static Dictionary<string, string> BuildMobileAssetMetadataFields(
        IReadOnlyDictionary<string, string> fields)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        AddField("iCloudId", "iCloudId", "icloudId", "cloudId");
        AddField("createdAt", "createdAt", "assetCreatedAt", "photoCreatedAt", "fileCreatedAt");
        AddField("adjustmentTime", "adjustmentTime", "assetModifiedAt", "photoModifiedAt", "editedAt");
        AddField("latitude", "latitude");
        AddField("longitude", "longitude");
        return result;

        void AddField(string outputKey, params string[] inputKeys)
        {
            foreach (var inputKey in inputKeys)
            {
                if (!fields.TryGetValue(inputKey, out var value) || string.IsNullOrWhiteSpace(value))
                {
                    continue;
                }

                result[outputKey] = value.Trim();
                return;
            }
        }
    }

    /// <summary>
    /// Applies the same canonical mapping to stored custom fields. Returns false, with value empty,
    /// when metadata is missing or none of the aliases holds a non-blank value.
    /// </summary>
    protected static bool TryBuildMobileAssetMetadataValue(
        FileMetadataWithTags metadata,
        out Dictionary<string, object> value)
    {
        value = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        var customFields = metadata?.CustomFields;
        if (customFields == null || customFields.Count == 0)
        {
            return false;
        }

        AddMetadataField(customFields, value, "iCloudId", "iCloudId", "icloudId", "cloudId");
        AddMetadataField(customFields, value, "createdAt", "createdAt", "assetCreatedAt", "photoCreatedAt", "fileCreatedAt");
        AddMetadataField(customFields, value, "adjustmentTime", "adjustmentTime", "assetModifiedAt", "photoModifiedAt", "editedAt");
        AddMetadataField(customFields, value, "latitude", "latitude");
        AddMetadataField(customFields, value, "longitude", "longitude");
        return value.Count > 0;
    }

    /// <summary>
    /// Copies the first non-blank alias into destination under outputKey, trimmed; with no match,
    /// destination is left unchanged.
    /// </summary>
    protected static void AddMetadataField(
        IReadOnlyDictionary<string, string> source,
        IDictionary<string, object> destination,
        string outputKey,
        params string[] inputKeys)
    {
        foreach (var inputKey in inputKeys)
        {
            if (!source.TryGetValue(inputKey, out var value) || string.IsNullOrWhiteSpace(value))
            {
                continue;
            }

            destination[outputKey] = value.Trim();
            return;
        }
    }

    /// <summary>
    /// Each tag's updatedAt uses the file metadata's LastModified.
    /// </summary>
    protected List<object> BuildTagDtos(FileMetadataWithTags metadata)
    {
        if (metadata?.Tags == null || metadata.Tags.Count == 0)
            return new List<object>();

        return metadata.Tags
            .Select(tag => BuildTagDto(tag, metadata.LastModified))
            .ToList();
    }

    /// <summary>
    /// Colors default to #808080 and gain a leading '#' when stored without one, so 'ff0000'
    /// becomes '#ff0000'. value repeats the name and parentId is null, so tags come out flat.
    /// </summary>
    protected static object BuildTagDto(FileTag tag, DateTime? updatedAt = null)
    {
        var color = string.IsNullOrWhiteSpace(tag.Color)
            ? "#808080"
            : tag.Color.StartsWith('#')
                ? tag.Color
                : $"#{tag.Color}";

        return new Dictionary<string, object>
        {
            ["id"] = tag.Id,
            ["name"] = tag.Name,
            ["color"] = color,
            ["createdAt"] = tag.CreatedAt.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
            ["updatedAt"] = (updatedAt ?? tag.CreatedAt).ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
            ["value"] = tag.Name,
            ["parentId"] = null
        };
    }

    /// <summary>
    /// Trashed assets are excluded; duplicates and memories build on this list.
    /// </summary>
    protected async Task<List<AssetMeta>> GetVisibleAssetsAsync(string username)
    {
        var assets = await _assetService.ListAssetsAsync(username);
        return assets.Where(a => !a.IsTrashed).ToList();
    }

    /// <summary>
    /// Converts to UTC before formatting; a value of Unspecified kind is treated as local by
    /// ToUniversalTime.
    /// </summary>
    protected static string ToIsoUtc(DateTime value) => value.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
    protected static string ToIsoUtc(DateTime? value) => value.HasValue ? ToIsoUtc(value.Value) : null;

    /// <summary>
    /// Strings without a zone are taken as UTC, and the result is adjusted to UTC.
    /// </summary>
    protected static bool TryParseIsoDateTime(string value, out DateTime parsed)
    {
        return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out parsed);
    }

    /// <summary>
    /// Derives a deterministic GUID from the MD5 hash of the seed, so the same seed gives the same
    /// id on every run.
    /// </summary>
    protected static string BuildStableUuid(string seed)
    {
        using var md5 = System.Security.Cryptography.MD5.Create();
        var bytes = md5.ComputeHash(Encoding.UTF8.GetBytes(seed));
        return new Guid(bytes).ToString();
    }

    /// <summary>
    /// Lowercasing makes username and id case-insensitive in memory state lookups.
    /// </summary>
    protected static string GetMemoryStateKey(string username, string memoryId) => $"{username}:{memoryId}".ToLowerInvariant();

    /// <summary>
    /// The id encodes year, month and day, so assets from one calendar day of one year share a
    /// memory.
    /// </summary>
    protected static string BuildMemoryId(int year, int month, int day) => $"memory-{year:D4}-{month:D2}-{day:D2}";

    /// <summary>
    /// The same checksum always yields the same group id, so dismissals keyed by it stay valid
    /// across requests.
    /// </summary>
    protected static string BuildDuplicateGroupId(string checksum) => BuildStableUuid("duplicate:" + checksum);

    /// <summary>
    /// Creates .mobile_assets if needed and returns the stacks file inside it.
    /// </summary>
    protected string GetStackStatePath()
    {
        var dir = Path.Combine(_rootDirectory, ".mobile_assets");
        System.IO.Directory.CreateDirectory(dir);
        return Path.Combine(dir, "stacks.json");
    }

    protected string GetCompatStatePath()
    {
        var dir = Path.Combine(_rootDirectory, ".mobile_assets");
        System.IO.Directory.CreateDirectory(dir);
        return Path.Combine(dir, "immich-compat-state.json");
    }

    /// <summary>
    /// Drops the oldest entries by timestamp until maxEntries remain. For example, 300
    /// notifications with a cap of 256 lose the 44 oldest. Ties follow the dictionary's enumeration
    /// order.
    /// </summary>
    protected static void TrimStateDictionary<T>(Dictionary<string, T> states, int maxEntries, Func<T, DateTime> timestampSelector)
    {
        if (states.Count <= maxEntries)
        {
            return;
        }

        var removeCount = states.Count - maxEntries;
        var staleKeys = states
            .OrderBy(pair => timestampSelector(pair.Value))
            .Take(removeCount)
            .Select(pair => pair.Key)
            .ToList();

        foreach (var key in staleKeys)
        {
            states.Remove(key);
        }
    }

    /// <summary>
    /// Fills defaults for a blank type, level and title, copies data into a case-insensitive
    /// dictionary, and stores the notification. It neither locks nor persists: callers hold
    /// CompatStateLock and persist afterwards.
    /// </summary>
    protected ImmichCompatModels.NotificationState AddNotificationCore(string username, string type, string level, string title, string description = null, Dictionary<string, string> data = null, DateTime? createdAtUtc = null)
    {
        var notification = new ImmichCompatModels.NotificationState
        {
            Id = Guid.NewGuid().ToString(),
            Username = username,
            Type = string.IsNullOrWhiteSpace(type) ? "Custom" : type,
            Level = string.IsNullOrWhiteSpace(level) ? "info" : level,
            Title = string.IsNullOrWhiteSpace(title) ? "Notification" : title,
            Description = string.IsNullOrWhiteSpace(description) ? null : description,
            Data = data != null
                ? new Dictionary<string, string>(data, StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
            CreatedAtUtc = createdAtUtc ?? DateTime.UtcNow
        };
        _state.NotificationStates[notification.Id] = notification;

        return notification;
    }

    /// <summary>
    /// Ensures the state is loaded, adds the notification under the lock, then persists outside it.
    /// </summary>
    protected async Task<ImmichCompatModels.NotificationState> AddNotificationAsync(string username, string type, string level, string title, string description = null, Dictionary<string, string> data = null)
    {
        await EnsureCompatStateLoadedAsync();
        ImmichCompatModels.NotificationState notification;
        lock (_state.CompatStateLock)
        {
            notification = AddNotificationCore(username, type, level, title, description, data);
        }
        await PersistCompatStateAsync();
        return notification;
    }

    /// <summary>
    /// Records a completed job plus a SystemMessage notification that carries the job's id, name
    /// and queue and shares its timestamp.
    /// </summary>
    protected async Task<ImmichCompatModels.JobState> RecordJobAsync(string username, string queueName, string jobName, Dictionary<string, string> data = null)
    {
        await EnsureCompatStateLoadedAsync();
        ImmichCompatModels.JobState job;
        lock (_state.CompatStateLock)
        {
            job = new ImmichCompatModels.JobState
            {
                Id = Guid.NewGuid().ToString(),
                Username = username,
                QueueName = queueName,
                JobName = jobName,
                Status = "completed",
                CreatedAtUtc = DateTime.UtcNow,
                Data = data != null
                    ? new Dictionary<string, string>(data, StringComparer.OrdinalIgnoreCase)
                    : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            };

            _state.JobStates[job.Id] = job;
            if (string.Equals(jobName, "backup-database", StringComparison.OrdinalIgnoreCase))
            {
                // The ??= keeps an existing time, so only the first recorded backup-database job
                // sets it.
                _state.ReverseGeocodingLastUpdateUtc ??= DateTime.UtcNow;
            }
            AddNotificationCore(
                username,
                "SystemMessage",
                "info",
                "Job completed: " + jobName,
                $"The {jobName} job was recorded in the {queueName} queue.",
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["jobId"] = job.Id,
                    ["jobName"] = jobName,
                    ["queueName"] = queueName
                },
                job.CreatedAtUtc);
        }

        await PersistCompatStateAsync();

        return job;
    }

    /// <summary>
    /// Loads once, checking the flag before and after reading the file, which happens outside the
    /// lock; if another caller finished meanwhile, this result is discarded. A missing or
    /// unreadable file gives defaults, with onboarding complete and no geocoding info. Entries with
    /// a blank id, user, album or queue are skipped, and each collection is trimmed to its cap.
    /// </summary>
    protected async Task EnsureCompatStateLoadedAsync()
    {
        lock (_state.CompatStateLock)
        {
            if (_state.CompatStateLoaded)
            {
                return;
            }
        }

        ImmichCompatModels.CompatStateDocument document = null;
        var path = GetCompatStatePath();
        if (File.Exists(path))
        {
            try
            {
                var json = await File.ReadAllTextAsync(path);
                // Uses default serializer options, as PersistCompatStateAsync does.
                document = JsonSerializer.Deserialize<ImmichCompatModels.CompatStateDocument>(json);
            }
            catch
            {
            }
        }

        lock (_state.CompatStateLock)
        {
            if (_state.CompatStateLoaded)
            {
                return;
            }

            _state.NotificationStates.Clear();
            _state.ActivityStates.Clear();
            _state.JobStates.Clear();
            _state.AdminOnboardingComplete = document?.AdminOnboardingComplete ?? true;
            _state.ReverseGeocodingLastImportFileName = string.IsNullOrWhiteSpace(document?.ReverseGeocodingLastImportFileName)
                ? null
                : document.ReverseGeocodingLastImportFileName;
            _state.ReverseGeocodingLastUpdateUtc = document?.ReverseGeocodingLastUpdateUtc;
            _state.VersionCheckCheckedAtUtc = document?.VersionCheckCheckedAtUtc;
            _state.VersionCheckReleaseVersion = string.IsNullOrWhiteSpace(document?.VersionCheckReleaseVersion) ? "2.7.5" : document.VersionCheckReleaseVersion;

            foreach (var notification in document?.Notifications ?? Enumerable.Empty<ImmichCompatModels.NotificationState>())
            {
                if (string.IsNullOrWhiteSpace(notification.Id) || string.IsNullOrWhiteSpace(notification.Username))
                {
                    continue;
                }

                notification.Data ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                _state.NotificationStates[notification.Id] = notification;
            }

            foreach (var activity in document?.Activities ?? Enumerable.Empty<ImmichCompatModels.ActivityState>())
            {
                if (string.IsNullOrWhiteSpace(activity.Id) || string.IsNullOrWhiteSpace(activity.Username) || string.IsNullOrWhiteSpace(activity.AlbumId))
                {
                    continue;
                }

                _state.ActivityStates[activity.Id] = activity;
            }

            foreach (var job in document?.Jobs ?? Enumerable.Empty<ImmichCompatModels.JobState>())
            {
                if (string.IsNullOrWhiteSpace(job.Id) || string.IsNullOrWhiteSpace(job.Username) || string.IsNullOrWhiteSpace(job.QueueName))
                {
                    continue;
                }

                job.Data ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                _state.JobStates[job.Id] = job;
            }

            TrimStateDictionary(_state.NotificationStates, MaxRuntimeNotificationEntries, notification => notification.CreatedAtUtc);
            TrimStateDictionary(_state.ActivityStates, MaxRuntimeActivityEntries, activity => activity.CreatedAtUtc);
            TrimStateDictionary(_state.JobStates, MaxRuntimeJobEntries, job => job.CreatedAtUtc);
            _state.CompatStateLoaded = true;
        }
    }

    /// <summary>
    /// Trims under the lock and builds copies of every entry, so serialization runs outside the
    /// lock on data no request can change. Each call overwrites the whole file directly, and write
    /// errors are ignored, leaving the previous file.
    /// </summary>
    protected async Task PersistCompatStateAsync()
    {
        ImmichCompatModels.CompatStateDocument document;
        lock (_state.CompatStateLock)
        {
            TrimStateDictionary(_state.NotificationStates, MaxRuntimeNotificationEntries, notification => notification.CreatedAtUtc);
            TrimStateDictionary(_state.ActivityStates, MaxRuntimeActivityEntries, activity => activity.CreatedAtUtc);
            TrimStateDictionary(_state.JobStates, MaxRuntimeJobEntries, job => job.CreatedAtUtc);
            document = new ImmichCompatModels.CompatStateDocument
            {
                AdminOnboardingComplete = _state.AdminOnboardingComplete,
                ReverseGeocodingLastImportFileName = _state.ReverseGeocodingLastImportFileName,
                ReverseGeocodingLastUpdateUtc = _state.ReverseGeocodingLastUpdateUtc,
                VersionCheckCheckedAtUtc = _state.VersionCheckCheckedAtUtc,
                VersionCheckReleaseVersion = string.IsNullOrWhiteSpace(_state.VersionCheckReleaseVersion) ? "2.7.5" : _state.VersionCheckReleaseVersion,
                Notifications = _state.NotificationStates.Values
                    .OrderByDescending(notification => notification.CreatedAtUtc)
                    .Select(notification => new ImmichCompatModels.NotificationState
                    {
                        Id = notification.Id,
                        Username = notification.Username,
                        Level = notification.Level,
                        Type = notification.Type,
                        Title = notification.Title,
                        Description = notification.Description,
                        Data = new Dictionary<string, string>(notification.Data, StringComparer.OrdinalIgnoreCase),
                        CreatedAtUtc = notification.CreatedAtUtc,
                        ReadAtUtc = notification.ReadAtUtc
                    })
                    .ToList(),
                Activities = _state.ActivityStates.Values
                    .OrderBy(activity => activity.CreatedAtUtc)
                    .Select(activity => new ImmichCompatModels.ActivityState
                    {
                        Id = activity.Id,
                        Username = activity.Username,
                        AlbumId = activity.AlbumId,
                        AssetId = activity.AssetId,
                        Type = activity.Type,
                        Comment = activity.Comment,
                        CreatedAtUtc = activity.CreatedAtUtc
                    })
                    .ToList(),
                Jobs = _state.JobStates.Values
                    .OrderByDescending(job => job.CreatedAtUtc)
                    .Select(job => new ImmichCompatModels.JobState
                    {
                        Id = job.Id,
                        Username = job.Username,
                        QueueName = job.QueueName,
                        JobName = job.JobName,
                        Status = job.Status,
                        CreatedAtUtc = job.CreatedAtUtc,
                        Data = new Dictionary<string, string>(job.Data, StringComparer.OrdinalIgnoreCase)
                    })
                    .ToList()
            };
        }

        try
        {
            var path = GetCompatStatePath();
            var json = JsonSerializer.Serialize(document);
            await File.WriteAllTextAsync(path, json);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Loads stacks once, using the same check-read-recheck pattern as
    /// EnsureCompatStateLoadedAsync. Stacks with a blank id or no non-blank assets are dropped.
    /// Only the caller that actually loads increments StackStateVersion, which invalidates asset
    /// list snapshots built before stacks were known.
    /// </summary>
    protected async Task EnsureStackStatesLoadedAsync()
    {
        lock (_state.StackStateLock)
        {
            if (_state.StackStatesLoaded)
            {
                return;
            }
        }

        var path = GetStackStatePath();
        List<ImmichCompatModels.StackState> persistedStacks = [];
        if (File.Exists(path))
        {
            try
            {
                var json = await File.ReadAllTextAsync(path);
                persistedStacks = JsonSerializer.Deserialize<List<ImmichCompatModels.StackState>>(json, _jsonOptions) ?? [];
            }
            catch
            {
                persistedStacks = [];
            }
        }

        lock (_state.StackStateLock)
        {
            if (_state.StackStatesLoaded)
            {
                return;
            }

            _state.StackStates.Clear();
            foreach (var stack in persistedStacks)
            {
                if (string.IsNullOrWhiteSpace(stack.Id))
                {
                    continue;
                }

                stack.AssetIds.RemoveAll(string.IsNullOrWhiteSpace);
                if (stack.AssetIds.Count == 0)
                {
                    continue;
                }

                // The primary id match is case-insensitive. For example, assets [A, B] with
                // primary 'c' get primary A.
                if (!stack.AssetIds.Any(id => string.Equals(id, stack.PrimaryAssetId, StringComparison.OrdinalIgnoreCase)))
                {
                    stack.PrimaryAssetId = stack.AssetIds[0];
                }

                _state.StackStates[stack.Id] = stack;
            }

            _state.StackStatesLoaded = true;
        }

        Interlocked.Increment(ref _state.StackStateVersion);
    }

    /// <summary>
    /// Saves stacks newest first and increments StackStateVersion, so asset list snapshots that
    /// embed old stack info are rebuilt. Write errors propagate to the caller.
    /// </summary>
    protected async Task PersistStackStatesAsync()
    {
        List<ImmichCompatModels.StackState> states;
        lock (_state.StackStateLock)
        {
            states = _state.StackStates.Values
                .OrderByDescending(stack => stack.UpdatedAtUtc)
                .ToList();
        }

        var path = GetStackStatePath();
        var json = JsonSerializer.Serialize(states, _jsonOptions);
        await File.WriteAllTextAsync(path, json);
        Interlocked.Increment(ref _state.StackStateVersion);
    }

    /// <summary>
    /// Returns the first stack containing the asset, or null when no stack does or stacks are not
    /// loaded yet. Each call scans all stacks.
    /// </summary>
    protected object BuildAssetStackDto(string assetId)
    {
        lock (_state.StackStateLock)
        {
            if (!_state.StackStatesLoaded)
            {
                return null;
            }

            foreach (var stack in _state.StackStates.Values)
            {
                if (stack.AssetIds.Any(id => string.Equals(id, assetId, StringComparison.OrdinalIgnoreCase)))
                {
                    return new Dictionary<string, object>
                    {
                        ["id"] = stack.Id,
                        ["primaryAssetId"] = stack.PrimaryAssetId,
                        ["assetCount"] = stack.AssetIds.Count
                    };
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Uses forward slashes, a leading slash and no trailing slash: 'a\b\' becomes '/a/b', while
    /// empty input, '.' and '/' become '/'.
    /// </summary>
    protected static string NormalizeFolderPath(string rawPath)
    {
        if (string.IsNullOrWhiteSpace(rawPath) || rawPath == "." || rawPath == "/")
            return "/";

        var normalized = rawPath.Replace('\\', '/').Trim();
        if (!normalized.StartsWith('/'))
            normalized = "/" + normalized;
        return normalized.TrimEnd('/');
    }

    /// <summary>
    /// Returns the folder of the asset's path, so 'DCIM/Camera/x.jpg' gives '/DCIM/Camera' and a
    /// file at the root gives '/'.
    /// </summary>
    protected static string GetAssetFolderPath(AssetMeta asset)
    {
        var dir = Path.GetDirectoryName(asset.RelativePath.Replace('/', Path.DirectorySeparatorChar));
        if (string.IsNullOrWhiteSpace(dir))
            return "/";
        return NormalizeFolderPath(dir.Replace(Path.DirectorySeparatorChar, '/'));
    }

    /// <summary>
    /// Finds the first path segment equal to anchor, case-insensitively, and returns up to three
    /// unescaped segments after it. For example, '/api/view/folder/a%20b/x' with anchor 'folder'
    /// gives ('a b', 'x', null). Without the anchor it returns three nulls.
    /// </summary>
    protected static (string folderPath, string ownerPath, string assetPath) GetRouteTail(HttpListenerRequest request, string anchor)
    {
        var segments = (request.Url?.AbsolutePath ?? string.Empty)
            .Split('/', StringSplitOptions.RemoveEmptyEntries);
        var idx = Array.FindIndex(segments, segment => segment.Equals(anchor, StringComparison.OrdinalIgnoreCase));
        if (idx < 0)
            return (null, null, null);
        return (
            idx + 1 < segments.Length ? Uri.UnescapeDataString(segments[idx + 1]) : null,
            idx + 2 < segments.Length ? Uri.UnescapeDataString(segments[idx + 2]) : null,
            idx + 3 < segments.Length ? Uri.UnescapeDataString(segments[idx + 3]) : null);
    }

    /// <summary>
    /// Suggests the largest file, and the newest on ties. First throws on an empty sequence, so
    /// callers pass a non-empty group.
    /// </summary>
    protected static string GetSuggestedDuplicateAssetId(IEnumerable<AssetMeta> assets) =>
        assets.OrderByDescending(asset => asset.FileSize)
            .ThenByDescending(asset => asset.FileCreatedAt)
            .Select(asset => asset.Id)
            .First();

    /// <summary>
    /// Assets with the same owner and checksum share a key, so sync treats them as one asset;
    /// assets without a checksum are keyed by id. A newline separates the parts.
    /// </summary>
    protected static string BuildSyncAssetStreamKey(AssetMeta asset)
    {
        if (!string.IsNullOrWhiteSpace(asset.Checksum))
        {
            return $"{asset.OwnerId}\n{asset.Checksum}";
        }

        return $"{asset.OwnerId}\n{asset.Id}";
    }

    /// <summary>
    /// Decides which asset represents a key: the larger file wins, then the later creation time,
    /// then the smaller id compared case-insensitively. Equal ids return false.
    /// </summary>
    protected static bool IsPreferredSyncAssetCandidate(AssetMeta candidate, AssetMeta current)
    {
        var sizeComparison = candidate.FileSize.CompareTo(current.FileSize);
        if (sizeComparison != 0)
        {
            return sizeComparison > 0;
        }

        var createdAtComparison = candidate.FileCreatedAt.CompareTo(current.FileCreatedAt);
        if (createdAtComparison != 0)
        {
            return createdAtComparison > 0;
        }

        return string.Compare(candidate.Id, current.Id, StringComparison.OrdinalIgnoreCase) < 0;
    }

    /// <summary>
    /// Groups visible assets by checksum, case-insensitively, and keeps groups of two or more that
    /// have not been dismissed. Groups are ordered by their newest asset, and assets within a group
    /// are newest first.
    /// </summary>
    protected async Task<List<(string groupId, List<AssetMeta> assets)>> GetDuplicateGroupsAsync(string username)
    {
        var visibleAssets = await GetVisibleAssetsAsync(username);
        return visibleAssets
            .Where(asset => !string.IsNullOrWhiteSpace(asset.Checksum))
            .GroupBy(asset => asset.Checksum, StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Count() > 1)
            .Select(group => (groupId: BuildDuplicateGroupId(group.Key), assets: group.OrderByDescending(asset => asset.FileCreatedAt).ToList()))
            .Where(group => !_state.DismissedDuplicateGroups.ContainsKey(group.groupId))
            .OrderByDescending(group => group.assets.Max(asset => asset.FileCreatedAt))
            .ToList();
    }

    /// <summary>
    /// Builds on-this-day memories. Assets from earlier years are grouped by year, month and day,
    /// and each group is placed on that month and day in the current year. Memories the user
    /// deleted are excluded. At most 200 are returned, ordered by memory date and then by year,
    /// latest first.
    /// </summary>
    protected async Task<List<ImmichCompatModels.MemoryView>> BuildMemoryViewsAsync(string username)
    {
        var now = DateTime.UtcNow;
        var visibleAssets = await GetVisibleAssetsAsync(username);
        return visibleAssets
            .Where(asset => asset.FileCreatedAt.Year < now.Year)
            .GroupBy(asset => new { asset.FileCreatedAt.Year, asset.FileCreatedAt.Month, asset.FileCreatedAt.Day })
            .Select(group =>
            {
                // Clamping the day keeps the date valid: day 29 of month 2 becomes day 28 when the
                // current year is not a leap year.
                var day = Math.Min(group.Key.Day, DateTime.DaysInMonth(now.Year, group.Key.Month));
                return new ImmichCompatModels.MemoryView
                {
                    Id = BuildMemoryId(group.Key.Year, group.Key.Month, group.Key.Day),
                    Year = group.Key.Year,
                    MemoryAtUtc = new DateTime(now.Year, group.Key.Month, day, 0, 0, 0, DateTimeKind.Utc),
                    Assets = group.OrderByDescending(asset => asset.FileCreatedAt).ToList()
                };
            })
            .Where(memory =>
            {
                var key = GetMemoryStateKey(username, memory.Id);
                return !_state.MemoryStates.TryGetValue(key, out var state) || state.DeletedAtUtc == null;
            })
            .OrderByDescending(memory => memory.MemoryAtUtc)
            .ThenByDescending(memory => memory.Year)
            .Take(200)
            .ToList();
    }

    /// <summary>
    /// Missing state means not saved, seen, hidden or deleted, and updatedAt falls back to
    /// memoryAt.
    /// </summary>
    protected object BuildMemoryDto(Models.User user, ImmichCompatModels.MemoryView memory)
    {
        var key = GetMemoryStateKey(user.Username, memory.Id);
        _state.MemoryStates.TryGetValue(key, out var state);
        var updatedAt = state?.UpdatedAtUtc ?? memory.MemoryAtUtc;
        return new Dictionary<string, object>
        {
            ["id"] = memory.Id,
            ["ownerId"] = UsernameToUuid(user.Username),
            ["assets"] = memory.Assets.Select(BuildAssetDto).ToList(),
            ["createdAt"] = ToIsoUtc(memory.MemoryAtUtc),
            ["updatedAt"] = ToIsoUtc(updatedAt),
            ["memoryAt"] = ToIsoUtc(memory.MemoryAtUtc),
            ["data"] = new Dictionary<string, object>
            {
                ["year"] = memory.Year
            },
            ["isSaved"] = state?.IsSaved ?? false,
            ["type"] = "on_this_day",
            ["deletedAt"] = state?.DeletedAtUtc is { } deletedAt ? ToIsoUtc(deletedAt) : null,
            ["hideAt"] = state?.HideAtUtc is { } hideAt ? ToIsoUtc(hideAt) : null,
            ["seenAt"] = state?.SeenAtUtc is { } seenAt ? ToIsoUtc(seenAt) : null,
            ["showAt"] = state?.ShowAtUtc is { } showAt ? ToIsoUtc(showAt) : null
        };
    }

    /// <summary>
    /// Separates four cases: absent (false, hasProperty false), explicit null (true, parsed null),
    /// a valid date string (true, value), and any other value (false, hasProperty true). Callers
    /// can therefore clear a field by sending null.
    /// </summary>
    protected static bool TryReadNullableIsoDateTime(JsonElement root, string propertyName, out bool hasProperty, out DateTime? parsed)
    {
        hasProperty = false;
        parsed = null;

        if (!root.TryGetProperty(propertyName, out var property))
        {
            return false;
        }

        hasProperty = true;
        if (property.ValueKind == JsonValueKind.Null)
        {
            return true;
        }

        if (property.ValueKind == JsonValueKind.String && TryParseIsoDateTime(property.GetString(), out var value))
        {
            parsed = value;
            return true;
        }

        return false;
    }

    /// <summary>
    /// The session id is a stable GUID derived from the token, so it matches across requests.
    /// Device fields stored on the session take priority. Otherwise the current request's client
    /// info fills them only for the caller's own session, and other sessions get Unknown, browser
    /// and null. updatedAt repeats createdAt.
    /// </summary>
    protected Dictionary<string, object> BuildSessionDto(HttpListenerRequest request, Models.User user, UserManager.SessionInfo session, string currentToken)
    {
        var (deviceOs, deviceType, appVersion) = ParseSessionClientInfo(request);
        var id = BuildStableUuid("session:" + session.Token);
        var pendingReset = _state.SessionPendingSyncReset.TryGetValue(id, out var isPending) && isPending;
        var isCurrent = string.Equals(session.Token, currentToken, StringComparison.Ordinal);

        return new Dictionary<string, object>
        {
            ["id"] = id,
            ["createdAt"] = ToIsoUtc(session.CreatedAt),
            ["updatedAt"] = ToIsoUtc(session.CreatedAt),
            ["expiresAt"] = ToIsoUtc(session.ExpiresAt),
            ["current"] = isCurrent,
            ["deviceOS"] = session.DeviceOS ?? (isCurrent ? deviceOs : "Unknown"),
            ["deviceType"] = session.DeviceType ?? (isCurrent ? deviceType : "browser"),
            ["appVersion"] = session.AppVersion ?? (isCurrent ? appVersion : null),
            ["isPendingSyncReset"] = pendingReset
        };
    }

    /// <summary>
    /// Data values are copied into a new case-insensitive object dictionary; readAt is null until
    /// the notification is read.
    /// </summary>
    protected static Dictionary<string, object> BuildNotificationDto(ImmichCompatModels.NotificationState notification)
    {
        return new Dictionary<string, object>
        {
            ["id"] = notification.Id,
            ["createdAt"] = ToIsoUtc(notification.CreatedAtUtc),
            ["data"] = notification.Data.ToDictionary(pair => pair.Key, pair => (object)pair.Value, StringComparer.OrdinalIgnoreCase),
            ["description"] = notification.Description,
            ["level"] = notification.Level,
            ["readAt"] = notification.ReadAtUtc is { } readAt ? ToIsoUtc(readAt) : null,
            ["title"] = notification.Title,
            ["type"] = notification.Type
        };
    }

    /// <summary>
    /// Known users get the full user DTO. Unknown names get a placeholder with a derived email and
    /// default settings.
    /// </summary>
    protected object BuildActivityUserDto(string username)
    {
        var user = _userManager.GetUser(username);
        if (user != null)
        {
            return BuildUserDto(user);
        }

        var email = username.Contains('@') ? username : username + "@localhost";
        return new Dictionary<string, object>
        {
            ["id"] = UsernameToUuid(username),
            ["name"] = username,
            ["email"] = email,
            ["profileImagePath"] = "",
            ["profileChangedAt"] = "2024-01-01T00:00:00.000Z",
            ["isAdmin"] = false,
            ["shouldChangePassword"] = false,
            ["deletedAt"] = null,
            ["createdAt"] = "2024-01-01T00:00:00.000Z",
            ["updatedAt"] = "2024-01-01T00:00:00.000Z",
            ["memoriesEnabled"] = true,
            ["avatarColor"] = "primary",
            ["license"] = null,
            ["oauthId"] = "",
            ["quotaSizeInBytes"] = null,
            ["quotaUsageInBytes"] = 0L,
            ["status"] = "active",
            ["storageLabel"] = null,
            ["pinCode"] = null
        };
    }

    /// <summary>
    /// comment is returned only for activities of type comment; other activity types carry null.
    /// </summary>
    protected object BuildActivityDto(ImmichCompatModels.ActivityState activity)
    {
        return new Dictionary<string, object>
        {
            ["assetId"] = activity.AssetId,
            ["comment"] = string.Equals(activity.Type, "comment", StringComparison.OrdinalIgnoreCase) ? activity.Comment : null,
            ["createdAt"] = ToIsoUtc(activity.CreatedAtUtc),
            ["id"] = activity.Id,
            ["type"] = activity.Type,
            ["user"] = BuildActivityUserDto(activity.Username)
        };
    }

    /// <summary>
    /// Counts jobs by status, case-insensitively. isActive is true when any job is active, and
    /// isPaused is reported as false.
    /// </summary>
    protected static Dictionary<string, object> BuildLegacyQueueResponse(IEnumerable<ImmichCompatModels.JobState> jobs)
    {
        var rows = jobs.ToList();
        return new Dictionary<string, object>
        {
            ["queueStatus"] = new Dictionary<string, object>
            {
                ["isActive"] = rows.Any(job => string.Equals(job.Status, "active", StringComparison.OrdinalIgnoreCase)),
                ["isPaused"] = false
            },
            ["jobCounts"] = new Dictionary<string, object>
            {
                ["active"] = rows.Count(job => string.Equals(job.Status, "active", StringComparison.OrdinalIgnoreCase)),
                ["completed"] = rows.Count(job => string.Equals(job.Status, "completed", StringComparison.OrdinalIgnoreCase)),
                ["delayed"] = rows.Count(job => string.Equals(job.Status, "delayed", StringComparison.OrdinalIgnoreCase)),
                ["failed"] = rows.Count(job => string.Equals(job.Status, "failed", StringComparison.OrdinalIgnoreCase)),
                ["paused"] = rows.Count(job => string.Equals(job.Status, "paused", StringComparison.OrdinalIgnoreCase)),
                ["waiting"] = rows.Count(job => string.Equals(job.Status, "waiting", StringComparison.OrdinalIgnoreCase))
            }
        };
    }

    /// <summary>
    /// Copies the user's jobs under the lock, then builds one entry for each legacy queue name.
    /// </summary>
    protected Dictionary<string, object> BuildLegacyQueuesResponse(string username)
    {
        List<ImmichCompatModels.JobState> rows;
        lock (_state.CompatStateLock)
        {
            rows = _state.JobStates.Values
                .Where(job => string.Equals(job.Username, username, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        foreach (var queueName in LegacyQueueNames)
        {
            response[queueName] = BuildLegacyQueueResponse(
                rows.Where(job => string.Equals(job.QueueName, queueName, StringComparison.OrdinalIgnoreCase)));
        }

        return response;
    }

    /// <summary>
    /// backup-database maps to backupDatabase; every other manual job name maps to backgroundTask.
    /// </summary>
    protected static string GetQueueNameForManualJob(string manualJobName)
    {
        return manualJobName.ToLowerInvariant() switch
        {
            "backup-database" => "backupDatabase",
            "memory-cleanup" => "backgroundTask",
            "memory-create" => "backgroundTask",
            "person-cleanup" => "backgroundTask",
            "tag-cleanup" => "backgroundTask",
            "user-cleanup" => "backgroundTask",
            _ => "backgroundTask"
        };
    }

    /// <summary>
    /// Starts from assetIds or ids. An albumId owned by the user replaces that list with the
    /// album's assets, while an album owned by someone else leaves the list as it was. Only
    /// existing, untrashed assets owned by the user are kept, de-duplicated and sorted by file
    /// name.
    /// </summary>
    protected async Task<List<AssetMeta>> ResolveDownloadAssetsAsync(Models.User user, JsonElement root)
    {
        var assetIds = ReadStringArray(root, "assetIds", "ids");
        if (TryReadString(root, out var albumId, "albumId") && !string.IsNullOrWhiteSpace(albumId))
        {
            var album = await _assetService.GetAlbumAsync(albumId);
            if (album != null && string.Equals(album.OwnerId, user.Username, StringComparison.OrdinalIgnoreCase))
            {
                assetIds = album.AssetIds.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            }
        }

        var assets = new List<AssetMeta>();
        foreach (var assetId in assetIds.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var asset = await _assetService.GetAssetMetaAsync(assetId);
            if (asset != null &&
                !asset.IsTrashed &&
                string.Equals(asset.OwnerId, user.Username, StringComparison.OrdinalIgnoreCase))
            {
                assets.Add(asset);
            }
        }

        return assets
            .OrderBy(asset => asset.OriginalFileName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Splits greedily and keeps order: a new chunk starts when the next asset would exceed the
    /// limit, so an oversized asset gets its own chunk. Each size counts at least 1 byte. With a
    /// limit of 100, sizes 60, 30, 20, 150, 10 give [60,30], [20], [150], [10]. A non-positive
    /// limit yields one chunk.
    /// </summary>
    protected static List<List<AssetMeta>> ChunkDownloadAssets(IReadOnlyList<AssetMeta> assets, long maxArchiveSizeBytes)
    {
        if (assets.Count == 0)
        {
            return [];
        }

        if (maxArchiveSizeBytes <= 0)
        {
            maxArchiveSizeBytes = long.MaxValue;
        }

        var chunks = new List<List<AssetMeta>>();
        var current = new List<AssetMeta>();
        long currentSize = 0;

        foreach (var asset in assets)
        {
            var assetSize = Math.Max(1L, asset.FileSize);
            if (current.Count > 0 && currentSize + assetSize > maxArchiveSizeBytes)
            {
                chunks.Add(current);
                current = [];
                currentSize = 0;
            }

            current.Add(asset);
            currentSize += assetSize;
        }

        if (current.Count > 0)
        {
            chunks.Add(current);
        }

        return chunks;
    }

    /// <summary>
    /// The first use keeps the original name; repeats get _2, _3 and so on before the extension, as
    /// in a.jpg, a_2.jpg, a_3.jpg. Assets without a name use their id.
    /// </summary>
    protected static string CreateArchiveEntryName(AssetMeta asset, HashSet<string> usedNames)
    {
        var baseName = string.IsNullOrWhiteSpace(asset.OriginalFileName)
            ? asset.Id
            : asset.OriginalFileName;

        if (usedNames.Add(baseName))
        {
            return baseName;
        }

        var stem = Path.GetFileNameWithoutExtension(baseName);
        var ext = Path.GetExtension(baseName);
        var counter = 2;
        while (true)
        {
            var candidate = $"{stem}_{counter}{ext}";
            if (usedNames.Add(candidate))
            {
                return candidate;
            }

            counter++;
        }
    }

    /// <summary>
    /// Skips assets whose file is gone. Encrypted assets are decrypted straight into the entry
    /// using the request's key, or else the owner's stored key. Plain files are copied as they are.
    /// Entries use the fastest compression level.
    /// </summary>
    protected async Task WriteAssetToArchiveAsync(
        ZipArchive archive,
        AssetMeta asset,
        string requestEncryptionKey,
        HashSet<string> usedNames)
    {
        var fullPath = ResolveAssetReadPath(asset.RelativePath);
        if (!File.Exists(fullPath))
        {
            return;
        }

        // The entry is created before the key check, so an encrypted asset without a key appears
        // in the archive as an empty file.
        var entry = archive.CreateEntry(CreateArchiveEntryName(asset, usedNames), CompressionLevel.Fastest);
        await using var entryStream = entry.Open();

        if (asset.IsEncrypted)
        {
            var encryptionKey = string.IsNullOrEmpty(requestEncryptionKey)
                ? _userManager.GetOwnerEncryptionKey(asset.OwnerId)
                : requestEncryptionKey;
            if (string.IsNullOrEmpty(encryptionKey))
            {
                return;
            }

            await using var encryptedStream = File.OpenRead(fullPath);
            await MobileAssetEncryption.DecryptStreamAsync(encryptedStream, entryStream, encryptionKey);
            return;
        }

        await using var sourceStream = File.OpenRead(fullPath);
        await sourceStream.CopyToAsync(entryStream);
    }

    /// <summary>
    /// Resolves stack members, skipping assets that are missing, trashed or owned by someone other
    /// than the stack owner, and returns null when none remain. The stored primary is kept if it is
    /// still live, else the first live asset is used.
    /// </summary>
    protected async Task<object> BuildStackDtoAsync(ImmichCompatModels.StackState stack)
    {
        var assets = new List<object>();
        var liveAssetIds = new List<string>();
        foreach (var assetId in stack.AssetIds.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var asset = await _assetService.GetAssetMetaAsync(assetId);
            if (asset == null || asset.IsTrashed)
            {
                continue;
            }

            if (!string.Equals(asset.OwnerId, stack.OwnerId, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            liveAssetIds.Add(asset.Id);
            assets.Add(BuildAssetDto(asset));
        }

        if (liveAssetIds.Count == 0)
        {
            return null;
        }

        var primary = liveAssetIds.Contains(stack.PrimaryAssetId, StringComparer.OrdinalIgnoreCase)
            ? stack.PrimaryAssetId
            : liveAssetIds[0];

        return new Dictionary<string, object>
        {
            ["id"] = stack.Id,
            ["assets"] = assets,
            ["primaryAssetId"] = primary
        };
    }

    /// <summary>
    /// True only when both coordinates are present.
    /// </summary>
    protected static bool HasLocation(AssetMeta asset)
    {
        return asset.Latitude != null && asset.Longitude != null;
    }

    /// <summary>
    /// Uses country|city when either is known, so ('Lyon', 'France') gives 'France|Lyon'. Otherwise
    /// coordinates rounded to four decimals form the key, and an asset without coordinates gives
    /// '|'.
    /// </summary>
    protected static string BuildPlaceKey(AssetMeta asset)
    {
        var city = asset.City?.Trim() ?? string.Empty;
        var country = asset.Country?.Trim() ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(city) || !string.IsNullOrWhiteSpace(country))
        {
            return country + "|" + city;
        }

        return $"{asset.Latitude:0.0000}|{asset.Longitude:0.0000}";
    }

    /// <summary>
    /// Returns city and country joined by a comma, else whichever one is present, else the
    /// coordinates with up to four decimals, such as '12.5, 3.25'. An asset with neither a place
    /// nor coordinates gives ', '.
    /// </summary>
    protected static string BuildPlaceDisplayName(AssetMeta asset)
    {
        if (!string.IsNullOrWhiteSpace(asset.City) && !string.IsNullOrWhiteSpace(asset.Country))
        {
            return $"{asset.City}, {asset.Country}";
        }

        if (!string.IsNullOrWhiteSpace(asset.City))
        {
            return asset.City;
        }

        if (!string.IsNullOrWhiteSpace(asset.Country))
        {
            return asset.Country;
        }

        return $"{asset.Latitude:0.####}, {asset.Longitude:0.####}";
    }
}
