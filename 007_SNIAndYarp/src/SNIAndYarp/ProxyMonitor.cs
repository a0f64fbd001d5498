/*
 * Collects process-wide telemetry in static state: SNI routing counters, certificate counters with
 * a short event history, and two bounded log rings for app and backplane messages. The recording
 * methods are called as events happen. They only increment Interlocked counters, update a
 * concurrent dictionary or queue, or push into a locked ring, so many threads can call them at
 * once. The read methods build fresh SniRouterStats, CertStats or LogEntry lists from that state
 * for display. Log entries in both rings share one global sequence counter, so a reader can start
 * from CurrentLogSequence and then poll GetLogsSince with the last Seq it saw.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace SNIAndYarp;

/// <summary>
/// گرد آوری شمارنده‌ها و وضعیت SNI، گواهی و پشتیبان‌گیر برای نمایش در داشبورد.
/// همه متدها thread-safe هستند.
/// </summary>
public static class ProxyMonitor
{
    // شمارنده‌های SNI
    private static long _sniAccepted;
    /// <summary>
    /// This is the total of L4 drops. The tunnel-id overload of RecordL4Dropped also updates the
    /// per-tunnel dictionary, while the plain overload updates only this total.
    /// </summary>
    private static long _sniDroppedL4;
    private static long _sniDroppedNoBackend;
    /// <summary>
    /// There is one counter per route kind, chosen by the prefix tests in RecordRoute; a route
    /// string that matches none of them is counted nowhere.
    /// </summary>
    private static long _sniRouteExact;
    private static long _sniRouteWildcard;
    private static long _sniRoutePrefix;
    private static long _sniRouteReality;
    private static long _sniRouteDefault;
    private static long _sniRouteOriginForward;
    private static long _sniReadTimeout;

    // شمارنده‌های تونل L4 به ازای هر تونل
    private static readonly ConcurrentDictionary<string, long> _tunnelL4Drops = new();

    // شمارنده‌های گواهی
    private static long _certCreateAttempts;
    private static long _certCreateSuccess;
    private static long _certCreateFailed;
    private static long _certRenewed;
    private static long _certDownloaded;
    /// <summary>
    /// Once EnqueueCertEvent has trimmed, this queue holds at most MaxCertEvents recent events, and
    /// older ones are dequeued from the front.
    /// </summary>
    private static readonly ConcurrentQueue<CertEvent> _certEvents = new();
    private const int MaxCertEvents = 100;

    // حافظه لگ بافری ثابت. لگ‌های برنامه و پشتیبان اکنون در بافرهای مجزا نگهداری می‌شوند
    // تا بحث‌های تکراری پشتیبان‌گیر جایگزین لگ‌های مدیریت برنامه نشوند.
    public const int AppLogCapacity = 600;
    public const int BackplaneLogCapacity = 200;
    private static readonly LogRingBuffer _appLogRing = new(AppLogCapacity);
    private static readonly LogRingBuffer _backplaneLogRing = new(BackplaneLogCapacity);
    /// <summary>
    /// Both rings share this counter, so the Seq values within one ring have gaps where the other
    /// ring took numbers.
    /// </summary>
    private static long _logSequence;

    public const string LogCategoryApp = "app";
    public const string LogCategoryBackplane = "backplane";

    /// <summary>
    /// A fixed-size circular buffer in which _index points at the newest slot and _count grows up
    /// to capacity. After that, each push overwrites the oldest entry, and every read and write
    /// takes _lock.
    /// </summary>
    private sealed class LogRingBuffer
    {
        private readonly LogEntry?[] _entries;
        private int _count;
        private readonly object _lock = new();
        /// <summary>
        /// It starts at -1 so that the first Push lands in slot 0.
        /// </summary>
        private int _index = -1;

        public LogRingBuffer(int capacity)
        {
            _entries = new LogEntry?[capacity];
        }

        public void Push(LogEntry entry)
        {
            lock (_lock)
            {
                // With capacity 3, four pushes land in slots 0, 1, 2 and 0; the fourth replaces
                // the first and _count stays at 3.
                _index = (_index + 1) % _entries.Length;
                _entries[_index] = entry;
                if (_count < _entries.Length) _count++;
            }
        }

        /// <summary>
        /// Returns entries newest first, up to count entries that pass the tunnel filter. The count
        /// limits matches rather than slots scanned, so a rarely seen tunnel can make it walk the
        /// whole buffer.
        /// </summary>
        public List<LogEntry> GetRecent(int count, string? tunnelId)
        {
            var result = new List<LogEntry>(Math.Min(count, _entries.Length));
            lock (_lock)
            {
                for (int i = 0; i < _count && result.Count < count; i++)
                {
                    // Steps backward from the newest slot and wraps around; for example, _index 0
                    // in a 3-slot buffer gives slots 0, 2 and 1 for i = 0, 1 and 2.
                    int idx = (_index - i + _entries.Length) % _entries.Length;
                    var e = _entries[idx];
                    if (e is null) continue;
                    if (tunnelId is null || e.TunnelId == tunnelId)
                        result.Add(e);
                }
            }
            return result;
        }

        /// <summary>
        /// Returns up to max entries with Seq greater than afterSeq, oldest first. When more are
        /// waiting, the caller gets the oldest ones and can ask again using the last Seq it
        /// received.
        /// </summary>
        public List<LogEntry> GetSince(long afterSeq, int max, string? tunnelId)
        {
            var result = new List<LogEntry>(max);
            lock (_lock)
            {
                // از قدیمی‌ترین به جدیدترین
                int start = (_count < _entries.Length) ? 0 : (_index + 1) % _entries.Length;
                // Until the buffer has wrapped, the oldest entry is in slot 0; after that it sits
                // just after _index, so _index 0 in a 3-slot buffer reads slots 1, 2 and 0.
                for (int i = 0; i < _count && result.Count < max; i++)
                {
                    int idx = (start + i) % _entries.Length;
                    var e = _entries[idx];
                    if (e is null) continue;
                    if (e.Seq <= afterSeq) continue;
                    if (tunnelId is null || e.TunnelId == tunnelId)
                        result.Add(e);
                }
            }
            return result;
        }
    }

    #region SNI telemetry

    public static void RecordL4Accepted() => Interlocked.Increment(ref _sniAccepted);

    public static void RecordL4Dropped() => Interlocked.Increment(ref _sniDroppedL4);

    public static void RecordL4Dropped(string tunnelId)
    {
        Interlocked.Increment(ref _sniDroppedL4);
        // A tunnel's first drop inserts 1, and each later drop adds one to its count.
        _tunnelL4Drops.AddOrUpdate(tunnelId, 1, (_, v) => v + 1);
    }

    /// <summary>دریافت تعداد رد شدن‌های L4 برای یک تونل خاص.</summary>
    public static long GetTunnelL4Drops(string tunnelId) =>
        _tunnelL4Drops.TryGetValue(tunnelId, out var v) ? v : 0;

    public static void RecordNoBackend() => Interlocked.Increment(ref _sniDroppedNoBackend);

    public static void RecordReadTimeout() => Interlocked.Increment(ref _sniReadTimeout);

    /// <summary>بر اساس شناسه‌ی مسیر (مثل SNI:Exact) شمارنده مربوطه بالا می‌رود.</summary>
    public static void RecordRoute(string routeType)
    {
        // The prefixes are tested in this order against the start of the string, ignoring case,
        // and the first match wins; for example, "sni:exact:example.com" increments RouteExact.
        if (routeType.StartsWith("SNI:Exact", StringComparison.OrdinalIgnoreCase))
            Interlocked.Increment(ref _sniRouteExact);
        else if (routeType.StartsWith("SNI:Wildcard", StringComparison.OrdinalIgnoreCase))
            Interlocked.Increment(ref _sniRouteWildcard);
        else if (routeType.StartsWith("SNI:Prefix", StringComparison.OrdinalIgnoreCase))
            Interlocked.Increment(ref _sniRoutePrefix);
        else if (routeType.StartsWith("REALITY", StringComparison.OrdinalIgnoreCase))
            Interlocked.Increment(ref _sniRouteReality);
        else if (routeType.StartsWith("Default", StringComparison.OrdinalIgnoreCase))
            Interlocked.Increment(ref _sniRouteDefault);
        else if (routeType.StartsWith("OriginForward", StringComparison.OrdinalIgnoreCase))
            Interlocked.Increment(ref _sniRouteOriginForward);
    }

    /// <summary>
    /// Each counter is read atomically on its own, and the result is a new object that later
    /// recording does not change.
    /// </summary>
    public static SniRouterStats GetSniStats() => new()
    {
        Accepted = Interlocked.Read(ref _sniAccepted),
        DroppedL4 = Interlocked.Read(ref _sniDroppedL4),
        DroppedNoBackend = Interlocked.Read(ref _sniDroppedNoBackend),
        ReadTimeouts = Interlocked.Read(ref _sniReadTimeout),
        RouteExact = Interlocked.Read(ref _sniRouteExact),
        RouteWildcard = Interlocked.Read(ref _sniRouteWildcard),
        RoutePrefix = Interlocked.Read(ref _sniRoutePrefix),
        RouteReality = Interlocked.Read(ref _sniRouteReality),
        RouteDefault = Interlocked.Read(ref _sniRouteDefault),
        RouteOriginFwd = Interlocked.Read(ref _sniRouteOriginForward),
    };

    #endregion

    #region Cert telemetry

    public static void RecordCertAttempt(string domain)
    {
        Interlocked.Increment(ref _certCreateAttempts);
        EnqueueCertEvent(new CertEvent { At = DateTime.UtcNow, Domain = domain, Kind = "Attempt" });
    }

    public static void RecordCertSuccess(string domain)
    {
        Interlocked.Increment(ref _certCreateSuccess);
        EnqueueCertEvent(new CertEvent { At = DateTime.UtcNow, Domain = domain, Kind = "Success" });
    }

    public static void RecordCertFailed(string domain, string reason)
    {
        Interlocked.Increment(ref _certCreateFailed);
        EnqueueCertEvent(new CertEvent { At = DateTime.UtcNow, Domain = domain, Kind = "Failed", Detail = reason });
    }

    public static void RecordCertRenewed(string domain)
    {
        Interlocked.Increment(ref _certRenewed);
        EnqueueCertEvent(new CertEvent { At = DateTime.UtcNow, Domain = domain, Kind = "Renewed" });
    }

    public static void RecordCertDownloaded(string domain)
    {
        Interlocked.Increment(ref _certDownloaded);
        EnqueueCertEvent(new CertEvent { At = DateTime.UtcNow, Domain = domain, Kind = "Downloaded" });
    }

    private static void EnqueueCertEvent(CertEvent e)
    {
        _certEvents.Enqueue(e);
        // Dequeues the oldest events until the count is back to MaxCertEvents, and the loop also
        // stops if the queue empties.
        while (_certEvents.Count > MaxCertEvents && _certEvents.TryDequeue(out _)) { }
    }

    /// <summary>
    /// RecentEvents sorts the queued events by time, newest first, and keeps 50 of them, which is
    /// half of what the queue may hold.
    /// </summary>
    public static CertStats GetCertStats() => new()
    {
        Attempts = Interlocked.Read(ref _certCreateAttempts),
        Success = Interlocked.Read(ref _certCreateSuccess),
        Failed = Interlocked.Read(ref _certCreateFailed),
        Renewed = Interlocked.Read(ref _certRenewed),
        Downloaded = Interlocked.Read(ref _certDownloaded),
        RecentEvents = _certEvents.OrderByDescending(e => e.At).Take(50).ToList(),
    };

    #endregion

    #region Log ring (decision and error trace)

    /// <summary>
    /// Only the exact, case-sensitive string "backplane" selects the backplane ring; any other
    /// category, including unknown ones, reads or writes the app ring.
    /// </summary>
    private static LogRingBuffer GetLogRing(string category)
        => category == LogCategoryBackplane ? _backplaneLogRing : _appLogRing;

    public static void PushLog(string level, string message, string? tunnelId = null, string? domain = null, string category = LogCategoryApp)
    {
        // The stored Category is normalized in the same way, so every entry carries one of the two
        // constants and sits in the ring that its Category names.
        var normalizedCategory = category == LogCategoryBackplane ? LogCategoryBackplane : LogCategoryApp;
        // Seq comes from the shared counter, so it is unique across both rings.
        var entry = new LogEntry
        {
            At = DateTime.UtcNow,
            Level = level,
            Message = message,
            Seq = Interlocked.Increment(ref _logSequence),
            TunnelId = tunnelId,
            Domain = domain,
            Category = normalizedCategory,
        };

        GetLogRing(normalizedCategory).Push(entry);
    }

    /// <summary>
    /// Returns entries newest first, and a null tunnelId applies no filter, so entries from every
    /// tunnel are returned.
    /// </summary>
    public static List<LogEntry> GetRecentLogs(int count = 100, string? tunnelId = null, string category = LogCategoryApp) =>
        GetLogRing(category).GetRecent(count, tunnelId);

    /// <summary>دریافت گام‌های جدید لگ بعد از شماره‌ی داده‌شده، برای استریم بلادرنگ.</summary>
    public static List<LogEntry> GetLogsSince(long afterSeq, int max = 50, string? tunnelId = null, string category = LogCategoryApp) =>
        GetLogRing(category).GetSince(afterSeq, max, tunnelId);

    /// <summary>شماره توالی فعلی برای استخراج اولیه استریم.</summary>
    public static long CurrentLogSequence => Interlocked.Read(ref _logSequence);
    #endregion
}

/// <summary>
/// A point-in-time copy of the SNI counters returned by GetSniStats; its properties are init-only,
/// so it does not change after it is built.
/// </summary>
public sealed class SniRouterStats
{
    public long Accepted { get; init; }
    public long DroppedL4 { get; init; }
    public long DroppedNoBackend { get; init; }
    public long ReadTimeouts { get; init; }
    public long RouteExact { get; init; }
    public long RouteWildcard { get; init; }
    public long RoutePrefix { get; init; }
    public long RouteReality { get; init; }
    public long RouteDefault { get; init; }
    public long RouteOriginFwd { get; init; }
}

/// <summary>
/// Holds the certificate counters plus up to 50 recent events, built by GetCertStats.
/// </summary>
public sealed class CertStats
{
    public long Attempts { get; init; }
    public long Success { get; init; }
    public long Failed { get; init; }
    public long Renewed { get; init; }
    public long Downloaded { get; init; }
    public List<CertEvent> RecentEvents { get; init; } = new();
}

public sealed class CertEvent
{
    public DateTime At { get; init; }
    public string Domain { get; init; } = string.Empty;
    /// <summary>
    /// The Record methods set Kind to one of Attempt, Success, Failed, Renewed or Downloaded, and
    /// they fill Detail only for Failed, using the given reason.
    /// </summary>
    public string Kind { get; init; } = string.Empty;
    public string? Detail { get; init; }
}

/// <summary>
/// یک گام از trace تصمیم‌گیری سرور — مربوط به یک tunnelId و رویدادی که رخ داده.
/// </summary>
public sealed class LogEntry
{
    /// <summary>
    /// Taken as UTC when the entry is created in PushLog.
    /// </summary>
    public DateTime At { get; init; }
    public string Level { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
    /// <summary>شماره ترتیبی یکتا و صعودی — برای استریم بلادرنگ</summary>
    public long Seq { get; init; }
    /// <summary>
    /// It is null when a message is not tied to a tunnel, and such entries appear only in
    /// unfiltered reads.
    /// </summary>
    public string? TunnelId { get; init; }
    public string? Domain { get; init; }
    /// <summary>دسته لاگ: app برای رویدادهای برنامه و backplane برای رویدادهای پشتیبان‌گیری.</summary>
    public string Category { get; init; } = ProxyMonitor.LogCategoryApp;
}
