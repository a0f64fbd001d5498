/*
 * Checks that a backup provider's newest usable snapshot can really be restored, by downloading a
 * random, size-capped sample of its objects, decrypting each one and comparing its length and
 * SHA-256 with the manifest. Start launches one background run at a time; RunAsync wraps
 * VerifyAsync, which picks the snapshot and the sample and calls VerifyObjectAsync per object.
 * Progress is published as an immutable snapshot that is replaced whole, and the counters behind
 * it are updated atomically. Each finished run is put at the front of a capped results list that
 * is persisted to JSON, and failed or errored runs publish an event. FindCopiesAsync separately
 * searches recent manifests of all enabled providers for backup copies of one file.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using FileServerLib.Models;

namespace FileServerLib.Services;

/// <summary>
/// Proves the latest backup is restorable. Downloads a sample of the newest snapshot's objects,
/// decrypts them and compares them with the manifest's hash — read-only against the provider.
/// </summary>
public sealed class BackupVerifyService : IDisposable
{
    /// <summary>Latest run results are kept (per provider).</summary>
    private const int MaxResultsKept = 50;
    /// <summary>Errors recorded per run; the counts keep every kind.</summary>
    private const int MaxErrorsKept = 50;
    /// <summary>Safety cap on the sample size (objects).</summary>
    private const int MaxSampleCount = 2000;

    /// <summary>
    /// Shared by loading and saving the results file: written camel-cased and indented, read back
    /// without regard to property-name case.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    private readonly FileServerConfig _config;
    /// <summary>
    /// Source of provider readers, snapshot lists and manifests for both the verify run and the
    /// copy lookup.
    /// </summary>
    private readonly BackupService _backup;
    private readonly ServerEventHub? _events;
    /// <summary>
    /// Results are kept under the root's .fsdata folder, so they survive restarts of the service.
    /// </summary>
    private readonly string _resultsFile;
    /// <summary>
    /// Guards _results and its file write; RunAsync inserts under it and GetResults reads under it,
    /// so a reader never sees a half-trimmed list.
    /// </summary>
    private readonly object _resultsLock = new();
    private readonly List<BackupVerifyResult> _results = new();
    /// <summary>
    /// One-slot gate that lets only one FindCopiesAsync lookup run at a time; later callers wait
    /// their turn.
    /// </summary>
    private readonly SemaphoreSlim _copyLookupGate = new(1, 1);
    /// <summary>
    /// Guards _runTask and _runCts so that starting, cancelling, disposing and IsRunning see one
    /// consistent run.
    /// </summary>
    private readonly object _runLock = new();
    private Task? _runTask;
    private CancellationTokenSource? _runCts;
    /// <summary>
    /// Replaced whole rather than changed in place, so GetProgress callers always get a
    /// self-consistent snapshot without taking a lock.
    /// </summary>
    private volatile BackupVerifyProgress _progress = new() { Running = false };
    /// <summary>
    /// These counters are bumped by the run through Interlocked and read with Volatile in
    /// SetProgress; Start zeroes them for each new run.
    /// </summary>
    private int _done;
    private int _failedCount;
    private long _bytes;
    private int _total;
    private string _phase = "Idle";
    private bool _disposed;

    /// <summary>How long a verify may wait for memory headroom before it stops; it resumes when memory frees up.</summary>
    private static readonly TimeSpan MaxMemoryWait = TimeSpan.FromMinutes(10);

    /// <summary>Optional log sink.</summary>
    public event Action<string>? LogMessage;

    /// <summary>
    /// Asked before every object download: true pauses the verify — until the process is no longer
    /// short of memory — so a routine check does not take a running server down.
    /// </summary>
    public Func<bool>? ShouldPause { get; set; }

    /// <summary>Creates the service and loads the saved results.</summary>
    public BackupVerifyService(FileServerConfig config, BackupService backup, string rootDirectory,
        ServerEventHub? events)
    {
        // Only stores its inputs and loads the saved history; no run starts until Start or
        // RunNowAsync is called.
        _config = config;
        _backup = backup;
        _events = events;
        _resultsFile = Path.Combine(rootDirectory, ".fsdata", "backup-verify.json");
        LoadResults();
    }

    private void Log(string message)
    {
        // A throwing log subscriber is swallowed, so logging can never break a verification run or
        // the copy lookup.
        try { LogMessage?.Invoke(message); } catch { }
    }

    // ------------------------------------------------------------------
    // Results
    // ------------------------------------------------------------------

    private sealed class ResultsFile
    {
        /// <summary>
        /// Written into the JSON file alongside the results list.
        /// </summary>
        public int Version { get; set; } = 1;
        public List<BackupVerifyResult> Results { get; set; } = new();
    }

    /// <summary>
    /// Runs from the constructor before any run can exist, so it fills _results without taking the
    /// lock.
    /// </summary>
    private void LoadResults()
    {
        try
        {
            // A null read leaves the history empty; only the first MaxResultsKept entries of a
            // file are taken, newest first as saved.
            var file = AtomicFile.ReadJson<ResultsFile>(_resultsFile, Json);
            if (file == null)
                return;
            _results.AddRange(file.Results.Take(MaxResultsKept));
        }
        catch (Exception ex)
        {
            // An unreadable file is not fatal: the service starts with no history and the next
            // finished run overwrites the file.
            Log($"[BackupVerify] The saved results could not be read ({ex.Message}); starting without them.");
        }
    }

    /// <summary>
    /// The Locked suffix means the caller must hold _resultsLock; RunAsync calls it inside that
    /// lock right after inserting.
    /// </summary>
    private void SaveResultsLocked()
    {
        try
        {
            AtomicFile.WriteJson(_resultsFile, new ResultsFile
            {
                Results = _results.Take(MaxResultsKept).ToList()
            }, Json);
        }
        catch (Exception ex)
        {
            // A failed save is only logged: the in-memory list keeps the result, and the next
            // run's save writes it out again.
            Log($"[BackupVerify] The results could not be saved: {ex.Message}");
        }
    }

    /// <summary>The kept results, newest first; optionally only those of one provider.</summary>
    public List<BackupVerifyResult> GetResults(string? providerId = null, int limit = 20)
    {
        // Filters by provider id case-insensitively and clamps the limit to 1..50, e.g. limit 0
        // returns one result and 500 returns at most 50; the list returned is a new copy.
        lock (_resultsLock)
        {
            return _results
                .Where(r => providerId == null || r.ProviderId.Equals(providerId, StringComparison.OrdinalIgnoreCase))
                .Take(Math.Clamp(limit, 1, MaxResultsKept))
                .ToList();
        }
    }

    /// <summary>The newest kept result of a provider, or null if it was never verified.</summary>
    public BackupVerifyResult? Latest(string providerId) => GetResults(providerId, 1).FirstOrDefault();

    // ------------------------------------------------------------------
    // Progress / run control
    // ------------------------------------------------------------------

    /// <summary>Progress of the current run (or the idle state).</summary>
    public BackupVerifyProgress GetProgress() => _progress;

    /// <summary>True while a run is in progress.</summary>
    public bool IsRunning
    {
        get
        {
            // A completed task, whether finished, faulted or cancelled, counts as not running,
            // which is also what allows Start to begin the next run.
            lock (_runLock)
                return _runTask != null && !_runTask.IsCompleted;
        }
    }

    /// <summary>Starts a verification in the background.</summary>
    public BackupVerifyProgress Start(BackupVerifyRequest request, string trigger)
    {
        // All argument checks happen before the lock, so a bad request never disturbs the state of
        // a run that is already going.
        if (_disposed)
            throw new ObjectDisposedException(nameof(BackupVerifyService));
        if (string.IsNullOrWhiteSpace(request.ProviderId))
            throw new ArgumentException("providerId required");
        // Percent must lie in (0, 100]; NaN is rejected explicitly because NaN fails every
        // comparison and would otherwise slip through.
        if (request.Percent is { } pct && (double.IsNaN(pct) || pct <= 0 || pct > 100))
            throw new ArgumentException("percent must be above 0 and at most 100.");
        if (request.Sample is { } sample && (sample < 1 || sample > MaxSampleCount))
            throw new ArgumentException($"sample must be between 1 and {MaxSampleCount}.");
        // The budget is given in MiB; the accepted range is 1 to 1048576.
        if (request.MaxMiB is { } budget && (budget < 1 || budget > 1048576))
            throw new ArgumentException("maxMiB must be at least 1.");

        lock (_runLock)
        {
            // A second start while a run is active throws instead of queueing, so there is never
            // more than one run writing the shared counters.
            if (_runTask is { IsCompleted: false })
                throw new InvalidOperationException("A backup verification is already running.");

            // The token source of the previous, already completed run is disposed here, and a
            // fresh one belongs to the new run.
            _runCts?.Dispose();
            _runCts = new CancellationTokenSource();
            var token = _runCts.Token;
            // Counters are reset before the task starts, so the first SetProgress of the new run
            // never shows totals left over from the last one.
            _done = 0;
            _failedCount = 0;
            _bytes = 0;
            _total = 0;
            _phase = "Starting";
            var started = DateTime.UtcNow;
            _progress = new BackupVerifyProgress
            {
                Running = true,
                ProviderId = request.ProviderId,
                Trigger = trigger,
                StartedUtc = started,
                Phase = "Starting"
            };

            // The run is handed to the thread pool, so the caller gets the Starting snapshot back
            // at once while the work continues in the background.
            _runTask = Task.Run(() => RunAsync(request, trigger, started, token));
            return _progress;
        }
    }

    /// <summary>Requests cancellation of the running verification.</summary>
    public bool Cancel()
    {
        lock (_runLock)
        {
            // Returns false when no run is active or there is no token source, so repeated Cancel
            // calls and Dispose after a finished run do nothing.
            if (_runTask is not { IsCompleted: false } || _runCts == null)
                return false;
            try { _runCts.Cancel(); } catch { }
            // The counters are copied from the latest snapshot and CancelRequested is set;
            // SetProgress carries that flag forward until RunAsync replaces the snapshot with the
            // idle one.
            var current = _progress;
            _progress = new BackupVerifyProgress
            {
                Running = true,
                ProviderId = current.ProviderId,
                ProviderName = current.ProviderName,
                Trigger = current.Trigger,
                StartedUtc = current.StartedUtc,
                Phase = "Cancelling",
                Total = current.Total,
                Done = current.Done,
                Failed = current.Failed,
                Bytes = current.Bytes,
                CancelRequested = true
            };
            return true;
        }
    }

    /// <summary>Updates the snapshot of the running progress; keeps the counters and the cancel flag.</summary>
    private void SetProgress(string phase, string? providerName = null)
    {
        // Rebuilds the snapshot from the counters at the moment of the call, so Done, Failed and
        // Bytes shown to callers lag by at most one object.
        _phase = phase;
        var current = _progress;
        _progress = new BackupVerifyProgress
        {
            Running = true,
            ProviderId = current.ProviderId,
            ProviderName = providerName ?? current.ProviderName,
            Trigger = current.Trigger,
            StartedUtc = current.StartedUtc,
            Phase = phase,
            Total = Volatile.Read(ref _total),
            Done = Volatile.Read(ref _done),
            Failed = Volatile.Read(ref _failedCount),
            Bytes = Interlocked.Read(ref _bytes),
            CancelRequested = current.CancelRequested
        };
    }

    /// <summary>
    /// Runs a verification and waits for it. Folder copies run it inline so the copy result knows the
    /// backup it rests on was checkable.
    /// </summary>
    public async Task<BackupVerifyResult> RunNowAsync(BackupVerifyRequest request, string trigger,
        CancellationToken cancellationToken = default)
    {
        // Start throws if a run is already active, so this never waits on a run someone else
        // began.
        Start(request, trigger);
        Task? task;
        // The task is read under the lock because Start assigned it under the same lock.
        lock (_runLock)
            task = _runTask;
        if (task != null)
            await task.WaitAsync(cancellationToken);
        // RunAsync stores its result before its task completes, so after the wait the newest
        // result of this provider is the one this run produced.
        return Latest(request.ProviderId)
               ?? throw new InvalidOperationException("The verification produced no result.");
    }

    // ------------------------------------------------------------------
    // The run
    // ------------------------------------------------------------------

    private async Task RunAsync(BackupVerifyRequest request, string trigger, DateTime started,
        CancellationToken ct)
    {
        // Built before any work starts, so even a run that throws at once still yields a stored
        // result with times and status.
        var result = new BackupVerifyResult
        {
            ProviderId = request.ProviderId,
            StartedUtc = started,
            Trigger = trigger
        };
        var runSw = Stopwatch.StartNew();
        try
        {
            await VerifyAsync(request, result, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            result.Status = "Cancelled";
            result.Message = "The verification was cancelled.";
        }
        catch (Exception ex)
        {
            result.Status = "Error";
            // The exception text goes through Safe, which keeps it to one line of at most 300
            // characters in the stored result.
            result.Message = $"The verification could not run: {Safe(ex.Message)}";
            AddError(result, "provider_error", null, result.Message);
        }
        finally
        {
            // Finish time and duration are set for every outcome, including cancellation and
            // errors.
            result.FinishedUtc = DateTime.UtcNow;
            result.DurationMs = runSw.ElapsedMilliseconds;
        }

        lock (_resultsLock)
        {
            // New results go to index 0 and the list is trimmed to 50, so the stored order is
            // always newest first; e.g. a 51st result drops the oldest one.
            _results.Insert(0, result);
            if (_results.Count > MaxResultsKept)
                _results.RemoveRange(MaxResultsKept, _results.Count - MaxResultsKept);
            SaveResultsLocked();
        }

        // The idle snapshot replaces the running one only after the result is saved, so a caller
        // that sees Running false can already read the result.
        _progress = new BackupVerifyProgress
        {
            Running = false,
            ProviderId = result.ProviderId,
            ProviderName = result.ProviderName,
            Phase = "Idle"
        };

        Log($"[BackupVerify] {result.ProviderName}: {result.Status} ({result.Passed}/{result.Sampled} objects ok, {result.Failed} failed) in {result.DurationMs} ms.");

        // Only Failed and Error publish an event; Passed, Cancelled and Inconclusive runs are just
        // logged.
        if (result.Status is "Failed" or "Error")
        {
            // For a failure the text lists the error counts, e.g. "failed: 3 of 20 sampled
            // object(s) could not be verified (hash_mismatch: 2, missing_object: 1)."
            var text = result.Status == "Failed"
                ? $"Backup verification of '{result.ProviderName}' failed: {result.Failed} of {result.Sampled} sampled object(s) could not be verified" +
                  (result.ErrorCounts.Count > 0
                      ? " (" + string.Join(", ", result.ErrorCounts.Select(p => $"{p.Key}: {p.Value}")) + ")."
                      : ".")
                : $"Backup verification of '{result.ProviderName}' could not run: {result.Message}";
            // The event carries the error-count dictionary and the snapshot id so subscribers can
            // act without reading the stored result.
            _events?.Publish("backup.verify_failed", null, result.ProviderName, text,
                new Dictionary<string, object?>
                {
                    ["providerId"] = result.ProviderId,
                    ["snapshotId"] = result.SnapshotId,
                    ["status"] = result.Status,
                    ["sampled"] = result.Sampled,
                    ["failed"] = result.Failed,
                    ["errorCounts"] = result.ErrorCounts,
                    ["trigger"] = result.Trigger
                });
        }
    }

    /// <summary>Checks an object set; the loaded snapshots are the newest one with a readable manifest.</summary>
    private async Task VerifyAsync(BackupVerifyRequest request, BackupVerifyResult result, CancellationToken ct)
    {
        // Opening the reader is the first point where a bad provider id or configuration can
        // throw; RunAsync turns that into an Error result.
        SetProgress("Connecting");
        await using var reader = _backup.OpenVerifyReader(request.ProviderId);
        result.ProviderName = reader.Provider.Name;
        result.ProviderType = reader.Provider.Type.ToString();

        SetProgress("Finding the newest snapshot", reader.Provider.Name);
        // Snapshots are examined in the order this call returns them.
        var snapshots = await _backup.GetSnapshotsAsync(request.ProviderId);
        BackupManifest? manifest = null;
        BackupSnapshot? chosen = null;
        var tried = 0;
        // At most the first five snapshots with a non-blank id are tried; the first one whose
        // manifest loads wins.
        foreach (var snapshot in snapshots.Where(s => !string.IsNullOrWhiteSpace(s.SnapshotId)).Take(5))
        {
            ct.ThrowIfCancellationRequested();
            tried++;
            BackupManifest? candidate;
            try
            {
                candidate = await reader.LoadManifestAsync(snapshot.SnapshotId, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Every unreadable manifest adds a warning, but only the first snapshot tried adds
                // an error, and that error later makes the outcome Failed rather than Error.
                result.Warnings.Add($"The manifest of snapshot {snapshot.SnapshotId} could not be read ({reader.Redact(ex.Message)}).");
                if (chosen == null && tried == 1)
                    AddError(result, "manifest_unreadable", null, "The manifest of the newest snapshot (" +
                                                                  snapshot.SnapshotId + ") could not be read: " +
                                                                  reader.Redact(ex.Message));
                continue;
            }

            // A null manifest is not an error: the loop just moves on to the next snapshot.
            if (candidate == null)
            {
                // No-manifest snapshots (interrupted runs) are the designed exception: the previous one is used.
                result.Warnings.Add($"Snapshot {snapshot.SnapshotId} has no manifest (the backup was interrupted); the previous snapshot is checked instead.");
                continue;
            }

            manifest = candidate;
            chosen = snapshot;
            break;
        }

        // With no usable manifest, the status is Failed when the first snapshot's manifest was
        // unreadable, and Error when snapshots were only missing or had no manifest; e.g. an empty
        // provider gives Error.
        if (manifest == null || chosen == null)
        {
            result.Status = result.Errors.Count > 0 ? "Failed" : "Error";
            result.Message = snapshots.Count == 0
                ? "The provider holds no snapshot."
                : "No snapshot of the provider has a readable manifest.";
            AddError(result, "no_snapshot", null, result.Message);
            return;
        }

        result.SnapshotId = chosen.SnapshotId;
        result.SnapshotCreatedUtc = manifest.CreatedUtc;
        result.SnapshotFileCount = manifest.Files.Count;
        // Bad signature and wrong snapshot end the run as Failed before any object is downloaded;
        // an unsigned manifest is still checked, with a warning; any other result counts as
        // signed.
        switch (reader.CheckManifest(chosen.SnapshotId, manifest))
        {
            case BackupService.ManifestCheck.BadSignature:
                result.ManifestSigned = false;
                result.Status = "Failed";
                result.Message = "The manifest failed its signature check: it was modified, or the backup data encryption key differs from the one that made the backup.";
                AddError(result, "manifest_signature", null, result.Message);
                return;
            case BackupService.ManifestCheck.WrongSnapshot:
                result.Status = "Failed";
                result.Message = "The manifest stored for this snapshot belongs to a different snapshot.";
                AddError(result, "manifest_mismatch", null, result.Message);
                return;
            case BackupService.ManifestCheck.Unsigned:
                result.ManifestSigned = false;
                result.Warnings.Add("This snapshot was written by an older version: its manifest is not signed, so its file list cannot be authenticated.");
                break;
            default:
                result.ManifestSigned = true;
                break;
        }

        // Entries with a blank key or one that IsSafeKey rejects are never downloaded.
        var items = manifest.Files
            .Where(f => !string.IsNullOrWhiteSpace(f.ObjectKey) && BackupService.VerifyReader.IsSafeKey(f.ObjectKey))
            .ToList();
        var skippedEntries = manifest.Files.Count - items.Count;
        if (skippedEntries > 0)
        {
            result.Warnings.Add($"{skippedEntries} manifest entr{(skippedEntries == 1 ? "y has" : "ies have")} no usable object key.");
            // If every entry of a non-empty manifest is unusable, the run fails instead of passing
            // as an empty snapshot.
            if (skippedEntries == manifest.Files.Count && manifest.Files.Count > 0)
            {
                result.Status = "Failed";
                result.Message = "No manifest entry has a usable object key.";
                AddError(result, "manifest_mismatch", null, result.Message);
                return;
            }
        }

        // An empty manifest counts as a pass with nothing to download.
        if (items.Count == 0)
        {
            result.Status = "Passed";
            result.Message = "The newest snapshot contains no files.";
            return;
        }

        // Percent wins over Sample, and both override the configured count.
        var fraction = request.Percent ?? request.Sample ?? _config.BackupVerifySampleCount;
        // With a percent the count is rounded up, e.g. 250 items at 10 percent gives ceil(25.0) =
        // 25, and 0.1 percent gives ceil(0.25) = 1; the clamp then caps it at the item count and
        // at 2000.
        var wanted = request.Percent != null
            ? (int)Math.Ceiling(items.Count * fraction / 100.0)
            : (int)fraction;
        wanted = Math.Clamp(wanted, 1, Math.Min(items.Count, MaxSampleCount));

        // The budget is in bytes, e.g. 64 MiB gives 67108864; the request's value wins over the
        // configured one, and anything below 1 becomes 1 MiB.
        var budget = Math.Max(1, request.MaxMiB ?? _config.BackupVerifyMaxMiB) * 1048576L;
        var selected = new List<BackupManifestItem>(wanted);
        long size = 0;
        // Ordering by a random key shuffles the items, so repeated runs tend to cover different
        // objects.
        foreach (var item in items.OrderBy(_ => Random.Shared.Next()))
        {
            if (selected.Count >= wanted)
                break;
            // The cost is the larger of the encrypted size and the plain size plus 64 bytes, so an
            // entry with an unknown or zero encrypted size still has a cost to charge.
            var cost = Math.Max(item.EncryptedSize, item.OriginalSize + 64);
            // An object bigger than the whole budget is counted as too large; one that only fails
            // to fit beside those already chosen is skipped without counting, and later, smaller
            // objects can still be picked.
            if (cost > budget)
            {
                result.SkippedTooLarge++;
                continue;
            }
            if (size + cost > budget)
                continue;
            size += cost;
            selected.Add(item);
        }
        if (result.SkippedTooLarge > 0)
            result.Warnings.Add($"{result.SkippedTooLarge} object(s) are larger than the {budget / 1048576} MiB budget of this run and were not eligible.");
        // If nothing fits, the result is Inconclusive rather than Passed, since no object was
        // checked.
        if (selected.Count == 0)
        {
            result.Status = "Inconclusive";
            result.Message = "No object fits into the data budget of this run; nothing was checked.";
            return;
        }

        // The total is published before the loop, so progress reads as 0 of N from the start.
        Volatile.Write(ref _total, selected.Count);
        SetProgress("Verifying objects");

        foreach (var item in selected)
        {
            // Cancellation is checked before each object; the exception leaves the loop and
            // RunAsync records the run as Cancelled.
            ct.ThrowIfCancellationRequested();
            // Gentle while the server is busy: the check waits for memory headroom before each object,
            // and scheduled runs pause between objects for as long as the last object took.
            if (!await WaitWhileShortOfMemoryAsync(ct))
            {
                // The process never got out of memory pressure in time: verifying objects then is what
                // keeps it there. Stop now and let a later run pick up.
                result.Status = "Cancelled";
                // An early stop keeps the counts gathered so far but reports Cancelled, so a
                // partial check is never shown as a pass.
                result.Message = "Stopped: the process stayed short of memory for too long. Run the verification again later.";
                return;
            }
            var itemTimer = Stopwatch.StartNew();
            // Every selected object counts as sampled whether it passes or fails; a null problem
            // means it passed.
            var problem = await VerifyObjectAsync(reader, item, result, ct);
            result.Sampled++;
            Interlocked.Increment(ref _done);
            if (problem == null)
            {
                result.Passed++;
            }
            else
            {
                result.Failed++;
                Interlocked.Increment(ref _failedCount);
                // Failures are recorded with the file's relative path, so the stored errors point
                // to the file that failed.
                AddError(result, problem.Value.Kind, item.RelativePath, problem.Value.Message);
            }
            SetProgress("Verifying objects");

            // Only scheduled runs pause between objects, for as long as the last object took with
            // a cap of two seconds; e.g. a 700 ms object is followed by a 700 ms pause and a 5 s
            // object by 2 s.
            if (result.Trigger == "scheduled")
                await Task.Delay(TimeSpan.FromMilliseconds(Math.Min(itemTimer.ElapsedMilliseconds, 2000)), ct);
        }

        // Any single failed object makes the whole run Failed.
        result.Status = result.Failed > 0 ? "Failed" : "Passed";
        result.Message = result.Failed > 0
            ? $"{result.Failed} of {result.Sampled} sampled object(s) failed verification."
            : $"All {result.Sampled} sampled object(s) were downloaded, decrypted and matched their recorded hash.";
    }

    /// <summary>Downloads one object to a temp file, decrypts it and verifies the SHA of the plain content.</summary>
    private async Task<(string Kind, string Message)?> VerifyObjectAsync(BackupService.VerifyReader reader,
        BackupManifestItem item, BackupVerifyResult result, CancellationToken ct)
    {
        // Both temp files get fresh GUID names, so parallel lookups or leftovers from earlier runs
        // cannot collide with them.
        var tempEncrypted = Path.Combine(Path.GetTempPath(), $"fsbackup_verify_{Guid.NewGuid():N}.enc");
        var tempPlain = Path.Combine(Path.GetTempPath(), $"fsbackup_verify_{Guid.NewGuid():N}.plain");
        // Both paths are registered before any file exists, and the finally block releases them on
        // every exit, including early returns and exceptions.
        TempFiles.Register(tempEncrypted);
        TempFiles.Register(tempPlain);
        try
        {
            // Cheap pre-check against the manifest's encrypted length: an object deleted from the store
            // must not turn into a zero-byte file that then decrypts into an unexplained error. A listing
            // or HEAD failure (rate limit, transient hiccup) must not forge a corruption finding either:
            // only "not there" reads as missing, everything else stays a download problem.
            long? actual;
            try
            {
                // A missing object turns into a null size through the first filter; any other
                // lookup failure becomes download_failed, unless it is this run's cancellation,
                // which propagates.
                actual = await reader.GetObjectSizeAsync(item.ObjectKey, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException && BackupService.VerifyReader.IsMissing(ex))
            {
                actual = null;
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                return ("download_failed", "Could not look up the object: " + reader.Redact(ex.Message));
            }
            if (actual == null)
                return ("missing_object", "The object is not in the backup store.");
            // A negative size, or an encrypted size the manifest does not record, skips this
            // comparison instead of reporting a mismatch.
            if (actual >= 0 && item.EncryptedSize > 0 && actual != item.EncryptedSize)
                return ("size_mismatch", $"The object is {actual} bytes but the manifest says {item.EncryptedSize}.");

            try
            {
                await using (var target = new FileStream(tempEncrypted, FileMode.Create, FileAccess.Write,
                                 FileShare.None, 81920, true))
                {
                    // The stream is closed before the file is measured and reopened for reading,
                    // so the size and the decryption both see the complete download.
                    await reader.DownloadObjectAsync(item.ObjectKey, target, ct);
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                // An object that disappears between the size check and the download is still
                // reported as missing, not as a download problem.
                return BackupService.VerifyReader.IsMissing(ex)
                    ? ("missing_object", "The object is not in the backup store.")
                    : ("download_failed", "The object could not be downloaded: " + reader.Redact(ex.Message));
            }
            // Downloaded bytes go into both the live progress counter and this run's result.
            Interlocked.Add(ref _bytes, new FileInfo(tempEncrypted).Length);
            result.BytesDownloaded += new FileInfo(tempEncrypted).Length;

            try
            {
                // The encrypted file is read as the source and the plain output goes to a second
                // temp file, so the hash is computed over the complete decrypted content.
                await using (var source = new FileStream(tempEncrypted, FileMode.Open, FileAccess.Read,
                                 FileShare.Read, 81920, true))
                await using (var plain = new FileStream(tempPlain, FileMode.Create, FileAccess.Write,
                                 FileShare.None, 81920, true))
                {
                    await reader.DecryptAsync(source, plain, ct);
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Any decryption exception except a cancellation becomes decrypt_failed, which
                // includes errors from a wrong key or damaged data.
                return ("decrypt_failed", "The object could not be decrypted: " + Safe(ex.Message));
            }

            var plainLength = new FileInfo(tempPlain).Length;
            await using (var plain = new FileStream(tempPlain, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true))
            {
                // The hash is compared as upper-case hex against the manifest's value, ignoring
                // case; a blank recorded hash skips this comparison.
                var hash = Convert.ToHexString(await SHA256.HashDataAsync(plain, ct));
                if (!string.IsNullOrWhiteSpace(item.Sha256) &&
                    !hash.Equals(item.Sha256, StringComparison.OrdinalIgnoreCase))
                    return ("hash_mismatch", "The decrypted content does not match the recorded SHA-256.");
            }
            // The length is checked after the hash, so content that is both the wrong size and the
            // wrong hash is reported as hash_mismatch.
            if (item.OriginalSize >= 0 && plainLength != item.OriginalSize)
                return ("length_mismatch", $"The decrypted content is {plainLength} bytes but the manifest says {item.OriginalSize}.");

            return null;
        }
        finally
        {
            TempFiles.Release(tempEncrypted);
            TempFiles.Release(tempPlain);
        }
    }

    /// <summary>
    /// Waits until the process is no longer short of memory, up to <see cref="MaxMemoryWait"/>.
    /// False means memory never freed up in time — the run then stops instead of finding its own
    /// object downloads to blame on the backup.
    /// </summary>
    private async Task<bool> WaitWhileShortOfMemoryAsync(CancellationToken ct)
    {
        // Only the delay time is counted, so the wait ends after about 300 polls of two seconds
        // once ten minutes are reached.
        var waited = TimeSpan.Zero;
        while (IsShortOfMemory())
        {
            if (waited >= MaxMemoryWait)
                return false;
            // The phase is set on each poll, so progress shows Waiting for memory for as long as
            // the pause lasts.
            SetProgress("Waiting for memory");
            // Cancellation during the wait throws from the delay, and RunAsync records the run as
            // Cancelled.
            await Task.Delay(TimeSpan.FromSeconds(2), ct);
            waited += TimeSpan.FromSeconds(2);
        }
        return true;
    }

    private bool IsShortOfMemory()
    {
        try
        {
            // With no hook set, or a hook that throws, this reports no memory shortage, so the run
            // never pauses.
            return ShouldPause?.Invoke() == true;
        }
        catch
        {
            return false;
        }
    }

    private static void AddError(BackupVerifyResult result, string kind, string? relativePath, string message)
    {
        // Every kind is counted, but only the first 50 error entries are kept; e.g. 70 hash
        // mismatches give a count of 70 and 50 listed errors.
        result.ErrorCounts[kind] = result.ErrorCounts.GetValueOrDefault(kind) + 1;
        if (result.Errors.Count < MaxErrorsKept)
            result.Errors.Add(new BackupVerifyError { Kind = kind, RelativePath = relativePath, Message = message });
    }

    private static string Safe(string? message)
    {
        // Blank messages get a fixed text so stored results never carry an empty message.
        if (string.IsNullOrWhiteSpace(message))
            return "unknown error";
        // Line breaks are turned into spaces and the text is cut to 300 characters, keeping each
        // message to one bounded line.
        var text = message.ReplaceLineEndings(" ").Trim();
        return text.Length <= 300 ? text : text[..300];
    }

    // ------------------------------------------------------------------
    // Copy choosing (used by the folder copy)
    // ------------------------------------------------------------------

    /// <summary>
    /// Backup copies of one file, newest first, for verifying a folder copy against the backup.
    /// Each provider is opened with its own key; the manifests of the newest snapshots are read.
    /// </summary>
    public async Task<List<BackupCopyCandidate>> FindCopiesAsync(string canonicalPath, string sha256,
        int maxSnapshots, CancellationToken ct)
    {
        var found = new List<BackupCopyCandidate>();
        // A path that will not normalize, or a blank hash, returns an empty list without touching
        // any provider.
        var wanted = PathGuard.NormalizeRelative(canonicalPath);
        if (wanted == null || string.IsNullOrWhiteSpace(sha256))
            return found;

        // One lookup runs at a time: a lookup started while another runs waits for it, so the
        // lookups cannot thrash the CPU next to each other. The cap of ten snapshots stays the hard limit.
        await _copyLookupGate.WaitAsync(ct);
        // The gate is released in finally, so a lookup that throws or is cancelled never blocks
        // the next one.
        try
        {
            foreach (var provider in _backup.ListEnabledProviderSummaries())
            {
                ct.ThrowIfCancellationRequested();
                // Errors are caught per provider: one unreachable provider is logged and skipped
                // while the others are still searched.
                try
                {
                    await using var reader = _backup.OpenVerifyReader(provider.ProviderId);
                    var snapshots = await _backup.GetSnapshotsAsync(provider.ProviderId);
                    // The snapshot count is clamped to 1..10, e.g. 0 searches one snapshot and 25
                    // searches ten.
                    foreach (var snapshot in snapshots.Take(Math.Clamp(maxSnapshots, 1, 10)))
                    {
                        ct.ThrowIfCancellationRequested();
                        var manifest = await reader.LoadManifestAsync(snapshot.SnapshotId, ct);
                        if (manifest == null)
                            continue;
                        // A manifest that fails its signature check names files and hashes no run may have
                        // written: counting it as a backup copy would report a backup that may not exist.
                        if (reader.CheckManifest(snapshot.SnapshotId, manifest) is
                            BackupService.ManifestCheck.BadSignature or BackupService.ManifestCheck.WrongSnapshot)
                            continue;
                        // The entry must match both the hash and the normalized path,
                        // case-insensitively; at most one entry per manifest is taken.
                        var item = manifest.Files.FirstOrDefault(f =>
                            f.Sha256.Equals(sha256, StringComparison.OrdinalIgnoreCase) &&
                            string.Equals(PathGuard.NormalizeRelative(f.RelativePath), wanted,
                                StringComparison.OrdinalIgnoreCase));
                        if (item != null)
                        {
                            found.Add(new BackupCopyCandidate
                            {
                                ProviderId = provider.ProviderId,
                                ProviderName = provider.Name,
                                SnapshotId = snapshot.SnapshotId,
                                SnapshotCreatedUtc = manifest.CreatedUtc,
                                Size = item.OriginalSize
                            });
                        }
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    Log($"[BackupVerify] Could not look for copies in provider '{provider.Name}': {Safe(ex.Message)}");
                }
            }
        }
        finally
        {
            _copyLookupGate.Release();
        }
        // Copies from all providers are merged and ordered by the manifest's creation time, newest
        // first.
        return found.OrderByDescending(c => c.SnapshotCreatedUtc).ToList();
    }

    /// <summary>A backup copy of a file, as seen by the copy verifier.</summary>
    public sealed class BackupCopyCandidate
    {
        /// <summary>
        /// The size given is the file's plain size from the manifest entry.
        /// </summary>
        public string ProviderId { get; set; } = "";
        public string ProviderName { get; set; } = "";
        public string SnapshotId { get; set; } = "";
        public DateTime SnapshotCreatedUtc { get; set; }
        public long Size { get; set; }
    }

    /// <summary>Stops a running verification.</summary>
    public void Dispose()
    {
        // The flag is set first so that a Start racing with Dispose throws instead of starting a
        // run with disposed state.
        _disposed = true;
        // Cancel only signals the run; Dispose does not wait for the run task to finish.
        try { Cancel(); } catch { }
        lock (_runLock)
        {
            try { _runCts?.Dispose(); } catch { }
            _runCts = null;
        }
        // The gate is disposed last; a lookup that is still waiting on it may see that disposal.
        _copyLookupGate.Dispose();
    }
}
