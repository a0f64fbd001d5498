namespace WelleLia.Services
{
    /// <summary>
    /// A token bucket shared by all connections of one tunnel direction; the rate is in bytes per
    /// second and one second of burst is allowed.
    /// </summary>
    public sealed class TcpGlobalRateLimiter
    {
        private readonly long bytesPerSecond;
        private readonly object gate = new();
        private double tokens;
        private long lastTicks = Environment.TickCount64;

        public TcpGlobalRateLimiter(long bytesPerSecond)
        {
            this.bytesPerSecond = Math.Max(1, bytesPerSecond);
            tokens = this.bytesPerSecond;
        }

        public async Task WaitAsync(int bytes, CancellationToken cancellationToken)
        {
            TimeSpan delay;
            lock (gate)
            {
                long now = Environment.TickCount64;
                tokens = Math.Min(bytesPerSecond, tokens + (now - lastTicks) * bytesPerSecond / 1000.0);
                lastTicks = now;
                tokens -= bytes;
                delay = tokens >= 0 ? TimeSpan.Zero : TimeSpan.FromMilliseconds(-tokens * 1000.0 / bytesPerSecond);
            }
            if (delay > TimeSpan.Zero) await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
        }

        public Task ThrottleAsync(int bytes, CancellationToken cancellationToken) => WaitAsync(bytes, cancellationToken);
    }
}
