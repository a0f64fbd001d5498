using System.Net.Security;

namespace Jalvolor.TunnelPools.Transport;

/// <summary>
/// The relay end of an assigned adaptive data socket. Ending writes sends TLS close_notify;
/// disposing runs the connection's close action, which releases the socket and its pool slot.
/// </summary>
public sealed class AdaptiveDataStream : Stream, IWriteCompletion
{
    private readonly Stream tls;
    private readonly Action close;
    private int disposed;

    public AdaptiveDataStream(Stream tls, Action close)
    {
        this.tls = tls;
        this.close = close;
    }

    public async ValueTask CompleteWritesAsync()
    {
        if (tls is SslStream ssl) await ssl.ShutdownAsync().ConfigureAwait(false);
    }

    public override bool CanRead => tls.CanRead;
    public override bool CanWrite => tls.CanWrite;
    public override bool CanSeek => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override void Flush() => tls.Flush();
    public override Task FlushAsync(CancellationToken cancellationToken) => tls.FlushAsync(cancellationToken);
    public override int Read(byte[] buffer, int offset, int count) => tls.Read(buffer, offset, count);
    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) => tls.ReadAsync(buffer, offset, count, cancellationToken);
    public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default) => tls.ReadAsync(buffer, cancellationToken);
    public override void Write(byte[] buffer, int offset, int count) => tls.Write(buffer, offset, count);
    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) => tls.WriteAsync(buffer, offset, count, cancellationToken);
    public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default) => tls.WriteAsync(buffer, cancellationToken);
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (disposing && Interlocked.Exchange(ref disposed, 1) == 0) close();
        base.Dispose(disposing);
    }
}
