namespace FileServerLib.Services;

using System;
using System.Collections.Generic;
using FileServerLib.Models;

/// <summary>A user account the ransomware detector locked down.</summary>
public sealed class RansomwareLock
{
    /// <summary>The account that was restricted (case preserved; match
    /// is case-insensitive).</summary>
    public string Username { get; set; } = string.Empty;
    /// <summary>Until this instant the account is authenticated but denied
    /// every file operation.</summary>
    public DateTime UntilUtc { get; set; }
    /// <summary>UTC time the lock was applied.</summary>
    public DateTime LockedAtUtc { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// The detection event that triggered the lock — the trail between
    /// the card on the dashboard and the audit record.
    /// </summary>
    public string? DetectionId { get; set; }
    /// <summary>Human-readable cause shown to administrators.</summary>
    public string Reason { get; set; } = string.Empty;
}

/// <summary>
/// Tunables for the ransomware detector. The detector is a heuristic, not a
/// signature scan.
/// </summary>
public sealed class RansomwareSettings
{
    /// <summary>Off by default — protection that mis-fires and halts your
    /// file service must never be switched on out of the box.</summary>
    public bool Enabled { get; set; }
    /// <summary>What to do when an event crosses the line.</summary>
    public RansomwareAction Action { get; set; }
    /// <summary>Sliding window the counters are kept over.</summary>
    public int WindowSeconds { get; set; }
    /// <summary>Files touched (written back or renamed) in the window that
    /// count as a mass encryption event.</summary>
    public int MassChangeThreshold { get; set; }
    /// <summary>Files deleted in the window that count as a mass deletion
    /// event.</summary>
    public int MassDeleteThreshold { get; set; }
    /// <summary>Shannon entropy (bits/byte, 0-8) above which a sampled head
    /// buffer looks like ciphertext rather than a document.</summary>
    public double EntropyThreshold { get; set; }
    /// <summary>How long a lockdown restricts, in minutes.</summary>
    public int LockMinutes { get; set; }
    /// <summary>Paths that genuinely churn thousands of files and are not
    /// watched.</summary>
    public List<string> IgnoredPaths { get; set; } = new();
}

/// <summary>
/// One observation of how plausible each ransomware tell is, and what the
/// detector did about it.
/// </summary>
public sealed class RansomwareDetection
{
    /// <summary>Stable id — what the dashboard dismisses and what a lockdown
    /// record points back at.</summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..12];
    /// <summary>UTC time of detection.</summary>
    public DateTime AtUtc { get; set; } = DateTime.UtcNow;
    /// <summary>Suspected | Detected.</summary>
    public string Level { get; set; } = "Suspected";
    /// <summary>Which signals fired, e.g. "EntropySpike, KnownExtension".</summary>
    public List<string> Signals { get; set; } = new();
    /// <summary>Counters inside the window at evaluation time.</summary>
    public int TouchedFiles { get; set; }
    public int DeletedFiles { get; set; }
    /// <summary>
    /// NewExtension below names the extension that dominated these renames.
    /// </summary>
    public int RenamedWithNewExtension { get; set; }
    /// <summary>The extension that dominated the renames, if any.</summary>
    public string? NewExtension { get; set; }
    public int KnownRansomwareExtensions { get; set; }
    /// <summary>Files that were actually read back and entropy-checked.</summary>
    public int SamplesChecked { get; set; }
    /// <summary>Of those, how many looked like ciphertext.</summary>
    public int SamplesHighEntropy { get; set; }
    /// <summary>Mean entropy over the samples — the strength of the one
    /// signal that works regardless of file extension.</summary>
    public double? AverageEntropy { get; set; }
    /// <summary>Sample paths, so the card is actionable.</summary>
    public List<string> SampleFiles { get; set; } = new();
    /// <summary>Length of the evaluated window.</summary>
    public int WindowSeconds { get; set; }
    /// <summary>Observed span of the events that tripped the rule.</summary>
    public double DurationSeconds { get; set; }
    /// <summary>The account most associated with the burst, and its share of
    /// the window's file events, when one dominates.</summary>
    public string? Actor { get; set; }
    /// <summary>
    /// It is nullable so that "no dominant account" stays distinct from a share of zero.
    /// </summary>
    public double? ActorShare { get; set; }
    /// <summary>Plausibility score.</summary>
    public int Score { get; set; }
    /// <summary>What was done: alert, or lockdown.</summary>
    public string ActionTaken { get; set; } = "alert";
    /// <summary>An administrator has seen and cleared this card.</summary>
    public bool Dismissed { get; set; }
    public DateTime? DismissedUtc { get; set; }
}

/// <summary>Partial update for the ransomware settings — null fields are kept.</summary>
public sealed class RansomwareSettingsUpdate
{
    /// <summary>
    /// Each field is nullable so a value left out of the update can be told apart from an explicit
    /// false or zero, which must overwrite the setting.
    /// </summary>
    public bool? Enabled { get; set; }
    public RansomwareAction? Action { get; set; }
    public int? WindowSeconds { get; set; }
    public int? MassChangeThreshold { get; set; }
    public int? MassDeleteThreshold { get; set; }
    /// <summary>
    /// Only values from 0 to 8 mean anything, since entropy is measured in bits per byte.
    /// </summary>
    public double? EntropyThreshold { get; set; }
    public int? LockMinutes { get; set; }
    /// <summary>
    /// A null list keeps the current ignored paths. An empty list is a value, not an absence, so it
    /// is not treated as "keep".
    /// </summary>
    public List<string>? IgnoredPaths { get; set; }
}

/// <summary>
/// One-glance ransomware posture for the dashboard: the live counters from
/// the sliding window, current lockdowns, and the recent detections.
/// </summary>
public sealed class RansomwareStatus
{
    /// <summary>
    /// These properties are init-only, so they cannot be reassigned once the snapshot is built. The
    /// Settings object and the lists it holds can still be changed in place.
    /// </summary>
    public bool Enabled { get; init; }
    public RansomwareAction Action { get; init; }
    public RansomwareSettings Settings { get; init; } = new();
    /// <summary>Accounts currently held under lockdown, with expiry.</summary>
    public List<RansomwareLock> Locks { get; init; } = new();
    /// <summary>Live sliding-window counters.</summary>
    public int TouchedFiles { get; init; }
    /// <summary>
    /// These counters share the window with TouchedFiles. Like it, they are undercounts whenever
    /// DroppedEvents is non-zero.
    /// </summary>
    public int DeletedFiles { get; init; }
    public int RenamedWithNewExtension { get; init; }
    public int KnownRansomwareExtensions { get; init; }
    /// <summary>Events lost to a full listener queue — non-zero means the
    /// counters are an undercount.</summary>
    public long DroppedEvents { get; init; }
    /// <summary>Recent detections.</summary>
    public List<RansomwareDetection> Detections { get; init; } = new();
    /// <summary>
    /// Nullable so that a missing evaluation time is not mistaken for the default DateTime.
    /// </summary>
    public DateTime? LastEvaluatedUtc { get; init; }
    /// <summary>True when the dashboard should draw attention to the
    /// ransomware state.</summary>
    public bool NeedsAttention { get; init; }
    /// <summary>Lockdown expiry; null when nobody is locked.</summary>
    public DateTime? LockdownUntilUtc { get; init; }
}
