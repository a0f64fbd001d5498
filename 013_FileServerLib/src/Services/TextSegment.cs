/*
 * Stores one batch of documents as a read-only segment file and answers term lookups against it.
 * Write compresses each document's text and folds its terms into (term, local doc) pairs. It
 * groups those pairs into hashed buckets by counting sort and writes the text, document table,
 * bucket table and delta-coded postings, then patches the header, renames the temp file and calls
 * Open. Open checks the header offsets and both CRCs, parses the document table and keeps one
 * handle for the positional reads done by BucketLength, ReadBucket, Intersect and ReadText. A
 * reference count that starts at one, plus a retired flag, decides when the handle closes and the
 * file is deleted, while a bitmap records dead documents without rewriting the file.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Numerics;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace FileServerLib.Services;

/// <summary>
/// One immutable segment file: the indexed documents of a sealed buffer plus
/// their postings, all addressed through <see cref="RandomAccess"/> on a single
/// open handle so readers never seek/copy/reopen per query.
///
/// File layout: header(80) | compressed texts | document table | bucket table | postings.
/// There is no term directory; terms are hashed into a fixed-size bucket table,
/// so a query reads one 8-byte entry and one posting slice per term.
///
/// Corruption (bad magic/version/length, CRC mismatch) surfaces as
/// <see cref="InvalidDataException"/>.
/// </summary>
internal sealed class TextSegment : IDisposable
{
    /// <summary>
    /// Open compares this with the first four header bytes read little-endian, and FormatVersion
    /// with the next two bytes.
    /// </summary>
    public const uint Magic = 0x5849_5346; // "FSIX"
    public const ushort FormatVersion = 1;
    /// <summary>
    /// Bytes 0 to 71 hold the layout fields and are covered by the document-table CRC; offsets 72
    /// and 76 hold the two CRCs.
    /// </summary>
    private const int HeaderSize = 80;
    /// <summary>Folded term ids are 20-bit.</summary>
    public const int TermBits = 20;

    /// <summary>
    /// Every read passes its own file offset through RandomAccess, so concurrent queries share this
    /// handle without any seek position.
    /// </summary>
    private readonly SafeFileHandle _handle;
    /// <summary>
    /// One bit per local document, 64 per word: 100 docs give (100+63)&gt;&gt;6 = 2 words, and
    /// local 70 lives in word 1, bit 6.
    /// </summary>
    private readonly ulong[] _dead;
    /// <summary>
    /// Starts at 1 for the directory's reference, which Retire drops; each successful TryAcquire
    /// adds one reader.
    /// </summary>
    private int _refs = 1;
    /// <summary>
    /// Set to 1 once by Retire and read when the count reaches zero to decide whether the file is
    /// deleted.
    /// </summary>
    private int _retired;
    /// <summary>
    /// Starts at the document count and drops only on a document's first MarkDead.
    /// </summary>
    private int _liveCount;
    /// <summary>
    /// Start of the compressed-text section; each IndexDoc.TextOffset is relative to it, just as
    /// bucket offsets are relative to _postingsOffset.
    /// </summary>
    private readonly long _textOffset;
    private readonly long _bucketTableOffset;
    private readonly long _postingsOffset;

    public int Id { get; }
    public string FilePath { get; }
    public int BucketBits { get; }
    public IndexDoc[] Docs { get; }
    public long TotalLength { get; }
    public int LiveCount => Volatile.Read(ref _liveCount);

    private TextSegment(int id, string path, SafeFileHandle handle, int bucketBits, IndexDoc[] docs,
        long textOffset, long bucketTableOffset, long postingsOffset, long totalLength)
    {
        Id = id;
        FilePath = path;
        _handle = handle;
        BucketBits = bucketBits;
        Docs = docs;
        _textOffset = textOffset;
        _bucketTableOffset = bucketTableOffset;
        _postingsOffset = postingsOffset;
        TotalLength = totalLength;
        _dead = new ulong[(docs.Length + 63) >> 6];
        _liveCount = docs.Length;
    }

    // ---------------------------------------------------------------- liveness

    /// <summary>Reference counting so a superseded segment's file is deleted only after its last reader finishes.</summary>
    public bool TryAcquire()
    {
        // The compare-exchange loop increments only while the count is positive and retries if
        // another thread changed it in between; once it reaches zero the handle is closed or
        // closing, so false tells the caller not to read.
        int current;
        do
        {
            current = Volatile.Read(ref _refs);
            if (current <= 0)
                return false;
        }
        while (Interlocked.CompareExchange(ref _refs, current + 1, current) != current);
        return true;
    }

    public void Release()
    {
        // Whoever brings the count to zero closes the handle, so each successful TryAcquire must
        // be matched by exactly one Release.
        if (Interlocked.Decrement(ref _refs) != 0)
            return;
        CloseAndMaybeDelete();
    }

    /// <summary>Mark this segment as no longer referenced by the directory; the file is removed once the last reader releases it.</summary>
    public void Retire()
    {
        // The exchange lets only the first Retire drop the directory's reference, so repeated
        // calls cannot consume a reader's share of the count.
        if (Interlocked.Exchange(ref _retired, 1) == 0)
            Release(); // drop the directory's own reference
    }

    private void CloseAndMaybeDelete()
    {
        try { _handle.Dispose(); }
        catch { /* ignore */ }
        // A segment whose count reaches zero without being retired keeps its file; only retired
        // segments are deleted.
        if (Volatile.Read(ref _retired) == 0)
            return;
        try { File.Delete(FilePath); }
        catch { /* ignore */ }
    }

    public void Dispose()
    {
        // Forces the count to zero so later TryAcquire calls fail, and closes the handle without
        // deleting the file; if the count was already zero, Release has closed it and nothing is
        // done.
        if (Interlocked.Exchange(ref _refs, 0) <= 0)
            return;
        try { _handle.Dispose(); }
        catch { /* ignore */ }
    }

    public bool IsDead(int local) =>
        (Volatile.Read(ref _dead[local >> 6]) & (1UL << (local & 63))) != 0;

    public void MarkDead(int local)
    {
        // Compare-exchange sets the bit and returns early if it is already set, so concurrent
        // calls for one document decrement _liveCount once.
        ref ulong slot = ref _dead[local >> 6];
        ulong mask = 1UL << (local & 63);
        ulong old;
        do
        {
            old = Volatile.Read(ref slot);
            if ((old & mask) != 0)
                return; // already dead
        }
        while (Interlocked.CompareExchange(ref slot, old | mask, old) != old);
        Interlocked.Decrement(ref _liveCount);
    }

    // ---------------------------------------------------------------- random access

    /// <summary>Length of the bucket for an (already folded) term — one 8-byte read, no allocation.</summary>
    public int BucketLength(uint term)
    {
        Span<byte> entry = stackalloc byte[8];
        // The bucket is the top BucketBits of the 20-bit term: with BucketBits 12 the shift is 8,
        // so term 0x12345 gives bucket 0x123 = 291, whose entry sits at _bucketTableOffset + 2328.
        long bucket = (long)term >> (TermBits - BucketBits);
        if (RandomAccess.Read(_handle, entry, _bucketTableOffset + bucket * 8L) != 8)
            throw new InvalidDataException("Index segment is truncated.");
        // The entry's second uint is the byte length of the delta-coded list, not a document
        // count; Intersect uses it only to rank buckets.
        return (int)BinaryPrimitives.ReadUInt32LittleEndian(entry[4..]);
    }

    /// <summary>Posting list for an (already folded) term; ascending local doc ids.</summary>
    public int[] ReadBucket(uint term)
    {
        Span<byte> entry = stackalloc byte[8];
        long bucket = (long)term >> (TermBits - BucketBits);
        if (RandomAccess.Read(_handle, entry, _bucketTableOffset + bucket * 8L) != 8)
            throw new InvalidDataException("Index segment is truncated.");
        // First uint: the list's offset relative to the postings section.
        uint offset = BinaryPrimitives.ReadUInt32LittleEndian(entry);
        int length = (int)BinaryPrimitives.ReadUInt32LittleEndian(entry[4..]);
        if (length == 0)
            return [];
        var bytes = new byte[length];
        if (RandomAccess.Read(_handle, bytes, _postingsOffset + offset) != length)
            throw new InvalidDataException("Index segment is truncated.");
        // A list of length bytes holds at most length ids, since each varint takes at least one
        // byte; the 64K cap bounds the up-front allocation.
        var result = new List<int>(Math.Min(length, 64 * 1024));
        int pos = 0;
        // The first value is absolute and later ones are gaps; encoded 3, 4, 5 decode to 3, 7, 12,
        // and the long accumulator cannot wrap.
        long acc = 0;
        bool first = true;
        while (pos < bytes.Length)
        {
            if (!VarInt.TryRead(bytes, ref pos, out uint value))
                throw new InvalidDataException("Damaged posting list.");
            acc = first ? value : acc + value;
            first = false;
            // Keeps every returned id a valid index into Docs and the dead bitmap.
            if (acc >= Docs.Length) // gaps must stay inside the doc table
                throw new InvalidDataException("Damaged posting list.");
            result.Add((int)acc);
        }
        return result.ToArray();
    }

    /// <summary>
    /// Conjunction of several terms = intersection of their posting lists.
    /// Reads at most the six smallest buckets, in ascending size, stopping
    /// as soon as the running intersection is empty.
    /// </summary>
    public int[]? Intersect(IReadOnlyList<uint> terms)
    {
        // Returns null when no terms are given and an empty array as soon as any bucket is empty.
        // Because a bucket mixes every term hashed into it, the result is ascending candidate ids
        // that may include documents lacking a term.
        if (terms.Count == 0)
            return null;
        var lengths = new List<(uint Term, int Length)>(terms.Count);
        var seen = new HashSet<uint>();
        foreach (uint term in terms)
        {
            // Keyed on the bucket index, so terms sharing a bucket cost one read and one
            // intersection step.
            if (!seen.Add(term >> (TermBits - BucketBits))) // distinct terms may share a bucket
                continue;
            int len = BucketLength(term);
            if (len == 0)
                return [];
            lengths.Add((term, len));
        }
        // Ascending byte length puts the smallest list first, keeping the running intersection
        // small from the start.
        lengths.Sort((a, b) => a.Length.CompareTo(b.Length));

        // The smallest bucket first; keep reading further buckets only while
        // the running intersection is non-empty.
        int[]? acc = null;
        // Only the six smallest buckets are read, so documents missing a term in a larger bucket
        // can remain in the result.
        foreach ((uint term, _) in lengths.Take(6))
        {
            int[] next = ReadBucket(term);
            acc = acc is null ? next : IntersectSorted(acc, next);
            if (acc.Length == 0)
                break;
        }
        return acc;
    }

    /// <summary>
    /// Merge-style walk over two ascending, duplicate-free arrays in O(a + b); the output stays
    /// ascending.
    /// </summary>
    private static int[] IntersectSorted(int[] a, int[] b)
    {
        var result = new List<int>(Math.Min(a.Length, b.Length));
        int i = 0, j = 0;
        while (i < a.Length && j < b.Length)
        {
            if (a[i] == b[j])
            {
                result.Add(a[i]);
                i++;
                j++;
            }
            else if (a[i] < b[j])
                i++;
            else
                j++;
        }
        return result.ToArray();
    }

    /// <summary>Decompress stored text; null if the document has no stored text or verification fails.</summary>
    public string? ReadText(IndexDoc doc)
    {
        // Documents without stored text return null before any file read.
        if (!doc.HasText || doc.CompressedLength <= 0)
            return null;
        var compressed = new byte[doc.CompressedLength];
        long at = _textOffset + doc.TextOffset;
        if (RandomAccess.Read(_handle, compressed, at) != compressed.Length)
            return null;
        // The CRC covers the compressed bytes exactly as Write computed it, so a damaged slice
        // gives null rather than garbled text.
        if (Crc32.Compute(compressed) != doc.TextCrc)
            return null;
        try
        {
            using var source = new MemoryStream(compressed, writable: false);
            using var deflate = new DeflateStream(source, CompressionMode.Decompress);
            using var raw = new MemoryStream(Math.Max(16, doc.TextLength * 2));
            deflate.CopyTo(raw);
            // GetBuffer avoids a copy, and the explicit length excludes unused capacity at the
            // buffer's end.
            var text = Encoding.UTF8.GetString(raw.GetBuffer(), 0, (int)raw.Length);
            // Compares UTF-16 char counts, the same unit Write stored via text.Length.
            return text.Length == doc.TextLength ? text : null; // length is the quick integrity echo; the CRC above guards the bytes themselves
        }
        catch (InvalidDataException)
        {
            // Corrupt deflate data also yields null instead of propagating.
            return null;
        }
    }

    // ---------------------------------------------------------------- open

    public static TextSegment Open(int id, string path)
    {
        // Sharing read, write and delete lets the file be deleted or replaced by path while this
        // handle stays open, which Retire and Write rely on.
        var handle = File.OpenHandle(path, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete, FileOptions.RandomAccess);
        try
        {
            long fileLength = RandomAccess.GetLength(handle);
            if (fileLength < HeaderSize)
                throw new InvalidDataException("Segment too short.");

            var header = new byte[HeaderSize];
            if (RandomAccess.Read(handle, header, 0) != HeaderSize)
                throw new InvalidDataException("Segment header unreadable.");
            if (BinaryPrimitives.ReadUInt32LittleEndian(header) != Magic ||
                BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(4)) != FormatVersion)
                throw new InvalidDataException("Unknown segment format.");

            // Header layout: magic at 0, version at 4, bucket bits at 6, doc count at 8, then
            // eight 64-bit offsets and lengths from 16 to 71, and the two CRCs at 72 and 76.
            ushort bucketBits = BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(6));
            uint docCount = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(8));
            long textOffset = (long)BinaryPrimitives.ReadUInt64LittleEndian(header.AsSpan(16));
            long textLength = (long)BinaryPrimitives.ReadUInt64LittleEndian(header.AsSpan(24));
            long tableOffset = (long)BinaryPrimitives.ReadUInt64LittleEndian(header.AsSpan(32));
            long tableLength = (long)BinaryPrimitives.ReadUInt64LittleEndian(header.AsSpan(40));
            long bucketOffset = (long)BinaryPrimitives.ReadUInt64LittleEndian(header.AsSpan(48));
            long postingsOffset = (long)BinaryPrimitives.ReadUInt64LittleEndian(header.AsSpan(56));
            long totalLength = (long)BinaryPrimitives.ReadUInt64LittleEndian(header.AsSpan(64));
            uint tableCrc = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(72));
            uint postingsCrc = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(76));

            // Each section must start where the previous one ends, the bucket table must be
            // exactly 2^bucketBits * 8 bytes (8192 for 10 bits), and the total must equal the file
            // length; this chain also bounds tableLength before it is allocated.
            if (bucketBits < 8 || bucketBits > TermBits || totalLength != fileLength ||
                docCount > 50_000_000 || textOffset != HeaderSize ||
                tableOffset != textOffset + textLength || bucketOffset != tableOffset + tableLength ||
                postingsOffset != bucketOffset + (1L << bucketBits) * 8 || postingsOffset > totalLength)
                throw new InvalidDataException("Inconsistent segment header.");

            var table = new byte[tableLength];
            if (RandomAccess.Read(handle, table, tableOffset) != table.Length)
                throw new InvalidDataException("Document table unreadable.");
            // The table CRC is seeded with header bytes 0 to 71, so any altered layout field also
            // fails this check.
            uint tableCalc = Crc32.Update(Crc32.Compute(header.AsSpan(0, 72)), table);
            if (tableCalc != tableCrc)
                throw new InvalidDataException("Document table checksum mismatch.");
            // Bucket table and postings share one CRC, checked in 1 MB chunks.
            var postings = new byte[1 << 20];
            long pos = bucketOffset, end = totalLength;
            uint postingsCalc = 0;
            while (pos < end)
            {
                int len = (int)Math.Min(postings.Length, end - pos);
                int got = RandomAccess.Read(handle, postings.AsSpan(0, len), pos);
                // Zero bytes read means the file ended before totalLength.
                if (got <= 0)
                    throw new InvalidDataException("Postings unreadable.");
                postingsCalc = Crc32.Update(postingsCalc, postings.AsSpan(0, got));
                pos += got;
            }
            if (postingsCalc != postingsCrc)
                throw new InvalidDataException("Postings checksum mismatch.");

            // The int cast is safe because docCount was capped at 50 million above.
            var docs = ParseDocTable(table, (int)docCount, id);
            // The handle now belongs to the segment and is closed through Release or Dispose.
            return new TextSegment(id, path, handle, bucketBits, docs, textOffset, bucketOffset, postingsOffset, totalLength);
        }
        catch
        {
            // Any validation failure closes the handle before rethrowing, so a rejected file is
            // not left open.
            handle.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Record layout: flags byte, path with a 16-bit length, size, mtime and indexed-at ticks
    /// (64-bit each), word count, then type and owner with 8-bit lengths, text offset, text length,
    /// compressed length and CRC.
    /// </summary>
    private static IndexDoc[] ParseDocTable(byte[] table, int count, int segmentId)
    {
        var docs = new IndexDoc[count];
        int pos = 0;

        string ReadStr(int lengthBytes)
        {
            // A two-byte prefix is read as a little-endian ushort, otherwise one byte; the string
            // bytes must then fit inside the table.
            int n = lengthBytes == 2
                ? BinaryPrimitives.ReadUInt16LittleEndian(table.AsSpan(pos))
                : table[pos];
            pos += lengthBytes;
            if (pos + n > table.Length)
                throw new InvalidDataException("Document table truncated.");
            var s = Encoding.UTF8.GetString(table, pos, n);
            pos += n;
            return s;
        }

        for (int i = 0; i < count; i++)
        {
            if (pos + 1 > table.Length)
                throw new InvalidDataException("Document table truncated.");
            byte flags = table[pos++];
            string path = ReadStr(2);

            // 28 bytes: three longs and the word count.
            if (pos + 8 + 8 + 8 + 4 > table.Length)
                throw new InvalidDataException("Document table truncated.");
            long size = BinaryPrimitives.ReadInt64LittleEndian(table.AsSpan(pos));
            pos += 8;
            long mtime = BinaryPrimitives.ReadInt64LittleEndian(table.AsSpan(pos));
            pos += 8;
            long indexedAt = BinaryPrimitives.ReadInt64LittleEndian(table.AsSpan(pos));
            pos += 8;
            int words = BinaryPrimitives.ReadInt32LittleEndian(table.AsSpan(pos));
            pos += 4;

            string fileType = ReadStr(1);
            string owner = ReadStr(1);

            // 20 bytes: text offset, two ints and the CRC.
            if (pos + 8 + 4 + 4 + 4 > table.Length)
                throw new InvalidDataException("Document table truncated.");
            long textOffset = BinaryPrimitives.ReadInt64LittleEndian(table.AsSpan(pos));
            pos += 8;
            int textLength = BinaryPrimitives.ReadInt32LittleEndian(table.AsSpan(pos));
            pos += 4;
            int textCompressed = BinaryPrimitives.ReadInt32LittleEndian(table.AsSpan(pos));
            pos += 4;
            uint textCrc = BinaryPrimitives.ReadUInt32LittleEndian(table.AsSpan(pos));
            pos += 4;

            // An empty owner becomes null, the inverse of Write storing a null owner as an empty
            // string.
            docs[i] = new IndexDoc
            {
                Path = path,
                Size = size,
                MtimeTicks = mtime,
                IndexedAtTicks = indexedAt,
                WordCount = words,
                FileType = fileType,
                Owner = owner.Length == 0 ? null : owner,
                Flags = flags,
                SegmentId = segmentId,
                Local = i,
                TextOffset = textOffset,
                CompressedLength = textCompressed,
                TextLength = textLength,
                TextCrc = textCrc,
            };
        }
        return docs;
    }

    // ---------------------------------------------------------------- write

    /// <summary>
    /// Write a sealed buffer as a new segment (temp file + atomic rename) and
    /// return it open. Segments carry no term directory at all: the postings
    /// section is built as 2^BucketBits buckets by a two-pass counting sort
    /// over a flat (term, doc) pair array, and a fixed bucket table gives each
    /// bucket's offset and length, so a query reads one slice per term.
    /// BucketBits is sized to the buffer's distinct-term count.
    /// Each item pairs the document with its already-extracted, bounded text
    /// (null for binary/oversize), so the segment can be sealed without
    /// touching a file the caller may have changed meanwhile.
    /// </summary>
    public static TextSegment Write(string directory, int id, IReadOnlyList<(IndexDoc Doc, string? Text)> items)
    {
        // The id is zero-padded to six digits, so id 42 gives seg-000042.fsx, with the temp file
        // beside it.
        string path = Path.Combine(directory, $"seg-{id:D6}.fsx");
        string tmp = path + ".tmp";
        var docs = new IndexDoc[items.Count];

        // One flat (term << 32 | local doc) array for every posting in the
        // segment; documents are appended in order, so the counting sort
        // below leaves each bucket's doc ids ascending.
        var pairs = new ulong[1 << 16];
        int pairCount = 0;
        // One bit per possible 20-bit term id, 16384 words each: occ receives each document's
        // terms from MarkTerms, while dirty accumulates every term seen in the batch for sizing
        // the bucket table.
        var occ = new ulong[(1 << TermBits) / 64];
        var dirty = new ulong[(1 << TermBits) / 64];
        try
        {
            using (var stream = new FileStream(tmp, FileMode.Create, FileAccess.ReadWrite, FileShare.None, 64 * 1024))
            {
                // Placeholder bytes reserve the header, which is written last once every offset
                // and CRC is known.
                stream.Write(new byte[HeaderSize]); // filled in once offsets are known

                // Per-document compression reuses one stream.
                var compressed = new MemoryStream();

                for (int local = 0; local < items.Count; local++)
                {
                    var (doc, text) = items[local];
                    long textOffset = 0;
                    int compressedLength = 0, textLength = 0;
                    uint textCrc = 0;
                    // HasText is cleared and set again only when text is actually stored, so the
                    // flag always matches the document table.
                    byte flags = (byte)(doc.Flags & ~IndexDoc.FlagHasText);
                    // Deleted documents and null or empty text store nothing and add no postings,
                    // but still get a table row and local id.
                    if (!doc.IsDeleted && !string.IsNullOrEmpty(text))
                    {
                        // Reset the shared buffer for this document.
                        compressed.SetLength(0);
                        // Both wrappers are disposed before Length is read so the final deflate
                        // block is flushed; leaveOpen keeps the shared buffer usable.
                        using (var deflate = new DeflateStream(compressed, CompressionLevel.Fastest, leaveOpen: true))
                        using (var writer = new StreamWriter(deflate, new UTF8Encoding(false), 64 * 1024, leaveOpen: true))
                            writer.Write(text);
                        compressedLength = (int)compressed.Length;
                        textCrc = Crc32.Compute(compressed.GetBuffer().AsSpan(0, compressedLength));
                        // Section-relative, so the first stored text gets offset 0.
                        textOffset = stream.Position - HeaderSize; // section-relative
                        stream.Write(compressed.GetBuffer(), 0, compressedLength);
                        textLength = text.Length;
                        flags |= IndexDoc.FlagHasText;

                        TextFold.MarkTerms(text, occ);
                        for (int w = 0; w < occ.Length; w++)
                        {
                            ulong word = occ[w];
                            if (word == 0)
                                continue;
                            dirty[w] |= word;
                            // bits &= bits - 1 clears the lowest set bit: word 0b1010 at w = 3
                            // yields terms 193 and 195.
                            for (ulong bits = word; bits != 0; bits &= bits - 1)
                            {
                                ulong folded = (ulong)(w * 64 + BitOperations.TrailingZeroCount(bits));
                                if (pairCount == pairs.Length)
                                    Array.Resize(ref pairs, pairs.Length * 2);
                                // The folded term goes in the high 32 bits and the local id in the
                                // low 32, so both sort keys travel together.
                                pairs[pairCount++] = (folded << 32) | (uint)local;
                            }
                        }
                    }
                    // Records copy with this segment's coordinates filled in and the pending text
                    // dropped.
                    docs[local] = doc with
                    {
                        Flags = flags,
                        SegmentId = id,
                        Local = local,
                        TextOffset = textOffset,
                        CompressedLength = compressedLength,
                        TextLength = textLength,
                        TextCrc = textCrc,
                        PendingText = null,
                    };
                }

                long textSectionLength = stream.Position - HeaderSize; // == whole compressed-text section
                byte[] table;
                using (var ms = new MemoryStream())
                {
                    using (var w = new BinaryWriter(ms, Encoding.UTF8, leaveOpen: true))
                    {
                        foreach (var d in docs)
                        {
                            w.Write(d.Flags);
                            // ParseDocTable reads the path back with ReadStr(2), a 16-bit length
                            // followed by UTF-8 bytes.
                            Bin.WriteString(w, d.Path, 65535);
                            w.Write(d.Size);
                            w.Write(d.MtimeTicks);
                            w.Write(d.IndexedAtTicks);
                            w.Write(d.WordCount);
                            WriteShortString(w, d.FileType);
                            WriteShortString(w, d.Owner ?? "");
                            // Field order and widths here must match ParseDocTable exactly, or
                            // every later record misparses.
                            w.Write(d.TextOffset);
                            w.Write(d.CompressedLength);
                            w.Write(d.TextLength);
                            w.Write(d.TextCrc);
                        }
                    }
                    table = ms.ToArray();
                }

                // Size the bucket table to the buffer's distinct terms.
                long distinct = 0;
                foreach (ulong w in dirty)
                    distinct += BitOperations.PopCount(w);
                // ceil(log2(2 * distinct)) clamped to 8..18: 1000 terms give log2(2000) ≈ 10.97,
                // so 11 bits and 2048 buckets; 0 terms give 8; 200000 give 19, clamped to 18.
                int bucketBits = (int)Math.Clamp(
                    Math.Ceiling(Math.Log2(Math.Max(1, distinct) * 2.0)), 8, 18);
                int bucketCount = 1 << bucketBits;
                int termShift = TermBits - bucketBits;

                // Counting sort: bucket b's postings end up in
                // sorted[offsets[b]..offsets[b+1]].
                var offsets = new int[bucketCount + 1];
                // Counts land in slot b + 1 so the prefix sum below turns offsets[b] into bucket
                // b's start.
                for (int i = 0; i < pairCount; i++)
                    offsets[(int)((pairs[i] >> 32) >> termShift) + 1]++;
                for (int b = 0; b < bucketCount; b++)
                    offsets[b + 1] += offsets[b];
                var sorted = new uint[pairCount];
                var placed = new int[bucketCount];
                // Placement is stable: pairs arrive document by document, so each bucket's ids
                // come out ascending and one document's entries stay adjacent.
                for (int i = 0; i < pairCount; i++)
                {
                    int bucket = (int)((pairs[i] >> 32) >> termShift);
                    sorted[offsets[bucket] + placed[bucket]++] = (uint)pairs[i];
                }

                byte[] buckets = new byte[(long)bucketCount * 8];
                byte[] postings;
                using (var buf = new MemoryStream(Math.Max(1024, pairCount)))
                {
                    for (int bucket = 0; bucket < bucketCount; bucket++)
                    {
                        int from = offsets[bucket], to = offsets[bucket + 1];
                        // Offsets are relative to the postings section, matching ReadBucket's
                        // _postingsOffset + offset.
                        uint offset = (uint)buf.Length;
                        long prev = -1;
                        for (int i = from; i < to; i++)
                        {
                            uint local = sorted[i];
                            // Duplicates are adjacent, so one comparison drops them: ids 3, 3, 7,
                            // 12 are written as 3, 4, 5.
                            if (local == prev)
                                continue; // terms sharing a bucket list a document once
                            VarInt.Write(buf, prev < 0 ? local : (uint)(local - prev));
                            prev = local;
                        }
                        BinaryPrimitives.WriteUInt32LittleEndian(buckets.AsSpan(bucket * 8), offset);
                        // Entry: offset, then byte length of this bucket's varints; an empty
                        // bucket gets length 0.
                        BinaryPrimitives.WriteUInt32LittleEndian(buckets.AsSpan(bucket * 8 + 4), (uint)buf.Length - offset);
                    }
                    postings = buf.ToArray();
                }

                long tableOffset = HeaderSize + textSectionLength;
                long bucketTableOffset = tableOffset + table.Length;
                long postingsOffset = bucketTableOffset + buckets.Length;
                long finalOffset = postingsOffset + postings.Length;

                stream.Write(table);
                stream.Write(buckets);
                stream.Write(postings);
                var header = new byte[HeaderSize];
                BinaryPrimitives.WriteUInt32LittleEndian(header, Magic);
                BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(4), FormatVersion);
                BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(6), (ushort)bucketBits);
                BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(8), (uint)docs.Length);
                BinaryPrimitives.WriteUInt64LittleEndian(header.AsSpan(16), (ulong)HeaderSize);
                BinaryPrimitives.WriteUInt64LittleEndian(header.AsSpan(24), (ulong)textSectionLength);
                BinaryPrimitives.WriteUInt64LittleEndian(header.AsSpan(32), (ulong)tableOffset);
                BinaryPrimitives.WriteUInt64LittleEndian(header.AsSpan(40), (ulong)table.Length);
                BinaryPrimitives.WriteUInt64LittleEndian(header.AsSpan(48), (ulong)bucketTableOffset);
                BinaryPrimitives.WriteUInt64LittleEndian(header.AsSpan(56), (ulong)postingsOffset);
                BinaryPrimitives.WriteUInt64LittleEndian(header.AsSpan(64), (ulong)finalOffset);
                BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(72),
                    Crc32.Update(Crc32.Compute(header.AsSpan(0, 72)), table));
                // Covers the bucket table followed by the postings, the same byte range Open
                // checksums from bucketOffset to the end.
                BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(76),
                    Crc32.Update(Crc32.Compute(buckets), postings));
                stream.Position = 0;
                stream.Write(header);
                // Forces the data to disk before the rename publishes it under the final name.
                stream.Flush(flushToDisk: true);
            }
            // Overwrites any existing file with the same id.
            File.Move(tmp, path, overwrite: true);
        }
        catch
        {
            // Removes the partial temp file, then rethrows the original exception.
            try { if (File.Exists(tmp)) File.Delete(tmp); }
            catch { /* ignore */ }
            throw;
        }
        // Reopening verifies the bytes just written and supplies the read handle.
        return Open(id, path);
    }

    /// <summary>
    /// Bytes past 255 are dropped so the length fits the one-byte prefix that ReadStr(1) expects.
    /// </summary>
    private static void WriteShortString(BinaryWriter w, string value)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(value);
        if (bytes.Length > 255)
            bytes = bytes.AsSpan(0, 255).ToArray();
        w.Write((byte)bytes.Length);
        w.Write(bytes);
    }
}
