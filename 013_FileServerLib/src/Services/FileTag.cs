namespace FileServerLib.Services;

public class FileTag
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Color { get; set; } = "#3498DB";
    public string? Description { get; set; }
    public string? CreatedBy { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}

/// <summary>Tags, rating, notes and custom fields of one path, as stored by TagService.</summary>
public class FileMetadata
{
    public string Path { get; set; } = string.Empty;
    public List<string> TagIds { get; set; } = new();
    public int Rating { get; set; }
    public string? Notes { get; set; }
    public Dictionary<string, string> CustomFields { get; set; } = new();
    public DateTime LastModified { get; set; }
    public string? ModifiedBy { get; set; }
}

public class TagSearchResult
{
    public string Path { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public bool IsDirectory { get; set; }
    public long Size { get; set; }
    public DateTime Modified { get; set; }
    public List<FileTag> Tags { get; set; } = new();
    public int Rating { get; set; }
    public string? Notes { get; set; }
}
