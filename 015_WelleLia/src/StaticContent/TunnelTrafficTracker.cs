using System.Collections.Concurrent;

namespace WelleLia.StaticContent
{
    /// <summary>Bytes carried per tunnel, read by the traffic reporting loop.</summary>
    public static class TunnelTrafficTracker
    {
        private static readonly ConcurrentDictionary<Guid, long[]> totals = new();

        public static void RecordBytes(Guid tunnelId, long received, long sent)
        {
            var counters = totals.GetOrAdd(tunnelId, _ => new long[2]);
            if (received != 0) Interlocked.Add(ref counters[0], received);
            if (sent != 0) Interlocked.Add(ref counters[1], sent);
        }

        /// <summary>Bytes received and sent by the tunnel so far; (0, 0) when unknown.</summary>
        public static (long Received, long Sent) Totals(Guid tunnelId)
            => totals.TryGetValue(tunnelId, out var c) ? (Interlocked.Read(ref c[0]), Interlocked.Read(ref c[1])) : (0, 0);

    }
}
