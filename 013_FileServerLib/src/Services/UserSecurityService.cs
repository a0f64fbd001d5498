/*
 * Defines the result and info types that the user security service hands out for two-factor
 * logins, TOTP setup, app passwords and per-user summaries, plus the internal per-user records
 * behind them. Recovery codes and app passwords are stored as a salt and hash pair rather than in
 * plain text. UserSecurityState gathers the TOTP data, recovery codes, app passwords and seen
 * devices for one user.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using FileServerLib.Models;

namespace FileServerLib.Services;

public sealed class TwoFactorLoginResult
{
    public TwoFactorLoginStatus Status { get; init; }
    public AuthResult? Auth { get; init; }
    public int RetryAfterSeconds { get; init; }
    public bool UsedRecoveryCode { get; init; }
    public int RecoveryCodesRemaining { get; init; }
    public int AttemptsLeft { get; init; }
}

public sealed record TotpSetupInfo(string Secret, string OtpAuthUri, DateTime ExpiresAtUtc);

public sealed record AppPasswordInfo(
    string Id, string Name, DateTime CreatedAt, DateTime? LastUsedAt, string? LastUsedAddress);

public sealed record UserSecuritySummary(
    string Username,
    FilePermission Permissions,
    bool IsActive,
    bool TwoFactorEnabled,
    int RecoveryCodesRemaining,
    int AppPasswordCount,
    bool MustChangePassword,
    DateTime CreatedAt,
    DateTime? LastLoginAt,
    int SessionCount,
    DateTime? OldestSessionCreatedAt);

internal sealed class RecoveryCodeRecord
{
    public string Salt { get; set; } = string.Empty;
    public string Hash { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}

internal sealed class AppPasswordRecord
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Salt { get; set; } = string.Empty;
    public string Hash { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? LastUsedAt { get; set; }
    public string? LastUsedAddress { get; set; }

    public string? EncryptionKeyProtected { get; set; }
}

internal sealed class UserSecurityState
{
    public string? TotpSecretProtected { get; set; }
    public bool TotpEnabled { get; set; }
    public DateTime? TotpEnabledAt { get; set; }
    public long TotpLastStep { get; set; }
    public List<RecoveryCodeRecord> RecoveryCodes { get; set; } = new();
    public List<AppPasswordRecord> AppPasswords { get; set; } = new();
    public List<string> SeenDevices { get; set; } = new();

    /// <summary>
    /// A protected TOTP secret alone does not count here. The result is true only if TOTP is
    /// enabled or at least one recovery code, app password or seen device exists.
    /// </summary>
    public bool HasData => TotpEnabled || RecoveryCodes.Count > 0 || AppPasswords.Count > 0 || SeenDevices.Count > 0;

    /// <summary>
    /// Each recovery code and app password record is rebuilt as a new object, and SeenDevices goes
    /// into a new list. Changing the clone's lists or records therefore leaves this instance
    /// untouched. String fields share references, since strings are immutable.
    /// </summary>
    public UserSecurityState Clone() => new()
    {
        TotpSecretProtected = TotpSecretProtected,
        TotpEnabled = TotpEnabled,
        TotpEnabledAt = TotpEnabledAt,
        TotpLastStep = TotpLastStep,
        RecoveryCodes = RecoveryCodes.Select(r => new RecoveryCodeRecord { Salt = r.Salt, Hash = r.Hash, CreatedAt = r.CreatedAt }).ToList(),
        AppPasswords = AppPasswords.Select(a => new AppPasswordRecord { Id = a.Id, Name = a.Name, Salt = a.Salt, Hash = a.Hash, CreatedAt = a.CreatedAt, LastUsedAt = a.LastUsedAt, LastUsedAddress = a.LastUsedAddress, EncryptionKeyProtected = a.EncryptionKeyProtected }).ToList(),
        SeenDevices = [.. SeenDevices]
    };
}
