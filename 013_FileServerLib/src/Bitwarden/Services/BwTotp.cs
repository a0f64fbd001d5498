/*
 * Generates base32 TOTP secrets and checks 6-digit codes against them. TryVerify normalises the
 * code, decodes the secret with Base32Decode, computes the expected code with Compute for the
 * steps around now, and compares in fixed time; Verify is the same check without reporting the
 * step. The encoder and decoder use the unpadded RFC 4648 alphabet, so any byte array round-trips.
 */
using System.Security.Cryptography;
using System.Text;

namespace FileServerLib.Bitwarden.Services;

/// <summary>
/// Minimal RFC 6238 TOTP (6-digit, HMAC-SHA1, 30-second period) verifier. Accepts
/// the previous, current, and next 30-second step to absorb clock drift.
/// </summary>
internal static class BwTotp
{
    private const int Digits = 6;
    private const int PeriodSeconds = 30;
    private const string Base32Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    /// <summary>
    /// The default of 20 bytes is 160 bits, which encodes to exactly 32 characters with no filler
    /// bits.
    /// </summary>
    public static string GenerateSecret(int bytes = 20)
    {
        var raw = RandomNumberGenerator.GetBytes(bytes);
        return Base32Encode(raw);
    }

    public static bool Verify(string base32Secret, string code)
        => TryVerify(base32Secret, code, out _);

    /// <summary>
    /// Returns true and the RFC 6238 step that matched, or false. The caller
    /// MUST reject a step at or below the account's last accepted step for the
    /// same password login — otherwise one observed code is replayable for its
    /// whole window and the 3-step drift tolerance multiplies that window.
    /// </summary>
    public static bool TryVerify(string base32Secret, string code, out long matchedStep)
    {
        matchedStep = 0;
        if (string.IsNullOrWhiteSpace(base32Secret) || string.IsNullOrWhiteSpace(code)) return false;
        // Outer whitespace and inner spaces are removed, so "123 456" is accepted. The result must
        // then be exactly six characters and parse as a number.
        code = code.Trim().Replace(" ", "");
        if (code.Length != Digits || !long.TryParse(code, out _)) return false;
        byte[] key;
        // A secret containing a character outside the alphabet makes Base32Decode throw, which is
        // reported as a failed check rather than an error.
        try { key = Base32Decode(base32Secret); }
        catch { return false; }
        // The step is whole 30-second periods since the Unix epoch. For example, 95 seconds gives
        // step 3, and steps 2, 3 and 4 are tried.
        var step = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / PeriodSeconds;
        var codeBytes = Encoding.ASCII.GetBytes(code);
        bool matched = false;
        // All three steps are computed even after a match, so timing does not depend on which one
        // matched.
        for (int delta = -1; delta <= 1; delta++)
        {
            var candidate = step + delta;
            if (CryptographicOperations.FixedTimeEquals(
                    Encoding.ASCII.GetBytes(Compute(key, candidate)), codeBytes))
            {
                matched = true;
                matchedStep = candidate;  // keep the latest — reuse of an older one stays rejected
            }
        }
        return matched;
    }

    private static string Compute(byte[] key, long counter)
    {
        // The counter must be an 8-byte big-endian value, hence the reversal on little-endian
        // machines.
        var counterBytes = BitConverter.GetBytes(counter);
        if (BitConverter.IsLittleEndian) Array.Reverse(counterBytes);
        using var hmac = new HMACSHA1(key);
        var hash = hmac.ComputeHash(counterBytes);
        // Dynamic truncation: the low 4 bits of the last HMAC byte choose where four bytes are
        // read, and masking the top bit keeps the result a non-negative 31-bit number.
        int offset = hash[^1] & 0x0f;
        int truncated = ((hash[offset] & 0x7f) << 24)
                      | ((hash[offset + 1] & 0xff) << 16)
                      | ((hash[offset + 2] & 0xff) << 8)
                      | (hash[offset + 3] & 0xff);
        // Reduced modulo 1000000 and zero-padded to six digits, so 1234 becomes "001234".
        int otp = truncated % (int)Math.Pow(10, Digits);
        return otp.ToString(new string('0', Digits));
    }

    public static string Base32Encode(byte[] data)
    {
        if (data.Length == 0) return "";
        // Each 5 bytes make 8 characters, so capacity is rounded up; 20 bytes give 32.
        var sb = new StringBuilder((data.Length + 4) / 5 * 8);
        int buffer = data[0];
        int index = 1;
        int bitsRemaining = 8;
        while (bitsRemaining > 0 || index < data.Length)
        {
            if (bitsRemaining < 5)
            {
                if (index < data.Length)
                {
                    buffer = (buffer << 8) | (data[index++] & 0xff);
                    bitsRemaining += 8;
                }
                else
                {
                    // Once the input is used up, the leftover bits are shifted left and filled
                    // with zeros to a full 5-bit group; no "=" padding is appended.
                    int pad = 5 - bitsRemaining;
                    buffer <<= pad;
                    bitsRemaining += pad;
                }
            }
            int idx = 31 & (buffer >> (bitsRemaining - 5));
            bitsRemaining -= 5;
            sb.Append(Base32Alphabet[idx]);
        }
        return sb.ToString();
    }

    public static byte[] Base32Decode(string input)
    {
        // Trailing "=" padding, letter case and spaces are all ignored.
        input = input.TrimEnd('=').ToUpperInvariant().Replace(" ", "");
        if (input.Length == 0) return Array.Empty<byte>();
        var output = new List<byte>(input.Length * 5 / 8);
        int buffer = 0;
        int bitsRemaining = 0;
        foreach (var ch in input)
        {
            int idx = Base32Alphabet.IndexOf(ch);
            if (idx < 0) throw new FormatException("Invalid Base32 character.");
            buffer = (buffer << 5) | idx;
            bitsRemaining += 5;
            // Once 8 or more bits are buffered, the top 8 become a byte. Fewer than 8 bits left at
            // the end are dropped, which discards the encoder's zero fill.
            if (bitsRemaining >= 8)
            {
                output.Add((byte)(buffer >> (bitsRemaining - 8)));
                bitsRemaining -= 8;
            }
        }
        return output.ToArray();
    }
}
