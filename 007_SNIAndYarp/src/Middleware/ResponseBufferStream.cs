using System.Buffers;

namespace SNIAndYarp.Middleware
{
    /// <summary>
    /// Response body wrapper used while logging: writes go straight through to the client stream
    /// and the first <c>maxBufferSize</c> bytes are kept in a copy for the log. CopyToAsync has
    /// nothing left to copy (the data is already sent) and only flushes.
    /// </summary>
    public sealed class ResponseBufferStream(Stream inner, int maxBufferSize) : Stream
    {
        private readonly ArrayBufferWriter<byte> _buffer = new(Math.Min(maxBufferSize, 4096));

        public bool IsTruncated { get; private set; }
        public long TotalBytesWritten { get; private set; }

        public ReadOnlyMemory<byte> GetBufferedData() => _buffer.WrittenMemory;

        private void Capture(ReadOnlySpan<byte> data)
        {
            TotalBytesWritten += data.Length;
            var room = maxBufferSize - _buffer.WrittenCount;
            if (room > 0) _buffer.Write(data[..Math.Min(room, data.Length)]);
            if (data.Length > room) IsTruncated = true;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            Capture(buffer.AsSpan(offset, count));
            inner.Write(buffer, offset, count);
        }

        public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
        {
            Capture(buffer.Span);
            await inner.WriteAsync(buffer, cancellationToken);
        }

        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
            WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

        public Task CopyToAsync() => inner.FlushAsync();

        public override void Flush() => inner.Flush();
        public override Task FlushAsync(CancellationToken cancellationToken) => inner.FlushAsync(cancellationToken);

        public override ValueTask DisposeAsync() => ValueTask.CompletedTask;

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => TotalBytesWritten;
        public override long Position { get => TotalBytesWritten; set => throw new NotSupportedException(); }
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}
