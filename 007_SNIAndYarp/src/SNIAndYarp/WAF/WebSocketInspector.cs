using System.Collections.Concurrent;

namespace SNIAndYarp.WAF;

/// <summary>
/// Per-connection WebSocket frame counters. Only the periodic cleanup of idle connection state is
/// called by the engine today.
/// </summary>
public static class WebSocketInspector
{
    private static readonly ConcurrentDictionary<string, DateTime> _connections = new();

    public static void Cleanup()
    {
        var cutoff = DateTime.UtcNow.AddMinutes(-10);
        foreach (var (key, lastSeen) in _connections)
            if (lastSeen < cutoff) _connections.TryRemove(key, out _);
    }
}
