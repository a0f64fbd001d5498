/*
 * Keeps the history of backup jobs for the backup service in `_jobs`, a dictionary shared under
 * `_lock`; every change to it is written as JSON through `AtomicFile`. At startup it reloads that
 * history and marks jobs left Pending or Running as interrupted. While a job runs, progress
 * updates recompute throughput and remaining time, but write to disk only after
 * `JobProgressPersistInterval` has passed unless a write is forced. Transient transport errors are
 * retried with exponential backoff. Listing snapshots first reads the provider's own remote index
 * and manifests, then those of same-type providers that `IsLikelySameRemoteTarget` accepts, and
 * finally builds them from completed jobs in the local history.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using FileServerLib.Models;
using Renci.SshNet.Common;

namespace FileServerLib.Services;

public partial class BackupService : IDisposable
{
    /// <summary>
    /// Logs a throttled message and adds a synthetic failed job, unless this provider already
    /// recorded the same message less than an hour ago. For example, the same error 30 minutes
    /// later adds no job, while the same error 61 minutes later, or a different error at once, adds
    /// one.
    /// </summary>
    private void RecordAutomationFailure(BackupProvider provider, string trigger, Exception ex)
    {
        // The `Redact` output is what gets logged, compared against the previous failure and
        // stored, so the dedupe check and the stored job use the same text.
        var message = Redact(ex.Message, provider);
        LogThrottled("auto:" + provider.Id, $"[Backup] Automatic {trigger} backup for provider {provider.Id} could not start: {message}");
        if (_lastAutomationFailure.TryGetValue(provider.Id, out var prev)
            && prev.Item1 == message
            && DateTime.UtcNow - prev.Item2 < TimeSpan.FromHours(1))
        {
            return;
        }

        // This timestamp is set before the job is built, so an identical failure within the hour
        // stays suppressed even if recording below throws.
        _lastAutomationFailure[provider.Id] = (message, DateTime.UtcNow);
        try
        {
            var now = DateTime.UtcNow;
            // Start and finish share one timestamp because the job never ran; it exists only so
            // the failure shows up in job history.
            var failed = new BackupJobState
            {
                Type = BackupJobType.Backup,
                Status = BackupJobStatus.Failed,
                ProviderId = provider.Id,
                IsAutomatic = true,
                Trigger = trigger,
                StartedUtc = now,
                FinishedUtc = now,
                Phase = "Failed",
                PhaseMessage = message,
                LastUpdatedUtc = now,
                Error = message,
                RecentEvents =
                [
                    new BackupJobEvent
                    {
                        Utc = now,
                        Level = "Error",
                        Message = $"Automatic backup could not start: {message}"
                    }
                ]
            };
            // Insertion and trimming happen under `_lock`; `PersistJobsToDisk` takes the lock
            // itself and writes the whole list, including this job.
            lock (_lock)
            {
                _jobs[failed.JobId] = failed;
                TrimJobsUnsafe();
            }

            PersistJobsToDisk();
        }
        catch (Exception recordEx)
        {
            // A failure to record is only logged, so the caller of this method never sees an
            // exception from it.
            Log($"[Backup] Could not record the automatic backup failure: {recordEx.Message}");
        }
    }

    /// <summary>
    /// Runs `action` up to `maxRetry + 1` times, waiting `base * 2^attempt` seconds between tries:
    /// with a base of 5 and 3 retries the waits are 5, 10 and 20 seconds. A non-transient error, a
    /// requested cancellation or using up the retries makes the filter fail, so the exception
    /// reaches the caller.
    /// </summary>
    private async Task ExecuteWithRetryAsync(Func<Task> action, BackupJobState job, CancellationToken cancellationToken)
    {
        var maxRetry = Math.Max(0, _config.BackupRetryCount);
        var baseDelaySec = Math.Max(1, _config.BackupRetryBaseDelaySeconds);
        var attempt = 0;
        while (true)
        {
            try
            {
                await action();
                break;
            }
            catch (Exception ex) when (attempt < maxRetry && !cancellationToken.IsCancellationRequested && IsTransientError(ex))
            {
                // `RetryCount` counts retries from 1, so the first retry shows "Retry 1 of N".
                job.RetryCount = attempt + 1;
                var delay = TimeSpan.FromSeconds(baseDelaySec * Math.Pow(2, attempt));
                UpdateJobTelemetry(job, "Retrying", $"Transient error. Retry {job.RetryCount} of {maxRetry} in {delay.TotalSeconds:0}s: {ex.Message}", force: true, addEvent: true, eventLevel: "Warning");
                // If cancelled during the wait, `Task.Delay` throws `OperationCanceledException`,
                // which ends the loop.
                await Task.Delay(delay, cancellationToken);
            }

            // This is reached only after a caught failure, because success breaks out first.
            attempt++;
        }
    }

    /// <summary>
    /// The caller must hold `_lock`. Provider ids are compared case-insensitively, and both Pending
    /// and Running count as active.
    /// </summary>
    private bool HasRunningJobUnsafe(string providerId)
        => _jobs.Values.Any(j =>
            j.ProviderId.Equals(providerId, StringComparison.OrdinalIgnoreCase) &&
            (j.Status == BackupJobStatus.Pending || j.Status == BackupJobStatus.Running));

    /// <summary>
    /// Keeps the newest jobs by `StartedUtc`, up to the configured limit but never fewer than 20.
    /// With a limit of 5 the floor makes it 20, and with 23 jobs the 3 oldest are removed. The
    /// caller must hold `_lock`.
    /// </summary>
    private void TrimJobsUnsafe()
    {
        var limit = Math.Max(20, _config.BackupJobHistoryLimit);
        if (_jobs.Count <= limit)
            return;

        var remove = _jobs.Values
            .OrderByDescending(j => j.StartedUtc)
            .Skip(limit)
            .Select(j => j.JobId)
            .ToList();
        foreach (var id in remove)
            _jobs.Remove(id);
    }

    private List<BackupJobState> LoadJobsFromDisk()
    {
        try
        {
            var list = AtomicFile.ReadJson<List<BackupJobState>>(_jobsPath, _json) ?? [];
            foreach (var item in list)
            {
                // No job outlives a restart while still in progress, so Pending and Running
                // entries become Failed, with an error and an event saying why.
                if (item.Status is BackupJobStatus.Running or BackupJobStatus.Pending)
                {
                    item.Status = BackupJobStatus.Failed;
                    item.Error = "Job was interrupted by a server restart.";
                    // The `??=` assignments keep any details and finish time already stored, and
                    // fill in only missing ones.
                    item.ErrorDetails ??= item.Error;
                    item.Phase = "Interrupted";
                    item.PhaseMessage = item.Error;
                    item.FinishedUtc ??= DateTime.UtcNow;
                    item.LastUpdatedUtc = item.FinishedUtc.Value;
                    item.RecentEvents ??= [];
                    item.RecentEvents.Add(new BackupJobEvent
                    {
                        Utc = item.FinishedUtc.Value,
                        Level = "Error",
                        Message = item.Error
                    });
                    // Drops the oldest events so the list holds at most `MaxJobRecentEvents`,
                    // matching `AppendJobEvent`.
                    if (item.RecentEvents.Count > MaxJobRecentEvents)
                        item.RecentEvents.RemoveRange(0, item.RecentEvents.Count - MaxJobRecentEvents);
                }
            }

            // Uses the same newest-first order and floor of 20 as `TrimJobsUnsafe`, so the loaded
            // history already respects the limit.
            return list
                .OrderByDescending(x => x.StartedUtc)
                .Take(Math.Max(20, _config.BackupJobHistoryLimit))
                .ToList();
        }
        catch (Exception ex)
        {
            // A read or parse failure starts an empty history, and the next persist then
            // overwrites the file.
            Log($"[Backup] backup-jobs.json could not be read, starting with an empty history: {ex.Message}");
            return [];
        }
    }

    /// <summary>
    /// Trims, then writes the whole history newest first while holding `_lock`, so concurrent
    /// writers take turns and each write sees a consistent dictionary.
    /// </summary>
    private void PersistJobsToDisk()
    {
        lock (_lock)
        {
            TrimJobsUnsafe();
            var list = _jobs.Values.OrderByDescending(x => x.StartedUtc).ToList();
            AtomicFile.WriteJson(_jobsPath, list, _json);
        }
    }

    /// <summary>
    /// Builds a separate `BackupJobState` with its own event list, so the returned object shares no
    /// event list with the stored job.
    /// </summary>
    private static BackupJobState CloneJob(BackupJobState job)
    {
        return new BackupJobState
        {
            JobId = job.JobId,
            Type = job.Type,
            Status = job.Status,
            IsAutomatic = job.IsAutomatic,
            Trigger = job.Trigger,
            ProviderId = job.ProviderId,
            SnapshotId = job.SnapshotId,
            StartedUtc = job.StartedUtc,
            FinishedUtc = job.FinishedUtc,
            ProcessedFiles = job.ProcessedFiles,
            TotalFiles = job.TotalFiles,
            ProcessedBytes = job.ProcessedBytes,
            SkippedBytes = job.SkippedBytes,
            TotalBytes = job.TotalBytes,
            TransferredFiles = job.TransferredFiles,
            TransferredBytes = job.TransferredBytes,
            ReusedFiles = job.ReusedFiles,
            ReusedBytes = job.ReusedBytes,
            Phase = job.Phase,
            PhaseMessage = job.PhaseMessage,
            CurrentPath = job.CurrentPath,
            TotalsFinalized = job.TotalsFinalized,
            LastUpdatedUtc = job.LastUpdatedUtc,
            BytesPerSecond = job.BytesPerSecond,
            FilesPerSecond = job.FilesPerSecond,
            TransferBytesPerSecond = job.TransferBytesPerSecond,
            EstimatedRemainingSeconds = job.EstimatedRemainingSeconds,
            RetryCount = job.RetryCount,
            Error = job.Error,
            ErrorDetails = job.ErrorDetails,
            RecentEvents = job.RecentEvents.Select(e => new BackupJobEvent
            {
                Utc = e.Utc,
                Level = e.Level,
                Message = e.Message
            }).ToList()
        };
    }

    private void UpdateJobTelemetry(
        BackupJobState job,
        string phase,
        string? message = null,
        string? currentPath = null,
        bool force = false,
        bool addEvent = false,
        string eventLevel = "Info")
    {
        job.Phase = phase;
        if (message != null)
            job.PhaseMessage = message;
        if (currentPath != null)
            job.CurrentPath = NormalizeRelativePath(currentPath);

        job.LastUpdatedUtc = DateTime.UtcNow;
        // Rates are averages since the job started, and the 0.1-second floor prevents division by
        // zero right after the start. For example, 50 MB processed after 10 seconds gives 5 MB/s.
        var seconds = Math.Max((job.LastUpdatedUtc - job.StartedUtc).TotalSeconds, 0.1);
        // During Scanning nothing has been processed yet, so the rates measure how fast totals are
        // being discovered.
        var byteMetric = phase.Equals("Scanning", StringComparison.OrdinalIgnoreCase) ? job.TotalBytes : job.ProcessedBytes;
        var fileMetric = phase.Equals("Scanning", StringComparison.OrdinalIgnoreCase) ? job.TotalFiles : job.ProcessedFiles;
        job.BytesPerSecond = byteMetric / seconds;
        job.FilesPerSecond = fileMetric / seconds;
        job.TransferBytesPerSecond = job.TransferredBytes / seconds;
        // Remaining time is estimated only once totals are final, preferring bytes and falling
        // back to files. With 100 MB total, 50 MB done and 5 MB/s, the estimate is 10 seconds;
        // otherwise it is 0.
        if (job.TotalsFinalized && job.TotalBytes > job.ProcessedBytes && job.BytesPerSecond > 0.1)
            job.EstimatedRemainingSeconds = (long)Math.Ceiling((job.TotalBytes - job.ProcessedBytes) / job.BytesPerSecond);
        else if (job.TotalsFinalized && job.TotalFiles > job.ProcessedFiles && job.FilesPerSecond > 0.1)
            job.EstimatedRemainingSeconds = (long)Math.Ceiling((job.TotalFiles - job.ProcessedFiles) / job.FilesPerSecond);
        else
            job.EstimatedRemainingSeconds = 0;

        if (addEvent && !string.IsNullOrWhiteSpace(message))
            AppendJobEvent(job, eventLevel, message);

        // The write to disk is throttled unless `force` is set.
        PersistJobProgressMaybe(job, force);
    }

    /// <summary>
    /// Ignores blank messages and keeps only the newest `MaxJobRecentEvents` entries, dropping from
    /// the front.
    /// </summary>
    private void AppendJobEvent(BackupJobState job, string level, string message)
    {
        if (string.IsNullOrWhiteSpace(message))
            return;

        job.RecentEvents ??= [];
        job.RecentEvents.Add(new BackupJobEvent
        {
            Utc = DateTime.UtcNow,
            Level = level,
            Message = message
        });

        if (job.RecentEvents.Count > MaxJobRecentEvents)
            job.RecentEvents.RemoveRange(0, job.RecentEvents.Count - MaxJobRecentEvents);
    }

    /// <summary>
    /// Records a warning without changing the phase or the phase message.
    /// </summary>
    private void AppendNonFatalJobWarning(BackupJobState job, string message)
    {
        AppendJobEvent(job, "Warning", message);
        job.LastUpdatedUtc = DateTime.UtcNow;
        PersistJobProgressMaybe(job, false);
    }

    /// <summary>
    /// Throttles disk writes per job id. The first call for a job writes at once because the stored
    /// default is `DateTime.MinValue`, and `forcePersist` always writes and resets the timer.
    /// </summary>
    private void PersistJobProgressMaybe(BackupJobState job, bool forcePersist)
    {
        var now = DateTime.UtcNow;
        if (forcePersist)
        {
            _jobLastPersistUtc[job.JobId] = now;
            PersistJobsToDisk();
            return;
        }

        var last = _jobLastPersistUtc.GetOrAdd(job.JobId, DateTime.MinValue);
        if (now - last >= JobProgressPersistInterval)
        {
            _jobLastPersistUtc[job.JobId] = now;
            PersistJobsToDisk();
        }
    }

    /// <summary>
    /// Clauses with a zero count are left out, for example: "Backup completed. Handled 10 of 12
    /// file(s). Transferred 3 file(s), 1.5 MB."
    /// </summary>
    private static string BuildCompletionMessage(BackupJobState job)
    {
        var message = $"{job.Type} completed. Handled {job.ProcessedFiles} of {job.TotalFiles} file(s).";
        if (job.TransferredFiles > 0)
            message += $" Transferred {job.TransferredFiles} file(s), {FormatBytes(job.TransferredBytes)}.";
        if (job.ReusedFiles > 0)
            message += $" Reused {job.ReusedFiles} unchanged file(s).";
        if (job.SkippedFiles > 0)
            message += $" Skipped {job.SkippedFiles} file(s).";
        return message;
    }

    /// <summary>
    /// Divides by 1024 until the value drops below 1024 or the unit reaches PB. For example, 500
    /// gives "500 B" and 1536 gives "1.5 KB"; plain bytes get no decimals.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB", "PB"];
        double value = bytes;
        var i = 0;
        while (value >= 1024 && i < units.Length - 1)
        {
            value /= 1024;
            i++;
        }

        return i == 0 ? $"{value:0} {units[i]}" : $"{value:0.##} {units[i]}";
    }

    private static bool IsTransientError(Exception ex)
    {
        // Network, IO, timeout and SSH connection failures are treated as retryable.
        if (ex is IOException or TimeoutException or SocketException or SshConnectionException)
            return true;
        if (ex is FluentFTP.Exceptions.FtpCommandException ftp)
        {
            var code = ftp.CompletionCode;
            // These are FTP 4xx replies, which the FTP protocol defines as transient.
            return code is "421" or "425" or "426" or "450" or "451" or "452";
        }

        // S3 errors are retried only for 429 and any 5xx status.
        if (ex is S3RequestException s3)
            return s3.StatusCode == HttpStatusCode.TooManyRequests ||
                   (int)s3.StatusCode >= 500;

        return false;
    }

    /// <summary>
    /// Falls back in three stages: the provider's own remote snapshots, then snapshots merged from
    /// matching providers, then completed jobs in the local history. Errors reading the provider's
    /// own snapshots reach the caller, while errors from other providers are only logged.
    /// </summary>
    public async Task<List<BackupSnapshot>> GetSnapshotsAsync(string providerId)
    {
        var provider = GetProviderById(providerId);
        var resolved = ResolveProvider(provider);
        var ownSnapshots = await TryReadSnapshotsAsync(provider, resolved);
        // If the provider's own storage lists any snapshot, other providers are not consulted.
        if (ownSnapshots.Count > 0)
            return ownSnapshots
                .OrderByDescending(s => s.CreatedUtc)
                .ToList();

        var candidates = GetEnabledProvidersSnapshot()
            .Where(p => !p.Id.Equals(provider.Id, StringComparison.OrdinalIgnoreCase))
            .Where(p => p.Type == provider.Type)
            .ToList();

        var merged = new Dictionary<string, BackupSnapshot>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in ownSnapshots)
            merged[item.SnapshotId] = item;

        foreach (var candidate in candidates)
        {
            var candidateResolved = ResolveProvider(candidate);

            if (!IsLikelySameRemoteTarget(provider, resolved, candidate, candidateResolved))
                continue;

            List<BackupSnapshot> snapshots;
            try
            {
                snapshots = await TryReadSnapshotsAsync(candidate, candidateResolved);
            }
            catch (Exception ex)
            {
                Log($"[Backup] Could not read snapshots from provider {candidate.Id}: {Redact(ex.Message, candidate)}");
                continue;
            }

            // Snapshots are keyed by id without regard to case, so a later provider's entry
            // replaces an earlier one with the same id.
            foreach (var item in snapshots)
                merged[item.SnapshotId] = item;
        }

        if (merged.Count > 0)
            return merged.Values
                .OrderByDescending(s => s.CreatedUtc)
                .ToList();

        // The history fallback covers this provider and every same-type provider that
        // `IsLikelySameRemoteTarget` accepts.
        var providersToInspect = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            provider.Id
        };

        foreach (var candidate in candidates)
        {
            var candidateResolved = ResolveProvider(candidate);

            if (!IsLikelySameRemoteTarget(provider, resolved, candidate, candidateResolved))
                continue;

            providersToInspect.Add(candidate.Id);
        }

        return BuildSnapshotsFromJobHistory(providersToInspect);
    }

    /// <summary>
    /// Groups completed backup jobs by snapshot id, ignoring case, and keeps the one that finished
    /// last. Counts fall back to processed values when a total is 0.
    /// </summary>
    private List<BackupSnapshot> BuildSnapshotsFromJobHistory(HashSet<string> providerIds)
    {
        lock (_lock)
        {
            return _jobs.Values
                .Where(j => j.Type == BackupJobType.Backup)
                .Where(j => j.Status == BackupJobStatus.Completed)
                .Where(j => !string.IsNullOrWhiteSpace(j.SnapshotId))
                .Where(j => providerIds.Contains(j.ProviderId))
                .GroupBy(j => j.SnapshotId!, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.OrderByDescending(x => x.FinishedUtc ?? x.StartedUtc).First())
                .Select(j => new BackupSnapshot
                {
                    SnapshotId = j.SnapshotId!,
                    ProviderId = j.ProviderId,
                    CreatedUtc = j.FinishedUtc ?? j.StartedUtc,
                    FileCount = j.TotalFiles > 0 ? j.TotalFiles : j.ProcessedFiles,
                    TotalBytes = j.TotalBytes > 0 ? j.TotalBytes : j.ProcessedBytes
                })
                .OrderByDescending(s => s.CreatedUtc)
                .ToList();
        }
    }

    /// <summary>
    /// One five-minute timeout covers every remote read made here. For each index key, a download
    /// failure is remembered and skipped, a missing or empty index is rebuilt from manifests, and a
    /// parsed index is merged with its manifests, whose entries win for the same id.
    /// </summary>
    private async Task<List<BackupSnapshot>> TryReadSnapshotsAsync(BackupProvider provider, Dictionary<string, string> resolved)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(5));
        var ct = timeout.Token;
        await using var client = CreateClient(provider, resolved);
        Exception? lastError = null;
        var merged = new Dictionary<string, BackupSnapshot>(StringComparer.OrdinalIgnoreCase);

        foreach (var indexKey in BuildIndexKeyCandidates(resolved))
        {
            byte[]? data;
            try
            {
                data = await client.TryDownloadAsync(indexKey, ct);
            }
            catch (Exception ex)
            {
                lastError = ex;
                continue;
            }

            if (data == null || data.Length == 0)
            {
                var recoveredNoIndex = await RebuildSnapshotsFromManifestsAsync(client, BuildSnapshotsPrefixFromIndexKey(indexKey), ct);
                foreach (var item in recoveredNoIndex)
                    merged[item.SnapshotId] = item;
                continue;
            }

            var parsed = ParseSnapshotsFromIndex(data);
            foreach (var item in parsed)
                merged[item.SnapshotId] = item;

            var recovered = await RebuildSnapshotsFromManifestsAsync(client, BuildSnapshotsPrefixFromIndexKey(indexKey), ct);
            foreach (var item in recovered)
                merged[item.SnapshotId] = item;
        }

        // A scan of any snapshots folder is always merged in as a last source, also when an index
        // was found.
        var fallback = await RebuildSnapshotsFromAnySnapshotsFolderAsync(client, ct);
        foreach (var item in fallback)
            merged[item.SnapshotId] = item;

        if (merged.Count > 0)
            return merged.Values
                .OrderByDescending(s => s.CreatedUtc)
                .ToList();

        // Throws only when nothing was found and at least one index download failed; otherwise an
        // empty list means no snapshots exist.
        if (lastError != null)
            throw new InvalidOperationException($"Could not read backup index from {provider.Type} provider '{provider.Name}': {lastError.Message}", lastError);

        return [];
    }

    /// <summary>
    /// "/base/backup-index.json" becomes "base/snapshots". A bare "backup-index.json" lacks the
    /// leading slash, so it and any other key map to "snapshots".
    /// </summary>
    private static string BuildSnapshotsPrefixFromIndexKey(string indexKey)
    {
        var key = indexKey.Trim().Trim('/');
        if (key.EndsWith("/backup-index.json", StringComparison.OrdinalIgnoreCase))
        {
            var basePrefix = key[..^"/backup-index.json".Length].Trim('/');
            return string.IsNullOrWhiteSpace(basePrefix) ? "snapshots" : basePrefix + "/snapshots";
        }

        return "snapshots";
    }
}
