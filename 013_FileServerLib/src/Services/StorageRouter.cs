using System.Text.Json;

namespace FileServerLib.Services;

/// <summary>
/// Routes file I/O operations to one or more storage "span roots" (additional
/// disks/volumes). The original primary root comes first in every lookup.
///
/// All span roots are exposed to the client as a single flat namespace — a file
/// stored on a span root appears at the same relative path that the primary
/// would use for it.
///
/// Behaviour:
///   - Lookup (<c>ResolveExisting</c>) walks every root in order and returns the
///     first one where the target exists.
///   - Upload / create-folder (<c>ResolveWriteDirectory</c>) keeps writing to the
///     primary root while it has more than <see cref="MinFreeBytes"/> free, then
///     moves on to the span root with the most free space.
/// </summary>
public sealed class StorageRouter
{
    private readonly string _primaryRoot;
    private readonly List<string> _spanRoots   = new();
    private readonly ReaderWriterLockSlim _lock = new();
    private long _minFreeBytes;
    private readonly string? _persistPath;

    /// <summary>
    /// Minimum free space (bytes) that must remain on a disk before
    /// writes are routed away from it.  Default 1 GB (1 073 741 824 bytes).
    /// </summary>
    public long MinFreeBytes
    {
        get => Interlocked.Read(ref _minFreeBytes);
        // Negative values clamp to 0. With 0, any free space above zero keeps writes on the
        // primary.
        set => Interlocked.Exchange(ref _minFreeBytes, Math.Max(0, value));
    }

    /// <summary>Public accessor so callers can persist after mutating MinFreeBytes.</summary>
    public void PersistThreshold() => Persist();

    /// <summary>Fires (on the calling thread) after a span root is successfully added.</summary>
    public event Action<string>? SpanRootAdded;

    /// <summary>Fires (on the calling thread) after a span root is successfully removed.</summary>
    public event Action<string>? SpanRootRemoved;

