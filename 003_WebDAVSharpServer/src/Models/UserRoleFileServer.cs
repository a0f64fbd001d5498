namespace WebDAVServer.Models;

/// <summary>
/// What one user of the file server may do, keyed by user name in
/// <see cref="SettingFileServer.UserRoleFileServer"/>.
/// </summary>
public class UserRoleFileServer
{
    public string? Password { get; set; }
    public bool CanReadAccess { get; set; }
    public bool CanWriteAccess { get; set; }
    public bool CanDeleteAccess { get; set; }
    public bool CanShareAccess { get; set; }
    public bool IsAdmin { get; set; }
}
