using System.Collections.Concurrent;

namespace WelleLia.Services
{
    /// <summary>Open visitor connections per tunnel.</summary>
    public static class TunnelConnectionTracker
    {
        private static readonly ConcurrentDictionary<Guid, int> open = new();

        public static void Increment(Guid tunnelId) => open.AddOrUpdate(tunnelId, 1, (_, n) => n + 1);

        public static void Decrement(Guid tunnelId) => open.AddOrUpdate(tunnelId, 0, (_, n) => Math.Max(0, n - 1));

        public static int Count(Guid tunnelId) => open.TryGetValue(tunnelId, out var n) ? n : 0;
    }
}
