/*
 * Streams a multipart/form-data request body through a fixed-size buffer and splits it into parts
 * at each CRLF--boundary delimiter. ParseAsync drives a private BufferedReader. It skips the
 * preamble, and for each part it checks for the closing "--", skips the rest of the delimiter line
 * and reads the header block. It then copies the part body either to a new temp file (file parts)
 * or to a memory stream capped at MaxFieldBytes (fields). The reader caps the total bytes read,
 * and any exception or null return disposes the Result, which deletes its temp files. Callers keep
 * a successful Result, move file parts with Commit, and dispose it. SaveBodyAsync and the string
 * overload of Commit do the same for a raw, non-multipart body.
 */
using System.Net;
using System.Text;
using FileServerLib.Http;

namespace FileServerLib.Bitwarden;

/// <summary>
/// Parses a multipart/form-data request body and writes each file part's content to a temp file in chunks of
/// bounded size. Nothing is buffered above the chunk size or the field cap, whatever the upload size.
/// </summary>
internal static class BwMultipart
{
    /// <summary>
    /// One part of the body: file parts carry TempPath and Length and leave Content empty, while
    /// field parts hold their bytes in Content.
    /// </summary>
    internal sealed class Part
    {
        public string Name = "";
        public string? FileName;
        public string? ContentType;
        public byte[] Content = Array.Empty<byte>();
        /// <summary>
        /// Set while this part's temp file exists; Commit and Dispose clear it so the file is not
        /// deleted after being moved.
        /// </summary>
        public string? TempPath;
        public long Length;
        public bool IsFile;

        public string Text => Encoding.UTF8.GetString(Content);
    }

    /// <summary>
    /// Owns the temp files of all its parts; Dispose deletes any that are still present.
    /// </summary>
    internal sealed class Result : IDisposable
    {
        public List<Part> Parts { get; } = new();
        /// <summary>
        /// Prefers a file part that had a filename parameter, then falls back to one that counts as
        /// a file only because it is named "data"; null when no part is a file.
        /// </summary>
        public Part? File => Parts.FirstOrDefault(p => p.IsFile && p.FileName is not null) ?? Parts.FirstOrDefault(p => p.IsFile);

        /// <summary>
        /// Returns the first non-file part whose name matches case-insensitively, so later
        /// duplicates are ignored.
        /// </summary>
        public Part? Field(string name) =>
            Parts.FirstOrDefault(p => !p.IsFile && p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

        public void Dispose()
        {
            foreach (var part in Parts)
            {
                if (part.TempPath is not null)
                {
                    // Deletion failures are swallowed so Dispose never throws; TempPath is cleared
                    // below either way.
                    try { System.IO.File.Delete(part.TempPath); }
                    catch { /* best effort */ }
                    part.TempPath = null;
                }
            }
        }
    }

    /// <summary>
    /// Cap on one field part's body; going over it throws 413 from WriteAsync.
    /// </summary>
    public const long MaxFieldBytes = 1024 * 1024;
    private const int BufferSize = 80 * 1024;
    /// <summary>
    /// Longest header block ReadUntilAsync buffers without finding the blank line before it gives
    /// up on the part.
    /// </summary>
    private const int MaxHeaderBytes = 16 * 1024;

    private static readonly byte[] CrLf = "\r\n"u8.ToArray();

    /// <summary>A buffered stream over the request body.</summary>
    private sealed class BufferedReader
    {
        private readonly Stream _stream;
        private readonly byte[] _buf = new byte[BufferSize];
        private readonly long _limit;
        /// <summary>
        /// Unread bytes are always _buf[_pos.._len).
        /// </summary>
        private int _pos;
        private int _len;
        /// <summary>
        /// Counts only bytes read from the stream, not preloaded ones, and is checked against
        /// _limit.
        /// </summary>
        private long _total;
        /// <summary>
        /// Latches once ReadAsync returns 0, so no later read is attempted.
        /// </summary>
        private bool _eof;

