using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;

namespace FileServerLib.Services;

/// <summary>
/// Process observability in the Prometheus text exposition format.
///
/// HTTP request counters and the duration histogram are fed per request through
/// <see cref="RequestStarted"/> and <see cref="Observe(HttpListenerContext, long)"/>.
/// Point-in-time gauges (sessions, disk space, backup status) are read lazily at
/// scrape time through delegates rather than polled on a timer: a metric nobody is
/// looking at costs nothing, including the disks.
///
/// Counters are interlocked longs; the duration histogram is fixed-bucket
/// and lock-free. The label sets are deliberately closed:
///
///  * disk volume names are admin-chosen free text, so they are mapped onto
///    bounded indexes ("primary", "span1", "span2" …);
///  * event type names are accepted only up to 48 ASCII letter, digit, '-', '.'
///    or '_' characters, and distinct names are capped, so a noisy or hostile
///    emitter cannot grow the process's memory with them.
/// </summary>
public sealed class MetricsService
{
    /// <summary>Prometheus text exposition format, version 0.0.4.</summary>
    public const string ContentType = "text/plain; version=0.0.4; charset=utf-8";

    /// <summary>Latency buckets in seconds.</summary>
    private static readonly double[] Buckets = { 0.005, 0.01, 0.025, 0.05, 0.1, 0.25, 0.5, 1, 2.5, 5, 10, 30, 60 };

    /// <summary>
    /// Build version, resolved once. The assembly's InformationalVersion may carry a
    /// "+suffix"; only the part before it is used as the build_info label.
    /// </summary>
    private static readonly string BuildVersion = ResolveVersion();

    /// <summary>Hard cap on distinct auth/event type names — beyond it everything maps to "other".</summary>
    private const int MaxEventTypes = 64;

    /// <summary>
    /// One-shot: fires the first time a request comes in.
    /// </summary>
    public event Action? FirstRequest;

    private readonly MetricsSources _sources;
    /// <summary>
    /// This is captured when the service is constructed, so uptime runs from that moment.
    /// </summary>
    private readonly DateTime _startedUtc = DateTime.UtcNow;

    // Requests held open for their whole life — the dashboard's WebSocket, socket.io
    // long-polling, the notifications hub — are counted by status class but kept out
    // of the in-flight gauge and the duration histogram: an open-ended connection
    // would otherwise sit permanently "in flight" and pin the histogram at its top bucket.
    private long _inFlight;
    private long _durationSumMicros;
    private long _durationCount;
    private readonly long[] _classCounts = new long[6]; // class 0 = uncommitted response; [1..5] = real classes
    private readonly long[] _bucketCounts = new long[Buckets.Length + 1]; // + the +Inf bucket
    private long _bytesSent;
    private long _bytesReceived;
    private readonly ConcurrentDictionary<string, long> _authEvents = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, long> _otherEvents = new(StringComparer.Ordinal);

    // Latches 0 → 1 on the first request.
    private int _everRequested;


    public MetricsService(MetricsSources sources)
    {
        _sources = sources;
    }

    /// <summary>Time between process start and now.</summary>
    public TimeSpan Uptime => DateTime.UtcNow - _startedUtc;

    public void OnEvent(ServerEvent evt)
    {
        var type = evt.Type;

        // The bound has to hold before we build a key from the type —
        // otherwise a mis-typed (or hostile) emitter can force arbitrary allocation.
        if (string.IsNullOrEmpty(type) || type.Length > 48)
        {
            // Rejected names are dropped without being counted anywhere, not even under "other".
            return;
        }

        // …and only identifier characters, so newlines can never find their
        // way into a label value.
        foreach (var ch in type)
        {
            // Only ASCII letters and digits pass; non-ASCII letters are rejected here.
            if (!char.IsAsciiLetterOrDigit(ch) && ch != '-' && ch != '.' && ch != '_')
            {
                return;
            }
        }

        // Validation has already limited the name to ASCII, so lower-casing keeps its length.
        // "Auth.Lockout" and "auth.lockout" share one key.
        var lower = type.ToLowerInvariant();
        if (lower.StartsWith("auth.", StringComparison.Ordinal))
        {
            // The five-character "auth." prefix is stripped, so "auth.lockout" is counted as
            // "lockout". "ops." events fall through both branches and are not counted.
            Bump(_authEvents, lower[5..]);
        }
        else if (!lower.StartsWith("ops.", StringComparison.Ordinal))
        {
            Bump(_otherEvents, lower);
        }
    }

    private static void Bump(ConcurrentDictionary<string, long> map, string key)
    {
        // The cap applies only to names not yet seen. Names already present keep their own series
        // after the limit is reached, while every new name shares "other".
        if (!map.ContainsKey(key))
        {
            if (map.Count >= MaxEventTypes)
            {
                key = "other";
            }
        }

        // AddOrUpdate retries its update under contention, so concurrent bumps of one key are not
        // lost.
        map.AddOrUpdate(key, 1L, static (_, v) => v + 1L);
    }

