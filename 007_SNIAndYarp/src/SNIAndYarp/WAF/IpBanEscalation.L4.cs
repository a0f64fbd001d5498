using System.Collections.Concurrent;
using SNIAndYarp.Helpers;

namespace SNIAndYarp.WAF;

/// <summary>
///     Layer 4 lightweight protection — connection rate limiting at the TCP accept level.
///     Called BEFORE TLS handshake, HTTP parsing, and ASP.NET middleware.
///     Protects against Slowloris, high-rate connection floods, and per-IP abuse.
/// </summary>
public static class L4ProtectionHelper
{
    // Configurable thresholds (all accessible as static props for runtime tuning)
    public static int MaxConnectionsPerSecond { get; set; } = 500; // per IP, sustained
    public static int MaxConnectionsPerMinute { get; set; } = 5000; // per IP, burst allowance
    public static int MaxConcurrentPerIp { get; set; } = 1000; // simultaneous open connections per IP
    public static int MaxGlobalConcurrent { get; set; } = 100000; // server-wide simultaneous TCP
    public static TimeSpan BanDuration { get; set; } = TimeSpan.FromMinutes(15);
    public static int BanThreshold { get; set; } = 5; // violations before auto-ban

    private const int MaxTrackedRateIps = 100_000;

    // Tracking state
    private static readonly ConcurrentDictionary<string, ConnectionRateTracker> _connectionRates = new();

    private static readonly ConcurrentDictionary<string, int> _concurrentConnections = new();
    private static readonly ConcurrentDictionary<string, DateTime> _bannedIps = new();
    private static readonly ConcurrentDictionary<string, CidrL4Ban> _cidrBans = new(StringComparer.OrdinalIgnoreCase);

    // Cleanup: violation counters idle for this long are evictable
    private const long ViolationIdleMs = 3_600_000; // 1 hour

    private static readonly ConcurrentDictionary<string, (int Count, long ExpiresAt)> _violationCounts = new();
    private static readonly WafStateBudget _rateBudget = new("L4 connection rate", MaxTrackedRateIps,
        () => _connectionRates.Count, Cleanup, 30_000);

    private static int _globalConcurrent;

    // Metrics
    private static long _totalConnectionsAccepted;
    private static long _totalConnectionsBlocked;
    private static long _totalBans;

