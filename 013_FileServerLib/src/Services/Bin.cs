namespace FileServerLib.Services;

/// <summary>
/// Little-endian readers/writers for the binary index formats.
/// </summary>
internal static class Bin
{
    /// <summary>
    /// The limit applies to UTF-8 bytes, not chars: "é" costs 2. The prefix is a ushort, so
    /// maxBytes above 65535 would not fit it.
    /// </summary>
    public static void WriteString(System.IO.BinaryWriter w, string value, int maxBytes = ushort.MaxValue)
    {
        byte[] s = System.Text.Encoding.UTF8.GetBytes(value);
        if (s.Length > maxBytes) throw new System.IO.InvalidDataException("String too long for the index format.");
        w.Write((ushort)s.Length);
        w.Write(s);
    }

    public static string ReadString(System.IO.BinaryReader r)
    {
        ushort n = r.ReadUInt16();
        // ReadBytes returns fewer bytes than asked when the stream ends early.
        byte[] s = r.ReadBytes(n);
        // Underrun means a torn or truncated file -- refuse it as a bad index.
        if (s.Length != n) throw new System.IO.EndOfStreamException();
        return System.Text.Encoding.UTF8.GetString(s);
    }

    /// <summary>
    /// Lowercase hex encoding.
    /// </summary>
    public static string ToHex(System.ReadOnlySpan<byte> bytes)
        => System.Convert.ToHexString(bytes).ToLowerInvariant();

    public static bool TryParseHex(string hex, int byteLength, out byte[] bytes)
    {
        bytes = System.Array.Empty<byte>();
        // The length is checked before parsing, so a 32-byte value needs exactly 64 hex digits. On
        // failure bytes is empty, not null.
        if (hex == null || hex.Length != byteLength * 2) return false;
        try { bytes = System.Convert.FromHexString(hex); return bytes.Length == byteLength; }
        catch (System.FormatException) { return false; }
    }

    // An offset past the end of the data fails here rather than reading a neighbouring table.
    public static long ReadInt64(System.ReadOnlySpan<byte> data, int offset)
        => System.Buffers.Binary.BinaryPrimitives.ReadInt64LittleEndian(data.Slice(offset));
}
