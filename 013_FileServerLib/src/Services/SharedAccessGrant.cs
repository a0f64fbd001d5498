using FileServerLib.Models;

namespace FileServerLib.Services;

/// <summary>A user-to-user grant on one path.</summary>
public class SharedAccessGrant
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Path { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public string GrantedBy { get; set; } = string.Empty;
    public FilePermission Permissions { get; set; }
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    public DateTime? ExpiresUtc { get; set; }
    /// <summary>Creation time of the target account when granted, so a later account with the same name does not inherit it.</summary>
    public DateTime TargetCreatedUtc { get; set; }
    public DateTime GrantedByCreatedUtc { get; set; }
}
