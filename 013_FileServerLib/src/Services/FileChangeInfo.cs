namespace FileServerLib.Services;

public enum FileChangeKind
{
    Changed,
    Written,
    Deleted,
    Renamed
}

/// <summary>One change seen by the file watcher; paths are relative to the storage root with '/' separators.</summary>
public sealed class FileChangeInfo
{
    public FileChangeKind Kind { get; init; }
    public string RelativePath { get; init; } = string.Empty;
    public string? OldRelativePath { get; init; }
}
