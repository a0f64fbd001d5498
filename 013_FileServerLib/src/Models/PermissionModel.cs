using System;

namespace FileServerLib.Models;

/// <summary>
/// A path-scoped permission row that applies to every user belonging to
/// <see cref="GroupId"/>.
/// </summary>
public class GroupPathPermission
{
    /// <summary>
    /// Defaults to a fresh GUID in "N" format, 32 hex digits without hyphens, so each new row gets
    /// its own id.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string GroupId { get; set; } = string.Empty;
    public string Path { get; set; } = "/";
    public FilePermission Allow { get; set; }
    public FilePermission Deny { get; set; }
    /// <summary>
    /// Set when the object is constructed, in UTC.
    /// </summary>
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// Request to create or update a group-scoped path rule, keyed by group id.
/// </summary>
public class SetGroupPathPermissionRequest
{
    public string GroupId { get; set; } = string.Empty;
    public string Path { get; set; } = "/";
    public FilePermission Allow { get; set; }
    public FilePermission Deny { get; set; }
}
