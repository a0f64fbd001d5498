/*
 * Plain data types for integrity scrubbing, with no logic of their own. ScrubStatus is an
 * init-only snapshot of progress and health that nests the latest ScrubRunSummary and the current
 * ScrubSettings, while ScrubRunSummary keeps settable counters for one run. ScrubSettingsUpdate
 * mirrors ScrubSettings with nullable fields.
 */
namespace FileServerLib.Services;

/// <summary>A live or persisted integrity-scrub progress/health snapshot.</summary>
public sealed class ScrubStatus
{
    /// <summary>Defaults to "idle".</summary>
    public string State { get; init; } = "idle";

    public string? Trigger { get; init; }

    public DateTime? StartedUtc { get; init; }

    public string? Phase { get; init; }

    public int Total { get; init; }
    public int Processed { get; init; }
    public long BytesRead { get; init; }
    public int MismatchesFound { get; init; }

    public string? CurrentPath { get; init; }

    public double BytesPerSecond { get; init; }

    public long? EtaSeconds { get; init; }

    public string? PausedReason { get; init; }

    public ScrubRunSummary? LastRun { get; init; }

    public DateTime? NextScheduledUtc { get; init; }

    public int HashedFiles { get; init; }

    public int UnresolvedMismatches { get; init; }

    public int AcknowledgedMismatches { get; init; }

    /// <summary>
    /// Starts as a new ScrubSettings, so all numbers are zero and BuildBaseline is false unless an
    /// initializer supplies another instance.
    /// </summary>
    public ScrubSettings Settings { get; init; } = new();
}

/// <summary>Outcome of one scrub run.</summary>
public sealed class ScrubRunSummary
{
    public DateTime StartedUtc { get; set; }
    public DateTime FinishedUtc { get; set; }

    /// <summary>
    /// When unset, a summary reads as a manual run that completed.
    /// </summary>
    public string Trigger { get; set; } = "manual";

    public string Status { get; set; } = "Completed";

    public string? Message { get; set; }

    public int Entries { get; set; }

    public int FilesChecked { get; set; }

    public long BytesRead { get; set; }

    public int MismatchesFound { get; set; }

    public int NewMismatches { get; set; }

    public int SkippedChanged { get; set; }

    public int SkippedAcknowledged { get; set; }

    public int SkippedMissing { get; set; }

    public int Unreadable { get; set; }

    public int BaselineQueued { get; set; }
}

public sealed class ScrubSettings
{
    public int IntervalDays { get; set; }

    public long MaxBytesPerSecond { get; set; }

    public int IdleMinutes { get; set; }

    public bool BuildBaseline { get; set; }
}

/// <summary>
/// Same four settings as ScrubSettings but each nullable, so an update can carry only some of them
/// and leave the rest null.
/// </summary>
public sealed class ScrubSettingsUpdate
{
    public int? IntervalDays { get; set; }

    public long? MaxBytesPerSecond { get; set; }

    public int? IdleMinutes { get; set; }

    public bool? BuildBaseline { get; set; }
}
