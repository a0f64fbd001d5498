using System;
using System.Text.Json.Serialization;
using FileServerLib.Services;

namespace FileServerLib.Models;

/// <summary>What a user may do. Admin holds every flag.</summary>
[Flags]
public enum FilePermission
{
    None = 0,
    // Each alias is declared before its own name: for equal values ToString and Enum.GetName
    // return the one declared last, so "View" and "Share" are the names that get written out.
    /// <summary>Name the host uses for <see cref="View"/>.</summary>
    ViewFolderContents = 1,
    View = 1,
    Download = 2,
    Upload = 4,
    CreateFolder = 8,
    Rename = 16,
    Delete = 32,
    /// <summary>Name the host uses for <see cref="Share"/>.</summary>
    ShareLink = 64,
    Share = 64,
    ReadOnly = View | Download,
    Admin = View | Download | Upload | CreateFolder | Rename | Delete | Share | 128
}

/// <summary>An account of the file server.</summary>
public class User
{
    public string Username { get; set; } = string.Empty;
    /// <summary>Password hash.</summary>
    public string Password { get; set; } = string.Empty;
    public bool MustChangePassword { get; set; }
    public FilePermission Permissions { get; set; } = FilePermission.ReadOnly;
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? LastLoginAt { get; set; }
    /// <summary>Folder the user is confined to; null means the whole root.</summary>
    public string? RootPath { get; set; }

    [JsonIgnore]
    internal UserSecurityState? Security { get; set; }

    public bool TwoFactorEnabled => Security?.TotpEnabled == true;

    public bool HasPermission(FilePermission permission) => (Permissions & permission) == permission;

    /// <summary>True when <paramref name="path"/> lies inside <see cref="RootPath"/>.</summary>
    public bool CanAccessPath(string path)
    {
        if (string.IsNullOrEmpty(RootPath) || RootPath == "/") return true;
        var root = "/" + RootPath.Replace('\\', '/').Trim('/');
        var p = "/" + (path ?? string.Empty).Replace('\\', '/').Trim('/');
        return p.Equals(root, StringComparison.OrdinalIgnoreCase)
            || p.StartsWith(root + "/", StringComparison.OrdinalIgnoreCase);
    }
}
