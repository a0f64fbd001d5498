using System.Collections.Concurrent;

namespace FileServerLib.Services;

/// <summary>
/// What is known about the client of a login, used to warn about a device the
/// account has not signed in from before.
/// </summary>
/// <remarks>
/// The fields are hints, not proof of identity, and must only surface as a
/// warning.
/// </remarks>
public sealed record LoginClient(
    string Source,
    string? Address = null,
    string? DeviceOs = null,
    string? DeviceType = null,
    string? AppVersion = null)
{
    /// <summary>Nothing identifying the caller, so it always counts as first sight.</summary>
    public static readonly LoginClient Unknown = new("unknown");

    public static LoginClient FromRequest(System.Net.HttpListenerRequest request, string source, string address)
    {
        var ua = request.UserAgent ?? string.Empty;
        return new LoginClient(source, address, DetectOs(ua), DetectType(ua), DetectBrowser(ua));
    }

    /// <summary>
    /// A coarse device fingerprint that survives any owner-chosen label: the
    /// platform, the form factor and the client family. The version number is
    /// dropped so routine updates do not register as a new device.
    /// </summary>
    internal string Fingerprint()
    {
        // Drops everything from the first digit onward, e.g. "Chrome 126" becomes "chrome", so
        // updates keep the same fingerprint.
        var family = new string((AppVersion ?? string.Empty)
            .TakeWhile(c => !char.IsDigit(c)).ToArray()).Trim().ToLowerInvariant();
        var basis = $"{(DeviceOs ?? "unknown").ToLowerInvariant()}|{(DeviceType ?? "unknown").ToLowerInvariant()}|{family}";
        // Uses the first 16 hex characters of the SHA-256 hash (64 bits).
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(basis))).Substring(0, 16);
    }

    private static string DetectOs(string ua)
    {
        // Order matters. Android agents also mention Linux, and iPhone and iPad agents say "like
        // Mac OS X", so mobile platforms are tested first.
        if (ua.Contains("Android", StringComparison.OrdinalIgnoreCase)) return "Android";
        if (ua.Contains("iPhone", StringComparison.OrdinalIgnoreCase)
            || ua.Contains("iPad", StringComparison.OrdinalIgnoreCase)
            || ua.Contains("iOS", StringComparison.OrdinalIgnoreCase)) return "iOS";
        if (ua.Contains("Windows", StringComparison.OrdinalIgnoreCase)) return "Windows";
        if (ua.Contains("Mac", StringComparison.OrdinalIgnoreCase)) return "macOS";
        // Tested before Linux so a ChromeOS agent that also names Linux still reads as ChromeOS.
        if (ua.Contains("CrOS", StringComparison.OrdinalIgnoreCase)) return "ChromeOS";
        if (ua.Contains("Linux", StringComparison.OrdinalIgnoreCase)) return "Linux";
        return "Unknown";
    }

    private static string DetectType(string ua)
        => ua.StartsWith("Mozilla/", StringComparison.OrdinalIgnoreCase) ? "browser" : "app";

    /// <summary>
    /// The browser and its version as the user agent reports them.
    /// Easily forged, so a warning is all they are good for.
    /// </summary>
    private static string? DetectBrowser(string ua)
    {
        if (string.IsNullOrWhiteSpace(ua)) return null;
        // Markers and names are parallel arrays. Edge and Opera agents also carry "Chrome/", so
        // their markers come first. Chrome agents carry "Safari/", so Safari is tried last.
        string[] markers =   ["Edg/", "OPR/", "Firefox/", "Chrome/", "CriOS/", "FxiOS/"];
        string[] names =     ["Edge", "Opera", "Firefox", "Chrome", "Chrome", "Firefox"];
        for (var i = 0; i < markers.Length; i++)
        {
            var version = VersionAfter(ua, markers[i]);
            if (version != null) return $"{names[i]} {version}";
        }
        var safari = VersionAfter(ua, "Version/");
        if (safari != null && ua.Contains("Safari/", StringComparison.OrdinalIgnoreCase)) return $"Safari {safari}";

        // A client that is not a browser at all: name it rather than say "unknown",
        // so the warning reads as something the owner recognises.
        var product = ua.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? string.Empty;
        var client = new string(product.Where(c => !char.IsControl(c)).Take(48).ToArray());
        // Example: "curl/8.5.0" becomes "curl 8.5.0".
        return client.Length == 0 ? null : client.Replace('/', ' ');
    }

    private static string? VersionAfter(string ua, string marker)
    {
        var at = ua.IndexOf(marker, StringComparison.Ordinal);
        if (at < 0) return null;
        // Only the leading run of digits is taken, e.g. "Chrome/126.0.1" gives "126".
        var start = at + marker.Length;
        var end = start;
        while (end < ua.Length && char.IsDigit(ua[end])) end++;
        return end > start ? ua[start..end] : null;
    }
}

