namespace FileServerLib.Services;

/// <summary>A saved file filter.</summary>
public class SmartCollection
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = string.Empty;
    public string? Owner { get; set; }
    public List<string> Extensions { get; set; } = new();
    public string? PathContains { get; set; }
    public string? NameContains { get; set; }
    public long? MinSizeBytes { get; set; }
    public long? MaxSizeBytes { get; set; }
}

public class CreateCollectionRequest
{
    public string Name { get; set; } = string.Empty;
    public List<string>? Extensions { get; set; }
    public string? PathContains { get; set; }
    public string? NameContains { get; set; }
    public long? MinSizeBytes { get; set; }
    public long? MaxSizeBytes { get; set; }
}
