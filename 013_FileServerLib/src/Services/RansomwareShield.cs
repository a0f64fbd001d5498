namespace FileServerLib.Services;

/// <summary>Read-only F05 status for one configured backup-verification provider.</summary>
public sealed class SafetyProviderSummary
{
    /// <summary>Durable provider id.</summary>
    public string ProviderId { get; init; } = string.Empty;

    /// <summary>Human-readable provider display name.</summary>
    public string ProviderName { get; init; } = string.Empty;

    /// <summary>Latest known provider status.</summary>
    public string? Status { get; init; }

    /// <summary>Completion time of the retained report.</summary>
    public DateTime? FinishedUtc { get; init; }

    /// <summary>Safe provider-readiness or failure summary.</summary>
    public string? Message { get; init; }

    /// <summary>Next scheduled verification time, when known.</summary>
    public DateTime? NextDueUtc { get; init; }
}

/// <summary>
/// Read-only operational summary for the F05 safety teams. It deliberately contains no credential,
/// raw provider error, or path inventory; HTTP/API callers receive only counts/states/machine codes.
/// </summary>
public sealed class SafetySummary
{
    /// <summary>Whether active kernel-fed ransomware enforcement is enabled.</summary>
    public bool RansomwareEnabled { get; init; }

    /// <summary>Configured enforcement mode (<c>Alert</c> or <c>Lockdown</c>).</summary>
    public string RansomwareAction { get; init; } = "Alert";

    /// <summary>Whether a lockdown is active or a trigger failure requires attention.</summary>
    public bool RansomwareNeedsAttention { get; init; }

    /// <summary>Number of files held against destructive mutation by the shield.</summary>
    public int ActiveLocks { get; init; }

    /// <summary>Current automatic lockdown expiry, when active.</summary>
    public DateTime? LockdownUntilUtc { get; init; }

    /// <summary>Latest detection, including the first trigger's evidence.</summary>
    public RansomwareDetection? LastDetection { get; init; }

    /// <summary>Number of corruption records not yet restored or accepted by an administrator.</summary>
    public int ScrubUnresolved { get; init; }

    /// <summary>Current scrubber state.</summary>
    public string ScrubState { get; init; } = "idle";

    /// <summary>Next scheduled scrub start, when enabled.</summary>
    public DateTime? ScrubNextUtc { get; init; }

    /// <summary>Most recent completed scrub end time.</summary>
    public DateTime? ScrubLastCompletedUtc { get; init; }

    /// <summary>Latest status for every configured backup provider.</summary>
    public List<SafetyProviderSummary> BackupVerify { get; init; } = [];

    /// <summary>Whether a backup-verification cycle is active right now.</summary>
    public bool BackupVerifyRunning { get; init; }

    /// <summary>Healthy coherent-file watchers serving fresh events.</summary>
    public int WatchersActive { get; init; }

    /// <summary>Watchers currently fail-closed until a successful reconciliation/rebind.</summary>
    public int WatchersFailed { get; init; }

    /// <summary>Total watcher bursts that required a directory-snapshot repair.</summary>
    public long WatcherOverflows { get; init; }
}

/// <summary>Host-neutral validated F05 schedule settings.</summary>
public sealed class BackupVerifySettings
{
    /// <summary>
    /// Values arrive here already validated. This type checks nothing itself.
    /// </summary>
    public int IntervalDays { get; set; }

    public int SampleCount { get; set; }

    /// <summary>
    /// In MiB, where 1 MiB = 1,048,576 bytes. For example, 512 means 536,870,912 bytes.
    /// </summary>
    public int MaxMiB { get; set; }
}

/// <summary>One optional F05 schedule setting update.</summary>
public sealed class BackupVerifySettingsUpdate
{
    /// <summary>
    /// Each null property is a setting that this update does not supply. A non-null value carries
    /// the replacement.
    /// </summary>
    public int? IntervalDays { get; set; }

    public int? SampleCount { get; set; }

    /// <summary>
    /// In MiB, the same unit as BackupVerifySettings.MaxMiB.
    /// </summary>
    public int? MaxMiB { get; set; }
}
