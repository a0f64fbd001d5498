using System.Collections.Concurrent;
using System.Text.Json;
using FileServerLib.Http;
using FileServerLib.Models;

namespace FileServerLib.Services;

/// <summary>
/// Per-user storage quotas. A quota applies to users confined to a home folder (User.RootPath):
/// their usage is everything under that folder on every storage root plus their mobile assets
/// under <c>/.mobile_assets/files/{user}</c>. Usage is counted by a scan at start and kept current
/// by the Record* calls; writes first take a <see cref="QuotaReservation"/>, which is refused with
/// 507 when the write would go over the limit. Limits live in <c>.fsdata/quotas.json</c>; 0 means unlimited.
/// </summary>
public sealed class QuotaService : IDisposable
{
    public sealed class QuotaEntry
    {
        public long QuotaBytes { get; set; }
        public long QuotaFiles { get; set; }
        public string? SetBy { get; set; }
        public DateTime SetUtc { get; set; }
    }

    private sealed class Usage
    {
        public long Bytes;
        public long Files;
        public long PendingBytes;
        public long PendingFiles;
        public bool Scanned;
    }

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private static readonly string[] InternalFolders = [".fsdata", ".versions", ".recycle", ".thumbnails"];

    private readonly FileServerConfig _config;
    private readonly StorageRouter _router;
    private readonly Func<List<User>> _users;
    private readonly ServerEventHub? _events;
    private readonly string _storePath;
    private readonly object _lock = new();
    private readonly Dictionary<string, QuotaEntry> _entries;
    private readonly ConcurrentDictionary<string, Usage> _usage = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, byte> _dirty = new(StringComparer.OrdinalIgnoreCase);
    private Timer? _rescanTimer;
    private int _scanning;
    private bool _disposed;

    public event Action<string>? LogMessage;

    /// <summary>Limit for users without an entry of their own; 0 = unlimited.</summary>
    public long DefaultQuotaBytes { get; set; }

    public DateTime? LastFullScanUtc { get; private set; }

    public QuotaService(FileServerConfig config, StorageRouter router, Func<List<User>> users, ServerEventHub? events)
    {
        _config = config;
        _router = router;
        _users = users;
        _events = events;
        _storePath = Path.Combine(config.RootDirectory, ".fsdata", "quotas.json");
        Directory.CreateDirectory(Path.GetDirectoryName(_storePath)!);
        _entries = new Dictionary<string, QuotaEntry>(
            AtomicFile.ReadJson<Dictionary<string, QuotaEntry>>(_storePath, Json) ?? new(), StringComparer.OrdinalIgnoreCase);
    }

    private void Log(string message) { try { LogMessage?.Invoke(message); } catch { } }