        public BufferedReader(Stream stream, long limit)
        {
            _stream = stream;
            _limit = limit;
        }

        /// <summary>
        /// Appends bytes in front of the stream's data, so it must run before the first fill.
        /// </summary>
        public void Preload(byte[] data)
        {
            Buffer.BlockCopy(data, 0, _buf, _len, data.Length);
            _len += data.Length;
        }

        /// <summary>
        /// Does no bounds check of its own; callers first make sure the bytes are buffered with
        /// EnsureAsync.
        /// </summary>
        public byte PeekByte(int offset) => _buf[_pos + offset];
        public void Skip(int count) => _pos += count;
        private int Available => _len - _pos;

        /// <summary>
        /// The index is relative to _pos, or -1 when the needle is not in the unread bytes.
        /// </summary>
        private int Find(byte[] needle) => _buf.AsSpan(_pos, _len - _pos).IndexOf(needle);
        private byte[] Take(int count) => _buf.AsSpan(_pos, count).ToArray();

        /// <summary>Compacts unread bytes to the front and reads more; false at end of body.</summary>
        private async Task<bool> FillAsync(CancellationToken ct)
        {
            if (_eof)
            {
                return false;
            }

            // Moves unread bytes to the front so the free space is at the end for the next read.
            if (_pos > 0)
            {
                Buffer.BlockCopy(_buf, _pos, _buf, 0, _len - _pos);
                _len -= _pos;
                _pos = 0;
            }

            if (_len == _buf.Length)
            {
                return true; // the buffer is full, nothing more fits this fill
            }

            var read = await _stream.ReadAsync(_buf.AsMemory(_len), ct);
            if (read == 0)
            {
                _eof = true;
                return false;
            }

            _len += read;
            _total += read;
            // The limit is checked after the bytes are appended, so the request fails on the first
            // read that takes the running total past it.
            if (_total > _limit)
            {
                throw new RequestRejectedException(HttpStatusCode.RequestEntityTooLarge, "File too large.");
            }

            return true;
        }

        /// <summary>
        /// Fills until at least count unread bytes are buffered; false if the body ends first.
        /// </summary>
        public async Task<bool> EnsureAsync(int count, CancellationToken ct)
        {
            while (Available < count)
            {
                if (!await FillAsync(ct))
                {
                    return Available >= count;
                }
            }

            return true;
        }

        /// <summary>Skips the preamble and consumes the opening delimiter.</summary>
        public async Task<bool> SkipToDelimiterAsync(byte[] delimiter, CancellationToken ct)
        {
            for (;;)
            {
                var index = Find(delimiter);
                if (index >= 0)
                {
                    _pos += index + delimiter.Length;
                    return true;
                }

                // Keep a tail that could still begin a delimiter split across fills.
                var keep = Math.Min(Available, delimiter.Length - 1);
                // For example, with a 42-byte delimiter and 100 unread bytes without a match, 59
                // bytes are dropped and the last 41 are kept.
                _pos = _len - keep;
                // Ending the body without any delimiter means there are no parts.
                if (!await FillAsync(ct))
                {
                    return false;
                }
            }
        }

