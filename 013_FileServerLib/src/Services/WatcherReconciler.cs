using System.Diagnostics;

namespace FileServerLib.Services;

/// <summary>
/// Snapshot of <see cref="WatcherReconciler"/> state.
/// </summary>
public sealed class ReconcileStatus
{
    public bool Running { get; init; }
    public long Runs { get; init; }
    public DateTime? LastStartedUtc { get; init; }
    public DateTime? LastFinishedUtc { get; init; }
    public string? LastReason { get; init; }
    public string? LastNote { get; init; }
    public int LastFoldersNotified { get; init; }
    public int LastHashRecordsDropped { get; init; }
}

/// <summary>
/// Repairs the view of the disk after the watchers were known to be unable to keep up.
///
/// A pass starts a quota recount, re-notifies the duplicate ledger about every recorded path so
/// records of vanished files are dropped, and hands every folder under the roots to the search index.
///
/// Scope of the repair:
///  - Folders deeper than 32 levels are pruned, bounding a reconcile pass.
///  - Symlinks are never followed, so the pass cannot escape its root nor loop between roots.
/// </summary>
public sealed class WatcherReconciler : IDisposable
{
    /// <summary>Bounds one reconcile burst, so it cannot republish an unbounded number of events.</summary>
    private const int MaxFolders = 20_000;

    private const int MaxDepth = 32;

    private readonly StorageRouter _router;
    private readonly DocumentIndexService _documents;
    private readonly ContentHashIndex _hashes;
    private readonly QuotaService _quota;

    /// <summary>
    /// Lets an operator cap reconcile I/O, so a huge reconcile doesn't saturate the disk.
    /// </summary>
    public BackgroundGovernor Governor { get; } = new()
    {
        DutyCycle = 0.5,
        MaxBytesPerSecond = 0,
    };

    /// <summary>
    /// Guards _thread, _again, _reason and the last-pass fields. _runs is updated with Interlocked.
    /// </summary>
    private readonly object _lock = new();
    private readonly CancellationTokenSource _cts = new();
    private Thread? _thread;
    /// <summary>
    /// Set by Trigger while a pass is running. It makes Loop run one more pass.
    /// </summary>
    private bool _again;
    private string _reason = string.Empty;
    private bool _disposed;

    private long _runs;
    private DateTime? _lastStarted;
    private DateTime? _lastFinished;
    private string? _lastReason;
    private string? _lastNote;
    private int _lastFolders;
    private int _lastHashDropped;

    public WatcherReconciler(
        StorageRouter router,
        DocumentIndexService documents,
        ContentHashIndex hashes,
        QuotaService quota)
    {
        _router = router;
        _documents = documents;
        _hashes = hashes;
        _quota = quota;
    }

    public event Action<string>? LogMessage;

    private void Log(string message)
    {
        try { LogMessage?.Invoke(message); } catch { }
    }

    /// <summary>
    /// Starts a reconcile pass, or records that one is needed when a pass is already running so a
    /// single flag cannot hide a second loss. Never runs on the caller's thread.
    /// </summary>
    public void Trigger(string reason)
    {
        if (_disposed) return;
        lock (_lock)
        {
            if (_disposed) return;
            // The latest reason overwrites earlier ones, so a coalesced pass reports only the
            // last.
            _reason = string.IsNullOrWhiteSpace(reason) ? "events were lost" : reason;
            // A non-null _thread means a worker exists. There is never more than one.
            if (_thread != null)
            {
                _again = true;
                return;
            }

            _thread = new Thread(Loop)
            {
                IsBackground = true,
                Name = "FileServer reconcile",
                Priority = ThreadPriority.BelowNormal,
            };
            _thread.Start();
        }
    }

    public ReconcileStatus GetStatus()
    {
        lock (_lock)
        {
            return new ReconcileStatus
            {
                Running = _thread != null,
                Runs = Interlocked.Read(ref _runs),
                LastStartedUtc = _lastStarted,
                LastFinishedUtc = _lastFinished,
                LastReason = _lastReason,
                LastNote = _lastNote,
                LastFoldersNotified = _lastFolders,
                LastHashRecordsDropped = _lastHashDropped,
            };
        }
    }

    /// <summary>Blocks until any in-flight pass finishes.</summary>
    public bool WaitForIdle(TimeSpan timeout)
    {
        Thread? t;
        // The thread is read under the lock but joined outside it, so Loop can take the lock to
        // clear _thread.
        lock (_lock) t = _thread;
        return t == null || t.Join(timeout);
    }

