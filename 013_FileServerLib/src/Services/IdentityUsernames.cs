using System.Security.Cryptography;
using System.Text;

namespace FileServerLib.Services;

/// <summary>Username rules for externally-provisioned identities (OIDC, future LDAP).
/// More restrictive than list_users' 1–100 character free text by design: an IdP `sub`/UPN can carry
/// `\ / : * ? &lt; &gt; | " ..`, which are Windows-filename-reserved and could read as separators or reserved
/// devices ("CON") when the name becomes a path component. Allowlist: ASCII letters, digits, and the
/// interior punctuation `. _ - @ + ,` with no leading punctuation.</summary>
public static class IdentityUsernames
{
    public const int MinLength = 3;
    public const int MaxLength = 64;

    private static bool AllowedChar(char c) =>
        char.IsAsciiLetterOrDigit(c) || c == '.' || c == '_' || c == '-' || c == '@' || c == '+' || c == ',';

    public static bool IsValid(string? name)
    {
        if (string.IsNullOrEmpty(name) || name.Length < MinLength || name.Length > MaxLength) return false;
        // The first character must be a letter or digit, so leading punctuation fails even though
        // it is allowed later.
        if (!char.IsAsciiLetterOrDigit(name[0])) return false;
        foreach (char c in name)
            if (!AllowedChar(c)) return false;
        // Reserved in any casing.
        if (name.Equals("anonymous", StringComparison.OrdinalIgnoreCase)) return false;
        return PathGuard.IsSafeFileName(name);
    }

    /// <summary>Collapses an arbitrary provider value to a legal username: bad characters become `_`,
    /// edges are trimmed (a trailing `.` is Windows-hostile as a filename), and too-short results are
    /// padded deterministically from a hash of the seed so the same IdP subject always maps to the
    /// same local name. Callers still run the result through <see cref="IsValid"/> and handle collisions.</summary>
    public static string Sanitize(string? raw, string fallbackSeed)
    {
        // Control characters are dropped and other disallowed ones become '_'. For example, " Jo!"
        // becomes "_Jo_" and is trimmed to "Jo", which is too short.
        var cleaned = new string((raw ?? string.Empty)
            .Where(c => !char.IsControl(c))
            .Select(c => AllowedChar(c) ? c : '_').ToArray());
        cleaned = cleaned.Trim('_', '.', '-', '+', '@');
        // Truncation runs after trimming, so the cut can leave punctuation at the end.
        if (cleaned.Length > MaxLength) cleaned = cleaned.Substring(0, MaxLength);
        if (cleaned.Length < MinLength || !char.IsAsciiLetterOrDigit(cleaned[0]))
        {
            string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(fallbackSeed))).ToLowerInvariant();
            // "user-" plus 10 hex digits is 15 characters and starts with a letter. The same seed
            // always yields the same name.
            cleaned = "user-" + hash.Substring(0, 10);
        }
        // If IsValid still rejects the result, the seed with "x" appended is hashed instead.
        return IsValid(cleaned) ? cleaned : "user-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(fallbackSeed + "x"))).ToLowerInvariant().Substring(0, 10);
    }
}
