using System.Text;

namespace FileServerLib.Services.S3;

public static class S3Url
{
    /// <summary>Lowercase hex, as SigV4 and ETags use it.</summary>
    public static string Hex(byte[] bytes) => Convert.ToHexStringLower(bytes);

    /// <summary>
    /// Percent-decodes to raw bytes; '+' becomes a space when <paramref name="formUnescape"/> is set.
    /// Null for a malformed escape.
    /// </summary>
    public static byte[]? DecodeBytes(string value, bool formUnescape)
    {
        var output = new List<byte>(value.Length);
        var utf8 = Encoding.UTF8.GetBytes(value);
        for (int i = 0; i < utf8.Length; i++)
        {
            var b = utf8[i];
            if (b == '%')
            {
                if (i + 2 >= utf8.Length || !IsHex(utf8[i + 1]) || !IsHex(utf8[i + 2])) return null;
                output.Add((byte)(HexValue(utf8[i + 1]) << 4 | HexValue(utf8[i + 2])));
                i += 2;
            }
            else if (b == '+' && formUnescape)
            {
                output.Add((byte)' ');
            }
            else
            {
                output.Add(b);
            }
        }
        return output.ToArray();
    }

    /// <summary>SigV4 URI encoding: unreserved characters stay, everything else is %XX (uppercase); '/' stays when <paramref name="slash"/> is set.</summary>
    public static string EncodeSigV4(byte[] bytes, bool slash)
    {
        var sb = new StringBuilder(bytes.Length * 3);
        foreach (var b in bytes)
        {
            var c = (char)b;
            if (c is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or '-' or '_' or '.' or '~' || (slash && c == '/'))
                sb.Append(c);
            else
                sb.Append('%').Append(b.ToString("X2"));
        }
        return sb.ToString();
    }

    private static bool IsHex(byte b) => b is >= (byte)'0' and <= (byte)'9' or >= (byte)'a' and <= (byte)'f' or >= (byte)'A' and <= (byte)'F';

    private static int HexValue(byte b) => b <= '9' ? b - '0' : (b | 0x20) - 'a' + 10;
}