        /// <summary>Skips the rest of a CRLF-terminated line, up to <paramref name="maxBytes"/>.</summary>
        public async Task<bool> SkipLineAsync(int maxBytes, CancellationToken ct)
        {
            // Counts the bytes discarded across fills; more than maxBytes without a CRLF fails.
            var skipped = 0;
            for (;;)
            {
                var index = Find(CrLf);
                if (index >= 0)
                {
                    _pos += index + 2;
                    return true;
                }

                // Keeps one byte back because it may be the '\r' of a CRLF split across two fills.
                var flush = Math.Max(0, Available - 1);
                skipped += flush;
                if (skipped > maxBytes)
                {
                    return false;
                }

                _pos += flush;
                if (!await FillAsync(ct))
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Buffers until the separator or the cap, whichever comes first; part headers are a few
        /// hundred bytes, so more than the cap without the blank line is malformed.
        /// </summary>
        public async Task<byte[]?> ReadUntilAsync(byte[] separator, int maxBytes, CancellationToken ct)
        {
            // Returns the bytes before the separator and consumes the separator itself.
            for (;;)
            {
                var index = Find(separator);
                if (index >= 0)
                {
                    var data = Take(index);
                    _pos += index + separator.Length;
                    return data;
                }

                // Without the separator among more than maxBytes buffered bytes, the header block
                // is too long.
                if (Available > maxBytes)
                {
                    return null;
                }

                if (!await FillAsync(ct))
                {
                    return null;
                }
            }
        }

        /// <summary>Copies until the delimiter (CRLF--boundary), leaving the reader just past it for the next part.</summary>
        public async Task<long?> CopyUntilDelimiterAsync(byte[] delimiter, Stream sink, long maxBytes, CancellationToken ct)
        {
            // Running count of bytes written across all chunks of this part, checked against
            // maxBytes in WriteAsync.
            var written = 0L;
            for (;;)
            {
                var index = Find(delimiter);
                if (index >= 0)
                {
                    // Writes the bytes before the delimiter; the CRLF before "--boundary" is part
                    // of the delimiter, so it is not copied into the part.
                    written = await WriteAsync(sink, _pos, index, written, maxBytes, ct);
                    _pos += index + delimiter.Length;
                    return written;
                }

                // Holds back delimiter.Length - 1 bytes that could start a split delimiter; e.g.
                // 100 unread bytes and a 42-byte delimiter write 59 and keep 41.
                var flush = Available - (delimiter.Length - 1);
                if (flush > 0)
                {
                    written = await WriteAsync(sink, _pos, flush, written, maxBytes, ct);
                    _pos += flush;
                }

                if (!await FillAsync(ct))
                {
                    // The body ended before the part's closing delimiter, so the part is
                    // truncated.
                    return null;
                }
            }
        }

        /// <summary>
        /// Adds count to the total before writing, so a chunk that would exceed maxBytes throws
        /// before any of it reaches the sink.
        /// </summary>
        private async Task<long> WriteAsync(Stream sink, int offset, int count, long written, long maxBytes,
            CancellationToken ct)
        {
            written += count;
            if (written > maxBytes)
            {
                throw new RequestRejectedException(HttpStatusCode.RequestEntityTooLarge, "File too large.");
            }

            if (count > 0)
            {
                await sink.WriteAsync(_buf.AsMemory(offset, count), ct);
            }

            return written;
        }
    }

    /// <summary>
    /// Parses the request body. The file part streams straight to a fresh temp file in <paramref name="tempDir"/>,
    /// never exceeding <paramref name="maxFileBytes"/>; the caller must <see cref="Result.Dispose"/>.
    /// </summary>
    public static async Task<Result?> ParseAsync(HttpListenerContext ctx, string tempDir, long maxFileBytes,
        CancellationToken ct = default)
    {
        // A missing, empty or over-200-character boundary makes the body unparseable, and the
        // method returns null.
        var boundary = ExtractBoundary(ctx.Request.ContentType ?? "");
        if (boundary is null || boundary.Length == 0 || boundary.Length > 200)
        {
            return null;
        }

        // Hard cap on the whole body so an endless stream cannot fill the disk: the file plus slack for the
        // fields, part headers and boundaries.
        var limit = maxFileBytes + 4L * 1024 * 1024;
        // The declared length is checked up front; bodies without one are caught later by the
        // reader's running total.
        if (ctx.Request.ContentLength64 > limit)
        {
            throw new RequestRejectedException(HttpStatusCode.RequestEntityTooLarge, "File too large.");
        }

        Directory.CreateDirectory(tempDir);
        // Every part after the first is preceded by CRLF--boundary, and the preloaded CRLF lets
        // the first one match the same bytes.
        var delimiter = Encoding.ASCII.GetBytes("\r\n--" + boundary);
        var reader = new BufferedReader(ctx.Request.InputStream, limit);
        reader.Preload(CrLf); // so the opening delimiter also matches when the body begins with the boundary
        var result = new Result();
        var ok = false;
        try
        {
            // A body with no delimiter at all yields null.
            if (!await reader.SkipToDelimiterAsync(delimiter, ct))
            {
                return null;
            }

            while (true)
            {
                // Two bytes are needed to tell the closing "--" from a normal delimiter line.
                if (!await reader.EnsureAsync(2, ct))
                {
                    return null;
                }

                // "--" after the delimiter marks the closing boundary.
                if (reader.PeekByte(0) == '-' && reader.PeekByte(1) == '-')
                {
                    // Marks success so the finally block keeps the temp files for the caller.
                    ok = true;
                    return result;
                }

                // Transport padding before the CRLF that terminates the delimiter line.
                if (!await reader.SkipLineAsync(1024, ct))
                {
                    return null;
                }

                if (!await reader.EnsureAsync(2, ct))
                {
                    return null;
                }

                byte[] headerBytes;
                // A CRLF right after the delimiter line means the part has no headers.
                if (reader.PeekByte(0) == '\r' && reader.PeekByte(1) == '\n')
                {
                    // Empty part headers are allowed.
                    reader.Skip(2);
                    headerBytes = Array.Empty<byte>();
                }
                else
                {
                    // The blank line ends the header block; null if it is over MaxHeaderBytes or
                    // the body ends first.
                    var read = await reader.ReadUntilAsync("\r\n\r\n"u8.ToArray(), MaxHeaderBytes, ct);
                    if (read is null)
                    {
                        return null;
                    }

                    headerBytes = read;
                }

                var part = ParseHeaders(Encoding.UTF8.GetString(headerBytes));
                // The part is added before its body is copied, so a failure while copying still
                // deletes its temp file.
                result.Parts.Add(part);

                if (part.IsFile)
                {
                    // A random name under tempDir; with CreateNew, an existing file at that path
                    // makes the open fail.
                    part.TempPath = Path.Combine(tempDir, ".upload-" + Guid.NewGuid().ToString("N") + ".tmp");
                    await using var sink = new FileStream(part.TempPath, FileMode.CreateNew, FileAccess.Write,
                        FileShare.None, BufferSize, true);
                    // Each file part is capped separately at maxFileBytes, while the whole body is
                    // bounded by the reader's limit.
                    var n = await reader.CopyUntilDelimiterAsync(delimiter, sink, maxFileBytes, ct);
                    if (n is null)
                    {
                        return null;
                    }

                    part.Length = n.Value;
                }
                else
                {
                    using var sink = new MemoryStream();
                    var n = await reader.CopyUntilDelimiterAsync(delimiter, sink, MaxFieldBytes, ct);
                    if (n is null)
                    {
                        return null;
                    }

                    part.Content = sink.ToArray();
                    part.Length = part.Content.Length;
                }
            }
        }
        finally
        {
            // On a null return or an exception, every temp file created so far is deleted.
            if (!ok)
            {
                result.Dispose();
            }
        }
    }

    /// <summary>Copies an uploaded body to a temp file in <paramref name="tempDir"/>; the caller owns the path.</summary>
    public static async Task<(string Temp, long Bytes)> SaveBodyAsync(HttpListenerContext ctx, string tempDir,
        long maxBytes, CancellationToken ct = default)
    {
        // The declared length is checked first, and the running total below catches bodies without
        // one.
        if (ctx.Request.ContentLength64 > maxBytes)
        {
            throw new RequestRejectedException(HttpStatusCode.RequestEntityTooLarge, "File too large.");
        }

        Directory.CreateDirectory(tempDir);
        var temp = Path.Combine(tempDir, ".upload-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            long total = 0;
            await using (var sink = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                             BufferSize, true))
            {
                var buffer = new byte[BufferSize];
                int read;
                // Copies the raw body until the stream ends, without any multipart parsing.
                while ((read = await ctx.Request.InputStream.ReadAsync(buffer.AsMemory(), ct)) > 0)
                {
                    total += read;
                    if (total > maxBytes)
                    {
                        throw new RequestRejectedException(HttpStatusCode.RequestEntityTooLarge, "File too large.");
                    }

                    await sink.WriteAsync(buffer.AsMemory(0, read), ct);
                }
            }

            return (temp, total);
        }
        catch
        {
            // Removes the partial file on any failure, including cancellation, then rethrows the
            // original exception.
            try { File.Delete(temp); }
            catch { /* best effort */ }

            throw;
        }
    }