    /// <summary>
    ///     Main entry point. Called with the ACCEPTED socket's remote IP.
    ///     Returns Decision: Accept (allow through) or Block (close immediately).
    ///     This executes BEFORE TLS negotiation and HTTP parsing.
    /// </summary>
    public static L4Decision CheckConnection(string clientIp)
    {
        // 1) Ban check (fastest path — dictionary lookup)
        if (_bannedIps.TryGetValue(clientIp, out var banExpiry))
        {
            if (DateTime.UtcNow < banExpiry)
            {
                Interlocked.Increment(ref _totalConnectionsBlocked);
                return L4Decision.Blocked($"IP banned until {banExpiry:HH:mm:ss} UTC");
            }

            // An expired ban is removed lazily on lookup. Its violation count goes with it, so the
            // source starts again from zero instead of being re-banned on its next violation.
            _bannedIps.TryRemove(clientIp, out _);
            _violationCounts.TryRemove(clientIp, out _);
        }

        // 1b) CIDR range ban check
        if (_cidrBans.Count > 0 && System.Net.IPAddress.TryParse(clientIp, out var parsedIp))
            foreach (var (cidr, ban) in _cidrBans)
                if (ban.Expiry > DateTime.UtcNow && CidrHelper.IsInRange(parsedIp, ban.Range))
                {
                    Interlocked.Increment(ref _totalConnectionsBlocked);
                    return L4Decision.Blocked($"IP in banned CIDR range: {cidr}");
                }

        // 2) Global concurrent connection limit
        if (Interlocked.CompareExchange(ref _globalConcurrent, 0, 0) >= MaxGlobalConcurrent)
        {
            Interlocked.Increment(ref _totalConnectionsBlocked);
            return L4Decision.Blocked("Global concurrent connection limit reached");
        }

        // 3) Per-IP concurrent connection limit
        _concurrentConnections.TryGetValue(clientIp, out var currentConcurrent);
        if (currentConcurrent >= MaxConcurrentPerIp)
        {
            RecordViolation(clientIp);
            Interlocked.Increment(ref _totalConnectionsBlocked);
            return L4Decision.Blocked($"Per-IP concurrent limit: {currentConcurrent}/{MaxConcurrentPerIp}");
        }

        // 4) Connection rate check per second & minute (skipped for loopback, which
        //    legitimately aggregates many automation sources behind 127/8 and would
        //    otherwise starve all WAF/edge inspection).
        //    NOTE: Known sources always keep their window; new sources are only
        //    admitted to rate tracking while the state budget allows it.
        if (!IsLoopback(clientIp)
            && (_connectionRates.TryGetValue(clientIp, out var tracker) || _rateBudget.CanAdd()))
        {
            // tracker is null here only when the IP was not yet tracked and the budget allowed a
            // new entry. GetOrAdd covers a concurrent insert of the same IP.
            tracker ??= _connectionRates.GetOrAdd(clientIp, _ => new ConnectionRateTracker());

            // TickCount64 is monotonic milliseconds and is unaffected by wall-clock changes. Rate
            // windows and violation idleness use it, while bans use UtcNow.
            var now = Environment.TickCount64;
            // The attempt is recorded before the limits are tested, so blocked attempts also
            // count. A source that keeps flooding stays over the limit instead of being admitted
            // once it is blocked.
            tracker.RecordConnection(now);

            var countPerSecond = tracker.GetCountLastSecond(now);
            // The comparison is strict: with a limit of 500, the 501st connection within the
            // estimated second is the first one blocked.
            if (countPerSecond > MaxConnectionsPerSecond)
            {
                RecordViolation(clientIp);
                Interlocked.Increment(ref _totalConnectionsBlocked);
                return L4Decision.Blocked($"Connection rate: {countPerSecond}/{MaxConnectionsPerSecond} per second");
            }

            var countPerMinute = tracker.GetCountLastMinute(now);
            if (countPerMinute > MaxConnectionsPerMinute)
            {
                RecordViolation(clientIp);
                Interlocked.Increment(ref _totalConnectionsBlocked);
                return L4Decision.Blocked($"Connection rate: {countPerMinute}/{MaxConnectionsPerMinute} per minute");
            }
        }

        // 5) Accept — track concurrent connection
        Interlocked.Increment(ref _globalConcurrent);
        // Only allowed connections are counted. ConnectionClosed must therefore be called exactly
        // once per Allowed decision and never for a blocked one, or both counters drift.
        _concurrentConnections.AddOrUpdate(clientIp, 1, (_, count) => count + 1);
        Interlocked.Increment(ref _totalConnectionsAccepted);

        return L4Decision.Allowed();
    }

    /// <summary>
    ///     Loopback (127/8 and ::1) addresses aggregate connections from many
    ///     co-resident services/automation and are exempted from connection-rate checks.
    /// </summary>
    private static bool IsLoopback(string clientIp)
    {
        // This is a plain string prefix test on the textual address, not a parsed comparison.
        return clientIp.StartsWith("127.", StringComparison.Ordinal) || clientIp == "::1";
    }

    /// <summary>
    ///     Called when a connection closes. MUST be called for accounting to be correct.
    /// </summary>
    public static void ConnectionClosed(string clientIp)
    {
        Interlocked.Decrement(ref _globalConcurrent);

        // A close for an IP with no entry stores 0. The per-IP count is clamped at zero, but the
        // global counter is not.
        _concurrentConnections.AddOrUpdate(clientIp, 0, (_, count) => Math.Max(0, count - 1));
    }

