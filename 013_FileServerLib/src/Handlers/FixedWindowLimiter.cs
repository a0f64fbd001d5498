using System.Collections.Concurrent;

namespace FileServerLib.Handlers;

/// <summary>A small in-process fixed-window counter keyed by an arbitrary string.</summary>
public sealed class FixedWindowLimiter
{
    /// <summary>Hard cap on distinct keys, so a flood of unique source addresses cannot grow it without bound.</summary>
    private const int MaxKeys = 4096;

    /// <summary>
    /// Each entry holds the attempts counted so far and the instant its window opened; ordinal
    /// keys, so keys differing only in case are counted apart.
    /// </summary>
    private readonly ConcurrentDictionary<string, (int Count, DateTime Start)> _entries = new(StringComparer.Ordinal);

    /// <summary>
    /// Records one attempt against <paramref name="key"/> and reports whether it is within
    /// <paramref name="max"/> attempts per <paramref name="window"/>.
    /// </summary>
    public bool Allow(string key, int max, TimeSpan window)
    {
        var now = DateTime.UtcNow;

        // Pruning runs only once the key count passes MaxKeys, so an ordinary call costs a single
        // dictionary update.
        if (_entries.Count > MaxKeys)
        {
            foreach (var deadKey in _entries.Where(e => now - e.Value.Start > window).Select(e => e.Key).ToList())
                _entries.TryRemove(deadKey, out _);

            // Still over the cap (distinct keys inside one window): shed everything rather than grow.
            if (_entries.Count > MaxKeys) _entries.Clear();
        }

        var allowed = true;
        _entries.AddOrUpdate(
            key,
            _ => (1, now),
            (_, current) =>
            {
                // AddOrUpdate may run this delegate more than once under contention, so each run
                // resets the flag and only the last run's verdict is returned.
                allowed = true;
                // A fully elapsed window restarts at one attempt. With max 3, the fourth call
                // inside a window is refused and the count stays at 3.
                if (now - current.Start >= window) return (1, now);
                if (current.Count >= max)
                {
                    allowed = false;
                    // A refused attempt keeps the window's original start, so retrying does not
                    // push the window's end later.
                    return current;
                }
                return (current.Count + 1, current.Start);
            });
        return allowed;
    }
}