    /// <summary>Moves a committed part to its destination, replacing any existing file.</summary>
    public static void Commit(Part part, string destination)
    {
        // Throws for field parts and for parts already committed or disposed.
        if (part.TempPath is null)
        {
            throw new InvalidOperationException("Part has no temp file.");
        }

        File.Move(part.TempPath, destination, true);
        // Cleared so Result.Dispose no longer tries to delete the moved file.
        part.TempPath = null;
    }

    /// <summary>Moves a committed body to its destination, replacing any existing file.</summary>
    public static void Commit(string tempPath, string destination)
    {
        // Nothing tracks this path, so the caller must delete it if it is never committed.
        File.Move(tempPath, destination, true);
    }

    private static Part ParseHeaders(string headerText)
    {
        var part = new Part();
        // Only Content-Disposition and Content-Type lines are read; a repeated header overwrites
        // the earlier value.
        foreach (var line in headerText.Split("\r\n", StringSplitOptions.RemoveEmptyEntries))
        {
            if (line.StartsWith("Content-Disposition", StringComparison.OrdinalIgnoreCase))
            {
                part.Name = ExtractParam(line, "name") ?? "";
                part.FileName = ExtractParam(line, "filename");
            }
            else if (line.StartsWith("Content-Type", StringComparison.OrdinalIgnoreCase))
            {
                // Takes the text after the first colon, or the whole line when there is no colon.
                part.ContentType = line.Split(':', 2)[^1].Trim();
            }
        }

        // A part is a file if it has a filename parameter, even an empty one, or is named "data".
        part.IsFile = part.FileName is not null || part.Name.Equals("data", StringComparison.OrdinalIgnoreCase);
        return part;
    }

