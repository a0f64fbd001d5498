using FileServerLib.Models;

namespace FileServerLib.Services;

/// <summary>One account that redeemed an invite.</summary>
public sealed class InviteUse
{
    public string Username { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to the moment the object is constructed unless it is set.
    /// </summary>
    public DateTime AtUtc { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// An invitation to join the server, optionally pre-assigning group membership.
/// The token's hash is what is stored.
/// </summary>
public sealed class InviteRecord
{
    public string Id { get; set; } = string.Empty;
    public string TokenHash { get; set; } = string.Empty;
    public string Note { get; set; }
    public string CreatedBy { get; set; }
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// It has no default, so an unset value is DateTime.MinValue.
    /// </summary>
    public DateTime ExpiresUtc { get; set; }
    /// <summary>Default 1.</summary>
    public int MaxUses { get; set; } = 1;
    public int Used { get; set; }
    public bool Revoked { get; set; }
    public DateTime? RevokedUtc { get; set; }
    /// <summary>
    /// It starts empty rather than null, so callers can add to it without a check.
    /// </summary>
    public List<string> Groups { get; set; } = new();
    /// <summary>Every redemption, in order.</summary>
    public List<InviteUse> Accepted { get; set; } = new();
    public FilePermission Permissions { get; set; } = FilePermission.ReadOnly;
    /// <summary>
    /// Optional server path assigned to the redeeming account.
    /// </summary>
    public string RootPath { get; set; }
    /// <summary>
    /// Optional quota in bytes for the redeeming account.
    /// </summary>
    public long QuotaBytes { get; set; }
}
