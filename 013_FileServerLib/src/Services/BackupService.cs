/*
 * Keeps a list of remote backup targets (providers) and runs backup and restore jobs against them,
 * persisting both as JSON files under the root's .fsdata folder. When a provider is saved,
 * sensitive plain settings are moved into encrypted settings, and when providers are read those
 * values are masked. Jobs are registered in _jobs under _lock, written to disk, then run on the
 * thread pool by LaunchJob. LaunchJob lets only one job per provider run at a time through a
 * per-provider semaphore, keeps a cancellation source per job, records the final status and raises
 * JobFinished. A 20-second timer starts automatic backups when the configured interval has passed
 * or when local changes have been quiet for the debounce time.
 */
using FileServerLib.Models;
using FluentFTP;
using FluentFTP.Helpers;
using Renci.SshNet;
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace FileServerLib.Services;

public partial class BackupService : IDisposable
{
    private readonly string _rootDirectory;
    /// <summary>
    /// Guards _jobs and every read-modify-write of the provider file, so concurrent upserts,
    /// deletes and pin updates do not overwrite each other.
    /// </summary>
    private readonly object _lock = new();
    private readonly Dictionary<string, BackupJobState> _jobs = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One semaphore per provider id with a count of 1, created lazily by GetOrAdd, so queued jobs
    /// for the same provider run one after another.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _providerLocks = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, DateTime> _jobLastPersistUtc = new(StringComparer.OrdinalIgnoreCase);
    private readonly StorageRouter? _router;
    private readonly FileServerConfig _config;
    private readonly string _providersPath;
    private readonly string _jobsPath;

    private const int MaxJobRecentEvents = 40;
    private Timer? _autoBackupTimer;
    /// <summary>
    /// Set while a timer tick is running, so a slow tick makes the next 20-second callbacks return
    /// at once instead of overlapping.
    /// </summary>
    private bool _autoTickInProgress;
    /// <summary>
    /// Set by NotifyLocalChange and cleared by the tick after it starts change-triggered backups;
    /// together with _lastLocalChangeUtc it implements the debounce.
    /// </summary>
    private bool _pendingChangeBackup;
    /// <summary>
    /// Start time of the last interval-driven run; the tick compares it with the configured
    /// interval.
    /// </summary>
    private DateTime _lastAutoPeriodicRunUtc = DateTime.MinValue;
    private DateTime _lastLocalChangeUtc = DateTime.MinValue;
    private readonly string _automationPath;
    /// <summary>
    /// Holds the cancellation source of each launched job until the job ends; CancelJob can only
    /// cancel jobs that appear here.
    /// </summary>
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _jobCancellation = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Last automation failure per provider, with secrets redacted, recorded when an automatic
    /// backup job throws.
    /// </summary>
    private readonly ConcurrentDictionary<string, (string Error, DateTime AtUtc)> _lastAutomationFailure = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Reason written by CancelJob before it cancels, so the cancel handler in LaunchJob can put it
    /// into the job state.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _cancelReasons = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps "key|message" to the last time that text was logged, for LogThrottled.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> _throttledLogs = new(StringComparer.Ordinal);
    private bool _disposed;
    public event EventHandler<BackupJobState>? JobFinished;
    public event EventHandler<string>? LogMessage;

    /// <summary>
    /// Exceptions from subscribers are swallowed, so logging from a job's finally block or a timer
    /// tick can never throw.
    /// </summary>
    private void Log(string message) { try { LogMessage?.Invoke(this, message); } catch { } }

    /// <summary>
    /// Underscores and hyphens are removed before the case-insensitive match against
    /// SensitiveSettingNames, so "access_key", "Access-Key" and "accesskey" all reduce to
    /// "accesskey" and are treated the same.
    /// </summary>
    private static bool IsSensitiveSettingName(string name)
    {
        string n = name.Replace("_", "").Replace("-", "");
        return SensitiveSettingNames.Any(s => n.Equals(s, StringComparison.OrdinalIgnoreCase));
    }

