using System;
using System.Security.Cryptography;
using System.Text;

namespace FileServerLib.Services;

/// <summary>
/// App passwords: random tokens so clients can authenticate without the account password.
/// Only a salted HMAC-SHA256 of a token is kept.
/// Format (24 Base32 chars): <c>fsap</c>-XXXX-XXXX-XXXX-XXXX-XXXX-XXXX.
/// </summary>
public static class AppPasswordService
{
    public const int RandomChars = 24;

    public const string Prefix = "fsap";

    private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
    private const int SaltBytes = 16;
    internal const string AppPasswordPurpose = "FileServerLib.AppPassword.v1";
    internal const string RecoveryCodePurpose = "FileServerLib.RecoveryCode.v1";

    /// <summary>
    /// 24 characters from a 32-symbol alphabet carry 5 bits each, 120 bits in total. The grouping
    /// step of 4 requires RandomChars to be a multiple of 4. The output is 4 + 6 × 5 = 34
    /// characters.
    /// </summary>
    public static string Generate()
    {
        var chars = new char[RandomChars];
        for (var i = 0; i < chars.Length; i++)
        {
            chars[i] = Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)];
        }

        var sb = new StringBuilder(Prefix);
        for (var i = 0; i < chars.Length; i += 4)
        {
            sb.Append('-');
            sb.Append(chars, i, 4);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Canonical form of a presented app password (uppercase, without separators or prefix,
    /// RandomChars chars), or null if it can't be one.
    /// </summary>
    public static string? Normalize(string? input)
    {
        // The 64-character cap rejects long input before any work. Only '-', space and tab are
        // skipped, and any other character outside the alphabet rejects the input.
        if (string.IsNullOrEmpty(input) || input.Length > 64)
        {
            return null;
        }

        var sb = new StringBuilder(RandomChars + Prefix.Length);
        foreach (var raw in input)
        {
            if (raw is '-' or ' ' or '\t')
            {
                continue;
            }

            var c = char.ToUpperInvariant(raw);
            if (Alphabet.IndexOf(c) < 0)
            {
                return null;
            }

            sb.Append(c);
        }

        var token = sb.ToString();
        // F, S, A and P are all in the alphabet, so a pasted prefix survives filtering. For
        // example, "fsap-abcd-…" becomes 28 characters and loses "FSAP". A bare 24-character token
        // that happens to start with FSAP is left whole.
        if (token.Length == RandomChars + Prefix.Length && token.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
        {
            token = token[Prefix.Length..];
        }

        return token.Length == RandomChars ? token : null;
    }

    /// <summary>True for anything that <em>could</em> be an app password, so wrong guesses are rate-limited too.</summary>
    public static bool LooksLikeAppPassword(string? input) => Normalize(input) != null;

    /// <summary>The token's verification material: a random base64 salt and the token's hash over it.</summary>
    internal static (string Salt, string Hash) HashSecret(string purpose, string normalized)
    {
        // Each call draws a fresh 16-byte salt, so equal tokens never store the same hash.
        var salt = RandomNumberGenerator.GetBytes(SaltBytes);
        return (Convert.ToBase64String(salt), Convert.ToBase64String(Digest(purpose, salt, normalized)));
    }

    /// <summary>Constant-time check of a normalized token against stored salt and hash.</summary>
    internal static bool VerifySecret(string purpose, string normalized, string? salt, string? hash)
    {
        // A missing salt or hash never verifies. Malformed base64 is caught below and also fails.
        if (string.IsNullOrEmpty(salt) || string.IsNullOrEmpty(hash))
        {
            return false;
        }

        try
        {
            var stored = Convert.FromBase64String(hash);
            var computed = Digest(purpose, Convert.FromBase64String(salt), normalized);
            // FixedTimeEquals returns false when the lengths differ.
            return CryptographicOperations.FixedTimeEquals(computed, stored);
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// The salt is the HMAC key. The newline separates purpose from token, and a normalized token
    /// can never contain one.
    /// </summary>
    private static byte[] Digest(string purpose, byte[] salt, string normalized)
    {
        // Distinct purposes (app passwords / Account recovery codes) keep the two secret spaces non-interchangeable.
        return HMACSHA256.HashData(salt, Encoding.UTF8.GetBytes(purpose + "\n" + normalized));
    }
}
