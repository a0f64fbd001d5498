using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using FileServerLib.Models;

namespace FileServerLib.Services;

/// <summary>
/// The integrity scrub: reads every indexed file back, checks it against the hash the server recorded
/// for it, and keeps the results until somebody decides what to do about them.
///
/// <para>It never overwrites a file. A mismatch is recorded together with what the server believes the
/// file should be; bringing an older copy back is a separate, explicit action taken from those results.</para>
///
/// <para>The scrub runs on its own background thread. Every file goes through a <see cref="BackgroundGovernor"/>,
/// so a backup or memory pressure holds it back and its read rate is capped by ScrubMaxBytesPerSecond.</para>
/// </summary>
public sealed class ScrubService : IDisposable
{
    /// <summary>At most this many mismatches are listed; a scrub of a broken volume could otherwise fill the disk.</summary>
    private const int MaxMismatches = 1000;

    /// <summary>At most this many newly indexed files are queued for their first hash in one scrub.</summary>
    private const int MaxBaselineQueue = 100_000;

    private static readonly Regex RecycleName = new(
        @"^\d{8}_\d{6,9}(?:-\d+)?_(?<name>.+)$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    private readonly FileServerConfig _config;
    private readonly ContentHashIndex _index;
    private readonly StorageRouter _router;
    private readonly string _root;
    private readonly VersionService _versions;
    private readonly BackupVerifyService _backups;
    private readonly string _resultsFile;
    private readonly object _resultsLock = new();
    private readonly List<ScrubMismatch> _mismatches = new();
    private ScrubRunSummary _lastRun;
    private readonly object _runLock = new();
    private volatile string _state = "idle";
    private Thread _thread;
    private CancellationTokenSource _cts;
    private volatile string _trigger;
    private volatile string _phase;
    private volatile string _currentPath;
    private volatile string _pausedReason;
    private DateTime _startedUtc;
    private int _total;
    private int _processed;
    private long _bytes;
    private int _found;
    private bool _disposed;

    /// <summary>The throttle the reads wait on.</summary>
    public BackgroundGovernor Governor { get; } = new()
    { DutyCycle = 1.0, MaxBytesPerSecond = 64L * 1024 * 1024 };

    public ScrubService(FileServerConfig config, ContentHashIndex index, StorageRouter router,
        string rootDirectory, VersionService versions, BackupVerifyService backups)
    {
        _config = config;
        _index = index;
        _router = router;
        _root = rootDirectory;
        _versions = versions;
        _backups = backups;
        _resultsFile = Path.Combine(rootDirectory, ".fsdata", "scrub-results.json");
        LoadResults();
    }

    public event Action<string> LogMessage;

    private void Log(string message)
    {
        // A failing log handler must not end a run or a settings call.
        try { LogMessage?.Invoke(message); } catch { }
    }

    /// <summary>
    /// Without a router only the given root is checked, as a full path.
    /// </summary>
    private IReadOnlyList<string> Roots => _router == null ? new[] { Path.GetFullPath(_root) } : _router.AllRoots.ToList();

    private void LoadResults()
    {
        try
        {
            var saved = AtomicFile.ReadJson<ResultsFile>(_resultsFile, Json);
            // Nothing saved leaves no last run and an empty list.
            if (saved == null) return;
            _lastRun = saved.LastRun;
            // a corrupt or hand-edited file may hold any number of rows — keep what the server itself could have written
            _mismatches.AddRange(saved.Mismatches.Take(MaxMismatches));
        }
        catch (Exception ex)
        {
            Log("[Scrub] The saved results could not be read (" + ex.Message + "); starting without them.");
        }
    }

    private void SaveResultsLocked()
    {
        try
        {
            AtomicFile.WriteJson(_resultsFile, new ResultsFile { LastRun = _lastRun, Mismatches = _mismatches.ToList() }, Json);
        }
        catch (Exception ex)
        {
            Log("[Scrub] The results could not be saved: " + ex.Message);
        }
    }

    // ---- results -----------------------------------------------------------------------------------

    public DateTime? LastCompletedUtc
    {
        get
        {
            // Only a completed run counts. A cancelled or failed run leaves this null.
            lock (_resultsLock)
                return _lastRun is { Status: "Completed" } s ? s.FinishedUtc : null;
        }
    }

    public (List<ScrubMismatch> Items, int Total) GetResults(bool includeAcknowledged, int limit, int offset)
    {
        lock (_resultsLock)
        {
            var all = _mismatches
                .Where(m => includeAcknowledged || !m.Acknowledged)
                .OrderByDescending(m => m.LastSeenUtc)
                .ToList();
            // Offset is floored at 0 and limit clamped to 1..MaxMismatches. Total counts the
            // filtered rows before paging.
            return (all.Skip(Math.Max(0, offset)).Take(Math.Clamp(limit, 1, MaxMismatches)).ToList(), all.Count);
        }
    }

    /// <summary>
    /// Marks one or all of the listed mismatches as looked at. Acknowledging changes nothing on disk.
    /// <para>Returns how many were acknowledged.</para>
    /// </summary>
    public int Acknowledge(string path, bool all, string by)
    {
        string canonical = all ? null : PathGuard.NormalizeRelative(path);
        // The root itself is never a listed file, so it acknowledges nothing.
        if (!all && (canonical == null || canonical == "/")) return 0;

        int done = 0;
        lock (_resultsLock)
        {
            foreach (var m in _mismatches)
            {
                // Already acknowledged rows keep their original time and name.
                if (m.Acknowledged) continue;
                if (!all && !m.Path.Equals(canonical, StringComparison.OrdinalIgnoreCase)) continue;
                m.Acknowledged = true;
                m.AcknowledgedUtc = DateTime.UtcNow;
                m.AcknowledgedBy = by;
                done++;
            }
            if (done > 0) SaveResultsLocked();
        }
        return done;
    }

    // ---- settings ----------------------------------------------------------------------------------

    public ScrubSettings GetSettings() => new()
    {
        IntervalDays = _config.ScrubIntervalDays,
        MaxBytesPerSecond = _config.ScrubMaxBytesPerSecond,
        IdleMinutes = _config.ScrubIdleMinutes,
        BuildBaseline = _config.ScrubBuildBaseline,
    };

    public ScrubSettings UpdateSettings(ScrubSettingsUpdate update)
    {
        if (update.IntervalDays is { } days && (days < 0 || days > 3650))
            throw new ArgumentException("intervalDays must be between 0 (off) and 3650.");
        if (update.MaxBytesPerSecond is { } rate && (rate < 0 || rate > 1024L * 1024 * 1024 * 1024))
            throw new ArgumentException("maxBytesPerSecond must be 0 (unlimited) or a positive number of bytes.");
        if (update.IdleMinutes is { } idle && (idle < 0 || idle > 1440))
            throw new ArgumentException("idleMinutes must be between 0 and 1440.");

        // Nothing is applied until every supplied field has passed its check, so one bad field
        // leaves all settings unchanged.
        if (update.IntervalDays is { } d) _config.ScrubIntervalDays = d;
        if (update.MaxBytesPerSecond is { } r) _config.ScrubMaxBytesPerSecond = r;
        if (update.IdleMinutes is { } i) _config.ScrubIdleMinutes = i;
        if (update.BuildBaseline is { } b) _config.ScrubBuildBaseline = b;
        return GetSettings();
    }

    // ---- running -----------------------------------------------------------------------------------

    public bool IsRunning { get { lock (_runLock) return _thread != null && _thread.IsAlive; } }

    public bool Start(string trigger)
    {
        if (_disposed) return false;
        CancellationToken ct;
        lock (_runLock)
        {
            // Only one run at a time. A second Start while the thread lives returns false.
            if (_thread != null && _thread.IsAlive) return false;
            // The earlier source belongs to a finished thread, so it can be disposed here.
            _cts?.Dispose();
            _cts = new CancellationTokenSource();
            ct = _cts.Token;
            // Set before the thread starts because Run copies it into the summary.
            _startedUtc = DateTime.UtcNow;
            _trigger = trigger;
            _state = "running";
            _phase = "Starting";
            _currentPath = null;
            _pausedReason = null;
            _total = 0;
            _processed = 0;
            _bytes = 0;
            _found = 0;

            _thread = new Thread(() => Run(trigger, ct))
            {
                IsBackground = true,
                Name = "FileServer scrub",
                Priority = ThreadPriority.BelowNormal,
            };
            _thread.Start();
            return true;
        }
    }

    public bool Cancel()
    {
        lock (_runLock)
        {
            if (_thread == null || !_thread.IsAlive || _cts == null) return false;
            _state = "cancelling";
            try { _cts.Cancel(); } catch { }
            return true;
        }
    }

    public bool WaitForIdle(TimeSpan timeout)
    {
        Thread t;
        lock (_runLock) t = _thread;
        // Returns true if no run was ever started. Otherwise false if the thread is still alive at
        // the timeout.
        return t == null || t.Join(timeout);
    }

    public ScrubStatus GetStatus(DateTime? nextScheduledUtc = null)
    {
        int unresolved, acknowledged;
        ScrubRunSummary last;
        lock (_resultsLock)
        {
            unresolved = _mismatches.Count(m => !m.Acknowledged);
            acknowledged = _mismatches.Count(m => m.Acknowledged);
            last = _lastRun;
        }

        bool running = IsRunning;
        int processed = Volatile.Read(ref _processed);
        int total = Volatile.Read(ref _total);
        long bytes = Interlocked.Read(ref _bytes);
        // Elapsed has a floor of 1 ms so the rate never divides by zero. It includes paused time.
        // Example: 400 of 1600 files in 100 s gives 0.25 s per file, so an ETA of 1200 × 0.25 =
        // 300 s.
        double elapsed = running ? Math.Max(0.001, (DateTime.UtcNow - _startedUtc).TotalSeconds) : 0;
        double rate = running ? bytes / elapsed : 0;
        long? eta = running && processed > 0 && total > processed
            ? (long)(elapsed / processed * (total - processed)) : (long?)null;

        return new ScrubStatus
        {
            State = running ? (_pausedReason != null && _state == "running" ? "paused" : _state) : "idle",
            Trigger = running ? _trigger : null,
            StartedUtc = running ? _startedUtc : null,
            Phase = running ? _phase : null,
            Total = running ? total : 0,
            Processed = running ? processed : 0,
            BytesRead = running ? bytes : 0,
            MismatchesFound = running ? Volatile.Read(ref _found) : 0,
            CurrentPath = running ? _currentPath : null,
            BytesPerSecond = Math.Round(rate),
            EtaSeconds = eta,
            PausedReason = running ? _pausedReason : null,
            LastRun = last,
            NextScheduledUtc = nextScheduledUtc,
            HashedFiles = _index.Count,
            UnresolvedMismatches = unresolved,
            AcknowledgedMismatches = acknowledged,
            Settings = GetSettings(),
        };
    }

    private void Run(string trigger, CancellationToken ct)
    {
        var summary = new ScrubRunSummary { StartedUtc = _startedUtc, Trigger = trigger };
        try
        {
            // Entries is set only when the run completes. Cancelled and failed runs keep the
            // default.
            summary.Entries = Execute(summary, ct);
            summary.Status = "Completed";
        }
        catch (OperationCanceledException)
        {
            summary.Status = "Cancelled";
            summary.Message = "The scrub was cancelled; the next one continues with the files that were checked longest ago.";
        }
        catch (Exception ex)
        {
            summary.Status = "Failed";
            summary.Message = "The scrub stopped: " + ex.Message;
            Log($"[Scrub] failed: {ex}");
        }
        finally
        {
            summary.FinishedUtc = DateTime.UtcNow;
            // The last run is stored whatever the outcome.
            lock (_resultsLock)
            {
                _lastRun = summary;
                SaveResultsLocked();
            }
            _currentPath = null;
            _phase = null;
            _pausedReason = null;
            _state = "idle";
            // Integer division, so anything under 1 MiB reports as 0.
            Log($"[Scrub] {summary.Status}: {summary.FilesChecked} file(s) checked, {summary.MismatchesFound} mismatch(es), {summary.BytesRead / (1024 * 1024)} MiB read.");
        }
    }

    private int Execute(ScrubRunSummary summary, CancellationToken ct)
    {
        var roots = Roots;

        // Forget what the earlier run found out about files that no longer exist or were rewritten —
        // the list should say what is wrong now, not what was wrong at some point.
        _phase = "Reviewing earlier results";
        PruneResolvedMismatches(roots);

        _phase = "Listing files";
        // A false return ends the run only when cancellation was requested. Otherwise listing goes
        // ahead.
        if (!Governor.WaitWhilePaused(ct))
            ct.ThrowIfCancellationRequested();

        // The plan: every indexed path, the ones verified longest ago first.
        var plan = _index.EnumerateEntries()
            .Select(e => new Item(e.Path, e.VerifiedAtUtc.Ticks))
            .ToList();
        // Ascending ticks put the files verified longest ago first. The sort is not stable, so
        // files with equal times come in no fixed order.
        plan.Sort((a, b) => a.VerifiedTicks.CompareTo(b.VerifiedTicks));
        Volatile.Write(ref _total, plan.Count);

        // Mismatches somebody has already looked at stay out of the way of the reads.
        HashSet<string> acknowledged;
        lock (_resultsLock)
            acknowledged = new HashSet<string>(_mismatches.Where(m => m.Acknowledged).Select(m => m.Path), IndexScope.PathComparer);

        _phase = "Verifying files";
        var clock = Stopwatch.StartNew();
        foreach (var item in plan)
        {
            ct.ThrowIfCancellationRequested();
            // Skipped and failed files count as processed too, so Processed reaches Total and the
            // ETA stays meaningful.
            Interlocked.Increment(ref _processed);

            if (!WaitWhileBusy(ct))
                ct.ThrowIfCancellationRequested();

            // The acknowledged set is a snapshot from the start of the run. A path acknowledged
            // after that is still read in this run.
            if (acknowledged.Contains(item.Path)) { summary.SkippedAcknowledged++; continue; }

            ContentHashEntry baseline;
            if (!_index.TryGet(item.Path, out baseline))
            {
                // dropped between the listing and now (deleted or renamed)
                if (IndexScope.ResolveFile(roots, item.Path) == null) summary.SkippedMissing++;
                else summary.SkippedChanged++;
                continue;
            }

            _currentPath = item.Path;
            // Only the verification is timed. The throttle spaces reads by that elapsed time
            // against the recorded size.
            clock.Restart();
            HashVerifyResult result;
            try
            {
                result = _index.Verify(item.Path, ct, true);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // one unreadable file is noted and the scrub carries on
                summary.Unreadable++;
                Log("[Scrub] Could not verify " + item.Path + ": " + ex.Message);
                continue;
            }

            switch (result.Outcome)
            {
                case HashVerifyOutcome.Ok:
                    summary.FilesChecked++;
                    summary.BytesRead += baseline.Size;
                    Interlocked.Add(ref _bytes, baseline.Size);
                    break;

                case HashVerifyOutcome.Mismatch:
                    summary.FilesChecked++;
                    summary.BytesRead += baseline.Size;
                    Interlocked.Add(ref _bytes, baseline.Size);
                    summary.MismatchesFound++;
                    Interlocked.Increment(ref _found);
                    // A missing actual hash is stored as an empty string.
                    if (RecordMismatch(baseline, result.ActualSha256 ?? string.Empty))
                        summary.NewMismatches++;
                    break;

                case HashVerifyOutcome.Changed:
                // A file with no recorded hash is counted with the changed ones, not as a
                // mismatch.
                case HashVerifyOutcome.NoBaseline:
                    summary.SkippedChanged++;
                    break;

                case HashVerifyOutcome.Missing:
                    summary.SkippedMissing++;
                    break;

                // A file the index reports busy counts as unreadable and is not retried in this
                // run.
                case HashVerifyOutcome.Busy:
                    summary.Unreadable++;
                    break;
            }

            // The rate is re-read from the config for every file, so an UpdateSettings during a
            // run takes effect at the next file.
            Governor.MaxBytesPerSecond = _config.ScrubMaxBytesPerSecond;
            Governor.Throttle(clock.Elapsed, baseline.Size, ct);
        }

        // Files nobody has ever hashed: queue them for their first hash, recently changed ones aside,
        // so a scrub over a large volume does not hash everything in one sitting.
        if (_config.ScrubBuildBaseline)
            summary.BaselineQueued = QueueUnhashedFiles(roots, ct);

        return plan.Count;
    }

    /// <summary>Waits out whatever the governor has paused (memory pressure, a backup in progress); the return value says whether the scrub may carry on.</summary>
    private bool WaitWhileBusy(CancellationToken ct)
    {
        if (!Governor.IsPaused())
        {
            _pausedReason = null;
            // The phase is restored only while running, so a cancelling run keeps its last phase.
            if (_state == "running") _phase = "Verifying files";
            // Returns false once cancellation is requested, even when nothing is paused.
            return !ct.IsCancellationRequested;
        }

        _pausedReason = "Waiting: the process is short of memory or a backup is running.";
        bool resumed = Governor.WaitWhilePaused(ct);
        _pausedReason = null;
        return resumed;
    }

    /// <summary>Records a mismatch, refreshing an existing one. Returns true if it was not listed before.</summary>
    private bool RecordMismatch(ContentHashEntry baseline, string actual)
    {
        lock (_resultsLock)
        {
            var existing = _mismatches.FirstOrDefault(m => m.Path.Equals(baseline.Path, StringComparison.OrdinalIgnoreCase));
            var now = DateTime.UtcNow;
            if (existing != null)
            {
                existing.ActualSha256 = actual;
                existing.LastSeenUtc = now;
                existing.Occurrences++;
                // The expected hash, size and modification time are refreshed from the current
                // baseline, so a later prune compares the file against what was recorded most
                // recently.
                existing.ExpectedSha256 = baseline.Sha256;
                existing.RecordedModifiedUtc = baseline.ModifiedUtc;
                existing.Size = baseline.Size;
                // Every new or refreshed mismatch is written out at once, so rows survive a run
                // that later fails or is cancelled.
                SaveResultsLocked();
                return false;
            }

            if (_mismatches.Count >= MaxMismatches)
            {
                // make room by forgetting the oldest acknowledged one; unresolved ones are the point
                var victim = _mismatches.Where(m => m.Acknowledged).OrderBy(m => m.LastSeenUtc).FirstOrDefault()
                    ?? _mismatches.OrderBy(m => m.FirstSeenUtc).First();
                // When every listed mismatch is unresolved, the one first seen longest ago is
                // dropped instead, so the list never grows past MaxMismatches, because one row
                // always leaves before another is added.
                _mismatches.Remove(victim);
            }

            _mismatches.Add(new ScrubMismatch
            {
                Path = baseline.Path,
                ExpectedSha256 = baseline.Sha256,
                ActualSha256 = actual,
                Size = baseline.Size,
                RecordedModifiedUtc = baseline.ModifiedUtc,
                FirstSeenUtc = now,
                LastSeenUtc = now,
            });
            SaveResultsLocked();
            return true;
        }
    }

    /// <summary>
    /// Forgets the mismatches that are no longer true: the file is gone, or its size or modification
    /// time changed since the check.
    /// </summary>
    private void PruneResolvedMismatches(IReadOnlyList<string> roots)
    {
        List<ScrubMismatch> snapshot;
        // The check works on a copy so the file system is touched without holding the results
        // lock.
        lock (_resultsLock) snapshot = _mismatches.ToList();
        if (snapshot.Count == 0) return;

        var resolved = new List<ScrubMismatch>();
        foreach (var m in snapshot)
        {
            string abs = IndexScope.ResolveFile(roots, m.Path);
            if (abs == null) { resolved.Add(m); continue; }   // deleted or renamed away

            try
            {
                var fi = new FileInfo(abs);
                // Ticks must match exactly. Any change of size or write time counts as rewritten.
                if (fi.Length != m.Size || fi.LastWriteTimeUtc.Ticks != m.RecordedModifiedUtc.Ticks)
                    resolved.Add(m);                          // rewritten since the check
            }
            catch (IOException) { }
        }
        if (resolved.Count == 0) return;

        lock (_resultsLock)
        {
            foreach (var m in resolved) _mismatches.Remove(m);
            SaveResultsLocked();
        }
    }

    /// <summary>Queues every indexed-looking file that has no recorded hash yet; returns how many were queued.</summary>
    private int QueueUnhashedFiles(IReadOnlyList<string> roots, CancellationToken ct)
    {
        _phase = "Queueing files without a recorded hash";
        int queued = 0;
        int swept = 0;
        long settled = DateTime.UtcNow.AddMinutes(-5).Ticks;   // newer ones may still be being written

        foreach (var file in IndexScope.EnumerateFiles(roots, "/", true, 64, null, ct))
        {
            ct.ThrowIfCancellationRequested();
            // every 256 files the walk waits out whatever the governor has paused
            if ((++swept & 0xFF) == 0 && !Governor.WaitWhilePaused(ct))
                ct.ThrowIfCancellationRequested();

            // Files written within the last five minutes are left for a later scrub.
            if (file.MtimeTicks > settled) continue;
            if (_index.TryGet(file.Relative, out _)) continue;

            if (!_index.Enqueue(file.Relative)) break;   // queue full
            // Queueing stops at whichever comes first: the index refusing more, or
            // MaxBaselineQueue files in this run.
            if (++queued >= MaxBaselineQueue) break;
        }
        return queued;
    }

    // ---- restoring ---------------------------------------------------------------------------------

    /// <summary>
    /// The copies the server still has that match the hash recorded for the file: earlier versions
    /// first, then whatever still sits in the recycle bin, then copies found in the backups.
    /// Returns null when there is no mismatch listed for the path.
    /// </summary>
    public async Task<RestoreCandidates> FindCandidatesAsync(string path, CancellationToken ct)
    {
        string canonical = PathGuard.NormalizeRelative(path);
        if (canonical == null) return null;

        ScrubMismatch mismatch;
        lock (_resultsLock)
            mismatch = _mismatches.FirstOrDefault(m => m.Path.Equals(canonical, StringComparison.OrdinalIgnoreCase));
        if (mismatch == null) return null;

        var found = new RestoreCandidates { Path = mismatch.Path, ExpectedSha256 = mismatch.ExpectedSha256 };

        try
        {
            if (_versions != null)
                foreach (var v in _versions.GetVersions(mismatch.Path))
                {
                    // A stored ContentHash decides on its own. Without one, the text content is
                    // hashed as UTF-8, and only when it is non-empty and the recorded size
                    // matches. Text whose UTF-8 bytes differ from the stored file never matches.
                    bool match = v.ContentHash != null
                        ? v.ContentHash.Equals(mismatch.ExpectedSha256, StringComparison.OrdinalIgnoreCase)
                        : v.Content.Length > 0 && v.Size == mismatch.Size &&
                          Sha256Hex(System.Text.Encoding.UTF8.GetBytes(v.Content)).Equals(mismatch.ExpectedSha256, StringComparison.OrdinalIgnoreCase);
                    if (match)
                        found.Versions.Add(new VersionCandidate { Id = v.Id, CreatedAt = v.CreatedAt, CreatedBy = v.CreatedBy, Size = v.Size });
                }
        }
        catch (Exception ex) { Log("[Scrub] Could not look through the versions of " + mismatch.Path + ": " + ex.Message); }

        // Errors other than cancellation are only logged, so candidates from versions and backups
        // are still returned.
        try { FindInRecycleBin(mismatch, found, ct); }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { Log("[Scrub] Could not look through the recycle bin for " + mismatch.Path + ": " + ex.Message); }

        if (_backups != null)
        {
            try { found.Backups = await _backups.FindCopiesAsync(mismatch.Path, mismatch.ExpectedSha256, 5, ct); }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { found.BackupNote = "The backups could not be searched: " + ex.Message; }
        }

        return found;
    }

    private void FindInRecycleBin(ScrubMismatch mismatch, RestoreCandidates found, CancellationToken ct)
    {
        string recycle = Path.Combine(_root, ".recycle");
        if (!Directory.Exists(recycle)) return;

        // A path without '/' gives index 0, so the whole path is used as the name.
        string name = mismatch.Path[(mismatch.Path.LastIndexOf('/') + 1)..];
        int tried = 0;
        foreach (string entry in Directory.EnumerateFiles(recycle))
        {
            ct.ThrowIfCancellationRequested();
            string entryName = Path.GetFileName(entry);
            var m = RecycleName.Match(entryName);
            if (!m.Success || !m.Groups["name"].Value.Equals(name, StringComparison.OrdinalIgnoreCase)) continue;
            // only a copy of the same size is worth reading, and only those that actually hash to the
            // recorded value are offered
            if (++tried > 50) break;

            var fi = new FileInfo(entry);
            // Copies larger than 2 GiB are never hashed here.
            if (fi.Length != mismatch.Size || fi.Length > 2L * 1024 * 1024 * 1024) continue;
            string sha = "";
            // Sharing write and delete lets other processes keep writing or removing the entry
            // while it is hashed.
            using (var fs = new FileStream(entry, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 81920, FileOptions.SequentialScan))
                sha = Convert.ToHexString(SHA256.HashData(fs));
            // ToHexString yields upper case, hence the case-blind comparison.
            if (!sha.Equals(mismatch.ExpectedSha256, StringComparison.OrdinalIgnoreCase)) continue;

            found.RecycleBin.Add(new RecycleCandidate { Name = entryName, Size = fi.Length, DeletedUtc = ParseRecycleTime(entryName) });
        }
    }

    private static DateTime? ParseRecycleTime(string entryName)
    {
        // files get yyyyMMdd_HHmmssfff_, older entries yyyyMMdd_HHmmss_
        if (entryName.Length < 18) return null;
        // Only entries whose first 18 characters parse as yyyyMMdd_HHmmssfff get a time. With the
        // older form the slice ends in the underscore and two name characters, so the parse fails
        // and the result is null. The stamp is read as local time and converted to UTC.
        return DateTime.TryParseExact(entryName[..18], "yyyyMMdd_HHmmssfff", CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeLocal | DateTimeStyles.AdjustToUniversal, out var t) ? t : null;
    }

    private static string Sha256Hex(byte[] data) => Convert.ToHexString(SHA256.HashData(data));

    // ---- shutdown ----------------------------------------------------------------------------------

    public void Dispose()
    {
        // Set first so a Start racing with disposal returns false.
        _disposed = true;
        try { Cancel(); } catch { }
        Thread t;
        lock (_runLock) t = _thread;
        // Waits at most three seconds. The thread is a background thread, so it does not keep the
        // process alive if it lingers.
        try { t?.Join(TimeSpan.FromSeconds(3)); } catch { }
        lock (_runLock)
        {
            try { _cts?.Dispose(); } catch { }
            _cts = null;
        }
    }

    // ---- state -------------------------------------------------------------------------------------

    private sealed class ResultsFile
    {
        /// <summary>
        /// Written into every results file.
        /// </summary>
        public int Version { get; set; } = 1;
        public ScrubRunSummary LastRun { get; set; }
        public List<ScrubMismatch> Mismatches { get; set; } = new();
    }

    /// <summary>
    /// Path plus the verification time read at listing, used only for ordering.
    /// </summary>
    private readonly struct Item
    {
        public Item(string path, long verifiedTicks) { Path = path; VerifiedTicks = verifiedTicks; }
        public string Path { get; }
        public long VerifiedTicks { get; }
    }
}
