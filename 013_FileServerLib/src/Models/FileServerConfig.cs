using System;
using System.Collections.Generic;

namespace FileServerLib.Models;

/// <summary>What the ransomware guard does once it decides a burst of changes is an attack.</summary>
public enum RansomwareAction
{
    /// <summary>Only report the incident.</summary>
    Detect,
    /// <summary>Refuse further writes from the user who caused the incident.</summary>
    BlockUserWrites,
    /// <summary>Refuse all writes until an administrator unlocks the server.</summary>
    Lockdown
}

/// <summary>
/// Settings of one file server instance. The host builds it once; the runtime settings
/// endpoints change some values in place.
/// </summary>
public class FileServerConfig
{
    // Listener
    public int Port { get; set; } = 8080;
    public string Host { get; set; } = "localhost";
    public bool UseHttps { get; set; }
    public string RootDirectory { get; set; } = string.Empty;
    public string Title { get; set; } = "File Server";
    public string Theme { get; set; } = "dark";
    public string? CdnBaseUrl { get; set; }
    public bool UseProductionAssets { get; set; }
    /// <summary>
    /// Put a PROXY-protocol front (LoopbackProxyFrontend) on <see cref="Port"/>; the HttpListener
    /// then runs on a free loopback port behind it.
    /// </summary>
    public bool UseProxyProtocol { get; set; }

    // Authentication
    public bool EnableAuth { get; set; } = true;
    public bool AllowAnonymous { get; set; }
    public string? Username { get; set; }
    public string? Password { get; set; }
    public bool Require2FA { get; set; }
    public int MinPasswordLength { get; set; } = 8;
    public bool PasswordRequireDigit { get; set; }
    public bool PasswordRequireMixedCase { get; set; }
    public bool PasswordRequireSymbol { get; set; }
    public bool EnforceSameSiteApi { get; set; } = true;
    public List<string> AllowedOrigins { get; set; } = new();
    public int ApiRateLimitPerMinute { get; set; } = 600;
    public int UploadChunkRateLimitPerMinute { get; set; } = 3000;
    public int MaxConcurrentRequests { get; set; } = 64;
    public int MaxJsonBodyMb { get; set; } = 8;

    // Files
    public bool AllowUpload { get; set; } = true;
    public long MaxUploadSize { get; set; } = 10L * 1024 * 1024 * 1024;
    public List<string> AllowedExtensions { get; set; } = new();
    public List<string> BlockedExtensions { get; set; } = new();
    public bool UseRecycleBin { get; set; } = true;
    public int RecycleBinRetentionDays { get; set; } = 30;
    public List<string> SpanDirectories { get; set; } = new();
    public long SpanMinFreeBytes { get; set; } = 1L * 1024 * 1024 * 1024;
    public bool VersionDedupe { get; set; } = true;
    public string? ShareTargetFolder { get; set; }
    public long ResumableUploadThresholdBytes { get; set; } = 64L * 1024 * 1024;
    public long ResumableUploadMaxChunkBytes { get; set; } = 16L * 1024 * 1024;
    public long ResumableUploadMaxPendingBytes { get; set; } = 50L * 1024 * 1024 * 1024;
    public int ResumableUploadMaxSessionsPerUser { get; set; } = 20;
    public int ResumableUploadSessionHours { get; set; } = 24;

    // Memory
    public int MemorySoftLimitMb { get; set; }
    public int MemoryTrimThresholdPercent { get; set; } = 85;
    public int MemoryMonitorIntervalSeconds { get; set; } = 30;
    public bool LowMemoryMode { get; set; }
    public int ImmichSnapshotMemoryBudgetMb { get; set; }

    // Full-text index
    public bool IndexBackgroundEnabled { get; set; } = true;
    public int IndexMaxFileSizeMB { get; set; } = 50;
    public bool OcrEnabled { get; set; }

    // Public links
    public int PublicLinkRetentionDays { get; set; } = 30;
    public int MaxPublicLinksPerUser { get; set; } = 1000;

    // Backup
    public string? BackupMasterKey { get; set; }
    public string? BackupDataEncryptionKey { get; set; }
    public bool BackupAutoRunEnabled { get; set; }
    public int BackupAutoRunIntervalMinutes { get; set; } = 1440;
    public int BackupAutoDebounceSeconds { get; set; } = 60;
    public int BackupJobHistoryLimit { get; set; } = 200;
    public int BackupRetentionSnapshots { get; set; } = 30;
    public int BackupRetryCount { get; set; } = 3;
    public int BackupRetryBaseDelaySeconds { get; set; } = 5;
    public int BackupVerifyIntervalDays { get; set; } = 7;
    public int BackupVerifyMaxMiB { get; set; } = 256;
    public int BackupVerifySampleCount { get; set; } = 50;

    // Data safety
    public bool RansomwareGuardEnabled { get; set; } = true;
    public RansomwareAction RansomwareAction { get; set; } = RansomwareAction.Detect;
    public double RansomwareEntropyThreshold { get; set; } = 7.5;
    public List<string> RansomwareIgnoredPaths { get; set; } = new();
    public int RansomwareLockMinutes { get; set; } = 60;
    public int RansomwareMassChangeThreshold { get; set; } = 200;
    public int RansomwareMassDeleteThreshold { get; set; } = 200;
    public int RansomwareWindowSeconds { get; set; } = 60;
    public bool ScrubBuildBaseline { get; set; } = true;
    public int ScrubIdleMinutes { get; set; } = 10;
    public int ScrubIntervalDays { get; set; } = 30;
    public long ScrubMaxBytesPerSecond { get; set; } = 32L * 1024 * 1024;
    public long DiskLowWarningBytes { get; set; } = 5L * 1024 * 1024 * 1024;
    public int DiskLowWarningPercent { get; set; } = 5;

    // Operations
    public bool AuditEnabled { get; set; } = true;
    public int AuditRetentionDays { get; set; } = 90;
    public string? MetricsToken { get; set; }
    public bool WebhookAllowPrivateNetworks { get; set; }

    // Integrations
    public bool BitwardenCompatibilityEnabled { get; set; }
    public bool BitwardenAllowRegistration { get; set; }
    public bool BitwardenNotificationsHubEnabled { get; set; } = true;
    public string? BitwardenPublicUrl { get; set; }
    public string? BitwardenJwtSigningKey { get; set; }
    public int BitwardenAccessTokenHours { get; set; } = 1;
    public bool MobileBackupEncryptionEnabled { get; set; }
    public string? MobileBackupEncryptionPepper { get; set; }
    public bool S3GatewayEnabled { get; set; }
    public string S3Region { get; set; } = "us-east-1";
    public long S3MaxObjectBytes { get; set; } = 5L * 1024 * 1024 * 1024;
    public bool PasskeysEnabled { get; set; } = true;
    public int PasskeyMaxPerUser { get; set; } = 10;
    public string? PasskeyRelyingPartyId { get; set; }
    public bool PasskeyRequireUserVerification { get; set; }
    public bool PwaEnabled { get; set; } = true;
    public string PwaThemeColor { get; set; } = "#1e1e2e";

    /// <summary>HttpListener prefix for <see cref="Host"/> and <see cref="Port"/>.</summary>
    public string GetUrlPrefix()
    {
        var host = string.IsNullOrWhiteSpace(Host) || Host == "0.0.0.0" ? "*" : Host;
        return $"{(UseHttps ? "https" : "http")}://{host}:{Port}/";
    }
}