    public BackupService(FileServerConfig config, StorageRouter? router = null)
    {
        _config = config;
        _rootDirectory = config.RootDirectory;
        _router = router;
        // The provider, job and automation files all live in the same .fsdata folder, which the
        // next lines create if it is missing.
        _providersPath = Path.Combine(_rootDirectory, ".fsdata", "backup-providers.json");
        _jobsPath = Path.Combine(_rootDirectory, ".fsdata", "backup-jobs.json");
        _automationPath = Path.Combine(_rootDirectory, ".fsdata", "backup-automation.json");
        Directory.CreateDirectory(Path.GetDirectoryName(_providersPath)!);
        // Saved automation settings are loaded before jobs and override the values passed in
        // through config.
        LoadAutomationSettingsFromDisk();
        var persisted = LoadJobsFromDisk();
        foreach (var job in persisted)
        {
            _jobs[job.JobId] = job;
        }

        // Seeds the interval clock with the newest start of an automatic backup. With no such job
        // it uses the current time, so the first interval backup after startup waits a full
        // interval instead of firing on the first tick.
        _lastAutoPeriodicRunUtc = persisted
            .Where(j => j.Type == BackupJobType.Backup && j.IsAutomatic)
            .Select(j => j.StartedUtc)
            .DefaultIfEmpty(DateTime.UtcNow)
            .Max();
    }

    /// <summary>
    /// Safe to call more than once: it does nothing after disposal or when a timer already exists.
    /// The first tick comes after 20 seconds; the returned task is discarded because the tick
    /// catches its own errors.
    /// </summary>
    public void StartBackgroundAutomation()
    {
        if (_disposed)
        {
            return;
        }
        if (_autoBackupTimer is not null)
        {
            return;
        }

        _autoBackupTimer = new Timer(_ => _ = RunAutoBackupTickAsync(), null, TimeSpan.FromSeconds(20), TimeSpan.FromSeconds(20));
    }

    public void StopBackgroundAutomation()
    {
        // The field is cleared before the timer is disposed, so a later StartBackgroundAutomation
        // can create a new timer.
        var t = _autoBackupTimer;
        _autoBackupTimer = null;
        t?.Dispose();
    }