    public StorageRouter(string primaryRoot, IEnumerable<string>? initialSpanDirs = null,
                         long minFreeBytes = 1L * 1024 * 1024 * 1024)
    {
        _primaryRoot = Path.GetFullPath(primaryRoot);
        // Set before LoadPersisted runs, so a positive persisted threshold overrides this
        // argument; a persisted zero keeps it.
        _minFreeBytes = minFreeBytes;
        // The state file sits inside the primary root, so it moves with the primary disk and is
        // not on any span root.
        _persistPath = Path.Combine(_primaryRoot, ".fileserver_span.json");

        Directory.CreateDirectory(_primaryRoot);

        // Merge persisted roots on top of the initial span roots passed in.
        var persisted = LoadPersisted();
        // Each persisted root is expected to be full already; only the passed-in dirs are
        // normalised here. The primary is filtered out and duplicates are dropped
        // case-insensitively, so the first spelling of a path wins.
        var combined = (initialSpanDirs ?? Array.Empty<string>())
            .Select(Path.GetFullPath)
            .Concat(persisted)
            .Where(p => !string.Equals(p, _primaryRoot, StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase);

        // InternalAdd runs without the lock, because nothing else can see the instance yet. A root
        // whose directory cannot be created is dropped silently and is not re-persisted until the
        // next mutation.
        foreach (var p in combined)
            InternalAdd(p);
    }

    // ── Roots ────────────────────────────────────────────────────────────────

    public string PrimaryRoot => _primaryRoot;

    public IReadOnlyList<string> SpanRoots
    {
        get
        {
            _lock.EnterReadLock();
            // A copy is returned so callers can enumerate it after the lock is released.
            try { return _spanRoots.ToList(); }
            finally { _lock.ExitReadLock(); }
        }
    }

    /// <summary>Primary root followed by every span root — in priority order.</summary>
    public IEnumerable<string> AllRoots
    {
        get
        {
            _lock.EnterReadLock();
            // The span list is copied inside the lock, but the Concat is lazy. The result is a
            // stable snapshot, even though enumeration happens after the lock is released.
            try   { return new[] { _primaryRoot }.Concat(_spanRoots.ToList()); }
            finally { _lock.ExitReadLock(); }
        }
    }

    /// <summary>
    /// True when at least one span root is configured.
    /// </summary>
    public bool HasSpanRoots
    {
        get
        {
            _lock.EnterReadLock();
            try { return _spanRoots.Count > 0; }
            finally { _lock.ExitReadLock(); }
        }
    }

    // ── Mutation ─────────────────────────────────────────────────────────────

    /// <summary>Add a new span root. Returns false when already present or equal to the primary.</summary>
    public bool AddSpanRoot(string path)
    {
        path = Path.GetFullPath(path);
        // The primary check happens before the lock is taken, because _primaryRoot is readonly.
        if (string.Equals(path, _primaryRoot, StringComparison.OrdinalIgnoreCase))
            return false;

        _lock.EnterWriteLock();
        try
        {
            if (_spanRoots.Any(r => string.Equals(r, path, StringComparison.OrdinalIgnoreCase)))
                return false;
            // This runs under the write lock, so a slow or unreachable disk blocks every reader
            // until it returns or throws. An exception here propagates to the caller, and the root
            // is not added.
            Directory.CreateDirectory(path);
            _spanRoots.Add(path);
        }
        finally { _lock.ExitWriteLock(); }

        // Persist and the event run outside the lock. Persist takes the read lock itself, and
        // handlers may call back into the router.
        Persist();
        SpanRootAdded?.Invoke(path);
        return true;
    }

    /// <summary>Remove a span root. Files already written to it stay on disk.</summary>
    public bool RemoveSpanRoot(string path)
    {
        path = Path.GetFullPath(path);
        _lock.EnterWriteLock();
        try
        {
            var idx = _spanRoots.FindIndex(r => string.Equals(r, path, StringComparison.OrdinalIgnoreCase));
            if (idx < 0) return false;
            // Only the routing entry is removed. Files on that disk stop being found by
            // ResolveExisting and IsPathSafe.
            _spanRoots.RemoveAt(idx);
        }
        finally { _lock.ExitWriteLock(); }

        Persist();
        SpanRootRemoved?.Invoke(path);
        return true;
    }

    // ── Resolution ───────────────────────────────────────────────────────────

    /// <summary>
    /// Find the first existing location for <paramref name="relativePath"/> across
    /// every root. Returns <c>null</c> when nothing matches.
    /// </summary>
    public string? ResolveExisting(string relativePath)
    {
        // Order matters: when the same relative path exists on several roots, the primary copy
        // shadows the span copies.
        foreach (var root in AllRoots)
        {
            // BuildPath throws UnauthorizedAccessException for traversal, so a lookup that escapes
            // the root fails instead of returning null.
            var candidate = BuildPath(root, relativePath);
            if (File.Exists(candidate) || Directory.Exists(candidate))
                return candidate;
        }
        return null;
    }

    /// <summary>
    /// Pick a write root (see <see cref="PickWriteRoot"/>) and resolve the given
    /// directory as that root joined with <paramref name="relativeDirectory"/>.
    /// Creates the directory tree on the chosen root so a write can land there.
    /// Falls back to the primary root if the chosen root becomes unavailable
    /// (e.g. USB disconnected between pick-time and create-time).
    /// </summary>
    public string ResolveWriteDirectory(string relativeDirectory)
    {
        // The root is picked per call, so successive writes into the same logical folder can land
        // on different disks.
        var chosen = PickWriteRoot();
        var path   = BuildPath(chosen, relativeDirectory);
        try
        {
            Directory.CreateDirectory(path);
            return path;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Chosen span disk is unavailable — fall back to the primary root.
            if (!string.Equals(chosen, _primaryRoot, StringComparison.OrdinalIgnoreCase))
            {
                // BuildPath can itself throw UnauthorizedAccessException here, which is outside
                // this catch's reach.
                path = BuildPath(_primaryRoot, relativeDirectory);
                try
                {
                    Directory.CreateDirectory(path);
                    return path;
                }
                catch (Exception primaryEx) when (primaryEx is IOException or UnauthorizedAccessException)
                {
                    // Primary disk is also full or unavailable
                    ex = primaryEx;
                }
            }

            // Both span disk and primary failed - report the issue
            var spaceFree = GetFreeBytes(_primaryRoot);
            // A "storage full" message is chosen only when the primary is nearly empty.
            // GetFreeBytes returns 0 for an unknown drive, so an unmounted primary also reports as
            // full.
            if (spaceFree < 10240) // Less than 10KB free on primary disk
            {
                throw new IOException($"Storage full: no space available on '{Path.GetPathRoot(_primaryRoot)}'. " +
                                     $"Free up disk space or add a span disk.", ex);
            }
            
            throw new IOException($"Cannot create directory '{path}': {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Every existing directory location for the given path across roots.
    /// </summary>
    public List<string> ResolveAllDirectories(string relativePath)
        => AllRoots.Select(root => BuildPath(root, relativePath))
                   .Where(Directory.Exists)
                   .ToList();

    // ── Path conversion ──────────────────────────────────────────────────────

    /// <summary>
    /// Converts a full filesystem path back to the relative web-path that the
    /// client expects. Searches all roots; the first match wins so both the
    /// primary and span copies of a file appear at the same logical path.
    /// </summary>
    public string GetRelativePath(string fullPath)
    {
        fullPath = Path.GetFullPath(fullPath);
        foreach (var root in AllRoots)
        {
            if (IsWithinRoot(fullPath, root))
            {
                // An overlapping root nested inside an earlier root resolves relative to the
                // earlier one, because the first match wins.
                var rel = Path.GetRelativePath(root, fullPath);
                return "/" + rel.Replace(Path.DirectorySeparatorChar, '/');
            }
        }
        // Fallback: best-effort relative path
        return "/" + fullPath.Replace(Path.DirectorySeparatorChar, '/').TrimStart('/');
    }

    /// <summary>True when <paramref name="fullPath"/> is within any configured root.</summary>
    public bool IsPathSafe(string fullPath)
    {
        fullPath = Path.GetFullPath(fullPath);
        // The check is a string prefix check on the normalised path; symlinks or junctions inside
        // a root are not resolved.
        return AllRoots.Any(root => IsWithinRoot(fullPath, root));
    }

    // ── Space info ───────────────────────────────────────────────────────────

    private static DriveInfo? FindDriveForPath(string path)
    {
        if (string.IsNullOrEmpty(path))
            return null;
        try
        {
            var full = Path.GetFullPath(path);
            // Picks the deepest mount point containing the path. For example, /mnt/usb (length 8)
            // wins over / (length 1) for /mnt/usb/a.
            return DriveInfo.GetDrives()
                .Where(d => IsWithinRoot(full, d.RootDirectory.FullName))
                .OrderByDescending(d => d.RootDirectory.FullName.Length)
                .FirstOrDefault();
        }
        catch { return null; }
    }

    /// <summary>Free bytes on the drive that contains the path; 0 when the drive is unknown.</summary>
    public static long GetFreeBytes(string path)
    {
        try
        {
            var drive = FindDriveForPath(path);
            return drive?.AvailableFreeSpace ?? 0;
        }
        catch { return 0; }
    }

    /// <summary>Total bytes on the drive that contains the path.</summary>
    public static long GetTotalBytes(string path)
    {
        try
        {
            var drive = FindDriveForPath(path);
            return drive?.TotalSize ?? 0;
        }
        catch { return 0; }
    }

    /// <summary>Per-root disk info: path, whether primary, free, total.</summary>
    public List<SpanDiskInfo> GetDiskInfoList()
    {
        var list = new List<SpanDiskInfo>();
        foreach (var root in AllRoots)
        {
            var free  = GetFreeBytes(root);
            var total = GetTotalBytes(root);
            list.Add(new SpanDiskInfo
            {
                Path       = root,
                IsPrimary  = string.Equals(root, _primaryRoot, StringComparison.OrdinalIgnoreCase),
                FreeBytes  = free,
                TotalBytes = total,
                UsedBytes  = total - free
            });
        }
        return list;
    }

    /// <summary>
    /// Combined total / used / free bytes deduplicated by drive root.
    /// If two span roots sit on the same disk or under the same mount point, the drive
    /// is counted once so the storage meter reflects actual raw capacity.
    /// </summary>
    public (long Total, long Used, long Free) GetAggregateSpace()
    {
        long total = 0, free = 0;
        var seenDrivers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var root in AllRoots)
        {
            try
            {
                var drive = FindDriveForPath(root);
                if (drive is null) continue;

                var driveRoot = drive.RootDirectory.FullName;
                // This deduplicates by mount point. Two roots on the same disk add its capacity
                // only once.
                if (!seenDrivers.Add(driveRoot)) continue;

                total += drive.TotalSize;
                free  += drive.AvailableFreeSpace;
            }
            catch { /* ignore inaccessible drives (e.g. disconnected USB) */ }
        }

        // Used is derived as total minus available, so space reserved from this user (quotas, root
        // reserve) counts as used.
        return (total, total - free, free);
    }

    // ── Internals ────────────────────────────────────────────────────────────

    /// <summary>
    /// Find a root that has enough free space to start writing to it.
    /// "Sufficiently free" means free space exceeds <see cref="MinFreeBytes"/>.
    /// The primary root is used while it meets the threshold; otherwise the
    /// span disk with the most free space above the threshold is chosen.
    /// When no disk meets the threshold, the existing span disk with the most
    /// free space is used, or the primary root when there is none.
    /// </summary>
    private string PickWriteRoot()
    {
        _lock.EnterReadLock();
        List<string> spans;
        try   { spans = _spanRoots.ToList(); }
        finally { _lock.ExitReadLock(); }

        var threshold = MinFreeBytes;

        // Primary disk still has enough room — keep writing there.
        if (GetFreeBytes(_primaryRoot) > threshold)
            return _primaryRoot;

        // Primary is low: find the span disk with the most free space.
        var candidates = spans.Where(Directory.Exists).ToList();

        var best = candidates
            .Select(r => (Path: r, Free: GetFreeBytes(r)))
            .Where(x => x.Free > threshold)
            .OrderByDescending(x => x.Free)
            .FirstOrDefault();

        // The default tuple has a null Path, which marks "no candidate above threshold".
        if (best.Path != null)
            return best.Path;

        // All disks are tight: pick the one with most free space (still useful
        // for small files).
        return candidates
            .Select(r => (Path: r, Free: GetFreeBytes(r)))
            .OrderByDescending(x => x.Free)
            .FirstOrDefault()
            .Path ?? _primaryRoot;
    }

    private void InternalAdd(string path)
    {
        if (string.IsNullOrEmpty(path)) return;
        try { Directory.CreateDirectory(path); }
        catch { return; }
        if (!_spanRoots.Any(r => string.Equals(r, path, StringComparison.OrdinalIgnoreCase)))
            _spanRoots.Add(path);
    }

    private List<string> LoadPersisted()
    {
        try
        {
            if (!File.Exists(_persistPath)) return new();
            var json = File.ReadAllText(_persistPath);
            // Accept plain array (backwards compat) or object with SpanRoots + MinFreeBytes
            if (json.TrimStart().StartsWith('['))
                return JsonSerializer.Deserialize<List<string>>(json) ?? new();
            var obj = JsonSerializer.Deserialize<PersistedState>(json);
            if (obj is null) return new();
            // The value is written directly because Interlocked is not needed during construction,
            // and zero or negative values are ignored.
            if (obj.MinFreeBytes > 0) _minFreeBytes = obj.MinFreeBytes;
            return obj.SpanRoots ?? new();
        }
        catch { return new(); }
    }

    private record PersistedState(List<string>? SpanRoots, long MinFreeBytes);

    private void Persist()
    {
        try
        {
            // Snapshot _spanRoots under the read-lock so a concurrent
            // Add/RemoveSpanRoot cannot corrupt the list mid-serialize.
            _lock.EnterReadLock();
            List<string> snapshot;
            try   { snapshot = _spanRoots.ToList(); }
            finally { _lock.ExitReadLock(); }

            var state = new PersistedState(snapshot, Interlocked.Read(ref _minFreeBytes));
            // The write is not atomic; a crash mid-write leaves a file that LoadPersisted treats
            // as empty.
            File.WriteAllText(_persistPath, JsonSerializer.Serialize(state, _jsonOpts));
        }
        catch { /* best-effort */ }
    }

    private static readonly JsonSerializerOptions _jsonOpts =
        new() { WriteIndented = true };

    /// <summary>
    /// On Linux, comparisons are case-sensitive, whereas root deduplication elsewhere always
    /// ignores case.
    /// </summary>
    internal static StringComparison PathComparison =>
        OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;

    internal static bool IsWithinRoot(string fullPath, string root)
    {
        root     = Path.TrimEndingDirectorySeparator(root);
        fullPath = Path.TrimEndingDirectorySeparator(fullPath);

        if (string.Equals(fullPath, root, PathComparison)) return true;

        // Appending the separator stops /data from matching /data2/x.
        var rootWithSep = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
        return fullPath.StartsWith(rootWithSep, PathComparison);
    }

    private static string BuildPath(string root, string relativePath)
    {
        // An empty path or "/" means the root itself.
        if (string.IsNullOrEmpty(relativePath) || relativePath == "/")
            return root;

        // Leading separators are stripped so Join cannot treat the input as an absolute path and
        // drop the root.
        var cleanPath = relativePath.TrimStart('/', '\\').Replace('/', Path.DirectorySeparatorChar);
        // GetFullPath collapses ".." segments before the containment check. For example, root /r
        // with "../x" becomes /x and is rejected.
        var fullPath  = Path.GetFullPath(Path.Join(root, cleanPath));

        if (!IsWithinRoot(fullPath, root))
            throw new UnauthorizedAccessException("Access denied: Path traversal detected");

        return fullPath;
    }
}