/// <summary>
/// Backoff for login attempts, per account and per source address.
/// Legitimate first tries are free; failing again doubles the wait.
/// Entries go once they have been quiet for a while, and stale entries
/// are pruned once the dictionary grows large.
/// </summary>
public sealed class LoginThrottle
{
    public static LoginThrottle Shared { get; } = new();

    private static readonly TimeSpan ForgetAfter = TimeSpan.FromMinutes(30);
    private static readonly TimeSpan MaxBlock = TimeSpan.FromMinutes(15);
    private const int MaxEntries = 20_000;

    private sealed class Entry
    {
        public int Failures;
        public DateTime LastFailureUtc;
        public DateTime BlockedUntilUtc;
    }

    private readonly ConcurrentDictionary<string, Entry> _entries = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Trimming and lowercasing make "Alice " and "alice" share one counter. The "u:" and "ip:"
    /// prefixes keep user and address keys from colliding.
    /// </summary>
    public static string UserKey(string username) => "u:" + (username ?? string.Empty).Trim().ToLowerInvariant();
    public static string IpKey(string ip) => "ip:" + (ip ?? "unknown");

    public bool IsBlocked(string key, out int retryAfterSeconds)
    {
        retryAfterSeconds = 0;
        if (!_entries.TryGetValue(key, out var e)) return false;
        // The fields are read and reset together, so each entry is locked as a whole.
        lock (e)
        {
            var now = DateTime.UtcNow;
            if (e.BlockedUntilUtc > now)
            {
                // Rounds up and never reports 0, so a blocked client is never told to retry
                // immediately.
                retryAfterSeconds = Math.Max(1, (int)Math.Ceiling((e.BlockedUntilUtc - now).TotalSeconds));
                return true;
            }
            // After 30 quiet minutes the failure count restarts, so an old streak stops
            // lengthening new blocks.
            if (now - e.LastFailureUtc > ForgetAfter) e.Failures = 0;
        }
        return false;
    }

    public bool IsBlocked(IEnumerable<string> keys, out int retryAfterSeconds)
    {
        retryAfterSeconds = 0;
        var blocked = false;
        foreach (var k in keys)
        {
            // When several keys are blocked, the caller gets the longest remaining wait.
            if (IsBlocked(k, out var s)) { blocked = true; retryAfterSeconds = Math.Max(retryAfterSeconds, s); }
        }
        return blocked;
    }

    public void RecordFailure(string key, int freeAttempts)
    {
        // Pruning starts only past 20,000 entries, so normal traffic never pays for the scan.
        if (_entries.Count > MaxEntries) Evict();
        var e = _entries.GetOrAdd(key, _ => new Entry());
        lock (e)
        {
            var now = DateTime.UtcNow;
            if (now - e.LastFailureUtc > ForgetAfter) e.Failures = 0;
            e.Failures++;
            e.LastFailureUtc = now;
            // Example with freeAttempts 3: the 3rd failure blocks for 15 s, the 4th for 30 s, the
            // 5th for 60 s, and the 9th and later for the 900 s cap. Math.Min(extra, 10) keeps the
            // power small.
            var extra = e.Failures - freeAttempts;
            if (extra >= 0)
            {
                var seconds = Math.Min(MaxBlock.TotalSeconds, 15 * Math.Pow(2, Math.Min(extra, 10)));
                e.BlockedUntilUtc = now.AddSeconds(seconds);
            }
        }
    }

    public void RecordSuccess(string key)
    {
        // A success erases the key's whole history, so the next failure starts from scratch.
        _entries.TryRemove(key, out _);
    }

    private void Evict()
    {
        var now = DateTime.UtcNow;
        foreach (var kv in _entries)
        {
            // Only entries that are not blocked and have been quiet for 30 minutes go, so eviction
            // never lifts an active block.
            if (kv.Value.BlockedUntilUtc < now && now - kv.Value.LastFailureUtc > ForgetAfter)
                _entries.TryRemove(kv.Key, out _);
        }
    }
}
