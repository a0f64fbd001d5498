using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Serialization;
using FileServerLib.Models;

namespace FileServerLib.Services;

/// <summary>
/// Ransomware-defence watchdog. It watches the signals the server already produces — the live
/// file-change feed and the server event hub — and looks for the symptoms ransomware cannot hide:
/// <list type="bullet">
///   <item><description><b>Mass change / mass delete.</b> Many files changed or removed within the
///     evaluation window.</description></item>
///   <item><description><b>Fingerprint.</b> Known ransomware extensions, a new extension shared by many
///     renamed files, or changed files whose sampled content has high entropy.</description></item>
/// </list>
/// On a high-confidence detection the configured action runs: <c>Detect</c> only records and alerts;
/// <c>BlockUserWrites</c> refuses the account it is attributed to every write for a few minutes;
/// <c>Lockdown</c> refuses <i>every</i> non-administrator write.
///
/// Files inside a vault are never sampled, administrators are exempt from a lockdown, and locks
/// expire on their own.
/// </summary>
public sealed class RansomwareGuard : IDisposable
{
    private const int MaxTrackedPaths = 20_000;
    private const int MaxQueued = 50_000;
    private const int MaxSamples = 20;
    private const int SampleBytes = 4096;
    private const int MinSampleLength = 1024;
    private const int MinEligibleSamples = 5;
    private const double HighEntropyShare = 0.6;
    private const int SamplingBudgetMs = 500;
    private const int AttributionGraceMs = 6000;
    private const int MaxDetectionsKept = 50;
    private static readonly TimeSpan AlertCooldown = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan TickInterval = TimeSpan.FromSeconds(1);
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly FileServerConfig _config;
    private readonly string _stateFile;
    private readonly StorageRouter? _router;
    private readonly ServerEventHub? _events;
    private readonly ConcurrentQueue<Raw> _queue = new();
    private int _queued;
    private long _dropped;
    private readonly object _state = new();
    private readonly Dictionary<string, Touch> _touched = new(IndexScope.PathComparer);
    private readonly Dictionary<string, Touch> _deleted = new(IndexScope.PathComparer);
    private readonly Dictionary<string, Dictionary<string, long>> _appended = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, long> _knownExt = new(IndexScope.PathComparer);
    private readonly Dictionary<string, SampleResult> _samples = new(IndexScope.PathComparer);
    private int _touchedExtra;
    private int _deletedExtra;
    private long _firstTick;
    private long _lastPruneTick;
    private long _pendingHighTick;
    private DateTime? _lastEvaluatedUtc;
    private long _lastAlertTick;
    private string? _lastAlertLevel;
    private string[] _ignored = Array.Empty<string>();

    private readonly object _lockState = new();
    private readonly Dictionary<string, RansomwareLock> _locks =
        new(StringComparer.OrdinalIgnoreCase);
    private DateTime? _lockdownUntilUtc;
    private volatile bool _anyLock;
    private readonly Dictionary<string, long> _blockedEventTick =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly List<RansomwareDetection> _detections = new();

    private Timer? _timer;
    private int _running;
    private bool _disposed;
    private int _savePending;

    /// <summary>Wired to the server's log so the guard stays testable without one.</summary>
    public event Action<string>? LogMessage;

    /// <summary>
    /// Asked before the second, heavier stage: true defers magic/entropy sampling to a later pass
    /// when other foreground work is already competing. The cheap changed/deleted/extension
    /// counts that were already queued are still evaluated on time — only the file reads wait.
    /// </summary>
    public Func<bool>? ShouldDeferSampling { get; set; }

    /// <summary>Called after any change of the guard's own state file (lock, detection...). Lets the pairing relay push a fresh summary to the operator promptly.</summary>
    public Action? StateChanged { get; set; }

    public RansomwareGuard(FileServerConfig config, string rootDirectory, StorageRouter? router, ServerEventHub? events)
    {
        _config = config;
        _router = router;
        _events = events;
        // Lives under the root's .fsdata folder, next to the server's own data.
        _stateFile = Path.Combine(rootDirectory, ".fsdata", "safety-state.json");
        ApplyIgnoredPaths(_config.RansomwareIgnoredPaths);
        LoadState();
    }

    private void Log(string message)
    {
        try { LogMessage?.Invoke(message); }
        catch { /* logging never fails a request */ }
    }

    // ---- per-user locks ----------------------------------------------

    /// <summary>
    /// Whether a write with this identity must be refused right now. The answer is on the
    /// request's critical path, so it is one dictionary probe guarded by a volatile flag — the
    /// common case (nobody blocked) does not even take the lock.
    /// </summary>
    public bool IsWriteLocked(User? user)
    {
        if (!_anyLock || !_config.RansomwareGuardEnabled)
        {
            return false;
        }
        var now = DateTime.UtcNow;
        lock (_lockState)
        {
            var changed = false;
            if (_lockdownUntilUtc is { } lockdown && lockdown <= now)
            {
                _lockdownUntilUtc = null;
                changed = true;
            }
            // Expired locks are removed on the write path. Persisting that removal is deferred so
            // the request is not held up by a file write.
            foreach (var key in _locks.Where(p => p.Value.UntilUtc <= now).Select(p => p.Key).ToList())
            {
                _locks.Remove(key);
                changed = true;
            }
            // Recomputed under the lock so the unlocked fast path above drops back to one flag
            // read once everything has expired.
            _anyLock = _lockdownUntilUtc != null || _locks.Count > 0;
            if (changed)
            {
                SaveStateSoon();
            }

            // Administrators are exempt from a lockdown, so a wrong verdict can always be undone
            // from the server console without restarting anything.
            if (_lockdownUntilUtc != null && (user == null || !user.HasPermission(FilePermission.Admin)))
            {
                return true;
            }
            // Per-user locks are matched on Username without regard to case. A null user, meaning
            // anonymous, can only be refused by a lockdown.
            return user != null && _locks.ContainsKey(user.Username);
        }
    }