    private void Loop()
    {
        var ct = _cts.Token;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                string reason;
                lock (_lock)
                {
                    // Cleared under the lock at the start of a pass. A Trigger arriving mid-pass
                    // sets it again, and the check below sees it.
                    _again = false;
                    reason = _reason;
                    _lastStarted = DateTime.UtcNow;
                    _lastReason = reason;
                }

                List<string> notes = new();
                int folders = 0;
                int hashDropped = 0;

                try
                {
                    if (_quota is not null)
                    {
                        try
                        {
                            // Not awaited. The note only records that the recount was launched;
                            // failures after this call returns are not captured here.
                            _ = _quota.RescanAllAsync();
                            notes.Add("quota recount started");
                        }
                        catch (Exception ex) { notes.Add("quota: " + ex.Message); }
                    }

                    if (_hashes is not null)
                    {
                        hashDropped = DropHashRecordsOfVanishedFiles(ct);
                        notes.Add($"{hashDropped} stale hash record(s) dropped");
                    }

                    if (_documents is not null)
                    {
                        folders = NotifyFolders(ct);
                        notes.Add($"{folders} folder(s) handed to the search index");
                    }
                }
                catch (OperationCanceledException)
                {
                    // A cancelled pass exits without recording a finish time or counting the run.
                    lock (_lock) _thread = null;
                    return;
                }
                catch (Exception ex)
                {
                    notes.Add("failed: " + ex.Message);
                    Log("[Reconcile] failed: " + ex.Message);
                }

                Interlocked.Increment(ref _runs);
                lock (_lock)
                {
                    _lastFinished = DateTime.UtcNow;
                    _lastNote = string.Join("; ", notes);
                    _lastFolders = folders;
                    _lastHashDropped = hashDropped;

                    // Checked and cleared under the same lock Trigger uses, so a trigger cannot
                    // slip in between the check and _thread becoming null.
                    if (!_again)
                    {
                        _thread = null;
                        return;
                    }
                }

                // Burst control: events that arrive during a reconcile are coalesced into one more
                // pass, never unbounded as many.
                if (ct.WaitHandle.WaitOne(TimeSpan.FromSeconds(5)))
                {
                    lock (_lock) _thread = null;
                    return;
                }
            }

            lock (_lock) _thread = null;
        }
        catch (Exception ex)
        {
            Log("[Reconcile] stopped: " + ex.Message);
            lock (_lock) _thread = null;
        }
    }

    /// <summary>
    /// Re-notifies the duplicate ledger about every recorded path, so records whose file is gone
    /// are dropped. Returns how many records disappeared.
    /// </summary>
    private int DropHashRecordsOfVanishedFiles(CancellationToken ct)
    {
        if (!Governor.WaitWhilePaused(ct)) ct.ThrowIfCancellationRequested();

        int before = _hashes.Count;
        // Paths are copied first, so removals made by NotifyFileChanged cannot change the sequence
        // being walked.
        List<string> paths = _hashes.EnumerateEntries().Select(e => e.Path).ToList();

        var sw = Stopwatch.StartNew();
        for (int i = 0; i < paths.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            _hashes.NotifyFileChanged(paths[i]);

            // True at i = 511, 1023 and so on: the pass checks for pause and throttles once per
            // 512 paths.
            if ((i & 511) == 511)
            {
                if (!Governor.WaitWhilePaused(ct)) ct.ThrowIfCancellationRequested();
                Governor.Throttle(sw.Elapsed, 0L, ct);
                sw.Restart();
            }
        }

        // Records added concurrently can make the count grow, so the result is floored at 0.
        return Math.Max(0, before - _hashes.Count);
    }

    /// <summary>
    /// Hands every folder under the roots to the search index, breadth-first, so it converges on
    /// the disk.
    /// </summary>
    private int NotifyFolders(CancellationToken ct)
    {
        List<string> roots = _router.AllRoots.ToList();
        // Keyed by relative path, so a folder with the same relative path under two roots is
        // notified once.
        HashSet<string> seen = new(IndexScope.PathComparer);

        // (absolute path, query-relative) pairs, breadth-first.
        List<(string Abs, string Rel)> frontier = new();
        foreach (string root in roots)
        {
            // Every root maps to the query root "/".
            frontier.Add((root, "/"));
        }

        int notified = 0;

        for (int depth = 0; depth < MaxDepth && frontier.Count > 0 && notified < MaxFolders; depth++)
        {
            List<(string Abs, string Rel)> next = new();

            foreach ((string abs, string rel) in frontier)
            {
                ct.ThrowIfCancellationRequested();
                if (!Governor.WaitWhilePaused(ct)) ct.ThrowIfCancellationRequested();

                IEnumerable<string> children;
                try
                {
                    // Protected folders are left alone.
                    if (File.Exists(Path.Combine(abs, ".fsvault"))) continue;

                    children = Directory.EnumerateDirectories(abs).ToList();
                }
                catch (IOException) { continue; }
                catch (UnauthorizedAccessException) { continue; }

                foreach (string childAbs in children)
                {
                    string name = Path.GetFileName(childAbs);
                    if (IndexScope.IsSkippedDirectoryName(name)) continue;

                    string childRel = IndexScope.Join(rel, name);
                    if (PathGuard.IsReserved(childRel)) continue;

                    // Deduplication happens before the attribute check, so a skipped link's
                    // relative path still counts as seen.
                    bool firstSeen = seen.Add(childRel);

                    // Do not follow links, so a symlink cannot widen this pass or loop it.
                    try
                    {
                        if ((File.GetAttributes(childAbs) & FileAttributes.ReparsePoint) != 0) continue;
                    }
                    catch (IOException) { continue; }
                    catch (UnauthorizedAccessException) { continue; }

                    if (firstSeen)
                    {
                        _documents.NotifyFileChanged(childRel);
                        notified++;
                    }

                    next.Add((childAbs, childRel));

                    if (notified >= MaxFolders) break;
                }

                // Leaves the frontier loop too once the cap is reached. The depth loop then stops
                // on its own condition.
                if (notified >= MaxFolders) break;
            }

            frontier = next;

            // Pace the pass so it does not compete with the watcher for the disk.
            Governor.Throttle(TimeSpan.FromMilliseconds(20), 0, ct);
        }

        return notified;
    }

    public void Dispose()
    {
        // Set before cancelling, so new Trigger calls return at once.
        _disposed = true;
        try { _cts.Cancel(); } catch { }

        Thread? t;
        lock (_lock) t = _thread;
        // The wait is bounded at 2 seconds. The worker is a background thread.
        try { t?.Join(TimeSpan.FromSeconds(2)); } catch { }

        try { _cts.Dispose(); } catch { }
    }
}
