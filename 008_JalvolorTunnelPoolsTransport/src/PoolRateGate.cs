using System.Diagnostics;

namespace Jalvolor.TunnelPools.Transport;

/// <summary>
/// A token bucket shared by every flow of one pool direction. It holds at most one second of the
/// rate (never less than 64 KiB); a rate of 0 or below means unlimited.
/// </summary>
public sealed class PoolRateGate
{
    private readonly object gate = new();
    private double tokens;
    private bool started;
    private long last = Stopwatch.GetTimestamp();

    /// <summary>Takes the bytes now and waits off any debt, so large writes are spread over time.</summary>
    public ValueTask WaitAsync(int bytes, long bytesPerSecond, CancellationToken ct)
    {
        if (bytesPerSecond <= 0) return ValueTask.CompletedTask;
        double debt;
        lock (gate)
        {
            Refill(bytesPerSecond);
            tokens -= bytes;
            debt = -tokens;
        }
        return debt <= 0 ? ValueTask.CompletedTask : new ValueTask(Task.Delay(TimeSpan.FromSeconds(debt / bytesPerSecond), ct));
    }

    /// <summary>Takes the bytes only when the bucket holds them; used to drop datagrams.</summary>
    public bool TryConsume(int bytes, long bytesPerSecond)
    {
        if (bytesPerSecond <= 0) return true;
        lock (gate)
        {
            Refill(bytesPerSecond);
            if (tokens < bytes) return false;
            tokens -= bytes;
            return true;
        }
    }

    private void Refill(long bytesPerSecond)
    {
        long now = Stopwatch.GetTimestamp();
        double capacity = Math.Max(bytesPerSecond, 64 * 1024);
        if (!started) { started = true; tokens = capacity; }
        tokens = Math.Min(capacity, tokens + Stopwatch.GetElapsedTime(last, now).TotalSeconds * bytesPerSecond);
        last = now;
    }
}
