/*
 * Creates random TOTP secrets as unpadded Base32 text and checks six-digit codes against them.
 * Verify normalises the code, decodes the secret, and compares the code in fixed time with
 * Compute's result for the current 30-second step and the step on each side. Any malformed input
 * makes Verify return false rather than throw.
 */
using System.Security.Cryptography;
using System.Text;

namespace FileServerLib.Bitwarden.Services;

/// <summary>Minimal RFC 6238 TOTP using HMAC-SHA1 and Base32 secrets.</summary>
internal static class BwTotp
{
    private const int Digits = 6;
    private const int PeriodSeconds = 30;
    private const string Base32Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    public static string GenerateSecret(int bytes = 20)
    {
        var secret = RandomNumberGenerator.GetBytes(bytes);
        return Base32Encode(secret);
    }

    public static bool Verify(string base32Secret, string code)
    {
        if (string.IsNullOrWhiteSpace(base32Secret) || string.IsNullOrWhiteSpace(code))
            return false;

        // Inner spaces are removed, so "123 456" becomes "123456" before the length and digit
        // checks.
        code = code.Trim().Replace(" ", "");
        if (code.Length != Digits || !long.TryParse(code, out _))
            return false;

        byte[] key;
        try { key = Base32Decode(base32Secret); }
        catch { return false; }

        // The step counter is Unix seconds divided by 30, so at 90 seconds it is 3. The loop then
        // accepts codes for steps 2, 3 and 4.
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / PeriodSeconds;
        for (var drift = -1; drift <= 1; drift++)
        {
            var expected = Compute(key, now + drift);
            if (CryptographicOperations.FixedTimeEquals(
                    Encoding.ASCII.GetBytes(expected),
                    Encoding.ASCII.GetBytes(code)))
                return true;
        }
        return false;
    }

    private static string Compute(byte[] key, long counter)
    {
        var counterBytes = BitConverter.GetBytes(counter);
        // The counter is hashed as 8 bytes in big-endian order, so the bytes are reversed on
        // little-endian machines.
        if (BitConverter.IsLittleEndian) Array.Reverse(counterBytes);

        using var hmac = new HMACSHA1(key);
        var hash = hmac.ComputeHash(counterBytes);
        // The low four bits of the last hash byte give an offset from 0 to 15. Since HMAC-SHA1
        // yields 20 bytes, offset plus 3 stays in range. Masking the first byte with 0x7f keeps
        // the 31-bit value non-negative.
        var offset = hash[^1] & 0x0f;
        var binary =
            ((hash[offset] & 0x7f) << 24) |
            ((hash[offset + 1] & 0xff) << 16) |
            ((hash[offset + 2] & 0xff) << 8) |
            (hash[offset + 3] & 0xff);
        // Reduces the value modulo 10^6, then pads it with leading zeros to six digits, so 4321
        // becomes "004321".
        var otp = binary % (int)Math.Pow(10, Digits);
        return otp.ToString(new string('0', Digits));
    }

    public static string Base32Encode(byte[] data)
    {
        if (data.Length == 0) return "";
        // Capacity is one 8-character block per 5 input bytes. A 20-byte secret gives exactly 32
        // characters, and no '=' padding is ever appended.
        var sb = new StringBuilder((data.Length + 4) / 5 * 8);
        int buffer = data[0];
        var next = 1;
        var bitsLeft = 8;
        while (bitsLeft > 0 || next < data.Length)
        {
            if (bitsLeft < 5)
            {
                if (next < data.Length)
                {
                    buffer = (buffer << 8) | (data[next++] & 0xff);
                    bitsLeft += 8;
                }
                else
                {
                    // When fewer than 5 bits remain and no bytes are left, zero bits are appended
                    // on the right. A single byte therefore gives two characters: 5 bits, then 3
                    // bits padded with 2 zeros.
                    var pad = 5 - bitsLeft;
                    buffer <<= pad;
                    bitsLeft += pad;
                }
            }
            var index = 0x1f & (buffer >> (bitsLeft - 5));
            bitsLeft -= 5;
            sb.Append(Base32Alphabet[index]);
        }
        return sb.ToString();
    }

    public static byte[] Base32Decode(string input)
    {
        // Padding, spaces and letter case are normalised first. Trailing bits that do not fill a
        // whole byte are dropped, and an unknown character throws, which Verify catches.
        input = input.TrimEnd('=').ToUpperInvariant().Replace(" ", "");
        if (input.Length == 0) return [];
        var output = new List<byte>(input.Length * 5 / 8);
        var buffer = 0;
        var bitsLeft = 0;
        foreach (var c in input)
        {
            var val = Base32Alphabet.IndexOf(c);
            if (val < 0) throw new FormatException("Invalid Base32 character.");
            buffer = (buffer << 5) | val;
            bitsLeft += 5;
            if (bitsLeft >= 8)
            {
                output.Add((byte)(buffer >> (bitsLeft - 8)));
                bitsLeft -= 8;
            }
        }
        return output.ToArray();
    }
}
