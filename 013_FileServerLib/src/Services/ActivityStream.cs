namespace FileServerLib.Services;

/// <summary>
/// Read-through wrapper that calls <c>onActivity</c> after each read or write, at most every 500 ms,
/// so a long transfer keeps its job telemetry fresh.
/// </summary>
public sealed class ActivityStream : Stream
{
    private readonly Stream _inner;
    private readonly Action _onActivity;
    private readonly bool _leaveOpen;
    private long _lastTick = Environment.TickCount64;

    public ActivityStream(Stream inner, Action onActivity, bool leaveOpen)
    {
        _inner = inner;
        _onActivity = onActivity;
        _leaveOpen = leaveOpen;
    }

    private void Touch()
    {
        var now = Environment.TickCount64;
        if (now - _lastTick < 500)
        {
            return;
        }
        _lastTick = now;
        try { _onActivity(); } catch { /* telemetry must not break a transfer */ }
    }

    public override bool CanRead => _inner.CanRead;
    public override bool CanSeek => _inner.CanSeek;
    public override bool CanWrite => _inner.CanWrite;
    public override long Length => _inner.Length;
    public override long Position { get => _inner.Position; set => _inner.Position = value; }
    public override void Flush() => _inner.Flush();
    public override Task FlushAsync(CancellationToken cancellationToken) => _inner.FlushAsync(cancellationToken);
    public override long Seek(long offset, SeekOrigin origin) => _inner.Seek(offset, origin);
    public override void SetLength(long value) => _inner.SetLength(value);

    public override int Read(byte[] buffer, int offset, int count)
    {
        var n = _inner.Read(buffer, offset, count);
        Touch();
        return n;
    }

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        var n = await _inner.ReadAsync(buffer, cancellationToken);
        Touch();
        return n;
    }

    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        => ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    public override void Write(byte[] buffer, int offset, int count)
    {
        _inner.Write(buffer, offset, count);
        Touch();
    }

    public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
    {
        await _inner.WriteAsync(buffer, cancellationToken);
        Touch();
    }

    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        => WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    protected override void Dispose(bool disposing)
    {
        if (disposing && !_leaveOpen)
        {
            _inner.Dispose();
        }
        base.Dispose(disposing);
    }

    public override async ValueTask DisposeAsync()
    {
        if (!_leaveOpen)
        {
            await _inner.DisposeAsync();
        }
        await base.DisposeAsync();
    }
}
