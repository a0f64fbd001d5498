using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using FileServerLib.Http;

namespace FileServerLib.Handlers
{
    /// <summary>
    /// A multipart/form-data body spooled to a temporary file and split into parts, so large
    /// files never sit in memory. Disposing deletes the temporary file.
    /// </summary>
    public sealed class PwaMultipartBody : IDisposable
    {
        public sealed class Part
        {
            public string Name { get; init; } = string.Empty;
            public string? FileName { get; init; }
            public string? ContentType { get; init; }
            public long Offset { get; init; }
            public long Length { get; init; }
        }

        private readonly string _path;
        private readonly List<Part> _parts = new();

        public IReadOnlyList<Part> Parts => _parts;

        private PwaMultipartBody(string path)
        {
            _path = path;
        }

        /// <summary>Reads the whole body (at most <paramref name="ceiling"/> bytes) and indexes its parts.</summary>
        public static async Task<PwaMultipartBody> ReadAsync(Stream input, long length, string boundary, long ceiling)
        {
            if (length > ceiling) throw new RequestRejectedException(413, "Upload too large");
            var path = Path.Combine(Path.GetTempPath(), "fsmultipart_" + Guid.NewGuid().ToString("N"));
            TempFiles.Register(path);
            var body = new PwaMultipartBody(path);
            try
            {
                await using (var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, useAsync: true))
                {
                    var buffer = new byte[81920];
                    long total = 0;
                    int read;
                    while ((read = await input.ReadAsync(buffer)) > 0)
                    {
                        total += read;
                        if (total > ceiling) throw new RequestRejectedException(413, "Upload too large");
                        await file.WriteAsync(buffer.AsMemory(0, read));
                    }
                }
                body.Index(boundary);
                return body;
            }
            catch
            {
                body.Dispose();
                throw;
            }
        }

