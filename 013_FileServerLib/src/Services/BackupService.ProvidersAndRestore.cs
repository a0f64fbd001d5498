using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using FileServerLib.Models;
using FluentFTP;

namespace FileServerLib.Services;

public partial class BackupService : IDisposable
{
    private static readonly JsonSerializerOptions _json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private static readonly TimeSpan JobProgressPersistInterval = TimeSpan.FromSeconds(5);

    /// <summary>Setting names (compared without '_' and '-') whose values are stored encrypted and never handed out.</summary>
    private static readonly string[] SensitiveSettingNames = ["password", "secretKey", "secret", "passphrase", "privateKey", "token", "apiKey"];

    /// <summary>Internal folders of the server that a backup run never copies.</summary>
    private static readonly string[] ExcludedTopFolders = [".fsdata", ".versions", ".recycle", ".thumbnails"];

    public enum ManifestCheck
    {
        Signed,
        Unsigned,
        BadSignature,
        WrongSnapshot
    }

    private sealed record SourceFile(string FullPath, string RelativePath, long Length);

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        StopBackgroundAutomation();
        foreach (var cts in _jobCancellation.Values)
        {
            try { cts.Cancel(); } catch { }
        }
    }

    public bool HasActiveJob(string? providerId)
    {
        lock (_lock)
        {
            return _jobs.Values.Any(j =>
                (j.Status == BackupJobStatus.Pending || j.Status == BackupJobStatus.Running) &&
                (providerId is null || j.ProviderId.Equals(providerId, StringComparison.OrdinalIgnoreCase)));
        }
    }

    public IEnumerable<(string ProviderId, string Name, BackupProviderType Type)> ListEnabledProviderSummaries()
        => GetEnabledProvidersSnapshot().Select(p => (p.Id, p.Name, p.Type)).ToList();

    internal VerifyReader OpenVerifyReader(string providerId)
    {
        ValidateMasterKeyConfigured();
        ValidateBackupDataKeyConfigured();
        var provider = GetProviderById(providerId);
        var resolved = ResolveProvider(provider);
        return new VerifyReader(this, provider, CreateClient(provider, resolved), resolved, GetBackupDataKey());
    }

    // ---------------------------------------------------------------------------
    // Providers and settings
    // ---------------------------------------------------------------------------

    private BackupProvider GetProviderById(string providerId)
    {
        if (string.IsNullOrWhiteSpace(providerId))
        {
            throw new ArgumentException("Provider id is required");
        }
        lock (_lock)
        {
            return LoadProvidersUnsafe().FirstOrDefault(p => p.Id.Equals(providerId, StringComparison.OrdinalIgnoreCase))
                ?? throw new KeyNotFoundException($"Backup provider '{providerId}' was not found");
        }
    }

    /// <summary>Plain settings plus the decrypted secrets and the pinned host key, as the clients read them.</summary>
    private Dictionary<string, string> ResolveProvider(BackupProvider provider)
    {
        var resolved = new Dictionary<string, string>(provider.Settings, StringComparer.OrdinalIgnoreCase);
        foreach (var kv in provider.EncryptedSettings)
        {
            resolved[kv.Key] = DecryptSecret(kv.Value);
        }
        if (!string.IsNullOrWhiteSpace(provider.HostKeyFingerprint))
        {
            resolved["hostKeyFingerprint"] = provider.HostKeyFingerprint;
        }
        return resolved;
    }

    private IRemoteBackupClient CreateClient(BackupProvider provider, Dictionary<string, string> resolved)
    {
        return provider.Type switch
        {
            BackupProviderType.SFTP => new SftpRemoteBackupClient(resolved, Log, fp => PersistLearnedHostKey(provider.Id, fp)),
            BackupProviderType.FTP => new FtpRemoteBackupClient(resolved),
            BackupProviderType.S3Compatible => new S3RemoteBackupClient(resolved),
            BackupProviderType.LocalFolder => new LocalRemoteBackupClient(resolved),
            _ => throw new NotSupportedException($"Provider type {provider.Type} is not supported")
        };
    }

    /// <summary>Joins the provider's remotePathPrefix, a folder and a name into an object key with '/' separators.</summary>
    private static string BuildObjectKey(Dictionary<string, string> resolved, string directory, string name)
    {
        var parts = new List<string>();
        var prefix = GetOptional(resolved, "remotePathPrefix");
        foreach (var part in new[] { prefix, directory, name })
        {
            var p = part?.Replace('\\', '/').Trim().Trim('/');
            if (!string.IsNullOrEmpty(p))
            {
                parts.Add(p);
            }
        }
        return string.Join('/', parts);
    }

    private static string? GetSetting(Dictionary<string, string> settings, string key)
        => settings.TryGetValue(key, out var value) ? value?.Trim() : null;

    private static string GetRequired(Dictionary<string, string> settings, string key)
    {
        var value = GetSetting(settings, key);
        if (string.IsNullOrEmpty(value))
        {
            throw new ArgumentException($"Provider setting '{key}' is required");
        }
        return value;
    }

    private static string? GetOptional(Dictionary<string, string> settings, string key)
    {
        var value = GetSetting(settings, key);
        return string.IsNullOrEmpty(value) ? null : value;
    }

    private static int GetInt(Dictionary<string, string> settings, string key, int defaultValue)
        => int.TryParse(GetSetting(settings, key), out var value) ? value : defaultValue;

    private static bool GetBool(Dictionary<string, string> settings, string key, bool defaultValue)
        => bool.TryParse(GetSetting(settings, key), out var value) ? value : defaultValue;

    private List<BackupProvider> LoadProvidersUnsafe()
        => AtomicFile.ReadJson<List<BackupProvider>>(_providersPath, _json) ?? [];

    private void SaveProvidersUnsafe(List<BackupProvider> providers)
        => AtomicFile.WriteJson(_providersPath, providers, _json);

    // ---------------------------------------------------------------------------
    // Keys and validation
    // ---------------------------------------------------------------------------

    private void ValidateMasterKeyConfigured()
    {
        if (string.IsNullOrWhiteSpace(_config.BackupMasterKey))
        {
            throw new InvalidOperationException("Backup master key is not configured");
        }
    }

    private void ValidateBackupDataKeyConfigured()
    {
        if (string.IsNullOrWhiteSpace(_config.BackupDataEncryptionKey))
        {
            throw new InvalidOperationException("Backup data encryption key is not configured");
        }
    }

    private string GetBackupDataKey()
    {
        ValidateBackupDataKeyConfigured();
        return _config.BackupDataEncryptionKey!;
    }

    private static void ValidateProviderInputs(BackupProviderType type, Dictionary<string, string> settings, IEnumerable<string> secretKeys)
    {
        var secrets = new HashSet<string>(secretKeys, StringComparer.OrdinalIgnoreCase);
        string[] required = type switch
        {
            BackupProviderType.SFTP or BackupProviderType.FTP => ["host", "username", "password"],
            BackupProviderType.S3Compatible => ["bucket", "accessKey", "secretKey"],
            BackupProviderType.LocalFolder => ["path"],
            _ => throw new ArgumentException($"Unsupported provider type {type}")
        };
        foreach (var key in required)
        {
            if (string.IsNullOrWhiteSpace(GetSetting(settings, key)) && !secrets.Contains(key))
            {
                throw new ArgumentException($"Provider setting '{key}' is required for {type}");
            }
        }
        if (type is BackupProviderType.SFTP or BackupProviderType.FTP
            && settings.TryGetValue("port", out var port) && !string.IsNullOrWhiteSpace(port)
            && (!int.TryParse(port, out var p) || p is < 1 or > 65535))
        {
            throw new ArgumentException("Provider setting 'port' must be between 1 and 65535");
        }
    }

    private byte[] MasterKeyBytes()
    {
        ValidateMasterKeyConfigured();
        return SHA256.HashData(Encoding.UTF8.GetBytes("fs-backup-secrets:" + _config.BackupMasterKey));
    }

    /// <summary>AES-GCM under the master key; stored as "v1:" + base64(nonce | tag | ciphertext).</summary>
    private string EncryptSecret(string plain)
    {
        var data = Encoding.UTF8.GetBytes(plain ?? string.Empty);
        var nonce = RandomNumberGenerator.GetBytes(12);
        var tag = new byte[16];
        var cipher = new byte[data.Length];
        using (var aes = new AesGcm(MasterKeyBytes(), 16))
        {
            aes.Encrypt(nonce, data, cipher, tag);
        }
        return "v1:" + Convert.ToBase64String([.. nonce, .. tag, .. cipher]);
    }

    private string DecryptSecret(string stored)
    {
        if (string.IsNullOrEmpty(stored) || !stored.StartsWith("v1:", StringComparison.Ordinal))
        {
            throw new CryptographicException("Unknown secret format");
        }
        var raw = Convert.FromBase64String(stored[3..]);
        if (raw.Length < 28)
        {
            throw new CryptographicException("Secret is truncated");
        }
        var plain = new byte[raw.Length - 28];
        using (var aes = new AesGcm(MasterKeyBytes(), 16))
        {
            aes.Decrypt(raw.AsSpan(0, 12), raw.AsSpan(28), raw.AsSpan(12, 16), plain);
        }
        return Encoding.UTF8.GetString(plain);
    }

    // ---------------------------------------------------------------------------
    // Runs
    // ---------------------------------------------------------------------------

    private IEnumerable<SourceFile> EnumerateSourceFiles(IEnumerable<string> sourceRoots, BackupProvider provider, Dictionary<string, string> resolved, BackupJobState job)
    {
        string? localStorage = provider.Type == BackupProviderType.LocalFolder && GetOptional(resolved, "path") is { } lp
            ? Path.GetFullPath(lp).TrimEnd(Path.DirectorySeparatorChar)
            : null;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var root in sourceRoots)
        {
            if (!Directory.Exists(root))
            {
                continue;
            }
            var fullRoot = Path.GetFullPath(root);
            var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };
            foreach (var file in Directory.EnumerateFiles(fullRoot, "*", options))
            {
                var rel = NormalizeRelativePath(Path.GetRelativePath(fullRoot, file));
                var top = rel.Split('/')[0];
                if (ExcludedTopFolders.Any(x => x.Equals(top, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }
                if (localStorage != null && (file.StartsWith(localStorage + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }
                // A path present on several span roots is backed up once, from the first root.
                if (!seen.Add(rel))
                {
                    continue;
                }
                long length;
                try { length = new FileInfo(file).Length; }
                catch (IOException) { continue; }
                yield return new SourceFile(file, rel, length);
            }
        }
    }

    private static bool IsLocalBackupStorageInsideSource(IEnumerable<string> sourceRoots, BackupProvider provider, Dictionary<string, string> resolved)
    {
        if (provider.Type != BackupProviderType.LocalFolder || GetOptional(resolved, "path") is not { } path)
        {
            return false;
        }
        var target = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return sourceRoots.Any(r => target.StartsWith(Path.GetFullPath(r).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
    }

    private static async Task<bool> RemoteObjectExistsWithSizeAsync(IRemoteBackupClient client, BackupManifestItem item,
        Dictionary<string, Dictionary<string, long>> cache, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(item.ObjectKey) || !IsSafeObjectKey(item.ObjectKey))
        {
            return false;
        }
        var key = item.ObjectKey.Trim('/');
        var slash = key.LastIndexOf('/');
        var folder = slash > 0 ? key[..slash] : string.Empty;
        if (!cache.TryGetValue(folder, out var sizes))
        {
            sizes = await client.ListObjectSizesAsync(folder, ct);
            cache[folder] = sizes;
        }
        if (!sizes.TryGetValue(key, out var size))
        {
            return false;
        }
        // -1 means the listing did not report a size.
        return size < 0 || item.EncryptedSize <= 0 || size == item.EncryptedSize;
    }

    private async Task<T?> TryDownloadJsonAsync<T>(IRemoteBackupClient client, string key, CancellationToken ct) where T : class
    {
        var data = await client.TryDownloadAsync(key, ct);
        if (data == null || data.Length == 0)
        {
            return null;
        }
        return JsonSerializer.Deserialize<T>(data, _json);
    }

    private static async Task UploadJsonAsync<T>(IRemoteBackupClient client, string key, T value, CancellationToken ct)
    {
        using var ms = new MemoryStream(JsonSerializer.SerializeToUtf8Bytes(value, _json));
        await client.UploadAsync(key, ms, ct);
    }

    private async Task RunRestoreCoreAsync(BackupJobState job, BackupProvider provider, string snapshotId, bool overwriteExistingFiles, CancellationToken ct)
    {
        if (!IsSafeSnapshotId(snapshotId))
        {
            throw new ArgumentException("Invalid snapshot id");
        }
        var resolved = ResolveProvider(provider);
        var dataKey = GetBackupDataKey();
        await using var client = CreateClient(provider, resolved);

        UpdateJobTelemetry(job, "Preparing", "Loading the snapshot manifest.", force: true, addEvent: true);
        var manifest = await TryLoadManifestAsync(snapshotId, resolved, client, ct)
            ?? throw new InvalidOperationException($"Snapshot {snapshotId} has no manifest");
        if (!string.IsNullOrWhiteSpace(manifest.SnapshotId) && !manifest.SnapshotId.Equals(snapshotId, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("The manifest stored for this snapshot belongs to a different snapshot");
        }
        if (string.IsNullOrWhiteSpace(manifest.Mac))
        {
            AppendJobEvent(job, "Warning", "The snapshot manifest is not signed; its file list cannot be authenticated.");
        }
        else if (!BackupObjectCrypto.VerifyManifestMac(manifest, dataKey))
        {
            throw new InvalidOperationException("The snapshot manifest failed its signature check");
        }

        job.TotalFiles = manifest.Files.Count;
        job.TotalBytes = manifest.Files.Sum(f => f.OriginalSize);
        job.TotalsFinalized = true;
        UpdateJobTelemetry(job, "Restoring", $"Restoring {job.TotalFiles} file(s).", force: true, addEvent: true);

        foreach (var item in manifest.Files)
        {
            ct.ThrowIfCancellationRequested();
            var rel = PathGuard.NormalizeRelative(item.RelativePath);
            var target = rel == null ? null : ResolveRestoreTarget(rel);
            if (target == null || !IsSafeObjectKey(item.ObjectKey))
            {
                job.ProcessedFiles++;
                job.SkippedFiles++;
                job.SkippedBytes += item.OriginalSize;
                AppendNonFatalJobWarning(job, $"Skipped manifest entry '{item.RelativePath}': unsafe path or object key.");
                continue;
            }
            if (File.Exists(target) && !overwriteExistingFiles)
            {
                job.ProcessedFiles++;
                job.ProcessedBytes += item.OriginalSize;
                job.SkippedFiles++;
                job.SkippedBytes += item.OriginalSize;
                UpdateJobTelemetry(job, "Restoring", "Existing file kept.", rel);
                continue;
            }

            UpdateJobTelemetry(job, "Restoring", "Downloading and decrypting file.", rel);
            var tempEnc = Path.Combine(Path.GetTempPath(), $"fsrestore_{Guid.NewGuid():N}.enc");
            var tempPlain = target + $".{Guid.NewGuid().ToString("N")[..8]}.restore";
            TempFiles.Register(tempEnc);
            TempFiles.Register(tempPlain);
            try
            {
                await ExecuteWithRetryAsync(async () =>
                {
                    await using var fs = new FileStream(tempEnc, FileMode.Create, FileAccess.ReadWrite, FileShare.None, 81920, true);
                    await client.DownloadToStreamAsync(item.ObjectKey, fs, ct);
                }, job, ct);
                job.TransferredFiles++;
                job.TransferredBytes += new FileInfo(tempEnc).Length;

                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                string sha;
                await using (var src = File.OpenRead(tempEnc))
                await using (var dst = new FileStream(tempPlain, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true))
                {
                    sha = await BackupObjectCrypto.DecryptAsync(src, dst, dataKey, ct);
                }
                if (!string.IsNullOrWhiteSpace(item.Sha256) && !sha.Equals(item.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    throw new IOException($"Restored content of '{rel}' does not match the recorded SHA-256.");
                }
                File.Move(tempPlain, target, overwrite: true);
            }
            finally
            {
                try { if (File.Exists(tempPlain)) File.Delete(tempPlain); } catch { }
                TempFiles.Release(tempEnc);
                TempFiles.Release(tempPlain);
            }
            job.ProcessedFiles++;
            job.ProcessedBytes += item.OriginalSize;
            UpdateJobTelemetry(job, "Restoring", "File restored.", rel, force: job.ProcessedFiles % 100 == 0);
        }
        UpdateJobTelemetry(job, "Finalizing", "Restore finished.", force: true);
    }

    /// <summary>The existing copy of a path on any storage root, else a place on the root that takes new writes.</summary>
    private string? ResolveRestoreTarget(string relativePath)
    {
        if (_router != null)
        {
            var existing = _router.ResolveExisting(relativePath);
            if (existing != null)
            {
                return existing;
            }
            var slash = relativePath.LastIndexOf('/');
            var dir = _router.ResolveWriteDirectory(slash > 0 ? relativePath[..slash] : string.Empty);
            var candidate = Path.GetFullPath(Path.Combine(dir, relativePath[(slash + 1)..]));
            return _router.IsPathSafe(candidate) ? candidate : null;
        }
        return PathGuard.ResolveUnderRoot(_rootDirectory, relativePath);
    }

    private async Task WaitForProviderSlotAsync(BackupJobState job, BackupProvider provider, SemaphoreSlim semaphore, CancellationToken ct)
    {
        if (semaphore.Wait(0))
        {
            return;
        }
        UpdateJob(job.JobId, state =>
        {
            state.Phase = "Pending";
            state.PhaseMessage = $"Waiting for another job of provider '{provider.Name}' to finish.";
        });
        await semaphore.WaitAsync(ct);
    }

    private void UpdateJob(string jobId, Action<BackupJobState> update)
    {
        lock (_lock)
        {
            if (!_jobs.TryGetValue(jobId, out var job))
            {
                return;
            }
            update(job);
            job.LastUpdatedUtc = DateTime.UtcNow;
        }
        PersistJobsToDisk();
    }

    /// <summary>The caller must hold _lock.</summary>
    private void AppendJobEventUnsafe(BackupJobState job, string level, string message) => AppendJobEvent(job, level, message);

    /// <summary>A progress tick from a transfer stream: refreshes the rates without changing the phase.</summary>
    private void UpdateJobTelemetry(BackupJobState job) => UpdateJobTelemetry(job, job.Phase);

    /// <summary>Closes a job whose work returned normally as Completed, then writes the final state.</summary>
    private void FinalizeJobPersistence(string jobId)
    {
        lock (_lock)
        {
            if (_jobs.TryGetValue(jobId, out var job) && job.Status is BackupJobStatus.Running or BackupJobStatus.Pending)
            {
                job.Status = BackupJobStatus.Completed;
                job.Phase = "Completed";
                job.FinishedUtc = DateTime.UtcNow;
                job.LastUpdatedUtc = job.FinishedUtc.Value;
                job.EstimatedRemainingSeconds = 0;
                job.CurrentPath = null;
                job.PhaseMessage = BuildCompletionMessage(job);
                AppendJobEvent(job, "Info", job.PhaseMessage);
                if (job.Type == BackupJobType.Backup && job.IsAutomatic)
                {
                    _lastAutomationFailure.TryRemove(job.ProviderId, out _);
                }
            }
        }
        _jobLastPersistUtc.TryRemove(jobId, out _);
        try
        {
            PersistJobsToDisk();
        }
        catch (Exception ex)
        {
            Log($"[Backup] backup-jobs.json could not be saved: {ex.Message}");
        }
    }

    private static string NormalizeRelativePath(string path)
        => (path ?? string.Empty).Replace('\\', '/').Trim('/');

    private static void ResetWritableStream(Stream stream)
    {
        if (stream.CanSeek)
        {
            stream.SetLength(0);
            stream.Position = 0;
        }
    }

    // ---------------------------------------------------------------------------
    // Remote clients
    // ---------------------------------------------------------------------------

    private sealed partial class SftpRemoteBackupClient
    {
        private readonly string _host;
        private readonly int _port;
        private readonly string _username;
        private readonly string _password;
        private string? _pinnedFingerprint;
        private readonly Action<string>? _log;
        private readonly Action<string>? _onHostKeyLearned;
        private int _learnedReported;
    }

    /// <summary>FTP (optionally explicit FTPS) storage over FluentFTP. Keys are paths from the FTP root.</summary>
    private sealed class FtpRemoteBackupClient : IRemoteBackupClient, IAsyncDisposable
    {
        private readonly AsyncFtpClient _client;
        private readonly SemaphoreSlim _gate = new(1, 1);

        public FtpRemoteBackupClient(Dictionary<string, string> settings)
        {
            var host = GetRequired(settings, "host");
            var port = GetInt(settings, "port", 21);
            var config = new FtpConfig
            {
                ConnectTimeout = 20000,
                ReadTimeout = 120000,
                DataConnectionConnectTimeout = 20000,
                DataConnectionReadTimeout = 120000,
                EncryptionMode = GetBool(settings, "useTls", false) ? FtpEncryptionMode.Explicit : FtpEncryptionMode.None,
            };
            _client = new AsyncFtpClient(host, GetRequired(settings, "username"), GetRequired(settings, "password"), port, config);
        }

        private static string FullPath(string key) => "/" + key.Trim('/');

        private async Task<T> RunAsync<T>(Func<CancellationToken, Task<T>> action, CancellationToken ct)
        {
            await _gate.WaitAsync(ct);
            try
            {
                if (!_client.IsConnected)
                {
                    await _client.Connect(ct);
                }
                return await action(ct);
            }
            finally
            {
                _gate.Release();
            }
        }

        public Task UploadAsync(string objectKey, Stream content, CancellationToken cancellationToken) => RunAsync(async ct =>
        {
            content.Position = 0;
            var status = await _client.UploadStream(content, FullPath(objectKey), FtpRemoteExists.Overwrite, true, null, ct);
            if (status == FtpStatus.Failed)
            {
                throw new IOException($"FTP upload of '{objectKey}' failed");
            }
            return true;
        }, cancellationToken);

        public async Task<byte[]> DownloadAsync(string objectKey, CancellationToken cancellationToken)
        {
            using var ms = new MemoryStream();
            await DownloadToStreamAsync(objectKey, ms, cancellationToken);
            return ms.ToArray();
        }

        public async Task<byte[]?> TryDownloadAsync(string objectKey, CancellationToken cancellationToken)
        {
            try
            {
                return await DownloadAsync(objectKey, cancellationToken);
            }
            catch (FileNotFoundException)
            {
                return null;
            }
        }

        public Task DownloadToStreamAsync(string objectKey, Stream destination, CancellationToken cancellationToken) => RunAsync(async ct =>
        {
            var path = FullPath(objectKey);
            if (!await _client.FileExists(path, ct))
            {
                throw new FileNotFoundException("Remote FTP object was not found", objectKey);
            }
            ResetWritableStream(destination);
            if (!await _client.DownloadStream(destination, path, 0, null, ct))
            {
                throw new IOException($"FTP download of '{objectKey}' failed");
            }
            return true;
        }, cancellationToken);

        public Task DeleteIfExistsAsync(string objectKey, CancellationToken cancellationToken) => RunAsync(async ct =>
        {
            var path = FullPath(objectKey);
            if (await _client.FileExists(path, ct))
            {
                await _client.DeleteFile(path, ct);
            }
            return true;
        }, cancellationToken);

        public Task<long?> GetObjectSizeAsync(string objectKey, CancellationToken cancellationToken) => RunAsync<long?>(async ct =>
        {
            var path = FullPath(objectKey);
            if (!await _client.FileExists(path, ct))
            {
                return null;
            }
            return await _client.GetFileSize(path, -1, ct);
        }, cancellationToken);

        private Task<List<FtpListItem>> ListRecursiveAsync(string prefix, CancellationToken cancellationToken) => RunAsync(async ct =>
        {
            var path = FullPath(prefix);
            if (path != "/" && !await _client.DirectoryExists(path, ct))
            {
                return new List<FtpListItem>();
            }
            return (await _client.GetListing(path, FtpListOption.Recursive, ct)).ToList();
        }, cancellationToken);

        public async Task<Dictionary<string, long>> ListObjectSizesAsync(string prefix, CancellationToken cancellationToken)
        {
            var result = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in await ListRecursiveAsync(prefix, cancellationToken))
            {
                if (item.Type == FtpObjectType.File)
                {
                    result[item.FullName.Trim('/')] = item.Size;
                }
            }
            return result;
        }

        public async Task<List<string>> ListKeysAsync(string prefix, CancellationToken cancellationToken)
            => (await ListRecursiveAsync(prefix, cancellationToken))
                .Where(i => i.Type == FtpObjectType.File)
                .Select(i => i.FullName.Trim('/'))
                .ToList();

        public Task<List<string>> ListSubDirectoriesAsync(string prefix, CancellationToken cancellationToken) => RunAsync(async ct =>
        {
            var path = FullPath(prefix);
            if (path != "/" && !await _client.DirectoryExists(path, ct))
            {
                return new List<string>();
            }
            return (await _client.GetListing(path, ct))
                .Where(i => i.Type == FtpObjectType.Directory && i.Name is not ("." or ".."))
                .Select(i => i.FullName.Trim('/'))
                .ToList();
        }, cancellationToken);

        public async ValueTask DisposeAsync()
        {
            try
            {
                if (_client.IsConnected)
                {
                    await _client.Disconnect();
                }
            }
            catch
            {
                // closing a dead control connection
            }
            await _client.DisposeAsync();
            _gate.Dispose();
        }
    }

    internal sealed partial class VerifyReader
    {
        public ValueTask DisposeAsync() => _client.DisposeAsync();

        /// <summary>Decrypts one object written by a backup run.</summary>
        public Task DecryptAsync(Stream source, Stream destination, CancellationToken cancellationToken)
            => BackupObjectCrypto.DecryptAsync(source, destination, _dataKey, cancellationToken);

        /// <summary>Whether a client error means "the object is not there" rather than a failed request.</summary>
        public static bool IsMissing(Exception ex) => ex switch
        {
            FileNotFoundException or DirectoryNotFoundException => true,
            S3RequestException s3 => s3.StatusCode == System.Net.HttpStatusCode.NotFound,
            Renci.SshNet.Common.SftpPathNotFoundException => true,
            FluentFTP.Exceptions.FtpCommandException ftp => ftp.CompletionCode is "550",
            _ => false
        };

        /// <summary>Replaces the provider's secrets in a message.</summary>
        public string Redact(string text) => _owner.Redact(text, Provider);
    }
}
