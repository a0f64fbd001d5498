namespace FileServerLib.Services;

/// <summary>
/// A file whose content no longer matches its recorded hash.
/// </summary>
public sealed class ScrubMismatch
{
    /// <summary>Server-relative path; the mismatch key.</summary>
    public string Path { get; set; } = string.Empty;

    public long Size { get; set; }

    public DateTime RecordedModifiedUtc { get; set; }

    /// <summary>
    /// Both hashes default to empty strings rather than null.
    /// </summary>
    public string ExpectedSha256 { get; set; } = string.Empty;

    public string ActualSha256 { get; set; } = string.Empty;

    public DateTime FirstSeenUtc { get; set; }

    public DateTime LastSeenUtc { get; set; }

    /// <summary>
    /// Starts at 1, so a newly created record already counts the sighting that created it.
    /// </summary>
    public int Occurrences { get; set; } = 1;

    public bool Acknowledged { get; set; }

    public DateTime? AcknowledgedUtc { get; set; }

    public string? AcknowledgedBy { get; set; }
}