        public Stream Open(Part part)
        {
            var file = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);
            file.Seek(part.Offset, SeekOrigin.Begin);
            return new SliceStream(file, part.Length);
        }

        public async Task<string> ReadTextAsync(Part part, int maxChars)
        {
            await using var stream = Open(part);
            using var reader = new StreamReader(stream, Encoding.UTF8);
            var buffer = new char[Math.Max(1, maxChars)];
            int n = await reader.ReadBlockAsync(buffer, 0, buffer.Length);
            return new string(buffer, 0, n);
        }

        public void Dispose()
        {
            TempFiles.Release(_path);
        }

        private void Index(string boundary)
        {
            using var file = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.Read);
            var delimiter = Encoding.ASCII.GetBytes("--" + boundary);
            var separator = Encoding.ASCII.GetBytes("\r\n--" + boundary);
            var headerEnd = Encoding.ASCII.GetBytes("\r\n\r\n");
            long pos = Find(file, delimiter, 0);
            if (pos < 0) throw new RequestRejectedException(400, "Malformed multipart body");
            pos += delimiter.Length;
            while (true)
            {
                var tail = ReadAt(file, pos, 2);
                if (tail.Length < 2 || (tail[0] == '-' && tail[1] == '-')) return;
                pos += 2; // CRLF after the delimiter
                long headersEnd = Find(file, headerEnd, pos);
                if (headersEnd < 0) throw new RequestRejectedException(400, "Malformed multipart body");
                var headers = Encoding.UTF8.GetString(ReadAt(file, pos, (int)Math.Min(16384, headersEnd - pos)));
                long start = headersEnd + headerEnd.Length;
                long next = Find(file, separator, start);
                if (next < 0) throw new RequestRejectedException(400, "Malformed multipart body");
                _parts.Add(ParsePart(headers, start, next - start));
                pos = next + separator.Length;
            }
        }

        private static Part ParsePart(string headers, long offset, long length)
        {
            string name = string.Empty;
            string? fileName = null, contentType = null;
            foreach (var line in headers.Split("\r\n"))
            {
                var colon = line.IndexOf(':');
                if (colon <= 0) continue;
                var key = line[..colon].Trim();
                var value = line[(colon + 1)..].Trim();
                if (key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                {
                    contentType = value;
                }
                else if (key.Equals("Content-Disposition", StringComparison.OrdinalIgnoreCase))
                {
                    name = Parameter(value, "name") ?? string.Empty;
                    var star = Parameter(value, "filename*");
                    fileName = star != null && star.StartsWith("UTF-8''", StringComparison.OrdinalIgnoreCase)
                        ? Uri.UnescapeDataString(star[7..])
                        : Parameter(value, "filename");
                }
            }
            return new Part { Name = name, FileName = fileName, ContentType = contentType, Offset = offset, Length = length };
        }

        private static string? Parameter(string header, string key)
        {
            foreach (var piece in header.Split(';'))
            {
                var p = piece.Trim();
                var eq = p.IndexOf('=');
                if (eq <= 0 || !p[..eq].Trim().Equals(key, StringComparison.OrdinalIgnoreCase)) continue;
                var v = p[(eq + 1)..].Trim();
                return v.Length >= 2 && v[0] == '"' && v[^1] == '"' ? v[1..^1] : v;
            }
            return null;
        }

        private static byte[] ReadAt(FileStream file, long pos, int count)
        {
            file.Seek(pos, SeekOrigin.Begin);
            var buffer = new byte[count];
            int total = 0, n;
            while (total < count && (n = file.Read(buffer, total, count - total)) > 0) total += n;
            return total == count ? buffer : buffer[..total];
        }

        private static long Find(FileStream file, byte[] pattern, long from)
        {
            const int blockSize = 1 << 16;
            var block = new byte[blockSize + pattern.Length];
            long blockStart = from;
            while (true)
            {
                file.Seek(blockStart, SeekOrigin.Begin);
                int filled = 0, n;
                while (filled < block.Length && (n = file.Read(block, filled, block.Length - filled)) > 0) filled += n;
                if (filled < pattern.Length) return -1;
                int index = block.AsSpan(0, filled).IndexOf(pattern);
                if (index >= 0) return blockStart + index;
                if (filled < block.Length) return -1;
                blockStart += filled - pattern.Length + 1;
            }
        }

        /// <summary>
        /// Read-only, seekable window of <c>length</c> bytes over a stream already positioned at its
        /// start (seekable so callers can size and reserve for it before reading).
        /// </summary>
        private sealed class SliceStream : Stream
        {
            private readonly Stream _inner;
            private readonly long _start;
            private long _remaining;
            private readonly long _length;

            public SliceStream(Stream inner, long length)
            {
                _inner = inner;
                _start = inner.Position;
                _remaining = length;
                _length = length;
            }

            public override bool CanRead => true;
            public override bool CanSeek => true;
            public override bool CanWrite => false;
            public override long Length => _length;
            public override long Position { get => _length - _remaining; set => Seek(value, SeekOrigin.Begin); }
            public override void Flush() { }
            public override void SetLength(long value) => throw new NotSupportedException();
            public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

            public override long Seek(long offset, SeekOrigin origin)
            {
                var target = origin switch
                {
                    SeekOrigin.Begin => offset,
                    SeekOrigin.Current => Position + offset,
                    _ => _length + offset
                };
                target = Math.Clamp(target, 0, _length);
                _inner.Seek(_start + target, SeekOrigin.Begin);
                _remaining = _length - target;
                return target;
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                if (_remaining <= 0) return 0;
                int n = _inner.Read(buffer, offset, (int)Math.Min(count, _remaining));
                _remaining -= n;
                return n;
            }

            public override async ValueTask<int> ReadAsync(Memory<byte> buffer, System.Threading.CancellationToken cancellationToken = default)
            {
                if (_remaining <= 0) return 0;
                int n = await _inner.ReadAsync(buffer[..(int)Math.Min(buffer.Length, _remaining)], cancellationToken);
                _remaining -= n;
                return n;
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing) _inner.Dispose();
                base.Dispose(disposing);
            }
        }
    }
}
