/*
 * Holds one account's stored state: identity, KDF settings, stored master password hash and salt,
 * wrapped key and key pair, security stamp, timestamps and second-factor data. A new instance gets
 * a random security stamp, both timestamps set to the current UTC time, and 600000 iterations.
 */
using System.Text.Json.Serialization;

namespace FileServerLib.Bitwarden.Models;

public sealed class BwAccount
{
    public string Id { get; set; } = "";
    public string Email { get; set; } = "";
    public string? Name { get; set; }
    public int KdfType { get; set; }
    public int KdfIterations { get; set; } = 600000;
    public int? KdfMemory { get; set; }
    public int? KdfParallelism { get; set; }
    public string? MasterPasswordHint { get; set; }

    public string MasterPasswordHashStored { get; set; } = "";
    public string? MasterPasswordSalt { get; set; } = "";

    /// <summary>Wrapped user symmetric key (cipherString).</summary>
    public string Key { get; set; } = "";

    public string? PrivateKey { get; set; }

    public string? PublicKey { get; set; }

    public string SecurityStamp { get; set; } = Guid.NewGuid().ToString();
    public DateTime CreationDate { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// HandleRevisionDateAsync returns the later of this and the vault's revision date.
    /// </summary>
    public DateTime RevisionDate { get; set; } = DateTime.UtcNow;

    // RFC 6238 TOTP second factor. The shared secret is stored base32-encoded.
    public string? TotpSecret { get; set; }
    public bool TotpEnabled { get; set; }
    public long TotpLastStep { get; set; }   // last accepted TOTP step (replay guard)

    // Single-use recovery code.
    public string? TwoFactorRecoveryCode { get; set; }
}
