using System.Text.Json;
using FileServerLib.Models;

namespace FileServerLib.Services;

public partial class BackupService : IDisposable
{
    // ---------------------------------------------------------------------------
    // Core backup logic
    // ---------------------------------------------------------------------------

    private async Task RunBackupCoreAsync(BackupJobState job, BackupProvider provider, CancellationToken ct)
    {
        var resolved = ResolveProvider(provider);
        var snapshotId = Guid.NewGuid().ToString("N");
        job.SnapshotId = snapshotId;
        var backupKey = GetBackupDataKey();

        await using var client = CreateClient(provider, resolved);

        var indexKey    = BuildObjectKey(resolved, "", "backup-index.json");
        var remoteIndex = await TryDownloadJsonAsync<BackupIndex>(client, indexKey, ct);
        var hasRemoteIndex = remoteIndex != null;
        remoteIndex ??= new BackupIndex();

        if (!hasRemoteIndex)
        {
            // Storing an empty index right away means an index object exists remotely even if this
            // run fails before finalizing. hasRemoteIndex stays false, so this run still skips
            // retention.
            await UploadJsonAsync(client, indexKey, remoteIndex, ct);
        }

        // Map of paths -> most recent manifest version, used for incremental diff-based uploads.
        var previousByPath = await LoadLatestSnapshotMapAsync(job, provider.Id, resolved, remoteIndex, client, backupKey, ct);

        var sourceRoots = _router?.AllRoots ?? [_rootDirectory];

        // Backup data stored locally inside the source tree must not be backed up again on the
        // next run; the job log says so.
        if (IsLocalBackupStorageInsideSource(sourceRoots, provider, resolved))
        {
            AppendJobEvent(job, "Warning", "Local backup storage is inside the source tree. backup-index.json and snapshot data are excluded from scanning to prevent recursive backups.");
        }

        job.ProcessedFiles = 0;
        job.ProcessedBytes = 0;
        job.SkippedFiles = 0;
        job.SkippedBytes = 0;
        job.TransferredFiles = 0;
        job.TransferredBytes = 0;
        job.ReusedFiles = 0;
        job.ReusedBytes = 0;
        job.TotalFiles = 0;
        job.TotalBytes = 0;
        job.TotalsFinalized = false;

        UpdateJobTelemetry(job, phase: "Scanning", message: "Scanning source files before backup.", currentPath: null, force: true, true);

        foreach (var source in EnumerateSourceFiles(sourceRoots, provider, resolved, job))
        {
            ct.ThrowIfCancellationRequested();
            job.TotalFiles++;
            job.TotalBytes += source.Length;

            if (job.TotalFiles == 1 || job.TotalFiles % 250 == 0)
            {
                UpdateJobTelemetry(
                    job,
                    phase: "Scanning",
                    message: $"Scanning source files: discovered {job.TotalFiles} file(s).",
                    currentPath: source.RelativePath);
            }
            else
            {
                job.CurrentPath = source.RelativePath;
                job.LastUpdatedUtc = DateTime.UtcNow;
            }
        }

        job.TotalsFinalized = true;

        UpdateJobTelemetry(
            job,
            phase: "BackingUp",
            message: $"Scan complete. {job.TotalFiles} file(s) queued for backup.",
            currentPath: null,
            force: true,
            true);

        var manifest = new BackupManifest
        {
            SnapshotId = snapshotId,
            ProviderId = provider.Id,
            CreatedUtc = DateTime.UtcNow,
            Files = []
        };
        // Size listings of the remote, cached for this run so that verifying reused objects does
        // not cost one round-trip per file.
        var remoteSizeCache = new Dictionary<string, Dictionary<string, long>>(StringComparer.OrdinalIgnoreCase);

        var index = 0;

        // The tree is enumerated a second time here. If files appear or vanish between the two
        // passes, ProcessedFiles can end above or below TotalFiles.
        foreach (var source in EnumerateSourceFiles(sourceRoots, provider, resolved, job))
        {
            ct.ThrowIfCancellationRequested();

            try
            {
            var originalSize = source.Length;
            string sha = string.Empty;
            string objectKey = string.Empty;
            long encryptedSize = 0L;
            bool reusedExisting = false;

            // Hashing only happens when the path and size match an earlier entry that has a hash.
            // New or resized files go straight to encryption, which yields the hash anyway.
            if (previousByPath.TryGetValue(source.RelativePath, out var previousItem)
                && previousItem.OriginalSize == source.Length
                && !string.IsNullOrWhiteSpace(previousItem.Sha256))
            {
                UpdateJobTelemetry(job, phase: "BackingUp", message: "Hashing file.", currentPath: source.RelativePath);
                sha = await HashFileAsync(source.FullPath, ct);

                // HashFileAsync returns uppercase hex, so the comparison ignores case to match
                // hashes stored in either casing.
                if (sha.Equals(previousItem.Sha256, StringComparison.OrdinalIgnoreCase)
                    && await RemoteObjectExistsWithSizeAsync(client, previousItem, remoteSizeCache, ct))
                {
                    // An unchanged file is only reused when its stored copy is present remotely
                    // with the recorded size; otherwise it is uploaded again below.
                    sha = previousItem.Sha256;
                    objectKey = previousItem.ObjectKey;
                    encryptedSize = previousItem.EncryptedSize;
                    reusedExisting = true;
                    job.ReusedFiles++;
                    job.ReusedBytes += originalSize;
                }
                else
                {
                    // A differing hash is an ordinary change and needs no warning. Only a matching
                    // hash with a missing or wrong-sized remote object is worth reporting.
                    if (sha.Equals(previousItem.Sha256, StringComparison.OrdinalIgnoreCase))
                    {
                        AppendNonFatalJobWarning(job, $"The stored copy of unchanged file '{source.RelativePath}' is missing or has the wrong size on the remote; uploading it again.");
                    }
                }
            }

            // Any hash computed above is overwritten by the encryption result. The file may have
            // changed between hashing and reading, and the manifest must describe the bytes
            // actually encrypted.
            if (!reusedExisting)
            {
                // Encrypt into a temp file first, so its size is known and can be checked against
                // the remote object after the upload.
                var tempEncPath = Path.Combine(Path.GetTempPath(), $"fsbackup_{Guid.NewGuid():N}.tmp");
                TempFiles.Register(tempEncPath);
                try
                {
                    UpdateJobTelemetry(job, phase: "Uploading", message: "Encrypting and uploading file.", currentPath: source.RelativePath);

                    var sourceInfoBefore = new FileInfo(source.FullPath);
                    // -1 and default mark a file that was already gone. Any difference after the
                    // read in existence, length or write time raises the warning below.
                    var lengthBefore = sourceInfoBefore.Exists ? sourceInfoBefore.Length : -1L;
                    var writeTimeBefore = sourceInfoBefore.Exists ? sourceInfoBefore.LastWriteTimeUtc : default;

                    // FileShare.Write and FileShare.Delete let other processes keep writing to or
                    // deleting the file while it is read, instead of failing the open.
                    await using (var srcFs = new FileStream(source.FullPath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 81920, useAsync: true))
                    await using (var dstFs = File.Create(tempEncPath))
                    {
                        var encrypted = await BackupObjectCrypto.EncryptAsync(srcFs, dstFs, backupKey, ct);
                        sha = encrypted.Sha256Hex;
                        // originalSize switches from the scan length to the plain bytes actually
                        // read, so OriginalSize, Sha256 and the ciphertext describe the same
                        // content.
                        originalSize = encrypted.PlainLength;
                    }

                    var sourceInfoAfter = new FileInfo(source.FullPath);
                    if (!sourceInfoAfter.Exists || sourceInfoAfter.Length != lengthBefore || sourceInfoAfter.LastWriteTimeUtc != writeTimeBefore)
                    {
                        // The file changed while it was being read. The snapshot still holds a
                        // complete copy of what was read; the next run picks up the new content.
                        AppendNonFatalJobWarning(job, $"'{source.RelativePath}' changed while it was being backed up; this snapshot holds a consistent copy of what was read and the next run picks up the change.");
                    }

                    encryptedSize = new FileInfo(tempEncPath).Length;
                    // index counts only uploaded objects, so reused files leave no gaps. For
                    // example, the 8th upload becomes data/00000007.bin. Reused entries keep the
                    // older snapshot's key, so one object can be referenced by several snapshots.
                    objectKey = BuildObjectKey(resolved, $"snapshots/{snapshotId}/data", $"{index:D8}.bin");
                    await using (var uploadStream = new ActivityStream(File.OpenRead(tempEncPath), () => UpdateJobTelemetry(job), false))
                    {
                        await client.UploadAsync(objectKey, uploadStream, ct);
                    }

                    // Read the object size back to confirm the upload.
                    var uploaded = await client.GetObjectSizeAsync(objectKey, ct);
                    if (uploaded == null)
                    {
                        throw new IOException($"Upload verification failed: '{objectKey}' was not found on the remote after uploading.");
                    }
                    // Only a missing object fails outright. A negative reported size is accepted
                    // without a length comparison.
                    if (uploaded.Value >= 0 && uploaded.Value != encryptedSize)
                    {
                        // This IOException is not caught by the handlers below, so a failed
                        // verification ends the whole run before any manifest or index is written.
                        throw new IOException($"Upload verification failed: '{objectKey}' is {uploaded} bytes on the remote but {encryptedSize} bytes were sent.");
                    }

                    job.TransferredFiles++;
                    job.TransferredBytes += encryptedSize;
                    // index is advanced only after a verified upload.
                    index++;
                }
                finally
                {
                    // Runs on success and failure alike, so no temp file is left registered.
                    TempFiles.Release(tempEncPath);
                }
            }

            manifest.Files.Add(new BackupManifestItem
            {
                RelativePath = source.RelativePath,
                ObjectKey = objectKey,
                OriginalSize = originalSize,
                EncryptedSize = encryptedSize,
                Sha256 = sha
            });

            job.ProcessedFiles++;
            job.ProcessedBytes += originalSize;

            var completed = job.ProcessedFiles == job.TotalFiles || job.ProcessedFiles % 100 == 0;
            var message = reusedExisting
                ? "Unchanged file reused from previous snapshot."
                : "Encrypted upload completed.";

            UpdateJobTelemetry(
                job,
                phase: reusedExisting ? "BackingUp" : "Uploading",
                message: message,
                currentPath: source.RelativePath,
                force: completed);
            }
            catch (FileNotFoundException ex)
            {
                // The file disappeared between scan and read; it is left out of this snapshot and
                // backed up by a later run.
                job.ProcessedFiles++;
                // A skipped file still counts as processed, using its scan length, so progress can
                // reach the totals.
                job.ProcessedBytes += source.Length;
                job.SkippedFiles++;
                job.SkippedBytes += source.Length;
                AppendNonFatalJobWarning(job, $"Skipped '{source.RelativePath}' because it disappeared during backup: {ex.Message}");
                UpdateJobTelemetry(job, phase: "BackingUp", message: "Skipped file that changed during backup.", currentPath: source.RelativePath, force: job.ProcessedFiles % 100 == 0);
            }
            catch (DirectoryNotFoundException ex)
            {
                job.ProcessedFiles++;
                job.ProcessedBytes += source.Length;
                job.SkippedFiles++;
                job.SkippedBytes += source.Length;
                AppendNonFatalJobWarning(job, $"Skipped '{source.RelativePath}' because its source directory disappeared during backup: {ex.Message}");
                UpdateJobTelemetry(job, phase: "BackingUp", message: "Skipped file that changed during backup.", currentPath: source.RelativePath, force: job.ProcessedFiles % 100 == 0);
            }
        }

        // The MAC covers the finished file list. Any change to the manifest after this line would
        // make the stored MAC fail verification on the next run.
        manifest.Mac = BackupObjectCrypto.ComputeManifestMac(manifest, backupKey);
        var manifestKey = BuildObjectKey(resolved, $"snapshots/{snapshotId}", "manifest.json");
        UpdateJobTelemetry(job, phase: "Finalizing", message: "Uploading backup manifest.", currentPath: null, force: true, true);
        // The manifest is stored before the index, so the index never lists a snapshot whose
        // manifest was not uploaded.
        await UploadJsonAsync(client, manifestKey, manifest, ct);

        // Keeps at most one index entry per snapshot id. With a fresh GUID this normally removes
        // nothing.
        remoteIndex.Snapshots.RemoveAll(s => s.SnapshotId.Equals(snapshotId, StringComparison.OrdinalIgnoreCase));
        remoteIndex.Snapshots.Add(new BackupSnapshot
        {
            SnapshotId = snapshotId,
            ProviderId = provider.Id,
            CreatedUtc = manifest.CreatedUtc,
            FileCount = manifest.Files.Count,
            TotalBytes = manifest.Files.Sum(f => f.OriginalSize)
        });

        // Plan retention now but delete nothing yet: deletions only happen once an updated index
        // listing the new snapshot, and without the removed ones, is stored remotely.
        RetentionPlan? retention = null;
        if (hasRemoteIndex)
        {
            // The new snapshot is already in the index here, so it counts toward the kept set.
            retention = await PlanRetentionAsync(job, remoteIndex, provider.Id, resolved, client, backupKey, ct);
            if (retention != null)
            {
                // Removed snapshots leave the index before it is uploaded. Their objects are
                // deleted only afterwards.
                remoteIndex.Snapshots.RemoveAll(s => retention.RemovedSnapshotIds.Contains(s.SnapshotId));
            }
        }
        else
        {
            // backup-index.json was missing before this run: there is no reliable snapshot list,
            // so retention is skipped entirely.
            AppendJobEvent(job, "Warning", "Retention cleanup skipped: the remote backup index did not exist before this run, so older snapshots cannot be verified.");
        }

        UpdateJobTelemetry(job, phase: "Finalizing", message: "Updating backup index.", currentPath: null, force: true);
        await UploadJsonAsync(client, indexKey, remoteIndex, ct);

        // Index first, deletions after: a failure during cleanup leaves at worst an undeleted old
        // snapshot, never a lost current snapshot or index.
        if (retention != null && retention.RemovedSnapshotIds.Count > 0)
        {
            UpdateJobTelemetry(job, phase: "Finalizing", message: $"Retention cleanup removing {retention.RemovedSnapshotIds.Count} old snapshot(s).", currentPath: null, force: true, true);
            await DeleteRetainedObjectsAsync(job, retention, client, ct);
        }
    }

