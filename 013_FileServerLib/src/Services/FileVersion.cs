namespace FileServerLib.Services;

/// <summary>One saved version of a text file. Content is filled in only when a version is hydrated from the blob store.</summary>
public class FileVersion
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string FilePath { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
    public string ContentHash { get; set; } = string.Empty;
    public long Size { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public string? CreatedBy { get; set; }
    public string? Comment { get; set; }
}

public enum DiffLineType
{
    Context,
    Addition,
    Deletion
}

public class DiffLine
{
    public DiffLineType Type { get; set; }
    public string Content { get; set; } = string.Empty;
    public int? OldLineNumber { get; set; }
    public int? NewLineNumber { get; set; }
}

public class DiffHunk
{
    public int OldStart { get; set; }
    public int OldLines { get; set; }
    public int NewStart { get; set; }
    public int NewLines { get; set; }
    public List<DiffLine> Lines { get; set; } = new();
}

public class DiffStats
{
    public int Additions { get; set; }
    public int Deletions { get; set; }
}

public class FileDiff
{
    public string FilePath { get; set; } = string.Empty;
    public FileVersion? OldVersion { get; set; }
    public FileVersion? NewVersion { get; set; }
    public List<DiffHunk> Hunks { get; set; } = new();
    public DiffStats Stats { get; set; } = new();
    public string? Note { get; set; }
}
