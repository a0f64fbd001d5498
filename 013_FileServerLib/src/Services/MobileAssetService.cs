/*
 * Stores one JSON metadata file per mobile asset under a hidden ".mobile_assets" folder in the
 * primary root and in each span root the router reports. Each of those folders also holds an index
 * file listing all of its assets. Listing and checksum duplicate checks read these index files
 * into a resident asset list and a lazily built checksum-to-id dictionary. A folder's index is
 * rebuilt by scanning its per-asset files whenever the index is missing, unreadable or of another
 * format version. Saves and deletes change the per-asset files first, then the index, the checksum
 * dictionary and the resident list, and bump a generation counter that callers can compare. Shared
 * links, albums and partner relations are plain JSON files in the primary folder, and albums have
 * their own resident list and generation.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;


namespace FileServerLib.Services;

/// <summary>
/// Handles mobile photo backup metadata: checksum checks, asset listing, shared links, albums and partners.
/// </summary>
public class MobileAssetService
{
    /// <summary>
    /// Byte unit used to express the cache budgets below.
    /// </summary>
    private const long MiB = 1024L * 1024L;
    /// <summary>
    /// Per-folder index file name; IsReservedMetaJsonFile excludes it so an index rebuild never
    /// parses it as an asset.
    /// </summary>
    private const string AssetIndexFileName = "asset-index-v1.json";
    /// <summary>
    /// TryReadAssetIndexLockedAsync rejects an index document carrying any other version, and that
    /// rejection makes the caller rebuild the index from the per-asset files.
    /// </summary>
    private const int AssetIndexFormatVersion = 1;

    /// <summary>
    /// Caps on the asset metadata the service retains after an enumeration.
    /// Exceeding them simply skips the cache, it is not an error.
    /// </summary>
    private const int MaxRetainedAssetCacheEntries = 25000;
    /// <summary>
    /// Normal byte budget compared against the per-asset estimate in ShouldRetainAssetCache.
    /// </summary>
    private const long MaxRetainedAssetCacheBytes = 96L * MiB;
    /// <summary>
    /// Smaller budget used once available memory is at or below LowMemoryAvailableThresholdBytes.
    /// </summary>
    private const long MaxRetainedAssetCacheBytesLowMemory = 48L * MiB;
    /// <summary>
    /// 1536 MiB, i.e. 1.5 GiB of available memory marks the low-memory case.
    /// </summary>
    private const long LowMemoryAvailableThresholdBytes = 1536L * MiB;

    /// <summary>
    /// Base folder for relative paths when there is no router or the router cannot find the file.
    /// </summary>
    private readonly string _rootDirectory;
    /// <summary>
    /// Primary metadata folder; new metadata, shared links, albums and partners are written here.
    /// </summary>
    private readonly string _metaDirectory;
    /// <summary>
    /// Optional multi-disk router; when null, every path resolves under _rootDirectory.
    /// </summary>
    private readonly StorageRouter? _router;

    // In-memory cache of asset metadata to avoid re-reading every .json on every request.
    // Disposable only: every mutation updates the on-disk files first and then clears the cache,
    // so the authoritative copy always lives on disk. Readers work on a snapshot of the reference,
    // making clear-vs-build races safe without holding the lock during file IO.
    private volatile List<AssetMeta>? _assetCache;
    /// <summary>
    /// Lets only one caller at a time rebuild _assetCache; fast-path readers that find a resident
    /// list never wait on it.
    /// </summary>
    private readonly SemaphoreSlim _cacheLock = new(1, 1);

    // Monotonically increasing generation counter; bumped on every InvalidateCache() call.
    // Compare with a previously seen value to know whether the asset set changed.
    private volatile int _cacheGeneration;

    /// <summary>Current asset-cache generation. Increments whenever the asset set is mutated.</summary>
    public int CacheGeneration => _cacheGeneration;

    /// <summary>
    /// O(1) checksum duplicate check using a pre-built in-memory index (checksum → assetId).
    /// Built lazily on first call; updated only by save/delete paths.
    /// </summary>
    private ConcurrentDictionary<string, string>? _checksumIndex;
    /// <summary>
    /// Guards the one-time build of _checksumIndex so concurrent first callers do not each scan
    /// every index.
    /// </summary>
    private readonly SemaphoreSlim _checksumIndexLock = new(1, 1);

    /// <summary>
    /// Drops both resident lists without touching any generation or the checksum dictionary; the
    /// next read rebuilds them from the index files on disk.
    /// </summary>
    private void ClearResidentCache()
    {
        _assetCache = null;
        _albumCache = null;
    }

    /// <summary>Add a single asset to the checksum index without forcing a full rebuild.</summary>
    private void UpdateChecksumIndex(AssetMeta meta)
    {
        var idx = _checksumIndex; // snapshot — avoid torn read if cache invalidated mid-call
        // While the dictionary is unbuilt there is nothing to patch; the lazy build will read this
        // asset from the index files, which were updated before this call.
        if (idx == null || string.IsNullOrWhiteSpace(meta.Checksum)) return;
        // Plain assignment, so a later asset with the same checksum takes over the mapping,
        // whereas the lazy build keeps the first asset it meets.
        idx[meta.Checksum] = meta.Id;
    }

    /// <summary>Remove a single asset from the checksum index.</summary>
    private void RemoveChecksumIndexEntry(AssetMeta meta)
    {
        var idx = _checksumIndex;
        if (idx == null || string.IsNullOrWhiteSpace(meta.Checksum)) return;
        // Removes the entry keyed by this asset's checksum.
        idx.TryRemove(meta.Checksum, out _);
    }

    /// <summary>Clear resident asset data and bump the cache generation so any sort
    /// cache keyed on the generation is invalidated. Leaves the checksum index intact.</summary>
    private void InvalidateCache()
    {
        // The increment comes before the clear: a GetCachedAssetsAsync build that stores its list
        // after the clear still sees a changed generation and drops it, and one that stored
        // earlier is cleared here.
        Interlocked.Increment(ref _cacheGeneration);
        ClearResidentCache();
    }

    /// <summary>Release recoverable in-memory metadata caches after heavy operations.</summary>
    public void TrimMemoryCache() => ClearResidentCache();

    /// <summary>
    /// Bumped only when albums are saved or deleted.
    /// </summary>
    private volatile int _albumGeneration;
    /// <summary>
    /// Callers can keep this value and compare it later to notice album saves or deletes.
    /// </summary>
    public int AlbumGeneration => _albumGeneration;

    /// <summary>
    /// Bumped only when the partner relations are saved. Similar to
    /// <see cref="CacheGeneration"/> — callers can compare this value to notice a partnership change.
    /// </summary>
    private volatile int _partnersGeneration;
    /// <summary>
    /// Read by callers to detect a partner save since they last looked.
    /// </summary>
    public int PartnersGeneration => _partnersGeneration;

    /// <summary>Clear resident album metadata and bump the album generation. Asset cache is untouched.</summary>
    private void InvalidateAlbumGeneration()
    {
        // Same order as InvalidateCache: ListAlbumsAsync discards a list it built while this
        // increment happened.
        Interlocked.Increment(ref _albumGeneration);
        _albumCache = null;
    }

    /// <summary>Explicitly signal that partner relations changed.</summary>
    private void InvalidatePartnersGeneration() => Interlocked.Increment(ref _partnersGeneration);

    /// <summary>
    /// Creates the primary metadata folder and its files, shared_links and albums subfolders so
    /// later reads and writes can assume they exist.
    /// </summary>
    public MobileAssetService(string rootDirectory, StorageRouter? router = null)
    {
        _rootDirectory = rootDirectory;
        _router = router;
        _metaDirectory = Path.Combine(rootDirectory, ".mobile_assets");
        Directory.CreateDirectory(_metaDirectory);
        Directory.CreateDirectory(Path.Combine(_metaDirectory, "files"));
        Directory.CreateDirectory(Path.Combine(_metaDirectory, "shared_links"));
        Directory.CreateDirectory(Path.Combine(_metaDirectory, "albums"));
        // Marks the metadata folder Hidden and System unless it is already hidden; any failure to
        // read or set attributes is swallowed so construction does not depend on it.
        try
        {
            var di = new DirectoryInfo(_metaDirectory);
            if ((di.Attributes & FileAttributes.Hidden) == 0)
                di.Attributes |= FileAttributes.Hidden | FileAttributes.System;
        }
        catch { }
    }

    /// <summary>
    /// Resolve the storage path for a relative file path.
    /// Uses StorageRouter when available to find the file on whichever disk holds it.
    /// </summary>
    public string ResolveFilePath(string relativePath)
    {
        // The router gets the first try because the file may live on any disk it manages; when it
        // returns null the path is built under the primary root.
        if (_router != null)
        {
            var full = _router.ResolveExisting(relativePath);
            if (full != null) return full;
        }
        // Example: "/a/b.jpg" loses the leading slash, its slashes become the platform separator,
        // and it is joined to _rootDirectory.
        return Path.Combine(_rootDirectory, relativePath.TrimStart('/').Replace('/', Path.DirectorySeparatorChar));
    }

    /// <summary>
    /// Resolve the write path for a new file, using StorageRouter for disk selection.
    /// </summary>
    public string GetWriteFilePath(string relativePath)
    {
        if (_router != null)
        {
            // Only the directory part goes to the router, with a leading "/" added; if the path
            // has no directory part, the files folder is used instead.
            var dir = "/" + (Path.GetDirectoryName(relativePath)?.TrimStart('/') ?? ".mobile_assets/files");
            var writeDir = _router.ResolveWriteDirectory(dir);
            // The router chooses the disk folder, and only the file name is taken from
            // relativePath.
            return Path.Combine(writeDir, Path.GetFileName(relativePath));
        }
        var full = Path.Combine(_rootDirectory, relativePath.TrimStart('/').Replace('/', Path.DirectorySeparatorChar));
        // Without a router the parent folder is created here so the caller can write straight
        // away.
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        return full;
    }

    /// <summary>
    /// Order matters: the primary folder comes first, so FindMetaPath and GetCachedAssetsAsync
    /// prefer its copy of an asset. Span-root folders follow, skipping any path already listed,
    /// compared without case.
    /// </summary>
    private List<string> GetAssetMetaDirectories()
    {
        var dirs = new List<string> { _metaDirectory };
        if (_router != null)
        {
            // Add meta dirs from all other span roots
            foreach (var root in _router.SpanRoots)
            {
                var metaDir = Path.Combine(root, ".mobile_assets");
                if (!dirs.Contains(metaDir, StringComparer.OrdinalIgnoreCase))
                    dirs.Add(metaDir);
            }
        }

        return dirs;
    }

    /// <summary>
    /// Names in the metadata folder that are not asset records; the index rebuild skips them.
    /// </summary>
    private static bool IsReservedMetaJsonFile(string fileName)
    {
        return fileName.Equals(AssetIndexFileName, StringComparison.OrdinalIgnoreCase) ||
               fileName.Equals("partners.json", StringComparison.OrdinalIgnoreCase) ||
               fileName.Equals("sessions.json", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Minimum fields an asset record needs; records missing any of them are dropped from reads,
    /// index rebuilds and index writes.
    /// </summary>
    private static bool IsPlausibleAssetMeta(AssetMeta meta)
    {
        return !string.IsNullOrWhiteSpace(meta.Id) &&
               !string.IsNullOrWhiteSpace(meta.OwnerId) &&
               !string.IsNullOrWhiteSpace(meta.RelativePath) &&
               !string.IsNullOrWhiteSpace(meta.OriginalFileName);
    }

    /// <summary>
    /// Keeps plausible records, keeps only the first record per id (compared without case, so "x"
    /// and "X" collapse to the first one seen), and sorts newest FileCreatedAt first.
    /// </summary>
    private static List<AssetMeta> NormalizeAssetList(IEnumerable<AssetMeta> assets)
    {
        return assets
            .Where(IsPlausibleAssetMeta)
            .GroupBy(a => a.Id, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .OrderByDescending(a => a.FileCreatedAt)
            .ToList();
    }

    private static string GetAssetIndexPath(string metaDirectory)
    {
        return Path.Combine(metaDirectory, AssetIndexFileName);
    }

    /// <summary>
    /// Human label for the status view: "library" when no folder is set, "primary storage" for the
    /// primary folder, otherwise the name of the folder that contains ".mobile_assets".
    /// </summary>
    private string GetAssetIndexDirectoryLabel(string? metaDirectory)
    {
        if (string.IsNullOrWhiteSpace(metaDirectory))
            return "library";

        if (string.Equals(metaDirectory, _metaDirectory, StringComparison.OrdinalIgnoreCase))
            return "primary storage";

        // Trailing separators are trimmed first so GetDirectoryName returns the real parent; for
        // ".../Photos/.mobile_assets/" the label becomes "Photos".
        var parentDir = Path.GetDirectoryName(metaDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        if (string.IsNullOrWhiteSpace(parentDir))
            return metaDirectory;

        var diskName = Path.GetFileName(parentDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        return string.IsNullOrWhiteSpace(diskName) ? parentDir : diskName;
    }

    /// <summary>
    /// Resets every status field under the status lock so GetAssetIndexStatus never sees a mix of
    /// the previous and the new build.
    /// </summary>
    private void StartAssetIndexBuild(string metaDirectory, int totalFiles)
    {
        lock (_assetIndexStatusLock)
        {
            _assetIndexBuildState.Active = true;
            _assetIndexBuildState.MetaDirectory = metaDirectory;
            _assetIndexBuildState.CurrentFile = null;
            _assetIndexBuildState.Phase = "Scanning metadata";
            _assetIndexBuildState.Error = null;
            _assetIndexBuildState.ProcessedFiles = 0;
            _assetIndexBuildState.TotalFiles = Math.Max(0, totalFiles);
            _assetIndexBuildState.IndexedAssets = 0;
            _assetIndexBuildState.StartedAtUtc = DateTime.UtcNow;
            _assetIndexBuildState.CompletedAtUtc = null;
        }
    }

    /// <summary>
    /// Called twice per file by the rebuild loop; negative counts are clamped to zero.
    /// </summary>
    private void ReportAssetIndexBuildProgress(string phase, string? currentFile, int processedFiles, int indexedAssets)
    {
        lock (_assetIndexStatusLock)
        {
            _assetIndexBuildState.Phase = phase;
            _assetIndexBuildState.CurrentFile = currentFile;
            _assetIndexBuildState.ProcessedFiles = Math.Max(0, processedFiles);
            _assetIndexBuildState.IndexedAssets = Math.Max(0, indexedAssets);
        }
    }

    /// <summary>
    /// Marks the build finished as "Ready" or "Failed"; when the total is known, processed is set
    /// to it so the percentage reads 100 even after a failure.
    /// </summary>
    private void FinishAssetIndexBuild(int indexedAssets, string? error = null)
    {
        lock (_assetIndexStatusLock)
        {
            _assetIndexBuildState.Active = false;
            _assetIndexBuildState.Phase = error == null ? "Ready" : "Failed";
            _assetIndexBuildState.CurrentFile = null;
            _assetIndexBuildState.Error = error;
            _assetIndexBuildState.IndexedAssets = Math.Max(0, indexedAssets);
            if (_assetIndexBuildState.TotalFiles > 0)
                _assetIndexBuildState.ProcessedFiles = _assetIndexBuildState.TotalFiles;
            _assetIndexBuildState.CompletedAtUtc = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Returns a snapshot taken under the status lock as an anonymous object whose property names
    /// are the serialized field names.
    /// </summary>
    public object GetAssetIndexStatus()
    {
        lock (_assetIndexStatusLock)
        {
            var total = Math.Max(0, _assetIndexBuildState.TotalFiles);
            // When the total is zero the clamp range is 0..0, so processed is reported as 0.
            var processed = Math.Clamp(_assetIndexBuildState.ProcessedFiles, 0, total == 0 ? 0 : total);
            // With no total, percent is 0 during a build and 100 otherwise; with 3 of 8 files
            // processed, 3*100/8 = 37.5 rounds to 38.
            var percent = total == 0
                ? (_assetIndexBuildState.Active ? 0 : 100)
                : (int)Math.Round(processed * 100.0 / total);

            return new
            {
                active = _assetIndexBuildState.Active,
                phase = _assetIndexBuildState.Phase,
                library = _assetIndexBuildState.MetaDirectory,
                name = GetAssetIndexDirectoryLabel(_assetIndexBuildState.MetaDirectory),
                currentFile = _assetIndexBuildState.CurrentFile,
                processed,
                total,
                indexed = _assetIndexBuildState.IndexedAssets,
                percent,
                startedAtUtc = _assetIndexBuildState.StartedAtUtc,
                completedAtUtc = _assetIndexBuildState.CompletedAtUtc,
                error = _assetIndexBuildState.Error
            };
        }
    }

    /// <summary>
    /// Any read or parse error, a null result or an implausible record yields null, so a scan
    /// simply skips that file.
    /// </summary>
    private async Task<AssetMeta?> TryReadAssetMetaAsync(string path)
    {
        try
        {
            var json = await File.ReadAllTextAsync(path);
            var meta = JsonSerializer.Deserialize<AssetMeta>(json, _jsonOptions);
            return meta != null && IsPlausibleAssetMeta(meta) ? meta : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The "Locked" suffix means the caller must hold _assetIndexLock. A null result, returned for
    /// a missing file, bad JSON or a version mismatch, is the signal to rebuild.
    /// </summary>
    private async Task<List<AssetMeta>?> TryReadAssetIndexLockedAsync(string metaDirectory)
    {
        var indexPath = GetAssetIndexPath(metaDirectory);
        if (!File.Exists(indexPath))
            return null;

        try
        {
            var json = await File.ReadAllTextAsync(indexPath);
            var document = JsonSerializer.Deserialize<AssetIndexDocument>(json, _jsonOptions);
            if (document == null || document.Version != AssetIndexFormatVersion)
                return null;

            return NormalizeAssetList(document.Assets);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The full JSON goes to a temporary file first and is then moved over the index, so the index
    /// file is only replaced once all of it is written. Assets are normalized again, so duplicates
    /// and implausible records never reach disk.
    /// </summary>
    private async Task WriteAssetIndexLockedAsync(string metaDirectory, IEnumerable<AssetMeta> assets)
    {
        Directory.CreateDirectory(metaDirectory);

        var indexPath = GetAssetIndexPath(metaDirectory);
        // A GUID suffix keeps temporary names distinct, so two writes never share a temp file.
        var tempPath = $"{indexPath}.{Guid.NewGuid():N}.tmp";
        var document = new AssetIndexDocument
        {
            UpdatedAtUtc = DateTime.UtcNow,
            Assets = NormalizeAssetList(assets)
        };

        try
        {
            await File.WriteAllTextAsync(tempPath, JsonSerializer.Serialize(document, _jsonOptions));
            File.Move(tempPath, indexPath, overwrite: true);
        }
        finally
        {
            // If the move did not happen, the leftover temp file is removed; after a successful
            // move the temp path no longer exists.
            try
            {
                if (File.Exists(tempPath))
                    File.Delete(tempPath);
            }
            catch { }
        }
    }

    /// <summary>
    /// Scans only top-level .json files of the metadata folder, so files in the subfolders are not
    /// read. Progress goes into the shared status, the result is written as the new index and
    /// returned, and failures are recorded before being rethrown.
    /// </summary>
    private async Task<List<AssetMeta>> RebuildAssetIndexLockedAsync(string metaDirectory)
    {
        Directory.CreateDirectory(metaDirectory);

        var files = Directory.EnumerateFiles(metaDirectory, "*.json", SearchOption.TopDirectoryOnly)
            .Where(file => !IsReservedMetaJsonFile(Path.GetFileName(file)))
            .ToList();

        StartAssetIndexBuild(metaDirectory, files.Count);
        var assets = new List<AssetMeta>();
        try
        {
            for (var i = 0; i < files.Count; i++)
            {
                var file = files[i];
                // Reported before reading so CurrentFile names the file in progress; the second
                // report counts it as done.
                ReportAssetIndexBuildProgress(
                    phase: "Scanning metadata",
                    currentFile: Path.GetFileName(file),
                    processedFiles: i,
                    indexedAssets: assets.Count);

                if (await TryReadAssetMetaAsync(file) is { } meta)
                    assets.Add(meta);

                ReportAssetIndexBuildProgress(
                    phase: "Scanning metadata",
                    currentFile: Path.GetFileName(file),
                    processedFiles: i + 1,
                    indexedAssets: assets.Count);
            }

            // Normalizing here drops duplicate ids among per-asset files before the index is
            // written.
            var normalized = NormalizeAssetList(assets);
            ReportAssetIndexBuildProgress("Writing asset index", AssetIndexFileName, files.Count, normalized.Count);
            await WriteAssetIndexLockedAsync(metaDirectory, normalized);
            FinishAssetIndexBuild(normalized.Count);
            return normalized;
        }
        catch (Exception ex)
        {
            // The error message and the count gathered so far go to the status; the exception
            // still reaches the caller.
            FinishAssetIndexBuild(assets.Count, ex.Message);
            throw;
        }
    }

    /// <summary>
    /// One lock serializes every index read, rebuild and write across all metadata folders.
    /// </summary>
    private async Task<List<AssetMeta>> LoadIndexedAssetsAsync(string metaDirectory)
    {
        await _assetIndexLock.WaitAsync();
        try
        {
            // A missing or rejected index is rebuilt while the same lock is still held, so only
            // one rebuild runs.
            var loaded = await TryReadAssetIndexLockedAsync(metaDirectory)
                ?? await RebuildAssetIndexLockedAsync(metaDirectory);
            return loaded;
        }
        finally
        {
            _assetIndexLock.Release();
        }
    }

    /// <summary>
    /// Read-modify-write of one folder's index: drop any entry with the same id, ignoring case,
    /// then append the new record.
    /// </summary>
    private async Task TryUpsertAssetIndexEntryAsync(string metaDirectory, AssetMeta meta)
    {
        try
        {
            await _assetIndexLock.WaitAsync();
            try
            {
                // When the index had to be rebuilt it already contains this asset, because the
                // per-asset file was written first; the filter below keeps it from appearing
                // twice.
                var existing = await TryReadAssetIndexLockedAsync(metaDirectory)
                    ?? await RebuildAssetIndexLockedAsync(metaDirectory);

                var updated = existing
                    .Where(existing => !existing.Id.Equals(meta.Id, StringComparison.OrdinalIgnoreCase))
                    .Append(meta);

                await WriteAssetIndexLockedAsync(metaDirectory, updated);
            }
            finally
            {
                _assetIndexLock.Release();
            }
        }
        catch (Exception ex)
        {
            // On any failure the index file is deleted so the next load rebuilds it from the
            // per-asset files; the error is logged and not rethrown, so the save itself still
            // succeeds.
            try { File.Delete(GetAssetIndexPath(metaDirectory)); } catch { }
            OnLog($"[MobileAssets] Failed to update asset index '{metaDirectory}': {ex.Message}");
        }
    }

    /// <summary>
    /// Same read-filter-write pattern as TryUpsertAssetIndexEntryAsync, without appending, and the
    /// same delete-and-log handling on failure.
    /// </summary>
    private async Task TryRemoveAssetIndexEntryAsync(string metaDirectory, string assetId)
    {
        try
        {
            await _assetIndexLock.WaitAsync();
            try
            {
                var existing = await TryReadAssetIndexLockedAsync(metaDirectory)
                    ?? await RebuildAssetIndexLockedAsync(metaDirectory);

                var updated = existing
                    .Where(existing => !existing.Id.Equals(assetId, StringComparison.OrdinalIgnoreCase));

                await WriteAssetIndexLockedAsync(metaDirectory, updated);
            }
            finally
            {
                _assetIndexLock.Release();
            }
        }
        catch (Exception ex)
        {
            try { File.Delete(GetAssetIndexPath(metaDirectory)); } catch { }
            OnLog($"[MobileAssets] Failed to remove asset '{assetId}' from index '{metaDirectory}': {ex.Message}");
        }
    }

    /// <summary>
    /// Looks for "&lt;id&gt;.json" in each metadata folder in GetAssetMetaDirectories order; the
    /// first entry is therefore the primary folder's copy when one exists there.
    /// </summary>
    private List<string> FindAllMetaPaths(string id)
    {
        var candidates = new List<string>();
        foreach (var metaDir in GetAssetMetaDirectories())
        {
            var path = Path.Combine(metaDir, id + ".json");
            if (File.Exists(path) && !candidates.Contains(path, StringComparer.OrdinalIgnoreCase))
                candidates.Add(path);
        }
        return candidates;
    }

    /// <summary>
    /// Deletes every metadata copy of the asset except keepPath and drops the id from the index of
    /// each folder it was found in.
    /// </summary>
    private async Task RemoveShadowMetaCopiesAsync(string id, string keepPath)
    {
        foreach (var path in FindAllMetaPaths(id))
        {
            if (string.Equals(path, keepPath, StringComparison.OrdinalIgnoreCase))
                continue;

            // A failed delete is ignored, but the index entry is still removed below.
            try { File.Delete(path); } catch { }

            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
                await TryRemoveAssetIndexEntryAsync(dir, id);
        }
    }

    /// <summary>
    /// Writes the record to the primary metadata folder. Then, in order: update that folder's
    /// index, remove copies in other folders, patch the checksum dictionary and clear the resident
    /// list. Disk comes first so a rebuild triggered by the cache clear reads the new state.
    /// </summary>
    public async Task SaveAssetMetaAsync(AssetMeta meta)
    {
        var actualPath = GetMetaPath(meta.Id);

        try
        {
            var json = JsonSerializer.Serialize(meta, _jsonOptions);
            await File.WriteAllTextAsync(actualPath, json);
        }
        catch (IOException)
        {
            // Place metadata alongside the actual media file on the disk that holds it.
            string? fallbackPath = null;
            // Fallback on IOException only: find the root that holds the media file and write the
            // metadata into that root's ".mobile_assets" folder. Other exception types are not
            // caught and propagate.
            if (_router != null && !string.IsNullOrEmpty(meta.RelativePath))
            {
                var actualMediaPath = _router.ResolveExisting(meta.RelativePath);
                if (actualMediaPath != null)
                {
                    foreach (var root in _router.AllRoots)
                    {
                        // The separator is appended so that a root "D:\Pics" does not match a file
                        // under "D:\Pics2"; the exact root path is also accepted.
                        if (actualMediaPath.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(actualMediaPath, root, StringComparison.OrdinalIgnoreCase))
                        {
                            var fallbackMetaDir = Path.Combine(root, ".mobile_assets");
                            Directory.CreateDirectory(fallbackMetaDir);
                            fallbackPath = Path.Combine(fallbackMetaDir, meta.Id + ".json");
                            break;
                        }
                    }
                }
            }

            if (fallbackPath != null)
            {
                actualPath = fallbackPath;
                var json = JsonSerializer.Serialize(meta, _jsonOptions);
                await File.WriteAllTextAsync(actualPath, json);
            }
            else
            {
                // With no fallback root the original IOException is rethrown, and the index and
                // caches are left unchanged.
                throw;
            }
        }

        // The index of the folder that actually received the file is the one updated, primary or
        // fallback.
        var actualMetaDir = Path.GetDirectoryName(actualPath);
        if (!string.IsNullOrEmpty(actualMetaDir))
            await TryUpsertAssetIndexEntryAsync(actualMetaDir, meta);

        // Only one canonical metadata copy should exist for an asset. Remove the stale
        // shadow copies so later reads cannot accidentally alternate between two metadata files.
        await RemoveShadowMetaCopiesAsync(meta.Id, actualPath);

        UpdateChecksumIndex(meta); // cheap single-entry update, avoids full rebuild
        InvalidateCache();
    }

    /// <summary>
    /// Reads the first copy FindMetaPath finds; returns null when no copy exists or the file is
    /// unreadable or implausible.
    /// </summary>
    public async Task<AssetMeta?> GetAssetMetaAsync(string id)
    {
        var path = FindMetaPath(id);
        if (!File.Exists(path)) return null;

        return await TryReadAssetMetaAsync(path);
    }

    /// <summary>
    /// Without userId every asset is returned; otherwise OwnerId must match exactly,
    /// case-sensitive.
    /// </summary>
    public async Task<List<AssetMeta>> ListAssetsAsync(string? userId = null)
    {
        var assets = await GetCachedAssetsAsync();
        if (userId == null) return assets;
        return assets.Where(a => a.OwnerId == userId).ToList();
    }

    /// <summary>
    /// Returns the resident list when present; otherwise loads every folder's index under
    /// _cacheLock, merges them by id and decides whether to keep the result resident.
    /// </summary>
    private async Task<List<AssetMeta>> GetCachedAssetsAsync()
    {
        // Fast path: snapshot reference read is atomic on all modern runtimes.
        var cached = _assetCache;
        if (cached != null) return cached;

        await _cacheLock.WaitAsync();
        try
        {
            // Double-check: another waiter may have finished while we waited on the lock.
            if (_assetCache is { } resident) return resident;
            // Captured before loading so a mutation during the load can be detected afterwards.
            var generation = _cacheGeneration;

            // Load the asset index of every storage root, de-duplicating assets by id.
            var assets = new List<AssetMeta>();
            var seenAssetIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var metaDir in GetAssetMetaDirectories())
            {
                if (!Directory.Exists(metaDir)) continue;
                var loaded = await LoadIndexedAssetsAsync(metaDir);
                foreach (var meta in loaded)
                {
                    // The first folder that lists an id wins, which with the folder order means
                    // the primary folder's record.
                    if (seenAssetIds.Add(meta.Id))
                        assets.Add(meta);
                }
            }
            var normalized = NormalizeAssetList(assets);
            // The list is kept only if the memory check allows it and no InvalidateCache ran
            // during the load; the caller receives the list either way.
            _assetCache = ShouldRetainAssetCache(normalized.Count) ? normalized : null;
            if (generation != _cacheGeneration)
                _assetCache = null;
            return normalized;
        }
        finally
        {
            _cacheLock.Release();
        }
    }

    /// <summary>
    /// Decide whether to keep the full asset-metadata list in memory. The cap is relative to
    /// available memory, so a large library is read from the index files again instead of cached.
    ///
    /// Entry-count cap is a fast reject for large libraries.
    /// </summary>
    private static bool ShouldRetainAssetCache(int assetCount)
    {
        // An empty library is kept resident. Each asset is estimated at 2048 bytes, with an 8 MiB
        // floor. Example: 25000 assets give 51,200,000 bytes, about 48.8 MiB, which is kept under
        // the 96 MiB budget but not under the 48 MiB low-memory budget.
        if (assetCount <= 0) return true;
        if (assetCount > MaxRetainedAssetCacheEntries) return false;

        // Intentionally pessimistic per-asset estimate so the guard errs on the side of not caching.
        var approxBytes = Math.Max(8L * MiB, (long)assetCount * 2048L);
        // TotalAvailableMemoryBytes is preferred; when it reports 0, the GC high-memory-load
        // threshold is used instead.
        var mem = GC.GetGCMemoryInfo();
        var availableBytes = mem.TotalAvailableMemoryBytes > 0
            ? mem.TotalAvailableMemoryBytes
            : mem.HighMemoryLoadThresholdBytes;

        // With 1 GiB available, the low-memory budget of 48 MiB applies, and 1024/12 is about 85
        // MiB, so the slice rule below leaves the cap at 48 MiB.
        var cap = availableBytes > 0 && availableBytes <= LowMemoryAvailableThresholdBytes
            ? MaxRetainedAssetCacheBytesLowMemory
            : MaxRetainedAssetCacheBytes;
        if (availableBytes > 0)
        {
            // Never use more than a small slice of what the box currently has free.
            cap = Math.Min(cap, Math.Max(24L * MiB, availableBytes / 12));
        }

        return approxBytes <= cap;
    }

    /// <summary>Check which checksums already exist on this server.</summary>
    public async Task<Dictionary<string, string>> CheckExistingAsync(List<string> checksums)
    {
        // Deduplicate the requested checksums; return early when none are valid.
        var requestedChecksums = new HashSet<string>(
            checksums.Where(c => !string.IsNullOrWhiteSpace(c)),
            StringComparer.Ordinal);
        // Blank entries are dropped and repeats collapse. With nothing left, an empty result is
        // returned without building the checksum dictionary.
        if (requestedChecksums.Count == 0)
            return new Dictionary<string, string>(StringComparer.Ordinal);

        // The result maps each checksum found to its asset id; unknown checksums are simply
        // absent, and matching is exact (ordinal), as the checksums are base64 text.
        var checksumIndex = await GetChecksumIndexAsync();

        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var checksum in requestedChecksums)
        {
            if (checksumIndex.TryGetValue(checksum, out var assetId))
                result[checksum] = assetId;
        }
        return result;
    }

    /// <summary>Like <see cref="CheckExistingAsync(List{string})"/>, limited to assets of one owner.</summary>
    public async Task<Dictionary<string, string>> CheckExistingAsync(List<string> checksums, string ownerId)
    {
        // Each match is confirmed by reading the asset's metadata. Matches whose file is gone or
        // whose owner differs, compared without case, are dropped.
        var found = await CheckExistingAsync(checksums);
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (checksum, assetId) in found)
        {
            var meta = await GetAssetMetaAsync(assetId);
            if (meta != null && string.Equals(meta.OwnerId, ownerId, StringComparison.OrdinalIgnoreCase))
                result[checksum] = assetId;
        }
        return result;
    }

    /// <summary>
    /// Lazily build the checksum → assetId index. Save/delete paths update it via
    /// UpdateChecksumIndex / RemoveChecksumIndexEntry instead of forcing a full rebuild.
    /// </summary>
    private async Task<ConcurrentDictionary<string, string>> GetChecksumIndexAsync()
    {
        // Fast path without the lock once the dictionary has been published.
        var existing = _checksumIndex;
        if (existing != null) return existing;

        await _checksumIndexLock.WaitAsync();
        try
        {
            // Double-check after acquiring lock.
            if (_checksumIndex is { } again) return again;

            // Built from the same index files as the asset list; TryAdd keeps the first asset per
            // checksum in folder order.
            var checksumIndex = new ConcurrentDictionary<string, string>(StringComparer.Ordinal);
            foreach (var metaDir in GetAssetMetaDirectories())
            {
                if (!Directory.Exists(metaDir)) continue;
                var loaded = await LoadIndexedAssetsAsync(metaDir);
                foreach (var meta in loaded)
                {
                    if (!string.IsNullOrWhiteSpace(meta.Checksum))
                        checksumIndex.TryAdd(meta.Checksum, meta.Id);
                }
            }
            // Published only after the full scan, so readers never see a half-built dictionary.
            _checksumIndex = checksumIndex;
            return checksumIndex;
        }
        finally
        {
            _checksumIndexLock.Release();
        }
    }

    /// <summary>
    /// Returns false without touching any file when no metadata exists. Otherwise it deletes, in
    /// order, the media file, every metadata copy, each folder's index entry, the checksum entry
    /// and the resident list.
    /// </summary>
    public async Task<bool> DeleteAssetAsync(string id)
    {
        var meta = await GetAssetMetaAsync(id);
        if (meta == null) return false;

        var filePath = ResolveFilePath(meta.RelativePath);
        if (File.Exists(filePath))
        {
            var removedBytes = new FileInfo(filePath).Length;
            File.Delete(filePath);
            // The quota is told the freed size, using the path with exactly one leading slash; it
            // is skipped when no QuotaService is set.
            Quota?.RecordRemoved("/" + meta.RelativePath.TrimStart('/'), removedBytes);
        }

        var metaPaths = FindAllMetaPaths(id);

        foreach (var path in metaPaths)
        {
            if (File.Exists(path))
                File.Delete(path);
        }

        // Distinct folders, so each index file is rewritten only once even if paths repeat.
        foreach (var metaDir in metaPaths.Select(Path.GetDirectoryName).Where(dir => !string.IsNullOrEmpty(dir)).Distinct(StringComparer.OrdinalIgnoreCase)!)
            await TryRemoveAssetIndexEntryAsync(metaDir!, id);

        RemoveChecksumIndexEntry(meta);
        InvalidateCache();
        return true;
    }

    /// <summary>
    /// SHA-1 over the stream from its current position to the end; the 20-byte hash becomes a
    /// 28-character base64 string.
    /// </summary>
    public static async Task<string> ComputeChecksumAsync(Stream stream)
    {
        using var sha1 = SHA1.Create();
        var hash = await sha1.ComputeHashAsync(stream);
        return Convert.ToBase64String(hash);
    }

    public static async Task<string> ComputeFileChecksumAsync(string filePath)
    {
        // Opened read-only and disposed after hashing.
        await using var stream = File.OpenRead(filePath);
        return await ComputeChecksumAsync(stream);
    }

    /// <summary>
    /// Only the file name is sanitized; year and two-digit month folders come from takenAt, so a
    /// photo taken in March goes under ".../&lt;year&gt;/03/".
    /// </summary>
    public static string BuildRelativePath(string userId, DateTime takenAt, string originalFileName)
    {
        var safeName = SanitizeFileName(originalFileName);
        return $".mobile_assets/files/{userId}/{takenAt:yyyy}/{takenAt:MM}/{safeName}";
    }

    /// <summary>
    /// Always the primary folder; used for first writes and as the fallback in FindMetaPath.
    /// </summary>
    private string GetMetaPath(string id) => Path.Combine(_metaDirectory, id + ".json");

    /// <summary>
    /// Find the canonical metadata file, checking all storage locations.
    /// </summary>
    private string FindMetaPath(string id)
    {
        // Check primary location first
        var candidates = FindAllMetaPaths(id);
        // The first hit follows folder order, primary folder first.
        if (candidates.Count > 0) return candidates[0];
        // No copy exists anywhere, so the primary path is returned; GetAssetMetaAsync then finds
        // no file and returns null.
        return GetMetaPath(id); // fallback for new writes
    }

    /// <summary>Mobile uploads count against the owner's storage quota.</summary>
    public QuotaService? Quota { get; set; }

    /// <summary>
    /// The extension of a file name reduced to a safe form for temp files: a dot and up to ten
    /// lowercase letters or digits, or "" when the name has none.
    /// </summary>
    public static string SafeExtension(string? fileName)
    {
        // Example: "photo.JPEG" gives ".jpeg", "a.t@r" keeps only letters and digits and gives
        // ".tr", a name without an extension gives "", and a 12-letter extension is cut to 10.
        var ext = Path.GetExtension(fileName ?? string.Empty);
        if (string.IsNullOrEmpty(ext)) return string.Empty;
        var clean = new string(ext.Skip(1).Where(char.IsAsciiLetterOrDigit).Take(10).ToArray()).ToLowerInvariant();
        return clean.Length == 0 ? string.Empty : "." + clean;
    }

    /// <summary>
    /// Replaces each character the platform forbids in file names with '_'; the set differs by
    /// platform, for example ':' on Windows.
    /// </summary>
    internal static string SanitizeFileName(string name)
    {
        foreach (var c in Path.GetInvalidFileNameChars())
            name = name.Replace(c, '_');
        return name;
    }

    /// <summary>
    /// Raises LogMessage only when there is a subscriber; used by the index update paths to report
    /// failures they swallow.
    /// </summary>
    private void OnLog(string msg) => LogMessage?.Invoke(this, msg);

    public event EventHandler<string>? LogMessage;

    /// <summary>
    /// Shared by every read and write here, so stored property names are camelCase and null
    /// properties are left out of the files.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// On-disk shape of the per-folder index; a new document carries the current format version
    /// unless JSON overrides it.
    /// </summary>
    private sealed class AssetIndexDocument
    {
        public int Version { get; init; } = AssetIndexFormatVersion;
        public DateTime UpdatedAtUtc { get; init; } = DateTime.UtcNow;
        public List<AssetMeta> Assets { get; init; } = new();
    }

    /// <summary>
    /// Mutable build status, read and written only under _assetIndexStatusLock.
    /// </summary>
    private sealed class AssetIndexBuildState
    {
        public bool Active { get; set; }
        public string? MetaDirectory { get; set; }
        public string? CurrentFile { get; set; }
        public string? Phase { get; set; }
        public string? Error { get; set; }

        public int ProcessedFiles { get; set; }
        public int TotalFiles { get; set; }
        public int IndexedAssets { get; set; }

        public DateTime? StartedAtUtc { get; set; }
        public DateTime? CompletedAtUtc { get; set; }
    }

    /// <summary>
    /// A single semaphore covers the index files of all folders, not one per folder.
    /// </summary>
    private readonly SemaphoreSlim _assetIndexLock = new(1, 1);
    /// <summary>
    /// Plain monitor lock for the build status; it is only held for short in-memory updates.
    /// </summary>
    private readonly object _assetIndexStatusLock = new();
    private readonly AssetIndexBuildState _assetIndexBuildState = new();
    #region Shared Links

    /// <summary>
    /// Shared links live only in the primary metadata folder, one "&lt;id&gt;.json" each.
    /// </summary>
    private string SharedLinksDir => Path.Combine(_metaDirectory, "shared_links");

    private string GetSharedLinkPath(string id) => Path.Combine(SharedLinksDir, id + ".json");

    /// <summary>
    /// Returns null for a missing file or for JSON that fails to parse.
    /// </summary>
    public async Task<SharedLinkMeta?> GetSharedLinkAsync(string id)
    {
        var path = GetSharedLinkPath(id);
        if (!File.Exists(path)) return null;
        try
        {
            var json = await File.ReadAllTextAsync(path);
            return JsonSerializer.Deserialize<SharedLinkMeta>(json, _jsonOptions);
        }
        catch { return null; }
    }

    /// <summary>
    /// Overwrites any existing link with the same id.
    /// </summary>
    public async Task SaveSharedLinkAsync(SharedLinkMeta link)
    {
        Directory.CreateDirectory(SharedLinksDir);
        var json = JsonSerializer.Serialize(link, _jsonOptions);
        await File.WriteAllTextAsync(GetSharedLinkPath(link.Id), json);
    }

    /// <summary>
    /// Synchronous delete wrapped in a completed task; a missing file is not an error.
    /// </summary>
    public Task DeleteSharedLinkAsync(string id)
    {
        var path = GetSharedLinkPath(id);
        if (File.Exists(path)) File.Delete(path);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Reads every link file; unreadable ones are skipped, and the owner filter is an exact,
    /// case-sensitive match.
    /// </summary>
    public async Task<List<SharedLinkMeta>> ListSharedLinksAsync(string? ownerId = null)
    {
        Directory.CreateDirectory(SharedLinksDir);
        var links = new List<SharedLinkMeta>();
        foreach (var file in Directory.GetFiles(SharedLinksDir, "*.json"))
        {
            try
            {
                var json = await File.ReadAllTextAsync(file);
                var link = JsonSerializer.Deserialize<SharedLinkMeta>(json, _jsonOptions);
                if (link != null && (ownerId == null || link.OwnerId == ownerId))
                    links.Add(link);
            }
            catch { }
        }
        return links;
    }

    public async Task<SharedLinkMeta?> FindSharedLinkByKeyAsync(string key)
    {
        var links = await ListSharedLinksAsync();
        // Matches on Key or on Id by reading all links on each call; the first match in file
        // enumeration order is returned.
        return links.FirstOrDefault(l => l.Key == key || l.Id == key);
    }

    #endregion

    #region Albums

    private string AlbumsDir => Path.Combine(_metaDirectory, "albums");

    private string GetAlbumPath(string id) => Path.Combine(AlbumsDir, id + ".json");

    /// <summary>
    /// The album file is written before the generation bump, so a list rebuilt after the bump
    /// includes it.
    /// </summary>
    public async Task SaveAlbumAsync(AlbumMeta album)
    {
        Directory.CreateDirectory(AlbumsDir);
        var json = JsonSerializer.Serialize(album, _jsonOptions);
        await File.WriteAllTextAsync(GetAlbumPath(album.Id), json);
        InvalidateAlbumGeneration();
    }

    public async Task<AlbumMeta?> GetAlbumAsync(string id)
    {
        var path = GetAlbumPath(id);
        if (!File.Exists(path)) return null;
        try
        {
            var json = await File.ReadAllTextAsync(path);
            return JsonSerializer.Deserialize<AlbumMeta>(json, _jsonOptions);
        }
        catch { return null; }
    }

    /// <summary>
    /// Resident copy of all albums, newest first. Cleared through
    /// <see cref="InvalidateAlbumGeneration"/> whenever albums change.
    /// </summary>
    private volatile List<AlbumMeta>? _albumCache;

    /// <summary>
    /// Serves the resident list when present. Otherwise it reads all album files without a lock,
    /// sorts newest CreatedAt first, keeps the list unless the generation moved during the scan,
    /// and applies the owner filter.
    /// </summary>
    public async Task<List<AlbumMeta>> ListAlbumsAsync(string? ownerId = null)
    {
        var cached = _albumCache;
        if (cached != null)
            return FilterAlbums(cached, ownerId);

        var generation = _albumGeneration;
        Directory.CreateDirectory(AlbumsDir);
        var result = new List<AlbumMeta>();
        foreach (var file in Directory.GetFiles(AlbumsDir, "*.json"))
        {
            try
            {
                var json = await File.ReadAllTextAsync(file);
                var album = JsonSerializer.Deserialize<AlbumMeta>(json, _jsonOptions);
                if (album != null)
                    result.Add(album);
            }
            catch { }
        }

        var ordered = result.OrderByDescending(a => a.CreatedAt).ToList();
        _albumCache = ordered;
        if (generation != _albumGeneration)
            _albumCache = null;
        return FilterAlbums(ordered, ownerId);
    }

    /// <summary>
    /// No owner returns a copy of every album; otherwise albums owned by or shared with that user
    /// id, by exact match.
    /// </summary>
    private static List<AlbumMeta> FilterAlbums(IEnumerable<AlbumMeta> albums, string? ownerId) =>
        ownerId == null
            ? albums.ToList()
            : albums.Where(a => a.OwnerId == ownerId || a.SharedWith.Any(s => s.UserId == ownerId)).ToList();

    /// <summary>
    /// Returns the owner of the first album that contains the asset and that the user can access,
    /// as owner or through a share entry. A share entry may hold the raw user id or either derived
    /// UUID form; null means no such album.
    /// </summary>
    public async Task<string?> GetAlbumOwnerForSharedAssetAsync(string assetId, string userId)
    {
        Directory.CreateDirectory(AlbumsDir);

        // Compute both possible userIdHash formats for comparison:
        // - SHA256-derived UUID
        // - MD5-derived UUID
        var userIdShaUuid = ComputeSha256Uuid(userId);
        // Unlike the SHA-256 form, this one lowercases the user id before hashing.
        var userIdMd5Uuid = ComputeMd5Uuid(userId);

        foreach (var file in Directory.GetFiles(AlbumsDir, "*.json"))
        {
            try
            {
                var json = await File.ReadAllTextAsync(file);
                var album = JsonSerializer.Deserialize<AlbumMeta>(json, _jsonOptions);
                if (album == null) continue;

                // Check if user has access to this album (owner or shared)
                var hasAccess = album.OwnerId == userId ||
                    album.SharedWith.Any(s => s.UserId == userId || s.UserId == userIdShaUuid || s.UserId == userIdMd5Uuid);
                if (!hasAccess) continue;

                // Check if album contains this asset
                if (album.AssetIds.Contains(assetId))
                    return album.OwnerId;
            }
            catch { }
        }
        return null;
    }

    /// <summary>
    /// Takes the first 16 of 32 SHA-256 bytes and sets the version nibble to 4 and the variant bits
    /// to binary 10. It prints them in byte order as lowercase 8-4-4-4-12 hex.
    /// </summary>
    private static string ComputeSha256Uuid(string input)
    {
        using var sha256 = SHA256.Create();
        var hash = sha256.ComputeHash(System.Text.Encoding.UTF8.GetBytes(input));

        // Convert first 16 bytes of SHA256 hash to UUID format
        hash[6] = (byte)((hash[6] & 0x0F) | 0x40); // Version 4
        hash[8] = (byte)((hash[8] & 0x3F) | 0x80); // Variant 1

        return $"{hash[0]:x2}{hash[1]:x2}{hash[2]:x2}{hash[3]:x2}-{hash[4]:x2}{hash[5]:x2}-{hash[6]:x2}{hash[7]:x2}-{hash[8]:x2}{hash[9]:x2}-{hash[10]:x2}{hash[11]:x2}{hash[12]:x2}{hash[13]:x2}{hash[14]:x2}{hash[15]:x2}";
    }

    private static string ComputeMd5Uuid(string input)
    {
        using var md5 = MD5.Create();
        // The 16-byte MD5 hash is passed straight to the Guid constructor, which reads the first
        // three groups little-endian. The printed text is therefore not the hash bytes in order.
        var hash = md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(input.ToLowerInvariant()));
        var guid = new Guid(hash);
        return guid.ToString();
    }

    /// <summary>
    /// The album generation is bumped only when a file was actually deleted.
    /// </summary>
    public Task DeleteAlbumAsync(string id)
    {
        var path = GetAlbumPath(id);
        if (File.Exists(path))
        {
            File.Delete(path);
            InvalidateAlbumGeneration();
        }
        return Task.CompletedTask;
    }

    #endregion

    #region Partners

    /// <summary>
    /// A single file in the primary metadata folder, listed among the reserved names so index
    /// rebuilds skip it.
    /// </summary>
    private string PartnersFilePath => Path.Combine(_metaDirectory, "partners.json");

    /// <summary>
    /// Load partner relations from disk. userId → list of partner userIds.
    /// </summary>
    public async Task<Dictionary<string, List<string>>> LoadPartnersAsync()
    {
        // A missing file, unreadable JSON or a null result all yield an empty map.
        var path = PartnersFilePath;
        if (!File.Exists(path)) return new Dictionary<string, List<string>>();

        try
        {
            var json = await File.ReadAllTextAsync(path);
            return JsonSerializer.Deserialize<Dictionary<string, List<string>>>(json, _jsonOptions)
                   ?? new Dictionary<string, List<string>>();
        }
        catch
        {
            return new Dictionary<string, List<string>>();
        }
    }

    /// <summary>
    /// Save partner relations to disk.
    /// </summary>
    public async Task SavePartnersAsync(Dictionary<string, List<string>> relations)
    {
        // The whole map is rewritten on each save, then the generation is bumped so callers notice
        // the change.
        var json = JsonSerializer.Serialize(relations, _jsonOptions);
        await File.WriteAllTextAsync(PartnersFilePath, json);
        InvalidatePartnersGeneration();
    }

    #endregion
}