    private static void RecordViolation(string clientIp)
    {
        var now = Environment.TickCount64;
        // The second tuple item holds the tick of the latest violation. Cleanup measures idleness
        // from it.
        var count = _violationCounts.AddOrUpdate(clientIp,
            (1, now),
            (_, v) => (v.Count + 1, now)).Count;

        if (count >= BanThreshold)
        {
            // TryAdd keeps an existing expiry, so further violations during a ban do not extend
            // it.
            _bannedIps.TryAdd(clientIp, DateTime.UtcNow + BanDuration);
            Interlocked.Increment(ref _totalBans);
            AppLogger.LogDebug(
                $"[WAF-L4] IP BANNED: {clientIp} for {BanDuration.TotalMinutes} minutes ({count} violations)");
        }
    }

    /// <summary>
    ///     Return L4 statistics for monitoring dashboards and operational visibility.
    /// </summary>
    public static L4Stats GetStats()
    {
        return new L4Stats
        {
            TotalAccepted = Interlocked.Read(ref _totalConnectionsAccepted),
            TotalBlocked = Interlocked.Read(ref _totalConnectionsBlocked),
            TotalBans = Interlocked.Read(ref _totalBans),
            GlobalConcurrent = Interlocked.CompareExchange(ref _globalConcurrent, 0, 0),
            BannedIpCount = _bannedIps.Count,
            TrackedIpCount = _connectionRates.Count
        };
    }

    // ---- Maintenance ----
    public static void Cleanup()
    {
        var now = DateTime.UtcNow;
        var nowTick = Environment.TickCount64;

        // Remove expired IP bans
        foreach (var (ip, expiry) in _bannedIps)
            if (now >= expiry)
            {
                _bannedIps.TryRemove(ip, out _);
                _violationCounts.TryRemove(ip, out _);
            }

        // Evict long-idle violation counters so churn from forged IPs cannot
        // grow this dictionary without bound
        foreach (var vc in _violationCounts)
            if (nowTick - vc.Value.ExpiresAt > ViolationIdleMs)
                if (!_bannedIps.ContainsKey(vc.Key))
                    _violationCounts.TryRemove(vc);

        // Remove expired CIDR bans
        foreach (var (cidr, ban) in _cidrBans)
            if (now >= ban.Expiry)
                _cidrBans.TryRemove(cidr, out _);

        // Cleanup stale connection rate trackers (no activity for 2 minutes)
        foreach (var (ip, tracker) in _connectionRates)
            if (tracker.IsStale(nowTick, 120_000))
                _connectionRates.TryRemove(ip, out _);

        // Cleanup zero-count concurrent entries
        foreach (var (ip, count) in _concurrentConnections)
            if (count <= 0)
                _concurrentConnections.TryRemove(ip, out _);
    }

    // ---- Public API for dashboard/admin ----
    public static void UnbanIp(string ipOrCidr)
    {
        if (CidrHelper.IsCidr(ipOrCidr))
        {
            _cidrBans.TryRemove(ipOrCidr, out _);
        }
        else
        {
            _bannedIps.TryRemove(ipOrCidr, out _);
            _violationCounts.TryRemove(ipOrCidr, out _);
        }
    }

    public static void BanIp(string ipOrCidr, TimeSpan? duration = null)
    {
        // With no duration given, the automatic BanDuration is used.
        var expiry = DateTime.UtcNow + (duration ?? BanDuration);

        if (CidrHelper.IsCidr(ipOrCidr))
        {
            // CIDR ban — parse ederek store
            if (CidrHelper.TryParseCidr(ipOrCidr, out var range))
            {
                _cidrBans.AddOrUpdate(ipOrCidr,
                    new CidrL4Ban { Range = range, Expiry = expiry },
                    (_, _) => new CidrL4Ban { Range = range, Expiry = expiry });
                Interlocked.Increment(ref _totalBans);
            }
        }
        else
        {
            // Overwrites any existing expiry but leaves the violation count untouched.
            _bannedIps.AddOrUpdate(ipOrCidr, expiry, (_, _) => expiry);
            Interlocked.Increment(ref _totalBans);
        }
    }
}

