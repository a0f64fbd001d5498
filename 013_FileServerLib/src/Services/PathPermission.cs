using FileServerLib.Models;

namespace FileServerLib.Services;

/// <summary>A per-user allow/deny rule on a path.</summary>
public class PathPermission
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Username { get; set; } = string.Empty;
    public string Path { get; set; } = "/";
    public FilePermission Allow { get; set; }
    public FilePermission Deny { get; set; }
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
}

public class SetPathPermissionRequest
{
    public string Username { get; set; } = string.Empty;
    public string Path { get; set; } = "/";
    public FilePermission Allow { get; set; }
    public FilePermission Deny { get; set; }
}