    // ---------------------------------------------------------------------------
    // Utility: SHA-256 of a file
    // ---------------------------------------------------------------------------

    private static async Task<string> HashFileAsync(string path, CancellationToken ct)
    {
        await using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 81920, true);
        using var sha256 = System.Security.Cryptography.SHA256.Create();
        var hash = await sha256.ComputeHashAsync(fs, ct);
        return Convert.ToHexString(hash);
    }

    // ---------------------------------------------------------------------------
    // Incremental manifest loading
    // ---------------------------------------------------------------------------

    private async Task<Dictionary<string, BackupManifestItem>> LoadLatestSnapshotMapAsync(
        BackupJobState job,
        string providerId,
        Dictionary<string, string> resolved,
        BackupIndex index,
        IRemoteBackupClient client,
        string dataKey,
        CancellationToken ct)
    {
        var empty = new Dictionary<string, BackupManifestItem>(StringComparer.OrdinalIgnoreCase);
        // Only the newest snapshot of this provider is consulted. Older snapshots never contribute
        // reusable entries.
        var latest = index.Snapshots
            .Where(s => s.ProviderId.Equals(providerId, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(s => s.CreatedUtc)
            .FirstOrDefault();

        // An unsafe id is treated like having no previous snapshot, so every file is uploaded
        // again.
        if (latest == null || !IsSafeSnapshotId(latest.SnapshotId))
            return empty;

        // A manifest that cannot be read must state WHY, so nothing below it is silently re-uploaded
        // without an explanation.
        BackupManifest? manifest;
        try
        {
            manifest = await TryLoadManifestAsync(latest.SnapshotId, resolved, client, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            AppendNonFatalJobWarning(job, $"The previous snapshot's manifest could not be read ({ex.Message}); every file will be uploaded again.");
            return empty;
        }

        // A missing or empty manifest also means a full upload, without a warning.
        if (manifest?.Files == null || manifest.Files.Count == 0)
            return empty;

        // Duplicate paths in the manifest are collapsed below with the last entry winning, so
        // ToDictionary cannot throw on them.
        if (string.IsNullOrWhiteSpace(manifest.Mac) || !BackupObjectCrypto.VerifyManifestMac(manifest, dataKey))
        {
            // A manifest without a MAC, or with a MAC that does not match, means nothing from
            // the manifest may be reused.
            AppendNonFatalJobWarning(job, "The previous snapshot's manifest failed its signature check; nothing from it is reused.");
            return empty;
        }

        // The latest manifest is authoritative for all previously exported paths.
        return manifest.Files
            .GroupBy(x => x.RelativePath, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Last(), StringComparer.OrdinalIgnoreCase);
    }

    // ---------------------------------------------------------------------------
    // Retention cleanup
    // ---------------------------------------------------------------------------

    private async Task<RetentionPlan?> PlanRetentionAsync(
        BackupJobState job,
        BackupIndex indexWithNewSnapshot,
        string providerId,
        Dictionary<string, string> resolved,
        IRemoteBackupClient client,
        string dataKey,
        CancellationToken ct)
    {
        var retentionSnapshots = GetRetentionSnapshots(resolved);
        // A value of zero or below disables retention.
        if (retentionSnapshots <= 0)
            return null;

        var providerSnapshots = indexWithNewSnapshot.Snapshots
            .Where(s => s.ProviderId.Equals(providerId, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(s => s.CreatedUtc)
            .ToList();

        if (providerSnapshots.Count <= retentionSnapshots)
            return null;

        // Example: with retention 3 and 5 snapshots, the newest 3 are kept and the oldest 2 are
        // candidates for removal.
        var keepSet = providerSnapshots.Take(retentionSnapshots).ToList();
        var removed = providerSnapshots.Skip(retentionSnapshots).ToList();

        // Build set of all object keys referenced by kept snapshots. If any kept manifest cannot be
        // read or verified, no cleanup happens at all.
        var liveObjectKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var snapshot in keepSet)
        {
            BackupManifest? manifest;
            try
            {
                // An unsafe kept id yields a null manifest and so cancels the whole cleanup below.
                manifest = IsSafeSnapshotId(snapshot.SnapshotId)
                    ? await TryLoadManifestAsync(snapshot.SnapshotId, resolved, client, ct)
                    : null;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                AppendJobEvent(job, "Warning", $"Retention cleanup skipped: manifest of kept snapshot {snapshot.SnapshotId} could not be read ({ex.Message}).");
                return null;
            }
            if (manifest?.Files == null)
            {
                AppendJobEvent(job, "Warning", $"Retention cleanup skipped: manifest of kept snapshot {snapshot.SnapshotId} is missing, so it is unknown which objects are still needed.");
                return null;
            }
            if (string.IsNullOrWhiteSpace(manifest.Mac) || !BackupObjectCrypto.VerifyManifestMac(manifest, dataKey))
            {
                // Without a verifiable manifest of a kept snapshot we cannot know which objects are
                // still referenced; deleting anything could destroy the only healthy snapshot.
                AppendJobEvent(job, "Warning", $"Retention cleanup skipped: manifest of kept snapshot {snapshot.SnapshotId} failed its signature check.");
                return null;
            }
            foreach (var item in manifest.Files)
            {
                if (!string.IsNullOrWhiteSpace(item.ObjectKey))
                    liveObjectKeys.Add(item.ObjectKey);
            }
        }

        var plan = new RetentionPlan();

        foreach (var snapshot in removed)
        {
            // A bad entry inside backup-index.json must not abort the cleanup for everything else.
            if (!IsSafeSnapshotId(snapshot.SnapshotId))
            {
                AppendJobEvent(job, "Warning", $"Retention: snapshot id '{snapshot.SnapshotId}' is not a valid id; it is left in place.");
                continue;
            }

            BackupManifest? manifest;
            try
            {
                manifest = await TryLoadManifestAsync(snapshot.SnapshotId, resolved, client, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                AppendJobEvent(job, "Warning", $"Retention: manifest of old snapshot {snapshot.SnapshotId} could not be read ({ex.Message}); it is kept.");
                continue;
            }
            // An old snapshot whose manifest is missing is still dropped from the index and its
            // manifest key deleted, but none of its data objects are touched.
            plan.RemovedSnapshotIds.Add(snapshot.SnapshotId);
            plan.ManifestKeysToDelete.Add(BuildObjectKey(resolved, $"snapshots/{snapshot.SnapshotId}", "manifest.json"));

            // A failed signature still removes the snapshot from the index and deletes its
            // manifest. Only its data objects stay behind.
            if (manifest?.Files != null
                && (string.IsNullOrWhiteSpace(manifest.Mac) || !BackupObjectCrypto.VerifyManifestMac(manifest, dataKey)))
            {
                AppendJobEvent(job, "Warning", $"Retention: manifest of old snapshot {snapshot.SnapshotId} failed its signature check; its data objects are left on the remote.");
            }
            else if (manifest?.Files != null)
            {
                foreach (var item in manifest.Files)
                {
                    if (!string.IsNullOrWhiteSpace(item.ObjectKey) && !liveObjectKeys.Contains(item.ObjectKey)
                        && IsDeletableDataObjectKey(resolved, item.ObjectKey))
                    {
                        // Only delete the object if no kept snapshot also references it.
                        plan.ObjectKeysToDelete.Add(item.ObjectKey);
                    }
                }
            }
        }

        // No plan is returned when every candidate was left in place, so the index keeps them.
        return plan.RemovedSnapshotIds.Count == 0 ? null : plan;
    }

    /// <summary>
    /// Physically removes everything <see cref="PlanRetentionAsync"/> selected, AFTER the updated
    /// index has been uploaded. Individual deletions may fail; those objects and manifests stay
    /// behind on the remote and a warning is recorded. Cancellation propagates.
    /// </summary>
    private async Task DeleteRetainedObjectsAsync(
        BackupJobState job,
        RetentionPlan plan,
        IRemoteBackupClient client,
        CancellationToken ct)
    {
        var failures = 0;

        // Distinct removes keys shared by several removed snapshots, so each object is deleted
        // once. Data objects go before manifests.
        foreach (var key in plan.ObjectKeysToDelete.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                await client.DeleteIfExistsAsync(key, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Only the first five object failures get their own warning. Example: 8 failed
                // objects give 5 warnings plus the summary with 8.
                if (++failures <= 5)
                    AppendNonFatalJobWarning(job, $"Retention: could not delete old object '{key}' ({ex.Message}); it stays on the remote as an orphan.");
            }
        }

        foreach (var key in plan.ManifestKeysToDelete)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                await client.DeleteIfExistsAsync(key, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Manifest failures are always reported individually but still count toward the
                // total below.
                failures++;
                AppendNonFatalJobWarning(job, $"Retention: could not delete old manifest '{key}' ({ex.Message}).");
            }
        }

        if (failures > 5)
        {
            AppendNonFatalJobWarning(job, $"Retention: {failures} old object(s) could not be deleted in total.");
        }
    }

    private async Task<BackupManifest?> TryLoadManifestAsync(
        string snapshotId,
        Dictionary<string, string> resolved,
        IRemoteBackupClient client,
        CancellationToken ct)
    {
        var manifestKey = BuildObjectKey(resolved, $"snapshots/{snapshotId}", "manifest.json");
        return await TryDownloadJsonAsync<BackupManifest>(client, manifestKey, ct);
    }

    /// <summary>
    /// Rejects snapshot ids that a remote backup index could contain to escape the
    /// snapshots/{id}/ prefix via path traversal or unexpected characters.
    /// </summary>
    private static bool IsSafeSnapshotId(string id)
    {
        // A 32-character "N" GUID passes easily. "a.b" is accepted, while ".." anywhere, as in
        // "a..b", is rejected. char.IsLetterOrDigit also admits non-ASCII letters.
        if (string.IsNullOrWhiteSpace(id) || id.Length > 128 || id == "." || id.Contains(".."))
            return false;
        foreach (var ch in id)
            if (!char.IsLetterOrDigit(ch) && ch is not ('-' or '.' or '_')) return false;
        return true;
    }

    /// <summary>
    /// Rejects empty or overlong object keys, keys with control characters or backslashes, and
    /// keys containing a ".." segment.
    /// </summary>
    private static bool IsSafeObjectKey(string key)
    {
        if (string.IsNullOrWhiteSpace(key) || key.Length > 2048) return false;
        foreach (var ch in key)
            if (ch < 0x20 || ch == '\\') return false;

        foreach (var segment in key.Split('/'))
            if (segment == "..") return false;
        return true;
    }

    /// <summary>
    /// Accepts only object keys shaped like this tool's own ciphertext blobs,
    /// snapshots/&lt;snapshot-id&gt;/data/&lt;name&gt;.bin, so that retention cleanup can never delete
    /// foreign remote objects. Keys that fail the check are simply left on the remote.
    /// </summary>
    private static bool IsDeletableDataObjectKey(Dictionary<string, string> resolved, string key)
    {
        if (!IsSafeObjectKey(key)) return false;

        var segments = key.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        // At least four segments are required before segments[^4] is read. Example:
        // "pfx/snapshots/abc/data/00000001.bin" has five segments. The snapshot id segment itself
        // is not checked.
        if (segments.Length < 4) return false;

        var fileName = segments[^1];
        if (!fileName.EndsWith(".bin", StringComparison.OrdinalIgnoreCase)) return false;
        if (!segments[^2].Equals("data", StringComparison.OrdinalIgnoreCase)) return false;
        if (!segments[^4].Equals("snapshots", StringComparison.OrdinalIgnoreCase)) return false;

        // When the job has a remote path prefix configured, any object of a snapshot created by the
        // job must live under it.
        if (resolved.TryGetValue("remotePathPrefix", out var prefix) && !string.IsNullOrWhiteSpace(prefix))
        {
            // Example: a prefix of " /backups/ " becomes "backups", and the key must then start
            // with "backups/".
            var normalized = prefix.Trim().Trim('/');
            if (normalized.Length > 0 && !key.Trim('/').StartsWith(normalized + "/", StringComparison.OrdinalIgnoreCase))
                return false;
        }

        return true;
    }

    private int GetRetentionSnapshots(Dictionary<string, string> resolved)
    {
        // A value that is not an integer falls back to the configured default. "0" or a negative
        // value disables retention.
        if (resolved.TryGetValue("retentionSnapshots", out var retentionRaw)
            && int.TryParse(retentionRaw, out var retention))
        {
            return retention;
        }

        return _config.BackupRetentionSnapshots;
    }
}
