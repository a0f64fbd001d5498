/*
 * Plain data holders for a stored account and for a prelogin request. A new BwAccount starts with
 * an iteration count of 600000, a fresh random security stamp, and creation and revision times set
 * to the current UTC time. The optional key-derivation settings, two-factor data, hint and key
 * pair all start null or false. BwPreloginRequest carries only an email, bound to the JSON name
 * "email".
 */
using System.Text.Json.Serialization;

namespace FileServerLib.Bitwarden.Models;

public sealed class BwAccount
{
    public string Id { get; set; } = "";
    public string? Name { get; set; }
    public string Email { get; set; } = "";
    public int KdfIterations { get; set; } = 600000;
    public string MasterPasswordHashStored { get; set; } = "";
    public string MasterPasswordSalt { get; set; } = "";
    public string Key { get; set; } = "";
    public string SecurityStamp { get; set; } = Guid.NewGuid().ToString();
    public DateTime CreationDate { get; set; } = DateTime.UtcNow;
    public DateTime RevisionDate { get; set; } = DateTime.UtcNow;
    /// <summary>PBKDF2 (0) or Argon2id (1).</summary>
    public int KdfType { get; set; }
    /// <summary>
    /// Null by default. Of the key-derivation settings, only KdfIterations has a starting value.
    /// </summary>
    public int? KdfMemory { get; set; }
    public int? KdfParallelism { get; set; }

    /// <summary>Base32-encoded TOTP shared secret. Null when 2FA is not enrolled.</summary>
    public string? TotpSecret { get; set; }

    /// <summary>True once the user has confirmed their TOTP authenticator.</summary>
    public bool TotpEnabled { get; set; }
    public string? TwoFactorRecoveryCode { get; set; }
    public string? MasterPasswordHint { get; set; }
    public string? PrivateKey { get; set; }
    public string? PublicKey { get; set; }
}

public sealed class BwPreloginRequest
{
    [JsonPropertyName("email")]
    public string? Email { get; set; }
}