    public void Start()
    {
        if (_disposed || _rescanTimer != null) return;
        _rescanTimer = new Timer(_ => RescanDirty(), null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
        _ = RescanAllAsync();
    }

    public void Dispose()
    {
        _disposed = true;
        _rescanTimer?.Dispose();
        _rescanTimer = null;
    }

    // ---- keys ------------------------------------------------------------------------------

    private static string Key(string? path) => (PathGuard.NormalizeRelative(path) ?? "/").TrimEnd('/') is { Length: > 0 } k ? k : "/";

    private static string? HomeKey(User user)
        => string.IsNullOrEmpty(user.RootPath) || Key(user.RootPath) == "/" ? null : Key(user.RootPath);

    private static string MobileKey(User user) => "/.mobile_assets/files/" + user.Username;

    private static bool Contains(string key, string path)
        => path.Equals(key, StringComparison.OrdinalIgnoreCase) || path.StartsWith(key + "/", StringComparison.OrdinalIgnoreCase);

    private QuotaEntry? EffectiveLimit(User user, out string source)
    {
        lock (_lock)
        {
            if (_entries.TryGetValue(user.Username, out var e))
            {
                source = "user";
                return e;
            }
        }
        if (DefaultQuotaBytes > 0)
        {
            source = "default";
            return new QuotaEntry { QuotaBytes = DefaultQuotaBytes };
        }
        source = "none";
        return null;
    }

    /// <summary>The users whose storage (home folder or mobile assets) holds <paramref name="path"/>, with the key that matched.</summary>
    private List<(User User, string Key)> OwnersOf(string path)
    {
        var result = new List<(User, string)>();
        foreach (var u in SafeUsers())
        {
            var home = HomeKey(u);
            if (home != null && Contains(home, path)) result.Add((u, home));
            else if (Contains(MobileKey(u), path)) result.Add((u, MobileKey(u)));
        }
        return result;
    }

    private List<User> SafeUsers()
    {
        try { return _users() ?? []; }
        catch { return []; }
    }

    private IEnumerable<string> KeysOf(User user)
    {
        var home = HomeKey(user);
        if (home != null) yield return home;
        yield return MobileKey(user);
    }

    // ---- reservations ----------------------------------------------------------------------

    public QuotaReservation? Reserve(string relativePath, long bytes, long filesDelta = 1, long replacedBytes = 0)
    {
        var path = Key(relativePath);
        var grow = Math.Max(0, bytes - Math.Max(0, replacedBytes));
        var files = Math.Max(0, filesDelta);
        var items = new List<(string RootPath, long Bytes, long Files)>();
        lock (_lock)
        {
            foreach (var (user, key) in OwnersOf(path))
            {
                var limit = EffectiveLimit(user, out _);
                if (limit != null)
                {
                    var (usedBytes, usedFiles) = UsedIncludingPending(user);
                    if (limit.QuotaBytes > 0 && usedBytes + grow > limit.QuotaBytes)
                        Reject(user, $"Storage quota exceeded: {usedBytes + grow} of {limit.QuotaBytes} bytes would be used");
                    if (limit.QuotaFiles > 0 && files > 0 && usedFiles + files > limit.QuotaFiles)
                        Reject(user, $"File quota exceeded: {usedFiles + files} of {limit.QuotaFiles} files would be used");
                }
                var u = _usage.GetOrAdd(key, _ => new Usage());
                u.PendingBytes += grow;
                u.PendingFiles += files;
                items.Add((key, grow, files));
            }
        }
        return items.Count == 0 ? null : new QuotaReservation(this, items.ToArray());
    }

    /// <summary>Like <see cref="Reserve"/>, for copying an existing file or folder to <paramref name="relativePath"/>.</summary>
    public QuotaReservation? ReservePhysical(string sourceFullPath, string relativePath)
    {
        var (bytes, files) = Measure(sourceFullPath);
        return Reserve(relativePath, bytes, files);
    }

    /// <summary>A copy, or a move that leaves the owner's storage, into <paramref name="destinationFolder"/>.</summary>
    public QuotaReservation? ReserveTransfer(string sourceRelative, string destinationFolder, bool move)
    {
        var src = Key(sourceRelative);
        var name = src.Split('/', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? string.Empty;
        var dst = Key(Key(destinationFolder) + "/" + name);
        if (move)
        {
            var from = OwnersOf(src).Select(o => o.Key).OrderBy(k => k).ToList();
            var to = OwnersOf(dst).Select(o => o.Key).OrderBy(k => k).ToList();
            if (from.SequenceEqual(to, StringComparer.OrdinalIgnoreCase)) return null;
        }
        var full = _router.ResolveExisting(src);
        if (full == null) return null;
        var (bytes, files) = Measure(full);
        return Reserve(dst, bytes, files);
    }

    /// <summary>Throws 507 when <paramref name="bytes"/> more would not fit; holds nothing.</summary>
    public void EnsureCapacity(string relativePath, long bytes, long files)
    {
        using var _ = Reserve(relativePath, bytes, files);
    }

    public void Release((string RootPath, long Bytes, long Files)[] items)
    {
        lock (_lock)
        {
            foreach (var (root, bytes, files) in items)
            {
                if (_usage.TryGetValue(root, out var u))
                {
                    u.PendingBytes = Math.Max(0, u.PendingBytes - bytes);
                    u.PendingFiles = Math.Max(0, u.PendingFiles - files);
                }
            }
        }
    }

    private (long Bytes, long Files) UsedIncludingPending(User user)
    {
        long bytes = 0, files = 0;
        foreach (var key in KeysOf(user))
        {
            var u = EnsureScanned(key);
            bytes += u.Bytes + u.PendingBytes;
            files += u.Files + u.PendingFiles;
        }
        return (bytes, files);
    }

    private void Reject(User user, string message)
    {
        try
        {
            _events?.Publish(ServerEventTypes.QuotaExceeded, user.Username, user.Username, message);
        }
        catch { }
        throw new RequestRejectedException(507, message);
    }

    // ---- recording -------------------------------------------------------------------------

    public void RecordChange(string relativePath, long bytesDelta, long filesDelta)
    {
        var path = Key(relativePath);
        lock (_lock)
        {
            foreach (var (_, key) in OwnersOf(path))
            {
                var u = _usage.GetOrAdd(key, _ => new Usage());
                u.Bytes = Math.Max(0, u.Bytes + bytesDelta);
                u.Files = Math.Max(0, u.Files + filesDelta);
            }
        }
    }

    public void RecordCreated(string relativePath)
    {
        var full = _router.ResolveExisting(Key(relativePath));
        if (full == null)
        {
            NotifyPathChanged(relativePath);
            return;
        }
        var (bytes, files) = Measure(full);
        RecordChange(relativePath, bytes, files);
    }

    /// <summary><paramref name="bytes"/> &lt; 0 means unknown; the owner's usage is then recounted.</summary>
    public void RecordRemoved(string relativePath, long bytes)
    {
        if (bytes >= 0) RecordChange(relativePath, -bytes, 0);
        // The file count of a removed folder is not known here.
        NotifyPathChanged(relativePath);
    }

    public void RecordRenamed(string oldRelative, string newRelative) => RecordMoved(oldRelative, newRelative);

    public void RecordMoved(string sourceRelative, string destinationRelative)
    {
        NotifyPathChanged(sourceRelative);
        NotifyPathChanged(destinationRelative);
    }

    /// <summary>Marks the owners of a path for a recount a few seconds later.</summary>
    public void NotifyPathChanged(string relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath)) return;
        foreach (var (_, key) in OwnersOf(Key(relativePath)))
            _dirty[key] = 0;
    }

