namespace FileServerLib.Services;

/// <summary>State and counters of the full-text index for the admin surface.</summary>
public sealed class DocumentIndexStatus
{
    public string State { get; init; } = "stopped";
    public bool Enabled { get; init; }
    public bool Ready { get; init; }
    public bool Paused { get; init; }
    public bool Persistent { get; init; }
    public bool Reconciling { get; init; }
    public bool RebuiltAtStart { get; init; }
    public int IndexedDocuments { get; init; }
    public int SkippedDocuments { get; init; }
    public long TooLargeSkipped { get; init; }
    public long FailedExtractions { get; init; }
    public long IndexedThisSession { get; init; }
    public int Queue { get; init; }
    public int PendingFlush { get; init; }
    public int Segments { get; init; }
    public long IndexBytes { get; init; }
    public int CacheEntries { get; init; }
    public long CacheChars { get; init; }
    public DateTime? LastReconcileUtc { get; init; }
    public Ocr.OcrStatus Ocr { get; init; } = Services.Ocr.OcrStatus.Off;
}

/// <summary>index.json of the persistent index: format and the committed segment files.</summary>
internal sealed class IndexManifest
{
    public int Format { get; set; }
    public int ExtractorVersion { get; set; }
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    public DateTime? LastReconcileUtc { get; set; }
    public int NextSegmentId { get; set; } = 1;
    public List<ManifestSegment> Segments { get; set; } = new();
}

internal sealed class ManifestSegment
{
    public int Id { get; set; }
    public string File { get; set; } = string.Empty;
    public int Docs { get; set; }
    public long Bytes { get; set; }
}

/// <summary>CRC-32 (IEEE 802.3), chainable: Update(Compute(a), b) == Compute(a + b).</summary>
internal static class Crc32
{
    private static readonly uint[] Table = BuildTable();

    private static uint[] BuildTable()
    {
        var table = new uint[256];
        for (uint n = 0; n < 256; n++)
        {
            uint c = n;
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            table[n] = c;
        }
        return table;
    }

    public static uint Compute(ReadOnlySpan<byte> data) => Update(0, data);

    public static uint Update(uint crc, ReadOnlySpan<byte> data)
    {
        uint c = ~crc;
        foreach (var b in data) c = Table[(c ^ b) & 0xFF] ^ (c >> 8);
        return ~c;
    }
}

/// <summary>Unsigned LEB128 integers.</summary>
internal static class VarInt
{
    public static bool TryRead(byte[] bytes, ref int pos, out uint value)
    {
        value = 0;
        for (int shift = 0; shift < 35; shift += 7)
        {
            if (pos >= bytes.Length) return false;
            byte b = bytes[pos++];
            value |= (uint)(b & 0x7F) << shift;
            if ((b & 0x80) == 0) return shift < 28 || b <= 0x0F;
        }
        return false;
    }

    public static void Write(Stream output, uint value)
    {
        while (value >= 0x80)
        {
            output.WriteByte((byte)(value | 0x80));
            value >>= 7;
        }
        output.WriteByte((byte)value);
    }
}
