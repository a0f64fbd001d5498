namespace FileServerLib.Services;

/// <summary>A legacy share link (ShareService). Password holds a hash, never the plain text.</summary>
public class SharedLink
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string FilePath { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? ExpiresAt { get; set; }
    public string? Password { get; set; }
    public int? MaxDownloads { get; set; }
    public int DownloadCount { get; set; }
    public bool IsActive { get; set; } = true;
    public string? CreatedBy { get; set; }
}