    /// <summary>
    /// Only records that something changed; the tick starts the backup once no further change has
    /// arrived for the debounce time. For example, with a 30 s debounce and changes at 10:00:00 and
    /// 10:00:20, the tick at 10:00:40 waits (20 s) and the one at 10:01:00 fires (40 s).
    /// </summary>
    public void NotifyLocalChange(string relativePath)
    {
        if (_disposed || string.IsNullOrWhiteSpace(relativePath))
        {
            return;
        }

        // The prefix checks below compare against forward-slash paths, so they are applied to the
        // normalized form.
        var normalized = NormalizeRelativePath(relativePath);
        // Internal files under .fsdata must not trigger an automatic backup.
        if (normalized.StartsWith(".fsdata/", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        // Server-managed versions do not trigger an automatic backup either.
        if (normalized.Equals(".versions", StringComparison.OrdinalIgnoreCase) ||
            normalized.StartsWith(".versions/", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _lastLocalChangeUtc = DateTime.UtcNow;
        _pendingChangeBackup = true;
    }

    /// <summary>
    /// Returns copies, never the loaded objects. Non-empty sensitive plain values are replaced by
    /// "********" and EncryptedSettings is always empty, so no ciphertext leaves this method.
    /// </summary>
    public List<BackupProvider> GetProviders()
    {
        lock (_lock)
        {
            var providers = LoadProvidersUnsafe();
            return providers.Select(p => new BackupProvider
            {
                Id = p.Id,
                Name = p.Name,
                Type = p.Type,
                IsEnabled = p.IsEnabled,
                CreatedUtc = p.CreatedUtc,
                UpdatedUtc = p.UpdatedUtc,
                Settings = p.Settings.ToDictionary(
                    kv => kv.Key,
                    kv => IsSensitiveSettingName(kv.Key) && !string.IsNullOrEmpty(kv.Value) ? "********" : kv.Value,
                    StringComparer.OrdinalIgnoreCase),
                EncryptedSettings = new Dictionary<string, string>(),
                HostKeyFingerprint = p.HostKeyFingerprint
            }).ToList();
        }
    }

    public BackupProvider UpsertProvider(BackupProviderUpsertRequest request)
    {
        // A master key must be configured before any secret can be encrypted below.
        ValidateMasterKeyConfigured();

        if (string.IsNullOrWhiteSpace(request.Name))
        {
            throw new ArgumentException("Provider name is required");
        }
        if (request.Settings is null)
        {
            throw new ArgumentException("Provider settings are required");
        }

        request.SecureSettings ??= new Dictionary<string, string>();

        // Keys are copied to a list first because the loop removes entries from request.Settings.
        // The request object itself is changed.
        var sensitiveKeys = request.Settings.Keys.Where(IsSensitiveSettingName).ToList();
        foreach (var key in sensitiveKeys)
        {
            var value = request.Settings[key];
            request.Settings.Remove(key);
            // A value is moved into SecureSettings only if it is non-empty, is not the "********"
            // mask echoed back from GetProviders, and no explicit secure value was sent for the
            // same key.
            if (!string.IsNullOrEmpty(value) && value != "********" && !request.SecureSettings.ContainsKey(key))
            {
                request.SecureSettings[key] = value;
            }
        }

        // Providers are reloaded and saved inside the lock so that the whole change is applied to
        // the latest file content.
        lock (_lock)
        {
            var providers = LoadProvidersUnsafe();
            var now = DateTime.UtcNow;

            BackupProvider provider;
            // An existing provider is looked up only when an Id is given. An unknown Id falls
            // through to the create branch and keeps that Id.
            var existing = !string.IsNullOrWhiteSpace(request.Id)
                ? providers.FirstOrDefault(p => p.Id.Equals(request.Id, StringComparison.OrdinalIgnoreCase))
                : null;

            if (existing is not null)
            {
                provider = existing;
                // Stored secrets are kept only when the type is unchanged, so an edit that sends
                // no new secret keeps the old one. Changing the type drops all stored secrets.
                var encryptedSettings = existing.Type == request.Type
                    ? new Dictionary<string, string>(existing.EncryptedSettings, StringComparer.OrdinalIgnoreCase)
                    : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                foreach (var kv in request.SecureSettings)
                {
                    // New secure values overwrite kept ones with the same key.
                    encryptedSettings[kv.Key] = EncryptSecret(kv.Value);
                }
                // The keys of both kept and new secrets are passed, so a required secret that is
                // already stored counts as present.
                ValidateProviderInputs(request.Type, request.Settings, encryptedSettings.Keys);

                // The stored host key only applies to one specific SSH endpoint. When the
                // type, host or port changes the pin no longer applies.
                var connectionEndpointChanged = existing.Type != request.Type
                    || !string.Equals(GetSettingOrEmpty(existing.Settings, "host"), GetSettingOrEmpty(request.Settings, "host"), StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(GetSettingOrEmpty(existing.Settings, "port"), GetSettingOrEmpty(request.Settings, "port"), StringComparison.Ordinal);

                provider.Name = request.Name.Trim();
                provider.Type = request.Type;
                provider.IsEnabled = request.IsEnabled;
                provider.Settings = new Dictionary<string, string>(request.Settings, StringComparer.OrdinalIgnoreCase);
                provider.UpdatedUtc = now;
                provider.EncryptedSettings = encryptedSettings;
                // Any non-null fingerprint in the request replaces the pin; whitespace normalizes
                // to null and so clears it. A null fingerprint keeps the pin unless the endpoint
                // changed.
                if (request.HostKeyFingerprint is not null)
                {
                    provider.HostKeyFingerprint = NormalizeFingerprintInput(request.HostKeyFingerprint);
                }
                else if (connectionEndpointChanged)
                {
                    provider.HostKeyFingerprint = null; // re-learn against the new endpoint
                }
            }
            else
            {
                ValidateProviderInputs(request.Type, request.Settings, request.SecureSettings.Keys);
                provider = new BackupProvider
                {
                    Id = string.IsNullOrWhiteSpace(request.Id) ? Guid.NewGuid().ToString("N") : request.Id,
                    Name = request.Name.Trim(),
                    Type = request.Type,
                    IsEnabled = request.IsEnabled,
                    CreatedUtc = now,
                    UpdatedUtc = now,
                    Settings = new Dictionary<string, string>(request.Settings, StringComparer.OrdinalIgnoreCase),
                    EncryptedSettings = new Dictionary<string, string>(),
                    HostKeyFingerprint = string.IsNullOrWhiteSpace(request.HostKeyFingerprint) ? null : NormalizeFingerprintInput(request.HostKeyFingerprint)
                };

                foreach (var kv in request.SecureSettings)
                {
                    // Secrets are encrypted one by one after validation; the plain values stay
                    // only in the request.
                    provider.EncryptedSettings[kv.Key] = EncryptSecret(kv.Value);
                }

                providers.Add(provider);
            }

            // Saving must happen before EncryptedSettings is cleared, because the returned
            // provider is the same object that was just written.
            SaveProvidersUnsafe(providers);
            provider.EncryptedSettings = new Dictionary<string, string>();
            return provider;
        }
    }

    /// <summary>
    /// Returns "" for a missing key or a null value, otherwise the trimmed value.
    /// </summary>
    private static string GetSettingOrEmpty(Dictionary<string, string> settings, string key)
    {
        if (!settings.TryGetValue(key, out var value))
        {
            return string.Empty;
        }
        return (value ?? string.Empty).Trim();
    }

    /// <summary>
    /// Null, empty and whitespace input all become null; anything else is trimmed.
    /// </summary>
    private static string? NormalizeFingerprintInput(string? raw)
    {
        var trimmed = raw?.Trim();
        return string.IsNullOrEmpty(trimmed) ? null : trimmed;
    }

    // Remembers the first key seen as a TOFU ("trust on first use") pin; an existing pin
    // is never overwritten.
    private void PersistLearnedHostKey(string providerId, string fingerprint)
    {
        try
        {
            // The file is reloaded under the lock, so a pin added since the connection started is
            // seen and kept. Errors are logged, not thrown, so a failed save does not fail the
            // caller.
            lock (_lock)
            {
                var providers = LoadProvidersUnsafe();
                var provider = providers.FirstOrDefault(p => p.Id.Equals(providerId, StringComparison.OrdinalIgnoreCase));
                if (provider is null || !string.IsNullOrWhiteSpace(provider.HostKeyFingerprint))
                {
                    return; // provider gone, or a pin was added by hand meanwhile - never override that
                }
                provider.HostKeyFingerprint = fingerprint;
                SaveProvidersUnsafe(providers);
            }
            Log($"[Backup] SFTP host key pinned for provider {providerId} on first use: {fingerprint}");
        }
        catch (Exception ex)
        {
            Log($"[Backup] Could not store the SFTP host key for provider {providerId}: {ex.Message}");
        }
    }

    public bool DeleteProvider(string providerId)
    {
        lock (_lock)
        {
            var providers = LoadProvidersUnsafe();
            // Returns false when no provider has that id (case-insensitive).
            var idx = providers.FindIndex(p => p.Id.Equals(providerId, StringComparison.OrdinalIgnoreCase));
            if (idx < 0)
            {
                return false;
            }

            providers.RemoveAt(idx);
            SaveProvidersUnsafe(providers);
            return true;
        }
    }

    /// <summary>
    /// Checks a provider by writing a small UTF-8 probe under a unique "probes" key, reading it
    /// back, and deleting it. One 3-minute timeout covers all three steps. Upload and download
    /// errors reach the caller, and the client is always disposed.
    /// </summary>
    public async Task<bool> TestProviderAsync(string providerId)
    {
        var provider = GetProviderById(providerId);
        var resolved = ResolveProvider(provider);
        using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(3));
        var ct = cts.Token;
        var client = CreateClient(provider, resolved);
        try
        {
            var probeKey = BuildObjectKey(resolved, "probes", $"probe-{Guid.NewGuid():N}.txt");
            var payload = System.Text.Encoding.UTF8.GetBytes($"probe:{DateTime.UtcNow:O}");
            using var stream = new MemoryStream(payload);
            await client.UploadAsync(probeKey, stream, ct);
            var downloaded = await client.TryDownloadAsync(probeKey, ct);
            try { await client.DeleteIfExistsAsync(probeKey, ct); } catch { /* probe is best-effort */ }

            // A null or empty download counts as failure, as does any byte that differs from the
            // uploaded payload.
            var roundTripOk = downloaded is { Length: > 0 } && downloaded.AsSpan().SequenceEqual(payload);
            if (!roundTripOk)
            {
                throw new InvalidOperationException(
                    $"Probe file was uploaded but could not be read back from {provider.Type} provider '{provider.Name}'. " +
                    "Check credentials and remote path prefix.");
            }
            return true;
        }
        finally
        {
            await client.DisposeAsync();
        }
    }

    public BackupJobState StartBackup(string providerId) => StartBackupInternal(providerId, isAutomatic: false, trigger: "manual");

    public BackupJobState StartRestore(string providerId, string snapshotId, bool overwriteExistingFiles)
    {
        // Restores need both the master key and the backup data key, like backups.
        ValidateMasterKeyConfigured();
        ValidateBackupDataKeyConfigured();
        var provider = GetProviderById(providerId);
        // The provider's semaphore is fetched before the job is registered, so LaunchJob and later
        // jobs use the same instance.
        var semaphore = _providerLocks.GetOrAdd(provider.Id, _ => new SemaphoreSlim(1, 1));
        lock (_lock)
        {
            // Unlike automatic backups, a restore never attaches to a running job; it throws.
            if (HasRunningJobUnsafe(provider.Id))
            {
                throw new InvalidOperationException("A backup or restore job is already running for this provider");
            }
        }

        var job = new BackupJobState
        {
            Type = BackupJobType.Restore,
            Status = BackupJobStatus.Pending,
            ProviderId = provider.Id,
            SnapshotId = snapshotId,
            IsAutomatic = false,
            Trigger = "manual",
            StartedUtc = DateTime.UtcNow,
            Phase = "Pending",
            PhaseMessage = "Restore queued and waiting for worker slot.",
            LastUpdatedUtc = DateTime.UtcNow,
            RecentEvents = [new BackupJobEvent { Level = "Info", Message = "Restore queued and waiting for worker slot." }]
        };
        lock (_lock)
        {
            _jobs[job.JobId] = job;
            TrimJobsUnsafe();
        }
        // The job is written to disk while still Pending, before its worker starts.
        PersistJobsToDisk();
        LaunchJob(job, provider, semaphore, "Restore started.", ct => RunRestoreCoreAsync(job, provider, snapshotId, overwriteExistingFiles, ct));
        return job;
    }

    /// <summary>
    /// Registers the job's cancellation source before the worker starts, so CancelJob works while
    /// the job is still waiting for the provider slot. The worker moves the job to Running,
    /// Cancelled or Failed, then cleans up, persists and notifies.
    /// </summary>
    private void LaunchJob(BackupJobState job, BackupProvider provider, SemaphoreSlim semaphore, string startMessage, Func<CancellationToken, Task> work)
    {
        var cts = new CancellationTokenSource();
        _jobCancellation[job.JobId] = cts;

        _ = Task.Run(async () =>
        {
            var acquired = false;
            try
            {
                // Taken before waiting, so the time reported below is how long the job waited for
                // the slot.
                var heldSinceUtc = DateTime.UtcNow;
                await WaitForProviderSlotAsync(job, provider, semaphore, cts.Token);
                acquired = true;

                // A cancel that arrives while waiting stops the job here, before any work starts.
                if (cts.Token.IsCancellationRequested)
                {
                    throw new OperationCanceledException(cts.Token);
                }

                var lockHeld = DateTime.UtcNow - heldSinceUtc;
                UpdateJob(job.JobId, state =>
                {
                    state.Status = BackupJobStatus.Running;
                    state.Phase = "Running";
                    AppendJobEventUnsafe(state, "Info", $"Slot acquired after {(int)lockHeld.TotalMilliseconds}ms.");
                    state.PhaseMessage = startMessage;
                });

                await work(cts.Token);
            }
            catch (OperationCanceledException)
            {
                // Uses the reason stored by CancelJob when there is one, otherwise a generic text,
                // for example on a timeout inside the work.
                var reason = _cancelReasons.TryGetValue(job.JobId, out var userReason)
                    ? userReason
                    : "Job was cancelled before completion.";
                UpdateJob(job.JobId, state =>
                {
                    state.Status = BackupJobStatus.Cancelled;
                    state.Phase = "Cancelled";
                    state.FinishedUtc = DateTime.UtcNow;
                    state.PhaseMessage = reason;
                    AppendJobEventUnsafe(state, "Info", reason);
                });
            }
            catch (Exception ex)
            {
                // Only automatic backups record a per-provider automation failure; manual jobs and
                // restores only mark the job.
                if (job.Type == BackupJobType.Backup && job.IsAutomatic)
                {
                    _lastAutomationFailure[provider.Id] = (Redact(ex.Message, provider), DateTime.UtcNow);
                }

                UpdateJob(job.JobId, state =>
                {
                    state.Status = BackupJobStatus.Failed;
                    state.Phase = "Failed";
                    // The error goes through Redact so decrypted provider secrets that appear in
                    // exception messages are masked in the stored job.
                    state.Error = Redact(ex.Message, provider);
                    state.FinishedUtc = DateTime.UtcNow;
                    state.PhaseMessage = "Job failed.";
                    AppendJobEventUnsafe(state, "Error", Redact(ex.Message, provider));
                });
            }
            finally
            {
                // The semaphore is released only if it was acquired; a job cancelled while waiting
                // never held it, and releasing would raise the count above 1.
                if (acquired)
                {
                    semaphore.Release();
                }
                _jobCancellation.TryRemove(job.JobId, out _);
                _cancelReasons.TryRemove(job.JobId, out _);
                FinalizeJobPersistence(job.JobId);
                // Subscribers get a clone from GetJob, not the live state.
                var finished = GetJob(job.JobId);
                if (finished is not null && JobFinished is not null)
                {
                    try { JobFinished(this, finished); } catch { /* subscriber must not break the job */ }
                }
            }
        });
    }

    /// <summary>
    /// Returns false for an empty or unknown id, including jobs that have already finished, and
    /// when the source has been disposed.
    /// </summary>
    public bool CancelJob(string jobId)
    {
        if (string.IsNullOrWhiteSpace(jobId) || !_jobCancellation.TryGetValue(jobId, out var cts))
        {
            return false;
        }

        // The reason is stored before Cancel so the worker's cancel handler finds it.
        _cancelReasons[jobId] = "Cancelled by an administrator.";
        try
        {
            cts.Cancel();
        }
        catch (ObjectDisposedException)
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Decrypts each stored secret and replaces every exact occurrence with "********"; for
    /// example, a secret "s3cretKey" in "login s3cretKey rejected" gives "login ******** rejected".
    /// Secrets shorter than 4 characters are skipped. If decryption fails, the text is returned
    /// with the replacements made so far.
    /// </summary>
    private string Redact(string text, BackupProvider provider)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text ?? string.Empty;
        }
        try
        {
            foreach (var kv in provider.EncryptedSettings)
            {
                var secret = DecryptSecret(kv.Value);
                if (secret.Length >= 4)
                {
                    text = text.Replace(secret, "********", StringComparison.Ordinal);
                }
            }
        }
        catch
        {
            // decryption failed - nothing to redact
        }
        return text;
    }

    /// <summary>
    /// Shared by manual and automatic backups. A manual start while a job runs throws, while an
    /// automatic start gets the running job back.
    /// </summary>
    private BackupJobState StartBackupInternal(string providerId, bool isAutomatic, string trigger)
    {
        ValidateMasterKeyConfigured();
        ValidateBackupDataKeyConfigured();

        var provider = GetProviderById(providerId);
        var semaphore = _providerLocks.GetOrAdd(provider.Id, _ => new SemaphoreSlim(1, 1));

        lock (_lock)
        {
            if (HasRunningJobUnsafe(provider.Id))
            {
                if (isAutomatic)
                {
                    // Picks the newest Pending or Running job of this provider.
                    var existing = _jobs.Values
                        .Where(j => j.ProviderId.Equals(provider.Id, StringComparison.OrdinalIgnoreCase))
                        .OrderByDescending(j => j.StartedUtc)
                        .First(j => j.Status is BackupJobStatus.Pending or BackupJobStatus.Running);
                    return existing;
                }
                throw new InvalidOperationException("A backup or restore job is already running for this provider");
            }
        }

        var job = new BackupJobState
        {
            Type = BackupJobType.Backup,
            Status = BackupJobStatus.Pending,
            ProviderId = provider.Id,
            IsAutomatic = isAutomatic,
            Trigger = trigger,
            StartedUtc = DateTime.UtcNow,
            Phase = "Pending",
            PhaseMessage = "Backup queued and waiting for worker slot.",
            LastUpdatedUtc = DateTime.UtcNow,
            RecentEvents = [new BackupJobEvent { Level = "Info", Message = "Backup queued and waiting for worker slot." }]
        };

        lock (_lock)
        {
            _jobs[job.JobId] = job;
            TrimJobsUnsafe();
        }
        // The job is written to disk while still Pending, before LaunchJob starts it, as in
        // StartRestore.
        PersistJobsToDisk();

        LaunchJob(job, provider, semaphore, "Backup started.", ct => RunBackupCoreAsync(job, provider, ct));
        return job;
    }

    public BackupJobState? GetJob(string jobId)
    {
        lock (_lock)
        {
            // A clone is returned so callers never change shared state outside the lock.
            return _jobs.TryGetValue(jobId, out var job) ? CloneJob(job) : null;
        }
    }

    public List<BackupJobState> GetRecentJobs(int take = 20)
    {
        // For example, 0 becomes 1 and 500 becomes 200; jobs come back newest first.
        var n = Math.Clamp(take, 1, 200);
        lock (_lock)
        {
            return _jobs.Values
                .OrderByDescending(j => j.StartedUtc)
                .Take(n)
                .Select(CloneJob)
                .ToList();
        }
    }

    /// <summary>
    /// Reflects the live config, including values loaded from or saved to backup-automation.json.
    /// </summary>
    public BackupAutomationSettingsDto GetAutomationSettings()
    {
        return new BackupAutomationSettingsDto
        {
            AutoRunEnabled = _config.BackupAutoRunEnabled,
            AutoRunIntervalMinutes = _config.BackupAutoRunIntervalMinutes,
            AutoDebounceSeconds = _config.BackupAutoDebounceSeconds,
            RetryCount = _config.BackupRetryCount,
            RetryBaseDelaySeconds = _config.BackupRetryBaseDelaySeconds,
            JobHistoryLimit = _config.BackupJobHistoryLimit,
        };
    }

    public BackupAutomationSettingsDto UpdateAutomationSettings(BackupAutomationUpdateRequest request)
    {
        // Values are clamped: interval at least 1 minute, debounce at least 5 s, retries 0 to 10,
        // base delay 1 to 60 s, history 20 to 2000. For example, RetryCount 15 becomes 10 and
        // JobHistoryLimit 5 becomes 20. The new values apply in memory even if saving fails.
        _config.BackupAutoRunEnabled = request.AutoRunEnabled;
        _config.BackupAutoRunIntervalMinutes = Math.Max(1, request.AutoRunIntervalMinutes);
        _config.BackupAutoDebounceSeconds = Math.Max(5, request.AutoDebounceSeconds);
        _config.BackupRetryCount = Math.Clamp(request.RetryCount, 0, 10);
        _config.BackupRetryBaseDelaySeconds = Math.Clamp(request.RetryBaseDelaySeconds, 1, 60);
        _config.BackupJobHistoryLimit = Math.Clamp(request.JobHistoryLimit, 20, 2000);
        PersistAutomationSettingsToDisk();
        return GetAutomationSettings();
    }

    private void LoadAutomationSettingsFromDisk()
    {
        try
        {
            // A null result leaves the configured values unchanged; read errors are only logged.
            var dto = AtomicFile.ReadJson<BackupAutomationSettingsDto>(_automationPath, _json);
            if (dto is null)
            {
                return;
            }
            // Loaded values get the same clamps as UpdateAutomationSettings, so an edited file
            // cannot set values outside those ranges.
            _config.BackupAutoRunEnabled = dto.AutoRunEnabled;
            _config.BackupAutoRunIntervalMinutes = Math.Max(1, dto.AutoRunIntervalMinutes);
            _config.BackupAutoDebounceSeconds = Math.Max(5, dto.AutoDebounceSeconds);
            _config.BackupRetryCount = Math.Clamp(dto.RetryCount, 0, 10);
            _config.BackupRetryBaseDelaySeconds = Math.Clamp(dto.RetryBaseDelaySeconds, 1, 60);
            _config.BackupJobHistoryLimit = Math.Clamp(dto.JobHistoryLimit, 20, 2000);
        }
        catch (Exception ex)
        {
            Log($"[Backup] backup-automation.json could not be read, configured defaults are used: {ex.Message}");
        }
    }

    private void PersistAutomationSettingsToDisk()
    {
        try
        {
            // Writes through AtomicFile; a failure is logged and the in-memory settings stay in
            // effect.
            AtomicFile.WriteJson(_automationPath, GetAutomationSettings(), _json);
        }
        catch (Exception ex)
        {
            Log($"[Backup] backup-automation.json could not be saved: {ex.Message}");
        }
    }

    private async Task RunAutoBackupTickAsync()
    {
        // Skips the tick after disposal or while a previous tick is still running.
        if (_disposed || _autoTickInProgress)
        {
            return;
        }
        _autoTickInProgress = true;
        try
        {
            // These early returns leave _pendingChangeBackup and the interval clock untouched, so
            // after re-enabling, or once both keys are set, a pending change or an overdue
            // interval fires on the next tick.
            if (!_config.BackupAutoRunEnabled)
            {
                return;
            }
            if (string.IsNullOrWhiteSpace(_config.BackupMasterKey) || string.IsNullOrWhiteSpace(_config.BackupDataEncryptionKey))
            {
                return;
            }

            var now = DateTime.UtcNow;
            var interval = TimeSpan.FromMinutes(Math.Max(1, _config.BackupAutoRunIntervalMinutes));
            var debounce = TimeSpan.FromSeconds(Math.Max(5, _config.BackupAutoDebounceSeconds));
            // For example, with a 60-minute interval and a last run at 09:00, the tick at 10:00:05
            // is due.
            var dueByInterval = now - _lastAutoPeriodicRunUtc >= interval;
            var dueByChange = _pendingChangeBackup && (now - _lastLocalChangeUtc >= debounce);
            if (!dueByInterval && !dueByChange)
            {
                return;
            }

            List<BackupProvider> providers;
            lock (_lock)
            {
                providers = LoadProvidersUnsafe().Where(p => p.IsEnabled).ToList();
            }

            foreach (var provider in providers)
            {
                lock (_lock)
                {
                    // Busy providers are skipped without error. The later StartBackupInternal call
                    // would also return the running job.
                    if (HasRunningJobUnsafe(provider.Id))
                    {
                        continue;
                    }
                }

                // When both conditions are due, the job is labelled "file-change".
                var trigger = dueByChange ? "file-change" : "interval";
                try
                {
                    StartBackupInternal(provider.Id, isAutomatic: true, trigger: trigger);
                }
                catch (Exception ex)
                {
                    // A failure to start one provider is recorded and the loop goes on with the
                    // others.
                    RecordAutomationFailure(provider, trigger, ex);
                }
            }

            // Both flags are reset after the loop even when some providers were skipped or failed,
            // so those providers get no separate catch-up run for this change or interval.
            if (dueByChange)
            {
                _pendingChangeBackup = false;
            }
            if (dueByInterval)
            {
                _lastAutoPeriodicRunUtc = now;
            }
        }
        catch (Exception ex)
        {
            // Throttled because a failure that repeats would otherwise be logged every 20 seconds.
            LogThrottled("tick", $"[Backup] Automatic backup check failed: {ex.Message}");
        }
        finally
        {
            _autoTickInProgress = false;
        }
    }

    // The periodic tick runs every 20s; the same message is logged at most once per 30 minutes.
    private void LogThrottled(string key, string message)
    {
        var now = DateTime.UtcNow;
        // Key and message together form the fingerprint, so each distinct message gets its own
        // 30-minute window.
        var fingerprint = key + "|" + message;
        if (_throttledLogs.TryGetValue(fingerprint, out var last) && now - last < TimeSpan.FromMinutes(30))
        {
            return;
        }
        // Past 200 entries the whole map is cleared, which resets every window, so recently logged
        // messages may appear again early.
        if (_throttledLogs.Count > 200)
        {
            _throttledLogs.Clear();
        }
        _throttledLogs[fingerprint] = now;
        Log(message);
    }
}
