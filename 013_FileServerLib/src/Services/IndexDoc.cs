/*
 * Holds one indexed file's metadata as an immutable record, with a byte of flags and the segment,
 * offset, lengths and CRC that locate its archived text. Each flag constant is a separate power of
 * two, so several can be set together in Flags, and each Is or Has property tests one bit.
 */
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using MetadataExtractor;

namespace FileServerLib.Services;

/// <summary>
/// One indexed file record.
/// </summary>
internal sealed record IndexDoc
{
    /// <summary>
    /// Flags combine with OR; for example, Flags = 5 (1 | 4) makes both IsDeleted and HasText true.
    /// </summary>
    public const byte FlagDeleted = 1;   // tombstone
    public const byte FlagSkipped = 2;
    public const byte FlagHasText = 4;
    public const byte FlagOcr = 8;
    public const byte FlagOcrDone = 16;

    public string Path { get; init; } = "";
    public long Size { get; init; }
    public long MtimeTicks { get; init; }
    public long IndexedAtTicks { get; init; }
    public int WordCount { get; init; }
    public string FileType { get; init; } = "";
    public string Owner { get; init; }
    public byte Flags { get; init; }

    // Archived text: which content segment holds it and where.
    public int SegmentId { get; init; }
    public int Local { get; init; }
    public long TextOffset { get; init; }
    public int CompressedLength { get; init; }
    public int TextLength { get; init; }
    public uint TextCrc { get; init; }

    public string? PendingText { get; init; }

    public bool IsDeleted => (Flags & FlagDeleted) != 0;
    public bool IsSkipped => (Flags & FlagSkipped) != 0;
    public bool HasText => (Flags & FlagHasText) != 0;
    public bool IsOcr => (Flags & FlagOcr) != 0;
    public bool IsOcrDone => (Flags & FlagOcrDone) != 0;
}
