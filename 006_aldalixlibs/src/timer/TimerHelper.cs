namespace aldalix.libs.timer;

/// <summary>
/// Background intervals and fire-and-forget work. A failing action is logged and the interval
/// goes on.
/// </summary>
public static class TimerHelper
{
    /// <summary>Runs <paramref name="action"/> every <paramref name="delayMs"/> ms for the life of the process.</summary>
    public static void SetIntervalLong(Action action, int delayMs) => SetIntervalLong(action, delayMs, CancellationToken.None);

    /// <summary>
    /// Runs <paramref name="action"/> every <paramref name="delayMs"/> ms, the first time after one
    /// delay, until the token is cancelled.
    /// </summary>
    public static void SetIntervalLong(Action action, int delayMs, CancellationToken cancellationToken)
    {
        _ = Task.Run(async () =>
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try { await Task.Delay(delayMs, cancellationToken).ConfigureAwait(false); }
                catch (OperationCanceledException) { return; }
                try { action(); }
                catch (Exception ex) { LoggerHelper.Instance.Error($"interval action failed: {ex.Message}"); }
            }
        });
    }

    public static void Async(Func<Task> action)
    {
        _ = Task.Run(async () =>
        {
            try { await action().ConfigureAwait(false); }
            catch (Exception ex) { LoggerHelper.Instance.Error($"background task failed: {ex.Message}"); }
        });
    }
}
