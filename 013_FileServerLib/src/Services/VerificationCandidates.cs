/*
 * Data types listing where known-good content for a failing path could come from: stored versions,
 * recycle-bin entries and backup copies, grouped with the path and its expected hash. Every list
 * starts empty rather than null.
 */
namespace FileServerLib.Services;

/// <summary>
/// Where a failing path's known-good content could come from.
/// </summary>
public sealed class RestoreCandidates
{
    public string Path { get; set; } = string.Empty;

    public string ExpectedSha256 { get; set; } = string.Empty;

    public List<VersionCandidate> Versions { get; set; } = new();

    public List<RecycleCandidate> RecycleBin { get; set; } = new();

    public List<BackupVerifyService.BackupCopyCandidate> Backups { get; set; } = new();

    public string? BackupNote { get; set; }
}

public sealed class VersionCandidate
{
    public string Id { get; set; } = string.Empty;

    public DateTime CreatedAt { get; set; }

    public string? CreatedBy { get; set; }

    public long Size { get; set; }
}

public sealed class RecycleCandidate
{
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Nullable, unlike VersionCandidate.CreatedAt, so a deletion time can be absent.
    /// </summary>
    public DateTime? DeletedUtc { get; set; }

    public long Size { get; set; }
}