    // ---- scanning --------------------------------------------------------------------------

    private Usage EnsureScanned(string key)
    {
        var u = _usage.GetOrAdd(key, _ => new Usage());
        if (!u.Scanned) Rescan(key);
        return u;
    }

    private void Rescan(string key)
    {
        long bytes = 0, files = 0;
        foreach (var dir in _router.ResolveAllDirectories(key))
        {
            var (b, f) = Measure(dir);
            bytes += b;
            files += f;
        }
        var u = _usage.GetOrAdd(key, _ => new Usage());
        lock (_lock)
        {
            u.Bytes = bytes;
            u.Files = files;
            u.Scanned = true;
        }
    }

    private void RescanDirty()
    {
        if (_disposed || _dirty.IsEmpty || Interlocked.Exchange(ref _scanning, 1) == 1) return;
        try
        {
            foreach (var key in _dirty.Keys.ToList())
            {
                _dirty.TryRemove(key, out _);
                Rescan(key);
            }
        }
        catch (Exception ex)
        {
            Log($"[Quota] Recount failed: {ex.Message}");
        }
        finally
        {
            Volatile.Write(ref _scanning, 0);
        }
    }

    public Task RescanAllAsync() => Task.Run(() =>
    {
        try
        {
            foreach (var user in SafeUsers())
                foreach (var key in KeysOf(user))
                    Rescan(key);
            LastFullScanUtc = DateTime.UtcNow;
        }
        catch (Exception ex)
        {
            Log($"[Quota] Full scan failed: {ex.Message}");
        }
    });

    private static (long Bytes, long Files) Measure(string fullPath)
    {
        if (File.Exists(fullPath))
        {
            try { return (new FileInfo(fullPath).Length, 1); }
            catch (IOException) { return (0, 0); }
        }
        if (!Directory.Exists(fullPath)) return (0, 0);
        long bytes = 0, files = 0;
        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };
        foreach (var fi in new DirectoryInfo(fullPath).EnumerateFiles("*", options))
        {
            var rel = Path.GetRelativePath(fullPath, fi.FullName).Replace('\\', '/');
            if (InternalFolders.Any(x => rel.StartsWith(x + "/", StringComparison.OrdinalIgnoreCase))) continue;
            try { bytes += fi.Length; files++; }
            catch (IOException) { }
        }
        return (bytes, files);
    }

    // ---- admin -----------------------------------------------------------------------------

    public QuotaEntry? GetEntry(string username)
    {
        lock (_lock)
        {
            return _entries.TryGetValue(username, out var e) ? new QuotaEntry { QuotaBytes = e.QuotaBytes, QuotaFiles = e.QuotaFiles, SetBy = e.SetBy, SetUtc = e.SetUtc } : null;
        }
    }

    public QuotaInfo SetQuota(User user, long quotaBytes, long quotaFiles, string? setBy)
    {
        if (quotaBytes < 0 || quotaFiles < 0) throw new ArgumentException("Quota values must be 0 (unlimited) or positive");
        lock (_lock)
        {
            _entries[user.Username] = new QuotaEntry { QuotaBytes = quotaBytes, QuotaFiles = quotaFiles, SetBy = setBy, SetUtc = DateTime.UtcNow };
            Save();
        }
        return Describe(user);
    }

    public QuotaInfo ResetQuota(User user)
    {
        lock (_lock)
        {
            if (_entries.Remove(user.Username)) Save();
        }
        return Describe(user);
    }

    private void Save()
    {
        try { AtomicFile.WriteJson(_storePath, _entries, Json); }
        catch (Exception ex) { throw new InvalidOperationException("Quota settings could not be saved: " + ex.Message, ex); }
    }

    public QuotaInfo Describe(User user)
    {
        var limit = EffectiveLimit(user, out var source);
        var home = HomeKey(user);
        var mobile = EnsureScanned(MobileKey(user));
        if (home == null)
        {
            return new QuotaInfo(user.Username, false, "/", limit?.QuotaBytes ?? 0, limit?.QuotaFiles ?? 0, source,
                null, null, null, null, "The user is not confined to a home folder; only mobile uploads count against a quota.",
                mobile.Bytes, mobile.Files);
        }
        var h = EnsureScanned(home);
        long usedBytes = h.Bytes + mobile.Bytes, usedFiles = h.Files + mobile.Files;
        double? Percent(long used, long? max) => max is > 0 ? Math.Round(used * 100.0 / max.Value, 1) : null;
        return new QuotaInfo(user.Username, true, home, limit?.QuotaBytes ?? 0, limit?.QuotaFiles ?? 0, source,
            usedBytes, usedFiles, Percent(usedBytes, limit?.QuotaBytes), Percent(usedFiles, limit?.QuotaFiles),
            limit == null ? "No quota set (unlimited)." : string.Empty, mobile.Bytes, mobile.Files);
    }

    public List<QuotaInfo> DescribeAll(IEnumerable<User> users) => users.Select(Describe).ToList();
}
