namespace FileServerLib.Services;

/// <summary>
/// One entry of the operations audit log. The record format is fixed (time, kind, actor, subject,
/// detail, source address); the detail is free text rather than a typed body.
/// </summary>
public sealed record AuditRecord(DateTime TimeUtc, string Type, string? Actor, string? Subject, string? Detail, string? Ip);

/// <summary>Filters and paging for an audit log query.</summary>
public sealed class AuditQuery
{
    public DateTime? FromUtc { get; set; }
    /// <summary>
    /// Exclusive bound: FromUtc at one midnight and ToUtcExclusive at the next covers exactly one
    /// day, so back-to-back ranges never return a record twice.
    /// </summary>
    public DateTime? ToUtcExclusive { get; set; }
    /// <summary>
    /// Starts empty rather than null, so callers can add filters without a null check.
    /// </summary>
    public List<string> Types { get; set; } = new();
    public string? Actor { get; set; }
    public string? Text { get; set; }

    /// <summary>Page size.</summary>
    public int Limit { get; set; } = 100;

    /// <summary>
    /// Continuation cursor ("nextBefore" from the previous page). Null for the first page.
    /// </summary>
    public string? Cursor { get; set; }
}

/// <summary>A page of audit records plus the cursor for fetching the next one.</summary>
public sealed class AuditPage
{
    /// <summary>
    /// Also starts empty, so a page with no matches still carries a list.
    /// </summary>
    public List<AuditRecord> Items { get; set; } = new();

    /// <summary>
    /// The cursor to pass back for the next page, or null when there is no further page
    /// (<see cref="HasMore"/> is false in that case).
    /// </summary>
    public string? NextBefore { get; set; }

    public bool HasMore { get; set; }

    /// <summary>True when this page is incomplete.</summary>
    public bool Partial { get; set; }

    /// <summary>Lines examined to produce this page.</summary>
    public long ScannedLines { get; set; }
}

/// <summary>
/// Snapshot of the log's own state: whether it is recording and how much space it has taken.
/// </summary>
public sealed class AuditStatus
{
    public bool Enabled { get; set; }
    public int RetentionDays { get; set; }
    public int Files { get; set; }
    public long TotalBytes { get; set; }
    public DateTime? OldestUtc { get; set; }
    public DateTime? NewestUtc { get; set; }
    public int Queued { get; set; }
    public long Written { get; set; }
    public long Dropped { get; set; }
    public string? LastError { get; set; }
}