    /// <summary>
    /// Stamps the caller's IP before the request is dispatched and starts the request's
    /// timer. Returns -1 for long-lived connections, which are kept out of the timing.
    /// </summary>
    public long RequestStarted(HttpListenerRequest request)
    {
        // Exchange returns the old value, so exactly one caller ever sees 0 and raises
        // FirstRequest, however many requests race in. A throwing handler is swallowed so it
        // cannot fail the request that triggered it.
        if (System.Threading.Interlocked.Exchange(ref _everRequested, 1) == 0)
        {
            try { FirstRequest?.Invoke(); } catch { }
        }

        try { OpsRequestContext.ClientIp.Value = FileServerLib.Http.ClientIp.Get(request); }
        catch { OpsRequestContext.ClientIp.Value = null; }

        // Long-lived paths return before the in-flight increment. Observe skips the matching
        // decrement only because the token is negative, so these two checks must stay paired.
        if (IsLongLived(request.Url?.AbsolutePath))
        {
            return -1L;
        }

        // Stopwatch rather than DateTime: monotonic, no timezone or clock-step traps.
        Interlocked.Increment(ref _inFlight);
        // Observe treats any negative token as long-lived, so the returned timestamp doubles as
        // the marker that this request was timed.
        return Stopwatch.GetTimestamp();
    }

    /// <summary>Called once per request, after the response has been committed.</summary>
    public void Observe(HttpListenerContext context, long startToken)
    {
        try
        {
            int status;
            long sent, received;
            // Each read is guarded on its own, so one failing property does not discard the
            // others. An unknown length of -1 is clamped to 0.
            try { status = context.Response.StatusCode; } catch { status = 0; }
            try { sent = Math.Max(0L, context.Response.ContentLength64); } catch { sent = 0L; }
            try { received = Math.Max(0L, context.Request.ContentLength64); } catch { received = 0L; }

            // A status that cannot be read yields 0 — bucketed separately rather
            // than guessed to be 200.
            int klass = status / 100;
            // Integer division maps 404 to 4 and an unreadable 0 to 0. Anything outside 1..5, such
            // as 999 giving 9, goes to slot 0, so the index never leaves the six-slot array.
            Interlocked.Increment(ref _classCounts[klass is >= 1 and <= 5 ? klass : 0]);

            if (sent > 0)
            {
                Interlocked.Add(ref _bytesSent, sent);
            }

            if (received > 0)
            {
                Interlocked.Add(ref _bytesReceived, received);
            }

            // This test comes after the status and byte counters, so long-lived requests still
            // show up in requests_total and the byte totals.
            if (startToken < 0)
            {
                // Long-lived request — counted above, but kept out of the duration
                // histogram and the in-flight gauge.
                return;
            }

            Interlocked.Decrement(ref _inFlight);
            Observe(status, startToken);
        }
        catch
        {
            // Metrics must never take a request down with them.
        }
    }

    internal void Observe(int statusCode, long startToken)
    {
        // Elapsed ticks divided by ticks per second; for example, 250_000 ticks at 10_000_000 Hz
        // is 0.025 s.
        var seconds = (Stopwatch.GetTimestamp() - startToken) / (double)Stopwatch.Frequency;
        if (seconds < 0)
        {
            seconds = 0;
        }

        // The default is the +Inf slot, which is where anything over 60 s ends up. Bounds are
        // inclusive, so exactly 0.025 s counts in the 0.025 bucket.
        var idx = Buckets.Length;
        for (var i = 0; i < Buckets.Length; i++)
        {
            if (seconds <= Buckets[i])
            {
                idx = i;
                break;
            }
        }

        Interlocked.Increment(ref _bucketCounts[idx]);
        Interlocked.Increment(ref _durationCount);
        // The sum is kept in whole microseconds so it fits an Interlocked long. Sub-microsecond
        // fractions are dropped, so 0.0123456 s adds 12345.
        Interlocked.Add(ref _durationSumMicros, (long)(seconds * 1_000_000));
    }

    private static bool IsLongLived(string? path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return false;
        }

