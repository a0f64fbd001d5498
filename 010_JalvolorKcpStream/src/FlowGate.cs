/*
 * Gate that asynchronous senders await: Pause arms a fresh completion source and Resume completes
 * it, which releases the tasks waiting in WaitIfPausedAsync. The Interlocked exchanges make a
 * repeated Pause or Resume a no-op, so only a real state change creates or completes a source.
 */
using System.Threading.Tasks.Sources;

namespace Jalvolor.KcpStream;

public sealed class FlowGate
{
    private volatile int _paused;
    private TaskCompletionSource<bool>? _tcs;

    public bool IsPaused => Volatile.Read(in _paused) == 1;

    public Task WaitIfPausedAsync(CancellationToken ct)
    {
        if (Volatile.Read(in _paused) == 0)
            return Task.CompletedTask;

        var tcs = _tcs;
        if (tcs == null)
            return Task.CompletedTask;
        return tcs.Task.WaitAsync(ct);
    }

    public void Pause()
    {
        if (Interlocked.Exchange(ref _paused, 1) == 1)
            return;
        _tcs = new TaskCompletionSource<bool>(
            TaskCreationOptions.RunContinuationsAsynchronously);
    }

    public void Resume()
    {
        if (Interlocked.Exchange(ref _paused, 0) == 0)
            return;
        _tcs?.TrySetResult(true);
        _tcs = null;
    }
}