    /// <summary>One line per (user, minute) that a write was refused — enough to explain a 423 in
    /// the console and events feed without flooding them while a client retries in a loop.</summary>
    public void NoteBlockedWrite(User? user, string method, string path)
    {
        var username = user?.Username ?? "anonymous";
        var now = Environment.TickCount64;
        lock (_lockState)
        {
            if (_blockedEventTick.TryGetValue(username, out var last) && now - last < 60_000)
            {
                return;
            }
            _blockedEventTick[username] = now;
            // The table is bounded by clearing it. After a clear, each user may produce one more
            // event within the same minute.
            if (_blockedEventTick.Count > 256)
            {
                _blockedEventTick.Clear();
            }
        }
        // Published outside _lockState so event subscribers cannot run while the lock is held.
        _events?.Publish("security.ransomware_blocked", username, username,
            $"A write request was refused because writes are temporarily blocked ({method} {path}).",
            new Dictionary<string, object?> { ["scope"] = "request", ["method"] = method, ["path"] = path });
    }

    // ---- settings ------------------------------------------------------

    public RansomwareSettings GetSettings() => new()
    {
        Enabled = _config.RansomwareGuardEnabled,
        Action = _config.RansomwareAction,
        WindowSeconds = _config.RansomwareWindowSeconds,
        MassChangeThreshold = _config.RansomwareMassChangeThreshold,
        MassDeleteThreshold = _config.RansomwareMassDeleteThreshold,
        EntropyThreshold = _config.RansomwareEntropyThreshold,
        LockMinutes = _config.RansomwareLockMinutes,
        IgnoredPaths = _config.RansomwareIgnoredPaths.ToList()
    };

    /// <summary>Applies a settings edit used by the console and the relay.</summary>
    public RansomwareSettings UpdateSettings(RansomwareSettingsUpdate update)
    {
        void Range(int? value, string name, int min, int max)
        {
            if (value != null && (value.Value < min || value.Value > max))
            {
                throw new ArgumentException($"{name} must be between {min} and {max}.");
            }
        }

        Range(update.WindowSeconds, "windowSeconds", 10, 3600);
        Range(update.MassChangeThreshold, "massChangeThreshold", 10, 1_000_000);
        Range(update.MassDeleteThreshold, "massDeleteThreshold", 10, 1_000_000);
        // Comparisons with NaN are always false, so NaN would pass the range test without this
        // check.
        if (update.EntropyThreshold is { } e && (double.IsNaN(e) || e < 6.0 || e > 8.0))
        {
            throw new ArgumentException("entropyThreshold must be between 6.0 and 8.0 bits per byte.");
        }
        Range(update.LockMinutes, "lockMinutes", 1, 10_080);
        if (update.Action is { } a && !Enum.IsDefined(a))
        {
            throw new ArgumentException("Unknown action.");
        }

        List<string>? ignored = null;
        if (update.IgnoredPaths != null)
        {
            if (update.IgnoredPaths.Count > 100)
            {
                throw new ArgumentException("At most 100 ignored paths are allowed.");
            }
            ignored = new List<string>();
            foreach (var raw in update.IgnoredPaths)
            {
                if (string.IsNullOrWhiteSpace(raw))
                {
                    continue;
                }
                var path = PathGuard.NormalizeRelative(raw.Trim());
                if (path == null || path == "/" || PathGuard.IsReserved(path))
                {
                    throw new ArgumentException($"'{(raw.Length > 80 ? raw[..80] : raw)}' is not a valid folder path (the server's own folders and the root cannot be ignored).");
                }
                // Duplicates are judged after normalization, using the index's path comparer.
                if (!ignored.Contains(path, IndexScope.PathComparer))
                {
                    ignored.Add(path);
                }
            }
        }

        // Every check above runs before the first assignment, so a rejected update changes
        // nothing.
        if (update.Enabled != null)
        {
            _config.RansomwareGuardEnabled = update.Enabled.Value;
        }
        if (update.Action != null)
        {
            _config.RansomwareAction = update.Action.Value;
        }
        if (update.WindowSeconds != null)
        {
            _config.RansomwareWindowSeconds = update.WindowSeconds.Value;
        }
        if (update.MassChangeThreshold != null)
        {
            _config.RansomwareMassChangeThreshold = update.MassChangeThreshold.Value;
        }
        if (update.MassDeleteThreshold != null)
        {
            _config.RansomwareMassDeleteThreshold = update.MassDeleteThreshold.Value;
        }
        if (update.EntropyThreshold != null)
        {
            _config.RansomwareEntropyThreshold = update.EntropyThreshold.Value;
        }
        if (update.LockMinutes != null)
        {
            _config.RansomwareLockMinutes = update.LockMinutes.Value;
        }
        if (ignored != null)
        {
            _config.RansomwareIgnoredPaths = ignored;
            ApplyIgnoredPaths(ignored);
        }
        // The evidence was gathered under the old definition of "too much".
        lock (_state)
        {
            ClearWindowLocked();
        }
        return GetSettings();
    }

    private void ApplyIgnoredPaths(IEnumerable<string>? paths)
    {
        var normalized = new List<string>();
        foreach (var raw in paths ?? [])
        {
            var path = PathGuard.NormalizeRelative(raw);
            if (path != null && path != "/" && !PathGuard.IsReserved(path))
            {
                normalized.Add(path);
            }
        }
        // The array is replaced as a whole, never edited, so IsIgnored on the timer thread sees
        // either the old list or the new one. Entries that fail normalization are dropped silently
        // here instead of throwing.
        _ignored = normalized.ToArray();
    }

    /// <summary>Releases a lock (one user, or everybody). Returns how many were released.</summary>
    public int Unlock(string? username, bool all)
    {
        int released;
        lock (_lockState)
        {
            if (all)
            {
                // A lockdown counts as one released lock.
                released = _locks.Count + (_lockdownUntilUtc != null ? 1 : 0);
                _locks.Clear();
                _lockdownUntilUtc = null;
            }
            else if (!string.IsNullOrWhiteSpace(username) && _locks.Remove(username.Trim()))
            {
                released = 1;
            }
            else
            {
                released = 0;
            }
            _anyLock = _lockdownUntilUtc != null || _locks.Count > 0;
        }
        if (released > 0)
        {
            // Releasing access while the evidence still qualifies as an attack would restart the
            // lock within seconds of being acknowledged. The operator said it is clean: forget the
            // window the same way Dismiss does, so a recurrence has to rebuild from the start.
            ResetEvidence();
            Log($"[Ransomware] {released} write lock(s) released by an administrator.");
            SaveState();
        }
        return released;
    }

