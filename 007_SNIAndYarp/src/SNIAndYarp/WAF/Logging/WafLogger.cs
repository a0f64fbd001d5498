/*
 * Collects web-firewall request outcomes in process-wide static state: counters for the whole
 * process, counters and per-IP and per-rule tallies for each host, and a fixed-size ring of recent
 * event records for each host. Every host key passes through NormalizeHost, so writes in Log or
 * CountRequest and reads in the Get methods meet on the same lowercase, port-free key. Log records
 * counters, an event and tallies, while CountRequest only bumps counters. The readers merge or
 * rank snapshots of this state. Cleanup, called repeatedly, prunes tallies and drops idle hosts,
 * and every twelfth call resets the tallies in full.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using SNIAndYarp.WAF.Config;

namespace SNIAndYarp.WAF.Logging;

/// <summary>
/// نگهداری لاگ‌های تهدیدها - هر دامنه لاگ‌های جداگانه خودش را دارد
/// </summary>
public static class WafLogger
{
    // هر دامنه یک بافر حلقوی دارد که حداکثر MaxEventsPerDomain رخداد نگه می‌دارد
    private static readonly ConcurrentDictionary<string, DomainEventBuffer> _domainBuffers =
        new ConcurrentDictionary<string, DomainEventBuffer>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Per-host counters keyed case-insensitively; an entry is created on the first request for a
    /// host and removed only by Cleanup or RemoveDomain.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DomainWafStats> _domainStats =
        new ConcurrentDictionary<string, DomainWafStats>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Process-wide count of blocked requests per remote IP, fed only by Log when the result is
    /// blocked and pruned by Cleanup; IP and rule keys use the default exact comparer.
    /// </summary>
    private static readonly ConcurrentDictionary<string, int> _blockedIpCounts =
        new ConcurrentDictionary<string, int>();
    /// <summary>
    /// Process-wide hit count per rule id, incremented once for each match in Log and emptied on
    /// every twelfth Cleanup call.
    /// </summary>
    private static readonly ConcurrentDictionary<string, int> _ruleHitCounts =
        new ConcurrentDictionary<string, int>();
    /// <summary>
    /// Capacity of each host's ring; once a host holds 1000 events, each new one overwrites its
    /// oldest.
    /// </summary>
    private const int MaxEventsPerDomain = 1000;
    /// <summary>
    /// The five process-wide counters are updated with Interlocked so concurrent requests lose no
    /// increments, and neither Cleanup nor RemoveDomain resets them.
    /// </summary>
    private static long _totalRequests = 0;
    private static long _blockedRequests = 0;
    private static long _challengedRequests = 0;
    private static long _loggedRequests = 0;
    private static long _allowedRequests = 0;

    /// <summary>
    /// نرمال‌سازی آدرس میزبان برای استفاده به‌عنوان کلید یکتا در لاگ‌ها
    /// پورت عددی انتهای آدرس حذف و نام به حروف کوچک تبدیل می‌شود
    /// مثال: 'Example.com:8080' → 'example.com'
    /// </summary>
    private static string NormalizeHost(string host)
    {
        // Null or empty input is returned unchanged; ConcurrentDictionary rejects a null key, so
        // callers need a non-null host.
        if (string.IsNullOrEmpty(host))
            return host;
        // Only a trailing segment after the last colon that parses as an int is removed, so
        // 'example.com:abc' keeps its suffix, and ':80' stays whole because its colon sits at
        // index 0.
        int colonIndex = host.LastIndexOf(':');
        if (colonIndex > 0 && int.TryParse(host.AsSpan(colonIndex + 1), out _))
            host = host.Substring(0, colonIndex);
        // Stored dictionary keys are therefore lowercase, and that is the form Cleanup later
        // passes to WafConfigStore.HasConfig.
        return host.ToLowerInvariant();
    }

    /// <summary>
    /// شمارش آماری درخواست بدون ذخیره در بافر لاگ
    /// </summary>
    public static void CountRequest(WafRequestContext context, WafResult result)
    {
        // Each call adds one to the process total and one to exactly one action bucket below.
        Interlocked.Increment(ref _totalRequests);
        var domainKey = NormalizeHost(context.Host);
        var domainStats = _domainStats.GetOrAdd(domainKey, _ => new DomainWafStats());

        // Block and Drop share the blocked bucket and Challenge and Captcha share the challenged
        // bucket; any other action value lands in allowed.
        switch (result.Action)
        {
            case WafAction.Block:
            case WafAction.Drop:
                Interlocked.Increment(ref _blockedRequests);
                Interlocked.Increment(ref domainStats.BlockedRequests);
                break;
            case WafAction.Challenge:
            case WafAction.Captcha:
                Interlocked.Increment(ref _challengedRequests);
                Interlocked.Increment(ref domainStats.ChallengedRequests);
                break;
            case WafAction.Log:
                Interlocked.Increment(ref _loggedRequests);
                Interlocked.Increment(ref domainStats.LoggedRequests);
                break;
            default:
                Interlocked.Increment(ref _allowedRequests);
                Interlocked.Increment(ref domainStats.AllowedRequests);
                break;
        }
        // The host total is bumped last, so a concurrent reader can briefly see a bucket ahead of
        // its host total; each field is consistent on its own, not with the others.
        Interlocked.Increment(ref domainStats.TotalRequests);
    }

    /// <summary>
    /// ثبت یک رخداد تهدید با آمار جداگانه به ازای هر دامنه
    /// </summary>
    public static void Log(WafRequestContext context, WafResult result)
    {
        // آمار کلی و آمار دامنه
        // با نرمال‌سازی آدرس میزبان، پورت حذف می‌شود تا با کلید Dictionary تطابق داشته باشد
        Interlocked.Increment(ref _totalRequests);
        // Counting matches CountRequest; unlike CountRequest, Log also stores an event and updates
        // the IP and rule tallies below.
        var domainStatsKey = NormalizeHost(context.Host);
        var domainStats = _domainStats.GetOrAdd(domainStatsKey, _ => new DomainWafStats());
        switch (result.Action)
        {
            case WafAction.Block:
            case WafAction.Drop:
                Interlocked.Increment(ref _blockedRequests);
                Interlocked.Increment(ref domainStats.BlockedRequests);
                break;
            case WafAction.Challenge:
            case WafAction.Captcha:
                Interlocked.Increment(ref _challengedRequests);
                Interlocked.Increment(ref domainStats.ChallengedRequests);
                break;
            case WafAction.Log:
                Interlocked.Increment(ref _loggedRequests);
                Interlocked.Increment(ref domainStats.LoggedRequests);
                break;
            default:
                Interlocked.Increment(ref _allowedRequests);
                Interlocked.Increment(ref domainStats.AllowedRequests);
                break;
        }
        Interlocked.Increment(ref domainStats.TotalRequests);

        // Guid.Empty stays in the event when the raw host, with its port and case, is not a key of
        // StaticValues.allHost; this lookup does not use the normalized key.
        Guid userRelayGuidId = Guid.Empty;
        if (StaticValues.allHost.TryGetValue(context.Host, out var hostInfo))
        {
            userRelayGuidId = hostInfo.Item1;
        }

        // تبدیل قوانین تطبیق‌یافته به لاگ سبک‌وزن
        var matchesCount = result.Matches.Count;
        // Matches are copied into new log records, so the stored event holds only these seven
        // fields and not the match objects from the result.
        var matchLogs = new List<WafRuleMatchLog>(matchesCount);
        for (int i = 0; i < matchesCount; i++)
        {
            var m = result.Matches[i];
            matchLogs.Add(new WafRuleMatchLog
            {
                RuleId = m.RuleId,
                RuleName = m.RuleName,
                Category = m.Category,
                Score = m.Score,
                Description = m.Description,
                MatchedField = m.MatchedField,
                MatchedValue = m.MatchedValue
            });
        }

        // Host keeps the raw request value, while the buffer that receives the event is chosen by
        // the normalized key.
        var eventLog = new WafEventLog
        {
            Timestamp = DateTime.UtcNow,
            RemoteIp = context.RemoteIp,
            Host = context.Host,
            Method = context.Method,
            Url = context.RawUrl,
            Path = context.Path,
            QueryString = context.QueryString,
            UserAgent = context.UserAgent,
            Action = result.Action,
            TotalScore = result.TotalScore,
            BlockReason = result.BlockReason,
            StatusCode = result.StatusCode,
            ProcessingTimeMs = result.ProcessingTime.TotalMilliseconds,
            HasChallengeToken = context.HasChallengeToken,
            Country = context.CountryCode,
            UserRelayGuidId = userRelayGuidId,
            Matches = matchLogs
        };

        // هر دامنه بافر حلقوی اختصاصی خود را دارد
        var domainKey = NormalizeHost(context.Host);
        // A host's buffer is created on its first logged event, and Cleanup discards it after 24
        // hours without events, so a returning host starts with an empty ring.
        var buffer = _domainBuffers.GetOrAdd(domainKey, _ => new DomainEventBuffer(MaxEventsPerDomain));
        buffer.Add(eventLog);

        // آمار به ازای هر دامنه
        if (result.IsBlocked)
        {
            // AddOrUpdate starts an IP at 1 and adds one for each blocked request; under
            // contention the update delegate may run more than once, but the stored value still
            // advances by one per call.
            _blockedIpCounts.AddOrUpdate(context.RemoteIp, 1, (_, count) => count + 1);
            domainStats.BlockedIpCounts.AddOrUpdate(context.RemoteIp, 1, (_, count) => count + 1);
        }
        // One tally per match, so a request that matches the same rule id twice adds two to that
        // rule.
        foreach (var match in result.Matches)
        {
            _ruleHitCounts.AddOrUpdate(match.RuleId, 1, (_, count) => count + 1);
            domainStats.RuleHitCounts.AddOrUpdate(match.RuleId, 1, (_, count) => count + 1);
        }
    }

    /// <summary>
    /// دریافت آمار کلی
    /// </summary>
    public static WafStats GetStats()
    {
        // برش خروجی به 10 مورد
        return new WafStats
        {
            TotalRequests = Interlocked.Read(ref _totalRequests),
            BlockedRequests = Interlocked.Read(ref _blockedRequests),
            ChallengedRequests = Interlocked.Read(ref _challengedRequests),
            LoggedRequests = Interlocked.Read(ref _loggedRequests),
            AllowedRequests = Interlocked.Read(ref _allowedRequests),
            TopBlockedIps = _blockedIpCounts
                .OrderByDescending(kvp => kvp.Value)
                .Take(10)
                .ToDictionary(kvp => kvp.Key, kvp => kvp.Value),
            TopTriggeredRules = _ruleHitCounts
                .OrderByDescending(kvp => kvp.Value)
                .Take(10)
                .ToDictionary(kvp => kvp.Key, kvp => kvp.Value)
        };
    }

    /// <summary>
    /// دریافت رخدادهای اخیر
    /// </summary>
    public static List<WafEventLog> GetRecentEvents(int count = 50)
    {
        // Each host contributes up to 1000 events whatever count is, because the newest count
        // across all hosts can only be found after merging and sorting by Timestamp.
        var events = new List<WafEventLog>();
        foreach (var kvp in _domainBuffers)
        {
            events.AddRange(kvp.Value.GetRecent(MaxEventsPerDomain));
        }
        // Example: with count 50 and two hosts holding 30 and 40 events, all 70 are sorted newest
        // first and the first 50 are returned.
        return events.OrderByDescending(e => e.Timestamp).Take(count).ToList();
    }

    /// <summary>
    /// دریافت رخدادهای مربوط به یک گروه دامنه مشخص
    /// </summary>
    public static List<WafEventLog> GetGroupEvents(IEnumerable<string> domains, int count = 50)
    {
        var events = new List<WafEventLog>();
        // A host listed twice, or two names that normalize to one key, contributes its events
        // twice.
        foreach (var domain in domains)
        {
            // Input names may carry a port or mixed case, so they are normalized first; names
            // without a buffer are skipped silently.
            var normalized = NormalizeHost(domain);
            if (_domainBuffers.TryGetValue(normalized, out var buffer))
                events.AddRange(buffer.GetRecent(MaxEventsPerDomain));
        }
        return events.OrderByDescending(e => e.Timestamp).Take(count).ToList();
    }

    /// <summary>
    /// دریافت آمار برای یک گروه دامنه مشخص
    /// </summary>
    public static WafStats GetGroupStats(IEnumerable<string> domains)
    {
        // Sums each listed host's counters and merges its tallies, then ranks the merged tallies
        // the same way as GetStats.
        long totalReqs = 0, blockedReqs = 0, challengedReqs = 0, loggedReqs = 0, allowedReqs = 0;
        var topBlockedIps = new Dictionary<string, int>();
        var topRules = new Dictionary<string, int>();

        foreach (var domain in domains)
        {
            var normalized = NormalizeHost(domain);
            if (_domainStats.TryGetValue(normalized, out var stats))
            {
                totalReqs += Interlocked.Read(ref stats.TotalRequests);
                blockedReqs += Interlocked.Read(ref stats.BlockedRequests);
                challengedReqs += Interlocked.Read(ref stats.ChallengedRequests);
                loggedReqs += Interlocked.Read(ref stats.LoggedRequests);
                allowedReqs += Interlocked.Read(ref stats.AllowedRequests);

                foreach (var kvp in stats.BlockedIpCounts)
                {
                    // Counts for the same IP add up across hosts: an IP blocked 3 times on one
                    // host and 2 times on another ranks with 5.
                    topBlockedIps[kvp.Key] = topBlockedIps.TryGetValue(kvp.Key, out int c) ? c + kvp.Value : kvp.Value;
                }
                foreach (var kvp in stats.RuleHitCounts)
                {
                    topRules[kvp.Key] = topRules.TryGetValue(kvp.Key, out int c) ? c + kvp.Value : kvp.Value;
                }
            }
        }

        // An empty or unknown domain list gives zero counters and empty rankings.
        return new WafStats
        {
            TotalRequests = totalReqs,
            BlockedRequests = blockedReqs,
            ChallengedRequests = challengedReqs,
            LoggedRequests = loggedReqs,
            AllowedRequests = allowedReqs,
            TopBlockedIps = topBlockedIps
                .OrderByDescending(kvp => kvp.Value)
                .Take(10)
                .ToDictionary(kvp => kvp.Key, kvp => kvp.Value),
            TopTriggeredRules = topRules
                .OrderByDescending(kvp => kvp.Value)
                .Take(10)
                .ToDictionary(kvp => kvp.Key, kvp => kvp.Value)
        };
    }

    /// <summary>
    /// دریافت رخدادهای مربوط به یک دامنه مشخص
    /// </summary>
    public static List<WafEventLog> GetDomainEvents(string domain, int count = 50)
    {
        domain = NormalizeHost(domain);
        // Unlike the group and recent readers, count goes straight to GetRecent, so at most count
        // events come back newest first without a re-sort.
        if (_domainBuffers.TryGetValue(domain, out var buffer))
            return buffer.GetRecent(count);
        return new List<WafEventLog>();
    }

    /// <summary>
    /// دریافت آمار یک دامنه مشخص
    /// </summary>
    public static WafStats GetDomainStats(string domain)
    {
        domain = NormalizeHost(domain);
        // An unknown host yields a WafStats with zero counters and empty dictionaries.
        if (!_domainStats.TryGetValue(domain, out var stats))
            return new WafStats();
        // برش خروجی به 10 مورد
        return new WafStats
        {
            TotalRequests = Interlocked.Read(ref stats.TotalRequests),
            BlockedRequests = Interlocked.Read(ref stats.BlockedRequests),
            ChallengedRequests = Interlocked.Read(ref stats.ChallengedRequests),
            LoggedRequests = Interlocked.Read(ref stats.LoggedRequests),
            AllowedRequests = Interlocked.Read(ref stats.AllowedRequests),
            TopBlockedIps = stats.BlockedIpCounts
                .OrderByDescending(kvp => kvp.Value)
                .Take(10)
                .ToDictionary(kvp => kvp.Key, kvp => kvp.Value),
            TopTriggeredRules = stats.RuleHitCounts
                .OrderByDescending(kvp => kvp.Value)
                .Take(10)
                .ToDictionary(kvp => kvp.Key, kvp => kvp.Value)
        };
    }

    /// <summary>
    /// دریافت مصرف حافظه تقریبی لاگ‌ها
    /// </summary>
    public static BufferMemoryStats GetBufferStats()
    {
        int domainCount = _domainBuffers.Count;
        int totalEvents = 0;
        long estimatedBytes = 0;

        foreach (var kvp in _domainBuffers)
        {
            // The estimate counts stored events, not ring capacity: 1000 events at 600 bytes each
            // give 600,000 bytes, which is reported as 0.57 MB.
            int count = kvp.Value.Count;
            totalEvents += count;
            // متوسط هر رخداد: ~600 بایت
            estimatedBytes += count * 600L;
        }

        return new BufferMemoryStats
        {
            DomainCount = domainCount,
            TotalEvents = totalEvents,
            MaxEventsPerDomain = MaxEventsPerDomain,
            EstimatedMemoryMB = Math.Round(estimatedBytes / (1024.0 * 1024.0), 2)
        };
    }

    private static int _cleanupCycleCount = 0;

    /// <summary>
    /// پاکسازی تاریخچه‌های قدیمی رخدادها و شمارنده‌ها
    /// </summary>
    public static void Cleanup()
    {
        // Interlocked.Increment gives each call its own cycle number, so one call in any twelve
        // consecutive calls does the full reset, even when calls overlap.
        int currentCycle = Interlocked.Increment(ref _cleanupCycleCount);

        // جلوگیری از تجمع دیکشنری‌های آماری
        if (currentCycle % 12 == 0)
        {
            _blockedIpCounts.Clear();
        }
        else
        {
            // Between resets, IPs blocked fewer than 3 times are dropped on each cycle; a
            // ConcurrentDictionary can be enumerated while entries are removed from it without
            // throwing.
            foreach (var kvp in _blockedIpCounts)
            {
                if (kvp.Value < 3)
                    _blockedIpCounts.TryRemove(kvp.Key, out _);
            }
        }
        // Rule tallies get no threshold pruning; they keep growing until the twelfth-cycle clear.
        if (currentCycle % 12 == 0)
        {
            _ruleHitCounts.Clear();
        }

        // The threshold is compared with each buffer's newest event time, which is the UTC
        // Timestamp set by Log.
        var inactiveThreshold = DateTime.UtcNow.AddHours(-24);
        // The buffer sweep runs before the stats sweep, so a host dropped here can also lose its
        // counters in the same call when it has no config.
        foreach (var domainEntry in _domainBuffers)
        {
            // حذف بافرهای رخدادی که ۲۴ ساعت بدون رخداد ماندند
            if (domainEntry.Value.LastEventTime < inactiveThreshold)
            {
                _domainBuffers.TryRemove(domainEntry.Key, out _);
            }
        }

        foreach (var domainStatsEntry in _domainStats)
        {
            // هر 12 چرخه به صورت کامل پاک می‌شوند تا از تجمع IPها جلوگیری شود
            if (currentCycle % 12 == 0)
            {
                domainStatsEntry.Value.BlockedIpCounts.Clear();
                domainStatsEntry.Value.RuleHitCounts.Clear();
            }
            else
            {
                // در غیر این صورت IPهایی که کمتر از 3 بار بلاک شده‌اند را از دامنه پاک کن
                foreach (var kvp in domainStatsEntry.Value.BlockedIpCounts)
                {
                    if (kvp.Value < 3)
                        domainStatsEntry.Value.BlockedIpCounts.TryRemove(kvp.Key, out _);
                }
            }
            // حذف شمارنده‌های دامنه‌ای که نه بافر لاگ دارد و نه تنظیمات
            if (!_domainBuffers.ContainsKey(domainStatsEntry.Key) &&
                !WafConfigStore.HasConfig(domainStatsEntry.Key))
            {
                // Removing the counters takes the host's totals out of GetDomainStats and
                // GetGroupStats, while the process-wide counters keep them.
                _domainStats.TryRemove(domainStatsEntry.Key, out _);
            }
        }
    }

    /// <summary>
    /// حذف آمار و بافر لاگ یک دامنه خاص به صورت دستی توسط کاربر
    /// </summary>
    public static void RemoveDomain(string domain)
    {
        // Removes the host's ring and counters; its share of the process-wide counters and tallies
        // stays.
        var normalized = NormalizeHost(domain);
        _domainBuffers.TryRemove(normalized, out _);
        _domainStats.TryRemove(normalized, out _);
    }
}

/// <summary>
/// بافر حلقوی ثابت برای نگهداری رخدادهای یک دامنه
/// </summary>
internal sealed class DomainEventBuffer
{
    /// <summary>
    /// Slots stay null until first written; _index points at the newest slot, and -1 means nothing
    /// has been added yet.
    /// </summary>
    private readonly WafEventLog?[] _buffer;
    private int _count = 0;
    public int Count => _count;
    private int _index = -1;
    private readonly object _lock = new object();
    public DateTime LastEventTime { get; private set; } = DateTime.MinValue;

    public DomainEventBuffer(int capacity)
    {
        _buffer = new WafEventLog[capacity];
    }

    public void Add(WafEventLog eventLog)
    {
        lock (_lock)
        {
            // Trace with capacity 1000: the first Add writes slot 0, the 1000th writes slot 999,
            // and the 1001st wraps to slot 0 and overwrites the oldest event.
            _index = (_index + 1) % _buffer.Length;
            _buffer[_index] = eventLog;
            // _count stops at capacity, so after wrapping it equals the buffer length.
            if (_count < _buffer.Length) _count++;
            LastEventTime = eventLog.Timestamp;
        }
    }

    public List<WafEventLog> GetRecent(int count)
    {
        // The list capacity is sized from _count read before the lock, and the lock below guards
        // the actual read of the slots and the index.
        var result = new List<WafEventLog>(Math.Min(count, _count));
        lock (_lock)
        {
            if (_index < 0 || _count == 0) return result;
            int taken = Math.Min(count, _count);
            for (int i = 0; i < taken; i++)
            {
                // Walks backwards from the newest slot, and adding the length before the modulo
                // keeps the index non-negative, so with _index 0 the second step reads slot 999.
                int bufIdx = (_index - i + _buffer.Length) % _buffer.Length;
                var ev = _buffer[bufIdx];
                if (ev != null) result.Add(ev);
            }
        }
        return result;
    }
}

/// <summary>
/// آمار WAF
/// </summary>
public sealed class WafStats
{
    /// <summary>
    /// Each counter is a snapshot read atomically on its own, not together with the others.
    /// </summary>
    public long TotalRequests { get; init; }
    public long BlockedRequests { get; init; }
    public long ChallengedRequests { get; init; }
    public long LoggedRequests { get; init; }
    public long AllowedRequests { get; init; }
    public int PendingQueueCount { get; init; }
    /// <summary>
    /// Top-10 rankings by count; OrderByDescending is stable, so ties keep the source dictionary's
    /// enumeration order.
    /// </summary>
    public Dictionary<string, int> TopBlockedIps { get; init; } = new();
    public Dictionary<string, int> TopTriggeredRules { get; init; } = new();
}

/// <summary>
/// آمار WAF به ازای هر دامنه
/// </summary>
public sealed class DomainWafStats
{
    /// <summary>
    /// Public fields rather than properties, so that Interlocked can take them by ref.
    /// </summary>
    public long TotalRequests;
    public long BlockedRequests;
    public long ChallengedRequests;
    public long LoggedRequests;
    public long AllowedRequests;
    /// <summary>
    /// Readonly references to dictionaries that Cleanup clears or prunes in place and never
    /// replaces.
    /// </summary>
    public readonly ConcurrentDictionary<string, int> BlockedIpCounts = new();
    public readonly ConcurrentDictionary<string, int> RuleHitCounts = new();
}

/// <summary>
/// آمار مصرف حافظه بافر لاگ
/// </summary>
public sealed class BufferMemoryStats
{
    /// <summary>
    /// Filled only by GetBufferStats.
    /// </summary>
    public int DomainCount { get; init; }
    public int TotalEvents { get; init; }
    public int MaxEventsPerDomain { get; init; }
    public double EstimatedMemoryMB { get; init; }
}
