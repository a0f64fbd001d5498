/*
 * Implements time-based one-time passwords. A random 20-byte secret is kept as unpadded Base32,
 * and each code is the HMAC-SHA1 of the 30-second step number, cut down to six decimal digits.
 * Verification normalizes the entered code, decodes the secret and checks the steps from one
 * before to one after the current step. It accepts only a step later than the last accepted one,
 * so a matched code cannot be used again. The class also builds otpauth enrolment URIs and issues
 * and normalizes 16-character Base32 recovery codes.
 */
using System.Security.Cryptography;
using System.Text;

namespace FileServerLib.Services
{
    public static class TotpService
    {
        public const int Digits = 6;

        public const int PeriodSeconds = 30;

        public const int SecretBytes = 20;

        /// <summary>
        /// Steps accepted on each side of the current one; with 1, three consecutive codes (about
        /// 90 seconds) match.
        /// </summary>
        public const int DriftSteps = 1;
        private const string Base32Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
        public const int RecoveryCodeCount = 10;
        private const int RecoveryCodeChars = 16;

        public static string GenerateSecret()
        {
            return Base32Encode(RandomNumberGenerator.GetBytes(SecretBytes));
        }

        public static long StepAt(DateTime utc)
        {
            // SpecifyKind relabels the value as UTC without converting it, so a Local or
            // Unspecified time is read as if it were already UTC. For example, Unix time 95 gives
            // step 3 (95 / 30).
            return new DateTimeOffset(DateTime.SpecifyKind(utc, DateTimeKind.Utc))
                .ToUnixTimeSeconds() / PeriodSeconds;
        }

        public static string ComputeCode(string base32Secret, DateTime? atUtc = null)
        {
            byte[] key = Base32Decode(base32Secret);
            return Compute(key, StepAt(atUtc ?? DateTime.UtcNow));
        }

        public static string? NormalizeCode(string? code)
        {
            // Input over 32 characters is rejected before it is scanned.
            if (string.IsNullOrEmpty(code) || code.Length > 32)
            {
                return null;
            }

            Span<char> digits = stackalloc char[Digits];
            int n = 0;
            foreach (char c in code)
            {
                switch (c)
                {
                    case ' ':
                    case '-':
                    case '\t':
                        continue;
                }

                // Spaces, hyphens and tabs are skipped and do not count, so "123 456" becomes
                // "123456". A seventh digit fails here, so "123-4567" returns null.
                if (c < '0' || c > '9' || n >= Digits)
                {
                    return null;
                }

                digits[n++] = c;
            }

            return n == Digits ? new string(digits) : null;
        }

        public static bool TryVerify(string base32Secret, string? code, long lastAcceptedStep,
            out long matchedStep, DateTime? atUtc = null)
        {
            matchedStep = 0;
            string? normalized = NormalizeCode(code);
            if (normalized == null || string.IsNullOrWhiteSpace(base32Secret))
            {
                return false;
            }

            byte[] key;
            try
            {
                key = Base32Decode(base32Secret);
            }
            catch (FormatException)
            {
                return false;
            }

            // A secret made only of spaces, hyphens or '=' decodes to no bytes and is refused
            // rather than used as an empty HMAC key.
            if (key.Length == 0)
            {
                return false;
            }

            byte[] received = Encoding.ASCII.GetBytes(normalized);
            long center = StepAt(atUtc ?? DateTime.UtcNow);

            bool found = false;
            // The loop does not stop at the first match. matchedStep ends as the highest matching
            // step strictly above lastAcceptedStep, so a code for that same step is refused.
            for (int offset = -DriftSteps; offset <= DriftSteps; offset++)
            {
                long step = center + offset;
                byte[] expected = Encoding.ASCII.GetBytes(Compute(key, step));
                // Both arrays hold six ASCII bytes, and the comparison takes the same time
                // wherever they differ.
                bool same = CryptographicOperations.FixedTimeEquals(expected, received);
                if (same && step > lastAcceptedStep && (!found || step > matchedStep))
                {
                    found = true;
                    matchedStep = step;
                }
            }

            return found;
        }

        public static string BuildOtpAuthUri(string issuer, string account, string base32Secret)
        {
            string iss = Sanitize(issuer, "File Server");
            string acct = Sanitize(account, "user");
            // The secret is not escaped because Base32 characters need no escaping. The issuer
            // appears both as the label prefix and as a query parameter.
            return "otpauth://totp/" + Uri.EscapeDataString(iss) + ":" + Uri.EscapeDataString(acct)
                + "?secret=" + base32Secret + "&issuer=" + Uri.EscapeDataString(iss)
                + "&algorithm=SHA1&digits=" + Digits.ToString() + "&period=" + PeriodSeconds.ToString();
        }

        private static string Sanitize(string? value, string fallback)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return fallback;
            }

