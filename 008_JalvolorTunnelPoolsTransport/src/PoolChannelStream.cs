using Nerdbank.Streams;

namespace Jalvolor.TunnelPools.Transport;

/// <summary>
/// A stream over one multiplexed channel that can end its write half (the peer then reads end of
/// stream) while reads go on. Disposing it completes both halves, so data already written still
/// reaches the peer, and the channel closes once the peer is done writing too, or is terminated
/// after five seconds.
/// </summary>
public sealed class PoolChannelStream : Stream, IWriteCompletion
{
    private readonly MultiplexingStream.Channel channel;
    private readonly Stream input;
    private int writesCompleted;

    public PoolChannelStream(MultiplexingStream.Channel channel)
    {
        this.channel = channel;
        input = channel.Input.AsStream();
    }

    public async ValueTask CompleteWritesAsync()
    {
        if (Interlocked.Exchange(ref writesCompleted, 1) != 0) return;
        await channel.Output.FlushAsync().ConfigureAwait(false);
        await channel.Output.CompleteAsync().ConfigureAwait(false);
    }

    public override bool CanRead => true;
    public override bool CanWrite => Volatile.Read(ref writesCompleted) == 0;
    public override bool CanSeek => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override void Flush() => FlushAsync().GetAwaiter().GetResult();
    public override async Task FlushAsync(CancellationToken cancellationToken) => await channel.Output.FlushAsync(cancellationToken).ConfigureAwait(false);
    public override int Read(byte[] buffer, int offset, int count) => input.Read(buffer, offset, count);
    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) => input.ReadAsync(buffer, offset, count, cancellationToken);
    public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default) => input.ReadAsync(buffer, cancellationToken);
    public override void Write(byte[] buffer, int offset, int count) => WriteAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();
    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) => WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();
    public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
    {
        if (Volatile.Read(ref writesCompleted) != 0) throw new InvalidOperationException("Writes are completed.");
        await channel.Output.WriteAsync(buffer, cancellationToken).ConfigureAwait(false);
    }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            Interlocked.Exchange(ref writesCompleted, 1);
            channel.Output.Complete();
            channel.Input.Complete();
            _ = channel.Completion.WaitAsync(TimeSpan.FromSeconds(5)).ContinueWith(_ => channel.Dispose(), TaskScheduler.Default);
        }
        base.Dispose(disposing);
    }
}