    /// <summary>Acknowledges pending detections so the attention flag drops.</summary>
    public int Dismiss(string? id)
    {
        int dismissed = 0;
        lock (_lockState)
        {
            foreach (var detection in _detections)
            {
                // A null id dismisses every pending detection. A given id dismisses at most the
                // matching one.
                if (detection.Dismissed || (id != null && !detection.Id.Equals(id, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }
                detection.Dismissed = true;
                detection.DismissedUtc = DateTime.UtcNow;
                dismissed++;
            }
        }
        if (dismissed > 0)
        {
            // Acknowledging is "this was nothing" — if the evidence is still in the window it would
            // re-open at once. Forget it as if the alert had never fired; a real attack rebuilds its
            // own picture within a second or two.
            ResetEvidence();
            SaveState();
        }
        return dismissed;
    }

    private void ResetEvidence()
    {
        lock (_state)
        {
            ClearWindowLocked();
            _lastAlertTick = Environment.TickCount64;
            _lastAlertLevel = "High";
        }
    }

    public RansomwareStatus GetStatus()
    {
        int touched, deleted, appended, known;
        DateTime? evaluated;
        lock (_state)
        {
            touched = _touched.Count + _touchedExtra;
            deleted = _deleted.Count + _deletedExtra;
            // The count of the busiest renamed-to extension, not the total number of renames.
            appended = _appended.Count == 0 ? 0 : _appended.Values.Max(s => s.Count);
            known = _knownExt.Count;
            evaluated = _lastEvaluatedUtc;
        }
        List<RansomwareLock> active;
        List<RansomwareDetection> recent;
        DateTime? lockdown;
        lock (_lockState)
        {
            var now = DateTime.UtcNow;
            active = _locks.Values.Where(l => l.UntilUtc > now).OrderBy(l => l.UntilUtc).ToList();
            recent = _detections.Take(MaxDetectionsKept).ToList();
            lockdown = _lockdownUntilUtc is { } l2 && l2 > now ? l2 : null;
        }
        // Only undismissed detections from the last 24 hours raise NeedsAttention. Older ones stay
        // in the list.
        var recentCut = DateTime.UtcNow.AddHours(-24);
        return new RansomwareStatus
        {
            Enabled = _config.RansomwareGuardEnabled,
            Action = _config.RansomwareAction,
            Settings = GetSettings(),
            TouchedFiles = touched,
            DeletedFiles = deleted,
            RenamedWithNewExtension = appended,
            KnownRansomwareExtensions = known,
            DroppedEvents = Interlocked.Read(ref _dropped),
            LastEvaluatedUtc = evaluated,
            NeedsAttention = active.Count > 0 || lockdown != null || recent.Any(d => !d.Dismissed && d.AtUtc > recentCut),
            LockdownUntilUtc = lockdown,
            Locks = active,
            Detections = recent
        };
    }

    // ---- lifecycle -----------------------------------------------------

    public void Start()
    {
        if (_disposed || _timer != null)
        {
            return;
        }
        // The first tick runs one second after Start, then every second.
        _timer = new Timer(_ => Tick(), null, TickInterval, TickInterval);
    }

    public void Stop()
    {
        // _timer is cleared before disposal so Start can create a new timer afterwards, unless the
        // guard is disposed.
        var timer = _timer;
        _timer = null;
        try { timer?.Dispose(); } catch { }
    }

    public void Dispose()
    {
        _disposed = true;
        Stop();
    }

    // ---- feeds ---------------------------------------------------------

    public void OnFileChanged(FileChangeInfo info)
    {
        if (_disposed || !_config.RansomwareGuardEnabled)
        {
            return;
        }
        var oldPath = info.Kind == FileChangeKind.Renamed ? info.OldRelativePath : null;
        Enqueue(new Raw(Source.Watcher, info.Kind, info.RelativePath,
            info.Kind == FileChangeKind.Renamed ? info.RelativePath : null, null, Environment.TickCount64), oldPath);
    }

    public void OnServerEvent(ServerEvent evt)
    {
        if (_disposed || !_config.RansomwareGuardEnabled)
        {
            return;
        }
        FileChangeKind kind;
        string? alt = null;
        switch (evt.Type)
        {
            case "file.uploaded": kind = FileChangeKind.Written; break;
            case "file.modified":
                // Folder creation rides on file.modified with a "create-folder" detail.
                if (evt.Detail != null && evt.Detail.StartsWith("create-folder", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
                kind = FileChangeKind.Changed;
                break;
            case "file.deleted": kind = FileChangeKind.Deleted; break;
            case "file.renamed":
                kind = FileChangeKind.Renamed;
                // The detail carries only the new name; rebuild the full target path beside the subject.
                if (!string.IsNullOrEmpty(evt.Detail) &&
                    evt.Detail.IndexOfAny(['/', '\\']) < 0 && !evt.Detail.StartsWith("bulk-", StringComparison.Ordinal) &&
                    evt.Subject is { } subject &&
                    IndexScope.ParentOf(PathGuard.NormalizeRelative(subject) ?? "/") is { } parent)
                {
                    alt = IndexScope.Join(parent, evt.Detail);
                }
                break;
            default:
                return;
        }

        var path = PathGuard.NormalizeRelative(evt.Subject);
        if (path == null || path == "/")
        {
            return;
        }
        Enqueue(new Raw(Source.Hub, kind, path, alt,
            string.IsNullOrWhiteSpace(evt.Actor) ? null : evt.Actor, Environment.TickCount64), null);
    }

    private readonly record struct Raw(Source Source, FileChangeKind Kind, string Path, string? Alt, string? Actor, long Tick);
    private enum Source : byte { Watcher, Hub }

    private void Enqueue(Raw raw, string? oldPathOfRename)
    {
        // Never block the caller — this sits on the monitor's job queue and on the hub's
        // dispatcher. A flood is itself a signal; losing some of it under a flood is acceptable,
        // stalling either system is not.
        if (Volatile.Read(ref _queued) >= MaxQueued)
        {
            Interlocked.Increment(ref _dropped);
            return;
        }
        // Carry the old path to the front: without it the most ransom-like rename there is
        // ("report.xlsx" → "report.xlsx.locked") arrives as nothing at all and looks like a delete.
        var item = raw;
        // After this swap, Path is the old name and Alt the new one. That is the same shape a hub
        // rename has, and Apply relies on it. Watcher events carry no actor.
        if (raw.Source == Source.Watcher && raw.Kind == FileChangeKind.Renamed && oldPathOfRename != null)
        {
            item = new Raw(raw.Source, raw.Kind, oldPathOfRename, raw.Path, null, raw.Tick);
        }
        Interlocked.Increment(ref _queued);
        _queue.Enqueue(item);
    }

    // ---- evaluation ----------------------------------------------------

    private void Tick()
    {
        // The timer can fire again while a slow pass, for example one that is sampling, is still
        // running. This flag drops the overlapping tick instead of queueing it.
        if (_disposed || Interlocked.Exchange(ref _running, 1) == 1)
        {
            return;
        }
        try
        {
            Drain();
            Evaluate();
        }
        catch (Exception ex)
        {
            // A guard that dies must be visible — "protection" that silently stopped is worse than none.
            Log("[Ransomware] evaluation failed: " + ex.Message);
        }
        finally
        {
            Volatile.Write(ref _running, 0);
        }
    }

    /// <summary>Test seam: process the queue synchronously.</summary>
    internal void DrainNow()
    {
        lock (_state) { } // ordering marker so a test can rely on everything queued so far
        Drain();
    }

    internal void EvaluateNow() => Evaluate();

    private void Drain()
    {
        // Keep consuming even while disabled: otherwise turning the guard off leaves a backlog
        // that detonates full into a neighbour's window the moment it is switched back on.
        var enabled = _config.RansomwareGuardEnabled;
        // At most 30,000 events per tick. The rest waits for the next tick, one second later.
        var budget = 30_000;
        lock (_state)
        {
            while (budget-- > 0 && _queue.TryDequeue(out var raw))
            {
                // The queue count is decremented for every dequeued event, including those
                // discarded while the guard is disabled, so the cap keeps matching the real
                // backlog.
                Interlocked.Decrement(ref _queued);
                if (!enabled)
                {
                    continue;
                }
                Apply(raw);
            }
            if (!enabled && (_touched.Count > 0 || _deleted.Count > 0))
            {
                // Disabled with evidence still in the window: keep counting from zero, so switching
                // the guard back on cannot evaluate a stale window.
                ClearWindowLocked();
            }
        }
    }

    private bool IsIgnored(string path)
    {
        foreach (var ignored in _ignored)
        {
            if (IndexScope.IsUnder(path, ignored))
            {
                return true;
            }
        }
        return false;
    }

    private void Apply(Raw raw)
    {
        var path = PathGuard.NormalizeRelative(raw.Path);
        if (path == null || path == "/" || PathGuard.IsReserved(path) || IsIgnored(path))
        {
            return;
        }
        if (_firstTick == 0)
        {
            _firstTick = raw.Tick;
        }
        switch (raw.Kind)
        {
            case FileChangeKind.Deleted:
                // A delete within three seconds of a write to the same path is not counted.
                if (_touched.TryGetValue(path, out var touch) && touch.Written && raw.Tick - touch.Tick < 3000)
                {
                    break;
                }
                AddTo(_deleted, path, raw, ref _deletedExtra);
                break;
            case FileChangeKind.Renamed:
                var to = raw.Alt == null ? null : PathGuard.NormalizeRelative(raw.Alt);
                // A rename into a reserved or ignored folder is not counted at all, not even as a
                // touch of the old path.
                if (to != null && (PathGuard.IsReserved(to) || IsIgnored(to)))
                {
                    break;
                }
                // Keyed by the old path. Alt keeps the new path for sampling and for the names
                // shown in a detection.
                AddTo(_touched, path, raw, ref _touchedExtra, alt: to);
                if (to != null)
                {
                    var appended = RansomwareHeuristics.AppendedExtension(NameOf(path), NameOf(to))
                        ?? RansomwareHeuristics.SwappedExtension(path, to);
                    if (appended != null)
                    {
                        AddAppended(appended, path, raw.Tick);
                    }
                    if (RansomwareHeuristics.IsKnownRansomwareExtension(ExtOf(to)))
                    {
                        AddKnown(path, raw.Tick);
                    }
                }
                break;
            default:
                if (raw.Kind == FileChangeKind.Written)
                {
                    // A write brings a deleted path back, so it leaves the delete count.
                    _deleted.Remove(path); // touched again: no longer counted as removed
                    if (_touched.TryGetValue(path, out var retouched))
                    {
                        retouched.Written = true;
                    }
                }
                AddTo(_touched, path, raw, ref _touchedExtra, written: raw.Kind == FileChangeKind.Written);
                if (RansomwareHeuristics.IsKnownRansomwareExtension(ExtOf(path)))
                {
                    AddKnown(path, raw.Tick);
                }
                break;
        }
    }

    private sealed class Touch
    {
        public long Tick;
        public string? Alt;
        public string? Actor;
        public bool Written;
    }

    private void AddTo(Dictionary<string, Touch> table, string key, Raw raw, ref int extra,
        string? alt = null, bool written = false)
    {
        // Keep the first actor: the attacker's first operation is on the list, and overwriting it
        // with whoever flushed an antivirus scan afterwards would distort attribution.
        if (table.TryGetValue(key, out var existing))
        {
            existing.Tick = Math.Max(existing.Tick, raw.Tick);
            existing.Alt ??= alt;
            existing.Actor ??= raw.Actor;
            existing.Written |= written;
            return;
        }
        // Beyond 20,000 paths, new entries are only counted in the overflow counter. They still
        // reach the thresholds but never attribution or sampling.
        if (table.Count >= MaxTrackedPaths)
        {
            extra++;
            return;
        }
        table[key] = new Touch { Tick = raw.Tick, Alt = alt, Actor = raw.Actor, Written = written };
    }

    private void AddAppended(string ext, string key, long tick)
    {
        if (!_appended.TryGetValue(ext, out var set))
        {
            // After 64 distinct extensions, new ones are ignored. An extension already tracked
            // keeps collecting paths up to 20,000.
            if (_appended.Count >= 64) // an attacker's fresh random "extension" every time: cap it
            {
                return;
            }
            set = new Dictionary<string, long>(IndexScope.PathComparer);
            _appended[ext] = set;
        }
        if (set.Count < MaxTrackedPaths)
        {
            set[key] = tick;
        }
    }

    private void AddKnown(string key, long tick)
    {
        if (_knownExt.Count < MaxTrackedPaths)
        {
            _knownExt[key] = tick;
        }
    }

    private void PruneLocked(long cutoff)
    {
        PruneTable(_touched, cutoff);
        PruneTable(_deleted, cutoff);
        // Overflow counts have no timestamps. They are dropped as soon as the table has room
        // again, even if the events behind them are newer than the cutoff.
        if (_touched.Count < MaxTrackedPaths)
        {
            _touchedExtra = 0;
        }
        if (_deleted.Count < MaxTrackedPaths)
        {
            _deletedExtra = 0;
        }
        foreach (var ext in _appended.Keys.ToList())
        {
            var table = _appended[ext];
            foreach (var key in table.Where(p => p.Value < cutoff).Select(p => p.Key).ToList())
            {
                table.Remove(key);
            }
            if (table.Count == 0)
            {
                _appended.Remove(ext);
            }
        }
        foreach (var key in _knownExt.Where(p => p.Value < cutoff).Select(p => p.Key).ToList())
        {
            _knownExt.Remove(key);
        }
        foreach (var key in _samples.Where(p => p.Value.Tick < cutoff).Select(p => p.Key).ToList())
        {
            _samples.Remove(key);
        }
        // _firstTick of zero means "no evidence", which DurationSeconds relies on.
        if (_touched.Count == 0 && _deleted.Count == 0)
        {
            _firstTick = 0;
        }
    }

    private static void PruneTable(Dictionary<string, Touch> table, long cutoff)
    {
        if (table.Count == 0)
        {
            return;
        }
        List<string>? expired = null;
        foreach (var pair in table)
        {
            if (pair.Value.Tick < cutoff)
            {
                (expired ??= new List<string>()).Add(pair.Key);
            }
        }
        if (expired != null)
        {
            foreach (var key in expired)
            {
                table.Remove(key);
            }
        }
    }

    private void ClearWindowLocked()
    {
        _touched.Clear();
        _deleted.Clear();
        _appended.Clear();
        _knownExt.Clear();
        _samples.Clear();
        _touchedExtra = 0;
        _deletedExtra = 0;
        _firstTick = 0;
        _pendingHighTick = 0;
    }

    private void Evaluate()
    {
        if (_disposed || !_config.RansomwareGuardEnabled)
        {
            return;
        }
        // Clamped again here because the config file can hold values that UpdateSettings would
        // reject.
        var windowMs = Math.Clamp(_config.RansomwareWindowSeconds, 10, 3600) * 1000L;
        var massChange = Math.Max(5, _config.RansomwareMassChangeThreshold);
        var massDelete = Math.Max(5, _config.RansomwareMassDeleteThreshold);
        var now = Environment.TickCount64;

        RansomwareDetection? detection = null;
        lock (_state)
        {
            PruneLocked(now - windowMs);
            _lastPruneTick = now;
            _lastEvaluatedUtc = DateTime.UtcNow;

            var touched = _touched.Count + _touchedExtra;
            var deleted = _deleted.Count + _deletedExtra;
            var massChangeOver = touched >= massChange;
            var massDeleteOver = deleted >= massDelete;
            if (!massChangeOver && !massDeleteOver)
            {
                _pendingHighTick = 0;
                return;
            }

            // Repetition thresholds scale with the mass threshold, so a server tuned for a burst
            // of 1000 edits does not treat 12 renames of the same name as the alarm.
            var appendedThreshold = Math.Clamp(massChange / 10, 5, MaxDetectionsKept);
            var knownThreshold = Math.Clamp(massChange / MaxSamples, 3, 25);
            // WHICH extension repeats, not just how many renames carried one: an extension shared by
            // 15 renames and blank on the other 2,000 is not a fingerprint, so the signal and the
            // description must both come from the busiest one.
            string? repeatedExt = null;
            var repeatedCount = 0;
            foreach (var pair in _appended)
            {
                if (pair.Value.Count > repeatedCount)
                {
                    repeatedExt = pair.Key;
                    repeatedCount = pair.Value.Count;
                }
            }
            var known = _knownExt.Count;
            // An extension signal counts only alongside a mass change.
            var appendedSignal = massChangeOver && (repeatedCount >= appendedThreshold || known >= knownThreshold);

            // Content sampling is the expensive part, so it runs only when the shape of the
            // activity already looks like an attack and never on every tick.
            var measured = 0;
            var eligible = 0;
            var high = 0;
            var entropySum = 0.0;
            var highNames = new List<string>();
            if (massChangeOver && !SamplingDeferred())
            {
                (measured, eligible, high, entropySum) = SampleLocked(now, highNames);
            }
            // At least 5 readable samples, and at least 60% of them, rounded up, above the
            // threshold. With 7 eligible samples, ceil(4.2) = 5 must be high. If sampling was
            // deferred, entropy cannot contribute on this pass.
            var entropyHigh = massChangeOver && eligible >= MinEligibleSamples &&
                high >= Math.Ceiling(eligible * HighEntropyShare);
            // Fingerprint evidence is High; a mass delete without one is Suspected.
            var fingerprint = entropyHigh || appendedSignal;
            if (!fingerprint && !massDeleteOver)
            {
                _pendingHighTick = 0;
                return;
            }
            var level = fingerprint ? "High" : "Suspected";
            var (actor, share) = AttributeLocked();
            // Re-alert when escalating (Suspected -> High) or when it would now block somebody new
            // (first attribution arriving, or a different user after the first one is already
            // blocked), not only when the score rises.
            var wouldBlockSomebodyNew = level == "High" && WouldBlockSomebodyNew(actor);
            // Inside the cooldown an alert is repeated only for an escalation from Suspected to
            // High, or when it would lock somebody not already locked. ResetEvidence sets the
            // level to "High" so that the next five minutes only let the second kind through.
            if (_lastAlertLevel != null && now - _lastAlertTick < AlertCooldown.TotalMilliseconds &&
                !(level == "High" && _lastAlertLevel != "High") && !wouldBlockSomebodyNew)
            {
                return;
            }
            // A "block this user" action is about somebody: give attribution a few seconds to
            // arrive before acting on an unattributed fire. Lockdown does not need an actor, so it
            // is exempt.
            if (level == "High" && actor == null && _config.RansomwareAction == RansomwareAction.BlockUserWrites)
            {
                if (_pendingHighTick == 0)
                {
                    _pendingHighTick = now;
                }
                if (now - _pendingHighTick < AttributionGraceMs)
                {
                    return;
                }
            }
            _pendingHighTick = 0;
            var signals = new List<string>();
            if (massChangeOver)
            {
                signals.Add("mass_change");
            }
            if (entropyHigh)
            {
                signals.Add("high_entropy");
            }
            if (appendedSignal)
            {
                signals.Add(repeatedCount >= appendedThreshold ? "new_extension" : "ransomware_extension");
            }
            if (massDeleteOver)
            {
                signals.Add("mass_delete");
            }

            // Fingerprint scores start at 30 and can exceed 100 before the cap. Entropy, extension
            // and delete together give 30+40+40+20 = 130, which is stored as 100. A bare mass
            // delete scores 50, or 60 alongside a mass change.
            var score = fingerprint
                ? 30 + (entropyHigh ? 40 : 0) + (appendedSignal ? 40 : 0) + (massDeleteOver ? 20 : 0)
                : 50 + (massChangeOver ? 10 : 0);

            // Without high-entropy names, the newest touched paths are shown for a fingerprint and
            // the newest deleted paths for a mass delete.
            if (highNames.Count == 0)
            {
                CollectSampleNames(highNames, fingerprint ? _touched : _deleted);
            }
            detection = new RansomwareDetection
            {
                Level = level,
                Score = Math.Min(100, score),
                Signals = signals,
                TouchedFiles = touched,
                DeletedFiles = deleted,
                RenamedWithNewExtension = repeatedCount,
                NewExtension = repeatedCount >= appendedThreshold ? repeatedExt : null,
                KnownRansomwareExtensions = known,
                SamplesChecked = measured,
                SamplesHighEntropy = high,
                AverageEntropy = eligible > 0 ? Math.Round(entropySum / eligible, 2) : null,
                WindowSeconds = (int)(windowMs / 1000),
                DurationSeconds = _firstTick == 0 ? 0 : Math.Round((now - _firstTick) / 1000.0, 1),
                SampleFiles = highNames.Take(5).ToList(),
                Actor = actor,
                ActorShare = share
            };
            // Recorded under _state, but the detection is raised after the lock is released, so
            // locking, publishing and saving never run while _state is held.
            _lastAlertTick = now;
            _lastAlertLevel = level;
        }

        if (detection != null)
        {
            Raise(detection);
        }
    }

    /// <summary>
    /// Whether the configured action would put write locks on anybody who would not already be
    /// locked by the detection in hand — the escalation-or-new-blockee condition that makes a
    /// second, better-attributed alert worth its cooldown.
    /// </summary>
    private bool WouldBlockSomebodyNew(string? actor)
    {
        var action = _config.RansomwareAction;
        if (action == RansomwareAction.Detect)
        {
            return false;
        }
        lock (_lockState)
        {
            var now = DateTime.UtcNow;
            if (action == RansomwareAction.Lockdown)
            {
                // A lockdown that is still in force means nobody new would be blocked.
                return _lockdownUntilUtc == null || _lockdownUntilUtc <= now;
            }
            return actor != null && (!_locks.TryGetValue(actor, out var held) || held.UntilUtc <= now);
        }
    }

    /// <summary>
    /// Whether to skip THIS pass's magic/entropy sampling because the server is busy. A null or
    /// throwing hook never defers.
    /// </summary>
    private bool SamplingDeferred()
    {
        try
        {
            return ShouldDeferSampling?.Invoke() == true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Runs while _state is held. The 500 ms budget therefore also limits how long Drain, GetStatus
    /// and settings edits wait behind the file reads.
    /// </summary>
    private (int Measured, int Eligible, int High, double EntropySum) SampleLocked(long now, List<string> highNames)
    {
        // Clamped to 5.0 through 8.0 here, although UpdateSettings accepts only 6.0 through 8.0; a
        // value set in the config file can therefore go lower.
        var threshold = Math.Clamp(_config.RansomwareEntropyThreshold, 5.0, 8.0);
        var budget = Stopwatch.StartNew();
        var roots = _router == null ? new List<string> { _config.RootDirectory } : _router.AllRoots.ToList();
        // Newest writes first: the first large write of an attack is the most informative one, and
        // looking at ciphertext a few seconds old just tells the same story again.
        var candidates = _touched
            .OrderByDescending(p => p.Value.Tick)
            .Take(MaxSamples * 6)
            .Select(p => (Path: p.Key, Resolved: p.Value.Alt ?? p.Key, p.Value.Tick))
            .ToList();
        int measured = 0, eligible = 0, high = 0;
        double entropySum = 0;
        foreach (var (_, resolved, tick) in candidates)
        {
            if (measured >= MaxSamples || budget.ElapsedMilliseconds >= SamplingBudgetMs)
            {
                break;
            }
            // A cached result is reused only while no newer touch of the path has arrived. Past
            // 2000 cached paths, results are still counted but no longer stored.
            if (!_samples.TryGetValue(resolved, out var result) || result.Tick < tick)
            {
                result = Measure(roots, resolved, threshold);
                result.Tick = tick;
                if (_samples.Count < 2000)
                {
                    _samples[resolved] = result;
                }
            }
            measured++;
            if (result.Eligible)
            {
                eligible++;
                entropySum += result.Entropy;
                if (result.High)
                {
                    high++;
                    if (highNames.Count < 5)
                    {
                        highNames.Add(resolved);
                    }
                }
            }
        }
        return (measured, eligible, high, entropySum);
    }

    private sealed class SampleResult
    {
        public long Tick;
        public bool Eligible;
        public bool High;
        public double Entropy;
    }

    private static SampleResult Measure(List<string> roots, string path, double threshold)
    {
        // The default result is ineligible, so every early return and every exception contributes
        // nothing but a measurement.
        var result = new SampleResult();
        try
        {
            var real = IndexScope.ResolveFile(roots, path);
            if (real == null || IndexScope.IsInsideVault(real, roots))
            {
                return result;
            }
            var buffer = new byte[SampleBytes];
            int read;
            // FileShare ReadWrite and Delete let the file be read while its writer keeps it open.
            // A buffer size of 1 turns off FileStream's own buffering, since only 4096 bytes are
            // read once.
            using (var stream = new FileStream(real, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete, 1, FileOptions.SequentialScan))
            {
                read = 0;
                // Read may return fewer bytes than asked, so the loop fills up to 4096 bytes or
                // stops at end of file.
                while (read < buffer.Length)
                {
                    var n = stream.Read(buffer, read, buffer.Length - read);
                    if (n <= 0)
                    {
                        break;
                    }
                    read += n;
                }
            }
            // Files shorter than 1024 bytes stay ineligible, with Eligible false, and are not
            // counted in the entropy share.
            if (read < MinSampleLength)
            {
                return result;
            }
            var span = buffer.AsSpan(0, read);
            var content = RansomwareHeuristics.Classify(path, span);
            // Container and media bytes are legitimately high-entropy all the time; they carry no
            // evidence either way.
            if (content is ContentClass.Container or ContentClass.Media)
            {
                return result;
            }
            result.Entropy = RansomwareHeuristics.Entropy(span);
            result.Eligible = true;
            // Strictly greater than the threshold: a sample exactly at the threshold is not high.
            result.High = result.Entropy > threshold;
        }
        catch (Exception)
        {
            // Unreadable mid-write is normal while an attack is running; it just contributes
            // nothing to the sample.
        }
        return result;
    }

    private void CollectSampleNames(List<string> target, Dictionary<string, Touch> table)
    {
        foreach (var pair in table.OrderByDescending(p => p.Value.Tick).Take(5))
        {
            target.Add(pair.Value.Alt ?? pair.Key);
        }
    }

    /// <summary>
    /// Counts every entry in both tables, so a path with no actor still weighs against the share. A
    /// path present in both tables counts twice. The overflow counters are not included.
    /// </summary>
    private (string? Actor, double? Share) AttributeLocked()
    {
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var total = 0;
        foreach (var table in new[] { _touched, _deleted })
        {
            foreach (var pair in table)
            {
                total++;
                if (pair.Value.Actor != null)
                {
                    counts[pair.Value.Actor] = counts.GetValueOrDefault(pair.Value.Actor) + 1;
                }
            }
        }
        if (total == 0 || counts.Count == 0)
        {
            return (null, null);
        }
        var top = counts.OrderByDescending(p => p.Value).First();
        var share = (double)top.Value / total;
        // An actor is named only when it accounts for at least half of the window and for enough
        // operations of its own.
        var minimum = Math.Min(MinEligibleSamples * 2, (int)Math.Ceiling(total * 0.5));
        if (share < 0.5 || top.Value < minimum)
        {
            return (null, null);
        }
        return (top.Key, Math.Round(share, 2));
    }

    // ---- reaction ------------------------------------------------------

    private void Raise(RansomwareDetection detection)
    {
        var action = _config.RansomwareAction;
        var minutes = Math.Clamp(_config.RansomwareLockMinutes, 1, 10_080);

        // Act before the alert is recorded, so the detection itself says what was done about it.
        var high = detection.Level == "High";
        if (high && action == RansomwareAction.BlockUserWrites)
        {
            if (detection.Actor != null)
            {
                Lock(detection.Actor, minutes,
                    "Ransomware-like activity (" + string.Join(", ", detection.Signals) + ")", detection.Id);
                // Lock only extends, so a repeat detection against an already locked user can push
                // that user's expiry later but never earlier.
                detection.ActionTaken = "user_locked";
            }
            else
            {
                detection.ActionTaken = "unattributed";
            }
        }
        else if (high && action == RansomwareAction.Lockdown)
        {
            LockEverybody(minutes);
            detection.ActionTaken = "lockdown";
        }

        lock (_lockState)
        {
            // Newest first. The list never holds more than 50 entries, matching what is saved.
            _detections.Insert(0, detection);
            if (_detections.Count > MaxDetectionsKept)
            {
                _detections.RemoveRange(MaxDetectionsKept, _detections.Count - MaxDetectionsKept);
            }
        }

        var summary = detection.Level == "High"
            ? $"Ransomware-like activity: {detection.TouchedFiles} files changed within {detection.WindowSeconds} s" +
              (detection.SamplesHighEntropy > 0 ? $", {detection.SamplesHighEntropy} of {detection.SamplesChecked} sampled files look encrypted" : string.Empty) +
              (detection.NewExtension != null ? $", {detection.RenamedWithNewExtension} renamed to '.{detection.NewExtension}'" : string.Empty) +
              (detection.Actor != null ? $" (mostly by '{detection.Actor}')" : string.Empty) + "."
            : $"Possible ransomware or mass deletion: {detection.DeletedFiles} files deleted within {detection.WindowSeconds} s" +
              (detection.Actor != null ? $" (mostly by '{detection.Actor}')" : string.Empty) + ".";
        Log("[Ransomware] " + summary + " Action: " + detection.ActionTaken + ".");

        _events?.Publish("security.ransomware_suspected", detection.Actor, null, summary,
            new Dictionary<string, object?>
            {
                ["id"] = detection.Id,
                ["level"] = detection.Level,
                ["score"] = detection.Score,
                ["signals"] = detection.Signals,
                ["touchedFiles"] = detection.TouchedFiles,
                ["deletedFiles"] = detection.DeletedFiles,
                ["renamedWithNewExtension"] = detection.RenamedWithNewExtension,
                ["newExtension"] = detection.NewExtension,
                ["knownRansomwareExtensions"] = detection.KnownRansomwareExtensions,
                ["samplesChecked"] = detection.SamplesChecked,
                ["samplesHighEntropy"] = detection.SamplesHighEntropy,
                ["averageEntropy"] = detection.AverageEntropy,
                ["windowSeconds"] = detection.WindowSeconds,
                ["durationSeconds"] = detection.DurationSeconds,
                ["sampleFiles"] = detection.SampleFiles,
                ["actor"] = detection.Actor,
                ["actorShare"] = detection.ActorShare,
                ["action"] = _config.RansomwareAction.ToString(),
                ["actionTaken"] = detection.ActionTaken
            });
        if (detection.ActionTaken is "user_locked" or "lockdown")
        {
            _events?.Publish("security.ransomware_blocked", detection.Actor, detection.Actor,
                detection.ActionTaken == "lockdown"
                    ? $"Writes are blocked for everybody except administrators for {minutes} minutes."
                    : $"Writes of '{detection.Actor}' are blocked for {minutes} minutes.",
                new Dictionary<string, object?>
                {
                    ["detectionId"] = detection.Id,
                    ["scope"] = detection.ActionTaken == "lockdown" ? "everybody" : "user",
                    ["minutes"] = minutes,
                    ["untilUtc"] = DateTime.UtcNow.AddMinutes(minutes)
                });
        }
        SaveState();
    }

    private void Lock(string username, int minutes, string reason, string? detectionId)
    {
        lock (_lockState)
        {
            // A shorter lock must never shorten an existing one — re-locking can only extend.
            var until = DateTime.UtcNow.AddMinutes(minutes);
            if (_locks.TryGetValue(username, out var existing) && existing.UntilUtc > until)
            {
                until = existing.UntilUtc;
            }
            _locks[username] = new RansomwareLock
            {
                Username = username,
                LockedAtUtc = DateTime.UtcNow,
                UntilUtc = until,
                Reason = reason,
                DetectionId = detectionId
            };
            _anyLock = true;
        }
    }

    private void LockEverybody(int minutes)
    {
        lock (_lockState)
        {
            var until = DateTime.UtcNow.AddMinutes(minutes);
            // A lockdown also only extends. A shorter one arriving later keeps the longer expiry.
            if (_lockdownUntilUtc == null || _lockdownUntilUtc.Value < until)
            {
                _lockdownUntilUtc = until;
            }
            _anyLock = true;
        }
    }

    // ---- persistence ---------------------------------------------------

    /// <summary>Lock state and the detection history are the only things worth surviving a restart.</summary>
    private sealed class StateFile
    {
        /// <summary>
        /// Written into every save.
        /// </summary>
        public int Version { get; set; } = 1;
        public DateTime? LockdownUntilUtc { get; set; }
        public List<RansomwareLock> Locks { get; set; } = new();
        public List<RansomwareDetection> Detections { get; set; } = new();
    }

    private void LoadState()
    {
        try
        {
            var file = AtomicFile.ReadJson<StateFile>(_stateFile, Json);
            if (file == null)
            {
                return;
            }
            var now = DateTime.UtcNow;
            // Expired locks and blank usernames are dropped at load. Detections are loaded
            // whatever their age or dismissed state.
            foreach (var entry in file.Locks.Where(l => !string.IsNullOrWhiteSpace(l.Username) && l.UntilUtc > now))
            {
                _locks[entry.Username] = entry;
            }
            if (file.LockdownUntilUtc is { } lockdown && lockdown > now)
            {
                _lockdownUntilUtc = lockdown;
            }
            _detections.AddRange(file.Detections.Take(MaxDetectionsKept));
            // Runs in the constructor before the timer starts, so no other thread can see these
            // fields yet.
            _anyLock = _lockdownUntilUtc != null || _locks.Count > 0;
        }
        catch (Exception ex)
        {
            Log("[Ransomware] The saved state could not be read (" + ex.Message + "); starting without it.");
        }
    }

    /// <summary>Write-request path: never on the request's critical path, never more than one at a time.</summary>
    private void SaveStateSoon()
    {
        if (Interlocked.Exchange(ref _savePending, 1) == 1)
        {
            return;
        }
        _ = Task.Run(() =>
        {
            // Let many block/unblock decisions in a multi-file request collapse into one write.
            Thread.Sleep(SamplingBudgetMs);
            // The flag is cleared before saving, so a change made during the save schedules
            // another save rather than being lost.
            Volatile.Write(ref _savePending, 0);
            SaveState();
        });
    }

    private void SaveState()
    {
        try
        {
            StateFile file;
            // Only the snapshot is taken under the lock. The file write runs outside it.
            lock (_lockState)
            {
                file = new StateFile
                {
                    Locks = _locks.Values.ToList(),
                    LockdownUntilUtc = _lockdownUntilUtc,
                    Detections = _detections.Take(MaxDetectionsKept).ToList()
                };
            }
            AtomicFile.WriteJson<StateFile>(_stateFile, file, Json);
        }
        catch (Exception ex)
        {
            // The guard still enforces from memory; losing persistence is not worth killing the process.
            Log("[Ransomware] The state could not be saved: " + ex.Message);
        }
        // Called even when the save failed, because the in-memory state did change.
        try { StateChanged?.Invoke(); }
        catch { }
    }

    private static string NameOf(string path)
    {
        var slash = path.LastIndexOf('/');
        return slash >= 0 ? path[(slash + 1)..] : path;
    }

    private static string ExtOf(string path)
    {
        var name = NameOf(path);
        var dot = name.LastIndexOf('.');
        // The extension is lowercase and includes the dot. "a/Report.XLSX.locked" gives ".locked".
        // A leading dot, as in ".profile", gives no extension.
        return dot > 0 ? name[dot..].ToLowerInvariant() : string.Empty;
    }
}
