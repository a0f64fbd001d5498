namespace Jalvolor.TunnelPools.Transport;

/// <summary>
/// Multiplexer background tasks can fault after their link is gone, with nobody left to observe
/// them. The guard marks such unobserved faults (those raised in the multiplexing library) as
/// observed and logs them, once per process however often it is installed.
/// </summary>
public static class MuxCrashGuard
{
    private static int installed;

    public static void Install(Action<string> log)
    {
        if (Interlocked.Exchange(ref installed, 1) != 0) return;
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            var fromMux = e.Exception.Flatten().InnerExceptions.Any(x =>
                x.StackTrace?.Contains("Nerdbank.Streams", StringComparison.Ordinal) == true ||
                string.Equals(x.Source, "Nerdbank.Streams", StringComparison.Ordinal));
            if (!fromMux) return;
            e.SetObserved();
            try { log($"Unobserved multiplexer fault: {e.Exception.GetBaseException().Message}"); } catch { }
        };
    }
}