    private static string? ExtractBoundary(string contentType)
    {
        // E.g. 'multipart/form-data; boundary="abc"; x=1' gives '"abc"; x=1', then '"abc"', then
        // abc.
        var idx = contentType.IndexOf("boundary=", StringComparison.OrdinalIgnoreCase);
        if (idx < 0)
        {
            return null;
        }

        var value = contentType[(idx + "boundary=".Length)..].Trim();
        var semi = value.IndexOf(';');
        if (semi >= 0)
        {
            value = value[..semi];
        }

        return value.Trim().Trim('"');
    }

    /// <summary>
    /// Reads a parameter's value, quoted or bare. Matching is whole-word so name= never matches inside filename=.
    /// </summary>
    private static string? ExtractParam(string line, string name)
    {
        var needle = name + "=";
        var start = 0;
        for (;;)
        {
            var idx = line.IndexOf(needle, start, StringComparison.OrdinalIgnoreCase);
            if (idx < 0)
            {
                return null;
            }

            // Counts a match only at the start or after ';', space or tab, so "name=" inside
            // "filename=", preceded by 'e', is skipped.
            if (idx == 0 || line[idx - 1] is ';' or ' ' or '\t')
            {
                var rest = line[(idx + needle.Length)..].TrimStart();
                if (rest.StartsWith('"'))
                {
                    var end = rest.IndexOf('"', 1);
                    // Without a closing quote, the rest of the line after the opening quote is
                    // returned.
                    return end > 0 ? rest[1..end] : rest[1..];
                }

                // A bare value runs to the next ';' or the end of the line.
                var stop = rest.IndexOf(';');
                return (stop >= 0 ? rest[..stop] : rest).Trim();
            }

            start = idx + needle.Length;
        }
    }
}