            // Colons are removed because a colon separates issuer and account in the label.
            // Control characters are removed too, and the length is capped at 64 before trimming.
            string cleaned = new string(value.Where(c => !char.IsControl(c) && c != ':').Take(64).ToArray()).Trim();
            return cleaned.Length > 0 ? cleaned : fallback;
        }

        private static string Compute(byte[] key, long step)
        {
            // The step is written as an 8-byte big-endian counter, so step 1 becomes seven zero
            // bytes followed by 0x01.
            Span<byte> counter = stackalloc byte[8];
            for (int i = 7; i >= 0; i--)
            {
                counter[i] = (byte)(step & 0xFF);
                step >>= 8;
            }

            byte[] hash = HMACSHA1.HashData(key, counter);

            // The low four bits of the last byte pick an offset from 0 to 15. With a 20-byte SHA-1
            // hash, offset + 3 is at most 18 and stays in range.
            int offset = hash[^1] & 0x0F;
            // Masking the top byte with 0x7F clears the sign bit, so binary is never negative.
            int binary = ((hash[offset] & 0x7F) << 24)
                | (hash[offset + 1] << 16)
                | (hash[offset + 2] << 8)
                | hash[offset + 3];

            // "D6" pads with leading zeros, so 1234 becomes "001234".
            int otp = binary % 1_000_000;
            return otp.ToString("D6", System.Globalization.CultureInfo.InvariantCulture);
        }

        public static string GenerateRecoveryCode()
        {
            var chars = new char[RecoveryCodeChars];
            for (int i = 0; i < chars.Length; i++)
            {
                chars[i] = Base32Alphabet[RandomNumberGenerator.GetInt32(Base32Alphabet.Length)];
            }

            string raw = new string(chars);
            // The code is shown as four groups of four joined by hyphens, which
            // NormalizeRecoveryCode strips again.
            return $"{raw[..4]}-{raw[4..8]}-{raw[8..12]}-{raw[12..]}";
        }

        public static string? NormalizeRecoveryCode(string? input)
        {
            if (string.IsNullOrEmpty(input) || input.Length > 64)
            {
                return null;
            }

            var sb = new System.Text.StringBuilder(RecoveryCodeChars);
            foreach (char c in input)
            {
                if (c == '-' || c == ' ' || c == '\t')
                {
                    continue;
                }

                char up = char.ToUpperInvariant(c);
                // This rejects characters outside the alphabet (including 0, 1, 8 and 9) and a
                // seventeenth valid character.
                if (Base32Alphabet.IndexOf(up) < 0 || sb.Length >= RecoveryCodeChars)
                {
                    return null;
                }

                sb.Append(up);
            }

            return sb.Length == RecoveryCodeChars ? sb.ToString() : null;
        }

        public static string Base32Encode(byte[] data)
        {
            if (data.Length == 0)
            {
                return string.Empty;
            }

            // The capacity is ceil(bits / 5); 20 bytes give 32 characters with no '=' padding.
            var sb = new StringBuilder((data.Length * 8 + 4) / 5);
            int buffer = 0;
            int bitsLeft = 0;

            foreach (byte b in data)
            {
                buffer = (buffer << 8) | b;
                bitsLeft += 8;
                while (bitsLeft >= 5)
                {
                    sb.Append(Base32Alphabet[(buffer >> (bitsLeft - 5)) & 0x1F]);
                    bitsLeft -= 5;
                }

                // Only the bits not yet emitted are kept, so buffer never grows past 12 bits.
                buffer &= (1 << bitsLeft) - 1;
            }

            if (bitsLeft > 0)
            {
                // Leftover bits are shifted left and zero-filled into one last character. One byte
                // gives one full character plus 3 bits shifted left by 2.
                sb.Append(Base32Alphabet[(buffer << (5 - bitsLeft)) & 0x1F]);
            }

            return sb.ToString();
        }

        public static byte[] Base32Decode(string input)
        {
            // Spaces, hyphens and trailing '=' padding are removed and the text is upper-cased, so
            // lower-case or grouped secrets decode the same way.
            string trimmed = input.Replace(" ", string.Empty)
                .Replace("-", string.Empty)
                .TrimEnd('=')
                .ToUpperInvariant();
            if (trimmed.Length == 0)
            {
                return Array.Empty<byte>();
            }

            var output = new List<byte>(trimmed.Length * 5 / 8);
            int buffer = 0;
            int bits = 0;

            foreach (char c in trimmed)
            {
                int idx = Base32Alphabet.IndexOf(c);
                if (idx < 0)
                {
                    throw new FormatException("Invalid Base32 character.");
                }

                buffer = (buffer << 5) | idx;
                bits += 5;
                // Trailing bits that do not fill a whole byte are dropped, so 32 characters (160
                // bits) give 20 bytes.
                if (bits >= 8)
                {
                    output.Add((byte)((buffer >> (bits - 8)) & 0xFF));
                    bits -= 8;
                    buffer &= (1 << bits) - 1;
                }
            }

            return output.ToArray();
        }
    }
}
