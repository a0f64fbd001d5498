using System.Text.Json.Serialization;

namespace FileServerLib.Services;

public enum BackupProviderType
{
    FTP,
    SFTP,
    S3Compatible,
    LocalFolder
}

public enum BackupJobStatus
{
    Pending,
    Running,
    Completed,
    Failed,
    Cancelled
}

public enum BackupJobType
{
    Backup,
    Restore
}

public class BackupProvider
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = string.Empty;
    public BackupProviderType Type { get; set; }
    public bool IsEnabled { get; set; } = true;
    public Dictionary<string, string> Settings { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> EncryptedSettings { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public string? HostKeyFingerprint { get; set; }
    public DateTime CreatedUtc { get; set; }
    public DateTime UpdatedUtc { get; set; }
}

public class BackupProviderUpsertRequest
{
    public string? Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public BackupProviderType Type { get; set; }
    public bool IsEnabled { get; set; } = true;
    public Dictionary<string, string>? Settings { get; set; }
    public Dictionary<string, string>? SecureSettings { get; set; }
    public string? HostKeyFingerprint { get; set; }
}

public class BackupAutomationSettingsDto
{
    public bool AutoRunEnabled { get; set; }
    public int AutoRunIntervalMinutes { get; set; }
    public int AutoDebounceSeconds { get; set; }
    public int JobHistoryLimit { get; set; }
    public int RetryCount { get; set; }
    public int RetryBaseDelaySeconds { get; set; }
}

public class BackupAutomationUpdateRequest
{
    public bool AutoRunEnabled { get; set; }
    public int AutoRunIntervalMinutes { get; set; } = 60;
    public int AutoDebounceSeconds { get; set; } = 30;
    public int JobHistoryLimit { get; set; } = 200;
    public int RetryCount { get; set; } = 3;
    public int RetryBaseDelaySeconds { get; set; } = 5;
}

public class BackupJobEvent
{
    public DateTime Utc { get; set; } = DateTime.UtcNow;
    public string Level { get; set; } = "Info";
    public string Message { get; set; } = string.Empty;
}

public class BackupJobState
{
    public string JobId { get; set; } = Guid.NewGuid().ToString("N");
    public string ProviderId { get; set; } = string.Empty;
    public BackupJobType Type { get; set; }
    public BackupJobStatus Status { get; set; }
    public string Trigger { get; set; } = "manual";
    public bool IsAutomatic { get; set; }
    public string? SnapshotId { get; set; }
    public DateTime StartedUtc { get; set; }
    public DateTime? FinishedUtc { get; set; }
    public DateTime LastUpdatedUtc { get; set; }
    public string Phase { get; set; } = "Pending";
    public string? PhaseMessage { get; set; }
    public string? CurrentPath { get; set; }
    public string? Error { get; set; }
    public string? ErrorDetails { get; set; }
    public int RetryCount { get; set; }
    public int TotalFiles { get; set; }
    public long TotalBytes { get; set; }
    public int ProcessedFiles { get; set; }
    public long ProcessedBytes { get; set; }
    public int TransferredFiles { get; set; }
    public long TransferredBytes { get; set; }
    public int ReusedFiles { get; set; }
    public long ReusedBytes { get; set; }
    public int SkippedFiles { get; set; }
    public long SkippedBytes { get; set; }
    public bool TotalsFinalized { get; set; }
    public double BytesPerSecond { get; set; }
    public double FilesPerSecond { get; set; }
    public double TransferBytesPerSecond { get; set; }
    public long EstimatedRemainingSeconds { get; set; }
    public List<BackupJobEvent> RecentEvents { get; set; } = [];
}

public class BackupSnapshot
{
    public string SnapshotId { get; set; } = string.Empty;
    public string ProviderId { get; set; } = string.Empty;
    public DateTime CreatedUtc { get; set; }
    public int FileCount { get; set; }
    public long TotalBytes { get; set; }
}

public class BackupIndex
{
    public List<BackupSnapshot> Snapshots { get; set; } = [];
}

public class BackupManifest
{
    public string SnapshotId { get; set; } = string.Empty;
    public string? ProviderId { get; set; }
    public DateTime CreatedUtc { get; set; }
    public List<BackupManifestItem> Files { get; set; } = [];
    /// <summary>HMAC over the fields above, written by <see cref="BackupObjectCrypto.ComputeManifestMac"/>.</summary>
    public string? Mac { get; set; }
}

public class BackupManifestItem
{
    public string RelativePath { get; set; } = string.Empty;
    public string ObjectKey { get; set; } = string.Empty;
    public string Sha256 { get; set; } = string.Empty;
    public long OriginalSize { get; set; }
    public long EncryptedSize { get; set; }
}

public class RetentionPlan
{
    public List<string> RemovedSnapshotIds { get; } = [];
    public List<string> ManifestKeysToDelete { get; } = [];
    public List<string> ObjectKeysToDelete { get; } = [];
}

public class BackupVerifyRequest
{
    public string ProviderId { get; set; } = string.Empty;
    public int? Sample { get; set; }
    public double? Percent { get; set; }
    public int? MaxMiB { get; set; }
}

public class BackupVerifyProgress
{
    public bool Running { get; set; }
    public string? Phase { get; set; }
    public string? ProviderId { get; set; }
    public string? ProviderName { get; set; }
    public int Done { get; set; }
    public int Total { get; set; }
    public long Bytes { get; set; }
    public int Failed { get; set; }
    public DateTime? StartedUtc { get; set; }
    public string? Trigger { get; set; }
    public bool CancelRequested { get; set; }
}

public class BackupVerifyError
{
    public string Kind { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string? RelativePath { get; set; }
}

public class BackupVerifyResult
{
    public string ProviderId { get; set; } = string.Empty;
    public string? ProviderName { get; set; }
    public string? ProviderType { get; set; }
    public string? SnapshotId { get; set; }
    public DateTime? SnapshotCreatedUtc { get; set; }
    public int SnapshotFileCount { get; set; }
    public string? Trigger { get; set; }
    public DateTime StartedUtc { get; set; }
    public DateTime FinishedUtc { get; set; }
    public long DurationMs { get; set; }
    public string Status { get; set; } = "Running";
    public string? Message { get; set; }
    public bool ManifestSigned { get; set; }
    public int Sampled { get; set; }
    public int Passed { get; set; }
    public int Failed { get; set; }
    public int SkippedTooLarge { get; set; }
    public long BytesDownloaded { get; set; }
    public List<BackupVerifyError> Errors { get; set; } = [];
    public Dictionary<string, int> ErrorCounts { get; set; } = new(StringComparer.Ordinal);
    public List<string> Warnings { get; set; } = [];
}