/// <summary>Outcome of an L4 admission check, describing whether the TCP connection is allowed.</summary>
public sealed class L4Decision
{
    public bool IsAllowed { get; init; }
    public string Reason { get; init; } = "";

    private static readonly L4Decision _allowed = new() { IsAllowed = true };

    public static L4Decision Allowed()
    {
        return _allowed;
    }

    public static L4Decision Blocked(string reason)
    {
        return new L4Decision { IsAllowed = false, Reason = reason };
    }
}

/// <summary>Snapshot of L4 admission counters exposed to monitoring dashboards.</summary>
public sealed class L4Stats
{
    public long TotalAccepted { get; init; }
    public long TotalBlocked { get; init; }
    public long TotalBans { get; init; }
    public int GlobalConcurrent { get; init; }
    public int BannedIpCount { get; init; }
    public int TrackedIpCount { get; init; }
}

/// <summary>
///     Lightweight CIDR ban record for L4.
/// </summary>
internal sealed class CidrL4Ban
{
    public CidrRange Range { get; set; }
    public DateTime Expiry { get; set; }
}

/// <summary>
///     Sliding-window approximation: keeps the current window's count and the
///     previous window's count, interpolated by how far through the current
///     window we are. O(1) state — no per-connection timestamps retained — so a
///     flood from one source cannot grow this tracker. Read/write under the
///     tracker lock.
/// </summary>
internal sealed class ConnectionRateTracker
{
    private long _lastActivity;
    private SlidingCount _minute = new(60_000);

    private SlidingCount _second = new(1_000);

    public void RecordConnection(long tickMs)
    {
        lock (_lock)
        {
            _second.Add(tickMs);
            _minute.Add(tickMs);
            _lastActivity = tickMs;
        }
    }

    public int GetCountLastSecond(long nowMs)
    {
        lock (_lock)
        {
            return _second.Estimate(nowMs);
        }
    }

    public int GetCountLastMinute(long nowMs)
    {
        lock (_lock)
        {
            return _minute.Estimate(nowMs);
        }
    }

    public bool IsStale(long nowMs, long maxIdleMs)
    {
        // Read without the lock is fine for a best-effort cleanup heuristic.
        return nowMs - _lastActivity > maxIdleMs;
    }

    private readonly object _lock = new();

    /// <summary>
    /// This is a mutable struct held in non-readonly fields, so Add and Estimate update it in
    /// place. Making those fields readonly or copying the struct would silently lose counts.
    /// </summary>
    private struct SlidingCount
    {
        private readonly long _windowMs;
        private long _windowStart;
        private int _current;
        private int _previous;

        public SlidingCount(long windowMs)
        {
            _current = 0;
            _previous = 0;
            _windowMs = windowMs;
            // The first Add or Estimate starts the window at that call's time.
            _windowStart = long.MinValue; // sentinel: uninitialized
        }

        public void Add(long nowMs)
        {
            Advance(nowMs);
            _current++;
        }

        public int Estimate(long nowMs)
        {
            Advance(nowMs);
            var elapsed = (double)(nowMs - _windowStart);
            var weight = 1.0 - elapsed / _windowMs;
            // Example: window 1000 ms, previous 300, current 50, 250 ms into the window. The
            // weight is 0.75, so the estimate is 50 + 225 = 275.
            return _current + (int)(_previous * Math.Max(0, weight));
        }

        private void Advance(long nowMs)
        {
            if (_windowStart == long.MinValue)
            {
                _windowStart = nowMs;
                return;
            }

            var drift = nowMs - _windowStart;
            if (drift < _windowMs) return;

            // If two or more full windows have passed, the old current count is too old to carry
            // over, so previous becomes 0.
            _previous = drift < _windowMs * 2 ? _current : 0;
            _current = 0;
            // The start snaps to the window grid. Example: window 1000, drift 2500, so the new
            // start is now − 500 and the estimate weight stays meaningful.
            _windowStart = nowMs - drift % _windowMs;
        }
    }
}