        return path.Equals("/ws/updates", StringComparison.OrdinalIgnoreCase)
            || path.StartsWith("/socket.io", StringComparison.OrdinalIgnoreCase)
            || path.StartsWith("/notifications/hub", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Version of the running binary — the assembly's InformationalVersion without any
    /// "+suffix", or the three-part assembly version when that attribute is missing.
    /// </summary>
    public static string Version => BuildVersion;

    private static string ResolveVersion()
    {
        try
        {
            var assembly = typeof(MetricsService).Assembly;
            var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            if (!string.IsNullOrWhiteSpace(informational))
            {
                var plus = informational.IndexOf('+');
                // Requiring plus > 0 keeps a string that starts with '+' whole; "1.2.3+abc"
                // becomes "1.2.3".
                return plus > 0 ? informational[..plus] : informational;
            }

            // ToString(3) gives major.minor.build.
            return assembly.GetName().Version?.ToString(3) ?? "unknown";
        }
        catch
        {
            return "unknown";
        }
    }

    public string Render()
    {
        var sb = new StringBuilder(4096);
        var inv = CultureInfo.InvariantCulture;

        void Help(string name, string type, string help)
        {
            // '\n' is appended explicitly rather than AppendLine, which would emit CRLF on
            // Windows; the exposition format uses LF.
            sb.Append("# HELP ").Append(name).Append(' ').Append(help).Append('\n');
            sb.Append("# TYPE ").Append(name).Append(' ').Append(type).Append('\n');
        }

        void Sample(string name, string? labels, double value)
        {
            sb.Append(name);
            if (!string.IsNullOrEmpty(labels))
            {
                sb.Append('{').Append(labels).Append('}');
            }

            // "R" with the invariant culture gives a round-trippable number with '.' as the
            // decimal separator whatever the host locale.
            sb.Append(' ').Append(value.ToString("R", inv)).Append('\n');
        }

        Help("fileserver_build_info", "gauge", "Build information (always 1).");
        Sample("fileserver_build_info", $"version=\"{Esc(BuildVersion)}\",runtime=\"{Esc(Environment.Version.ToString())}\"", 1);

        Help("fileserver_uptime_seconds", "gauge", "Seconds since the server module started.");
        Sample("fileserver_uptime_seconds", null, Math.Floor(Uptime.TotalSeconds));

        Help("fileserver_http_requests_total", "counter", "HTTP requests handled, by status class.");
        // 2xx–5xx are written even at zero, so those series exist from the first scrape.
        for (var klass = 2; klass <= 5; klass++)
        {
            Sample("fileserver_http_requests_total", $"class=\"{klass}xx\"", Interlocked.Read(ref _classCounts[klass]));
        }

        // 1xx and unreadable statuses are emitted only when they have occurred.
        var informational = Interlocked.Read(ref _classCounts[1]);
        var uncommitted = Interlocked.Read(ref _classCounts[0]);
        if (informational > 0)
        {
            Sample("fileserver_http_requests_total", "class=\"1xx\"", informational);
        }

        if (uncommitted > 0)
        {
            Sample("fileserver_http_requests_total", "class=\"other\"", uncommitted);
        }

        Help("fileserver_http_requests_in_flight", "gauge", "Requests currently being handled (long-lived WebSocket/socket.io connections excluded).");
        // Clamped so the gauge never shows a negative value.
        Sample("fileserver_http_requests_in_flight", null, Math.Max(0, Interlocked.Read(ref _inFlight)));

        Help("fileserver_http_request_duration_seconds", "histogram", "Request handling time (long-lived connections excluded).");
        // Bucket lines are cumulative: each le value counts every request at or below that bound,
        // and +Inf equals the running total.
        double cumulative = 0;
        for (var i = 0; i < Buckets.Length; i++)
        {
            cumulative += Interlocked.Read(ref _bucketCounts[i]);
            Sample("fileserver_http_request_duration_seconds_bucket", "le=\"" + Buckets[i].ToString("R", inv) + "\"", cumulative);
        }

        cumulative += Interlocked.Read(ref _bucketCounts[Buckets.Length]);
        Sample("fileserver_http_request_duration_seconds_bucket", "le=\"+Inf\"", cumulative);
        // Converts the microsecond sum back to seconds.
        Sample("fileserver_http_request_duration_seconds_sum", null, Interlocked.Read(ref _durationSumMicros) / 1_000_000.0);
        Sample("fileserver_http_request_duration_seconds_count", null, Interlocked.Read(ref _durationCount));

        Help("fileserver_bytes_sent_total", "counter", "Response body bytes declared via Content-Length (chunked responses are not counted).");
        Sample("fileserver_bytes_sent_total", null, Interlocked.Read(ref _bytesSent));
        Help("fileserver_bytes_received_total", "counter", "Request body bytes declared via Content-Length (chunked uploads are not counted).");
        Sample("fileserver_bytes_received_total", null, Interlocked.Read(ref _bytesReceived));

        Help("fileserver_auth_events_total", "counter", "Authentication events by type (login_succeeded, login_failed, lockout ...).");
        // Ordinal ordering keeps series in the same order on every scrape.
        foreach (var kv in _authEvents.OrderBy(k => k.Key, StringComparer.Ordinal))
        {
            Sample("fileserver_auth_events_total", "type=\"" + Esc(kv.Key) + "\"", kv.Value);
        }

        Help("fileserver_events_total", "counter", "Other server events by type (file.*, backup.*, system.*, ...).");
        foreach (var kv in _otherEvents.OrderBy(k => k.Key, StringComparer.Ordinal))
        {
            Sample("fileserver_events_total", "type=\"" + Esc(kv.Key) + "\"", kv.Value);
        }

        int sessions;
        // Each source read is guarded, so a failure reports 0 or nothing instead of aborting the
        // whole scrape.
        try { sessions = _sources.ActiveSessions(); } catch { sessions = 0; }

        Help("fileserver_sessions_active", "gauge", "Signed-in sessions that have not expired.");
        Sample("fileserver_sessions_active", null, sessions);

        IReadOnlyList<SpanDiskInfo> disks;
        try { disks = _sources.Disks(); } catch { disks = Array.Empty<SpanDiskInfo>(); }

        Help("fileserver_disk_free_bytes", "gauge", "Free bytes on each storage root (primary, span1, span2 ...).");
        for (var i = 0; i < disks.Count; i++)
        {
            // Labels come from DiskLabel, never from the admin-chosen name, so they carry only
            // bounded, quote-free text.
            Sample("fileserver_disk_free_bytes", "root=\"" + DiskLabel(disks[i], i) + "\"", disks[i].FreeBytes);
        }

        Help("fileserver_disk_total_bytes", "gauge", "Total bytes of each storage root.");
        for (var i = 0; i < disks.Count; i++)
        {
            Sample("fileserver_disk_total_bytes", "root=\"" + DiskLabel(disks[i], i) + "\"", disks[i].TotalBytes);
        }

        DateTime? lastBackup;
        int? lastOk;
        try { (lastBackup, lastOk) = _sources.Backup(); } catch { lastBackup = null; lastOk = null; }

        Help("fileserver_backup_last_success_timestamp_seconds", "gauge", "Unix time of the last successful backup (0 = never).");
        // SpecifyKind marks the value as UTC without shifting it. A missing backup time is written
        // as 0.
        Sample("fileserver_backup_last_success_timestamp_seconds", null,
            lastBackup.HasValue ? new DateTimeOffset(DateTime.SpecifyKind(lastBackup.Value, DateTimeKind.Utc)).ToUnixTimeSeconds() : 0);

        // This is emitted only when a result is known, so "no backup yet" stays distinct from 0,
        // which means failed.
        if (lastOk.HasValue)
        {
            Help("fileserver_backup_last_status", "gauge", "Result of the most recent backup job: 1 = succeeded, 0 = failed.");
            Sample("fileserver_backup_last_status", null, lastOk.Value);
        }

        Help("fileserver_memory_working_set_bytes", "gauge", "Working set of the server process.");
        Sample("fileserver_memory_working_set_bytes", null, Environment.WorkingSet);

        var audit = _sources.Audit();
        if (audit != null)
        {
            Help("fileserver_audit_events_written_total", "counter", "Audit lines written to disk.");
            Sample("fileserver_audit_events_written_total", null, audit.WrittenCount);
            Help("fileserver_audit_events_dropped_total", "counter", "Audit events dropped (queue full or disk failing).");
            Sample("fileserver_audit_events_dropped_total", null, audit.DroppedCount);
            Help("fileserver_audit_queue_length", "gauge", "Audit events waiting to be written.");
            Sample("fileserver_audit_queue_length", null, audit.QueueLength);
        }

        var notifications = _sources.Notifications();
        if (notifications != null)
        {
            var (sent, failed, dropped) = notifications.Totals;
            Help("fileserver_notifications_total", "counter", "Notification deliveries by result.");
            Sample("fileserver_notifications_total", "result=\"sent\"", sent);
            Sample("fileserver_notifications_total", "result=\"failed\"", failed);
            Sample("fileserver_notifications_total", "result=\"dropped\"", dropped);
        }

        return sb.ToString();
    }

    /// <summary>Stable, bounded label for a storage root: the primary stays "primary",
    /// span volumes become span1, span2, … by their position — the admin-given name
    /// never reaches a label value.</summary>
    public static string DiskLabel(SpanDiskInfo disk, int index) =>
        disk.IsPrimary || index == 0
            ? "primary"
            : "span" + index.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Backslashes are escaped first, so the backslashes added for quotes and newlines are not
    /// doubled again.
    /// </summary>
    private static string Esc(string value) =>
        value.Replace("\\", "\\\\", StringComparison.Ordinal)
             .Replace("\"", "\\\"", StringComparison.Ordinal)
             .Replace("\n", "\\n", StringComparison.Ordinal);
}
