namespace FileServerLib.Services;

/// <summary>
/// Keeps background passes from monopolizing the machine. The hosting application
/// supplies the pause predicate as a closure, so the library links none of the host.
/// </summary>
public sealed class BackgroundGovernor
{
    private long _lastCheckTicks;
    private int _lastPaused;

    /// <summary>
    /// Null means ungoverned.
    /// </summary>
    public System.Func<bool> ShouldPause { get; set; }

    /// <summary>
    /// Fraction of time a background pass may consume (clamped to 0.05-1.0).
    /// </summary>
    public double DutyCycle { get; set; } = 0.5;

    /// <summary>
    /// Disk read ceiling for one pass (96 MiB/s by default). 0 or negative means unlimited.
    /// </summary>
    public long MaxBytesPerSecond { get; set; } = 96L * 1024 * 1024;

    /// <summary>
    /// Sampled with a two-second cache, since the predicate may be expensive.
    /// </summary>
    public bool IsPaused()
    {
        System.Func<bool> check = ShouldPause;
        if (check == null) return false;
        long now = System.Environment.TickCount64;
        long stamp = System.Threading.Interlocked.Read(ref _lastCheckTicks);
        // A stamp of 0 means the predicate has never run, so the first call always evaluates it.
        if (now - stamp < 2000 && stamp != 0) return System.Threading.Volatile.Read(ref _lastPaused) != 0;
        // The stamp is written before the predicate runs, so callers arriving during a slow call
        // read the previous cached result.
        System.Threading.Interlocked.Exchange(ref _lastCheckTicks, now);
        bool paused;
        // A host bug must not be able to pause the server forever.
        try { paused = check(); } catch { paused = false; }
        System.Threading.Volatile.Write(ref _lastPaused, paused ? 1 : 0);
        return paused;
    }

    /// <summary>
    /// Waits until the machine is free again. False means the wait was cancelled.
    /// </summary>
    public bool WaitWhilePaused(System.Threading.CancellationToken cancellationToken)
    {
        while (IsPaused())
        {
            // WaitOne returns true only on cancellation. Otherwise the pause is re-checked every
            // two seconds.
            if (cancellationToken.WaitHandle.WaitOne(2000)) return false;
        }
        // A cancellation that lands just as the pause clears still reports false.
        return !cancellationToken.IsCancellationRequested;
    }

    /// <summary>
    /// Backs off by DutyCycle and by the byte ceiling, sleeping at most five seconds.
    /// </summary>
    public void Throttle(System.TimeSpan busy, long bytes, System.Threading.CancellationToken cancellationToken)
    {
        double duty = System.Math.Clamp(DutyCycle, 0.05d, 1.0d);
        // Sleep is chosen so busy time is the given fraction of the total. Busy 100 ms gives a 100
        // ms sleep at duty 0.5 and 300 ms at 0.25.
        double sleepMs = duty >= 1.0d ? 0d : busy.TotalMilliseconds * (1d / duty - 1d);
        long ceiling = MaxBytesPerSecond;
        if (ceiling > 0 && bytes > 0)
        {
            // Reading 96 MiB in 200 ms under a 96 MiB/s ceiling needs 1000 - 200 = 800 ms of
            // sleep.
            double bytesMs = bytes * 1000d / ceiling - busy.TotalMilliseconds;
            if (bytesMs > sleepMs) sleepMs = bytesMs;
        }
        // Sleeps under a millisecond are skipped.
        if (sleepMs >= 1d) cancellationToken.WaitHandle.WaitOne((int)System.Math.Min(sleepMs, 5000d));
    }
}
