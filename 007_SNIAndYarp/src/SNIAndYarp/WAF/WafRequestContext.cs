/*
 * Builds a per-request snapshot of the HTTP request for WAF rules: the path and query are decoded
 * once and twice, headers and cookies are copied into case-insensitive dictionaries, and a country
 * code is looked up from the remote IP. The body is not read up front; GetRequestBodyAsync reads
 * it on demand through the stored HttpContext and caches it on the instance. WafRuleMatch and
 * WafResult carry individual rule hits and the final verdict. WafStateBudget limits how many keys
 * a subsystem tracks by sampling a count callback at most once per second and queuing a sweep on
 * the thread pool when the limit is reached.
 */
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Http;
using SNIAndYarp.WAF.Config;

namespace SNIAndYarp.WAF;

/// <summary>
/// WAF kurallarının değerlendirdiği, istek başına bir kez toplanan istek bilgileri.
/// </summary>
public sealed class WafRequestContext
{
    public required HttpContext HttpContext { get; init; }
    public required WafConfig Config { get; init; }
    public string RemoteIp { get; init; } = string.Empty;
    public string Host { get; init; } = string.Empty;
    public string Method { get; init; } = string.Empty;
    public string Path { get; init; } = string.Empty;
    public string RawUrl { get; init; } = string.Empty;
    public string QueryString { get; init; } = string.Empty;
    public string UserAgent { get; init; } = string.Empty;
    public string ContentType { get; init; } = string.Empty;
    public long ContentLength { get; init; }
    public string Referer { get; init; } = string.Empty;
    public string Origin { get; init; } = string.Empty;
    public string CountryCode { get; init; } = string.Empty;
    public string DecodedPath { get; init; } = string.Empty;
    public string DecodedQueryString { get; init; } = string.Empty;
    public string DoubleDecodedPath { get; init; } = string.Empty;
    public string DoubleDecodedQueryString { get; init; } = string.Empty;
    public Dictionary<string, string> Headers { get; init; } =
        new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> Cookies { get; init; } =
        new(StringComparer.OrdinalIgnoreCase);
    public string? RequestBody { get; set; }
    public bool BodyRead { get; set; }
    public bool HasChallengeToken { get; init; }
    public bool HasCaptchaToken { get; init; }

    public static WafRequestContext Create(
        HttpContext httpContext,
        WafConfig config,
        bool hasChallengeToken = false,
        bool hasCaptchaToken = false)
    {
        var req = httpContext.Request;
        var path = req.Path.Value ?? string.Empty;
        var queryString = req.QueryString.Value ?? string.Empty;
        // QueryString.Value keeps its leading '?', so "/a" and "?x=1" join to "/a?x=1".
        var rawUrl = queryString.Length > 0 ? path + queryString : path;

        // Pre-decode URL for encoding-bypass-resistant pattern matching
        var decodedPath        = Uri.UnescapeDataString(path);
        // '+' becomes %20 before unescaping so form-style spaces decode as spaces, e.g.
        // "?q=a+b%2B" gives "?q=a b+"; the path gets no such replacement.
        var decodedQueryString = string.IsNullOrEmpty(queryString) ? string.Empty : Uri.UnescapeDataString(queryString.Replace("+", "%20"));
        // A second unescape catches double encoding, e.g. "%252e" becomes "%2e" after one pass and
        // "." after two.
        var doubleDecodedPath        = Uri.UnescapeDataString(decodedPath);
        var doubleDecodedQueryString = string.IsNullOrEmpty(decodedQueryString) ? string.Empty : Uri.UnescapeDataString(decodedQueryString);

        // Header'ları önceden topla
        var headers = new Dictionary<string, string>(req.Headers.Count, StringComparer.OrdinalIgnoreCase);
        // Multi-valued headers collapse into one string through StringValues.ToString, which joins
        // the values with commas.
        foreach (var kv in req.Headers)
            headers[kv.Key] = kv.Value.ToString();

        // Cookie'leri önceden topla
        var cookies = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var kv in req.Cookies)
            cookies[kv.Key] = kv.Value ?? string.Empty;

        var remoteIp = httpContext.Connection.RemoteIpAddress?.ToString()
            .Replace("::ffff:", "") ?? string.Empty;

        // GeoIP: istek başına bir kez paylaşılan IpGeoHelper sorgusu; hata olursa ülke boş kalır.
        string countryCode = string.Empty;
        if (!string.IsNullOrEmpty(remoteIp) && SNIAndYarp.Helpers.IpGeoHelper.IsAvailable)
        {
            try { countryCode = SNIAndYarp.Helpers.IpGeoHelper.GetCountryCode(remoteIp) ?? string.Empty; }
            catch { }
        }

        return new WafRequestContext
        {
            HttpContext     = httpContext,
            Config          = config,
            RemoteIp        = remoteIp,
            Host            = req.Host.Host,
            Method          = req.Method,
            Path            = path,
            RawUrl          = rawUrl,
            QueryString     = queryString,
            UserAgent       = req.Headers.UserAgent.ToString(),
            ContentType     = req.ContentType ?? string.Empty,
            ContentLength   = req.ContentLength ?? 0,
            Referer         = req.Headers.Referer.ToString(),
            Origin          = req.Headers.Origin.ToString(),
            DecodedPath          = decodedPath,
            DecodedQueryString   = decodedQueryString,
            DoubleDecodedPath    = doubleDecodedPath,
            DoubleDecodedQueryString = doubleDecodedQueryString,
            Headers         = headers,
            Cookies         = cookies,
            HasChallengeToken = hasChallengeToken,
            HasCaptchaToken = hasCaptchaToken,
            CountryCode     = countryCode,
        };
    }

    /// <summary>
    /// Request body'yi lazy olarak okur. POST/PUT/PATCH iceriginda SQLi/XSS/RCE taramasi icin gerekli.
    /// Ilk cagrida okunur, sonraki cagrilar cached degeri dondurur.
    /// Stream buffering devre disi ise tekrar okumayi desteklemek icin EnableBuffering kullanir.
    /// </summary>
    public async Task<string> GetRequestBodyAsync(int maxSize = 65536)
    {
        // After the first call the cached text is returned, so a different maxSize on later calls
        // has no effect.
        if (BodyRead)
            return RequestBody ?? string.Empty;

        try
        {
            var req = HttpContext.Request;

            // Buffering swaps in a seekable body so it can be rewound here and read again further
            // down the pipeline.
            if (!req.Body.CanSeek)
                req.EnableBuffering();

            req.Body.Seek(0, System.IO.SeekOrigin.Begin);

            using var reader = new System.IO.StreamReader(req.Body,
                encoding: null, detectEncodingFromByteOrderMarks: true,
                bufferSize: -1, leaveOpen: true);
            const int chunkSize = 65536;
            // At most one chunk is read: maxSize 200000 still reads only 65536 chars, and maxSize
            // 0 gives an empty body.
            var readSize = Math.Min(maxSize, chunkSize);
            // The pool may hand back a larger array, so only the first readSize slots are filled
            // and copied.
            var buffer = System.Buffers.ArrayPool<char>.Shared.Rent(readSize);
            try
            {
                var charsRead = await reader.ReadBlockAsync(buffer, 0, readSize);
                RequestBody = new string(buffer, 0, charsRead);
            }
            finally
            {
                System.Buffers.ArrayPool<char>.Shared.Return(buffer);
            }

            // Rewinds again so whatever consumes the request next sees the body from its start.
            req.Body.Seek(0, System.IO.SeekOrigin.Begin);
        }
        catch
        {
            // Any failure caches an empty body, and because BodyRead is still set below, the read
            // is not retried.
            RequestBody = string.Empty;
        }

        BodyRead = true;
        return RequestBody ?? string.Empty;
    }
}

/// <summary>
/// Describes a single rule hit: which rule fired, its category and score, and which field and value
/// it matched.
/// </summary>
public sealed class WafRuleMatch
{
    public string RuleId { get; init; } = string.Empty;
    public string RuleName { get; init; } = string.Empty;
    public string Category { get; init; } = string.Empty;
    public int Score { get; init; }
    public string Description { get; init; } = string.Empty;
    public string MatchedValue { get; init; } = string.Empty;
    public string MatchedField { get; init; } = string.Empty;
}

/// <summary>
/// Mutable verdict for one request; StatusCode defaults to 403 and Matches starts empty.
/// </summary>
public sealed class WafResult
    {
    public WafAction Action { get; set; }
    public List<WafRuleMatch> Matches { get; set; } = new();
    public int TotalScore { get; set; }
    public string BlockReason { get; set; } = string.Empty;
    public string BlockPageHtml { get; set; } = string.Empty;
    public int StatusCode { get; set; } = 403;
    public TimeSpan ProcessingTime { get; set; }

    /// <summary>
    /// Drop counts as blocked just like Block; Challenge is reported separately through
    /// IsChallenged.
    /// </summary>
    public bool IsBlocked   => Action == WafAction.Block || Action == WafAction.Drop;
    public bool IsChallenged => Action == WafAction.Challenge;

    public static WafResult Allowed() => new() { Action = WafAction.Allow };
    }

/// <summary>
/// Bellek/CPU koruma şapkası: bir alt sistemin izlediği anahtar sayısı sınırlanır.
/// Anahtar sayısı saniyede en fazla bir kez kontrol edilir; dolduysa süpürme tetiklenir,
/// çağrı yapan istek yalnız bu yeni anahtar için izlenmeden devam eder. Sıcak yol temiz.
/// </summary>
internal sealed class WafStateBudget
{
    private const long CheckIntervalMs = 1000;
    private readonly string _name;
    private readonly int _maxEntries;
    private readonly Func<int> _count;
    private readonly Action _sweep;
    private readonly long _sweepIntervalMs;
    /// <summary>
    /// Deadlines in Environment.TickCount64 milliseconds; they start at zero, so the first CanAdd
    /// call checks the count right away.
    /// </summary>
    private long _nextCheck, _nextSweep, _nextWarning;
    /// <summary>
    /// Volatile because request threads read it while the thread-pool sweep writes it.
    /// </summary>
    private volatile bool _full;

    public WafStateBudget(string name, int maxEntries, Func<int> count, Action sweep, long sweepIntervalMs = 30_000)
    {
        _name = name;
        _maxEntries = maxEntries;
        _count = count;
        _sweep = sweep;
        _sweepIntervalMs = sweepIntervalMs;
    }

    public int MaxEntries => _maxEntries;

    /// <summary>
    /// Removes entries in enumeration order rather than by age until Count reaches target, e.g. 120
    /// entries with target 100 loses the first 20 it can remove.
    /// </summary>
    public static void TrimTo<TKey, TValue>(ConcurrentDictionary<TKey, TValue> dict, int target)
    {
        var toTrim = dict.Count - target;
        if (toTrim <= 0) return;
        foreach (var kv in dict)
        {
            if (toTrim <= 0) return;
            // Entries that another thread removed first are skipped without reducing toTrim.
            if (dict.TryRemove(kv.Key, out _))
                toTrim--;
        }
    }

    /// <summary>true: yeni anahtar izlemeye hazır. false: sınır dolu (süpürme sürerken bile).</summary>
    public bool CanAdd()
    {
        // Between checks the cached _full flag is returned without calling the count delegate, so
        // the callback cost is paid at most about once per second.
        var now = Environment.TickCount64;
        if (now >= Volatile.Read(in _nextCheck))
        {
            Volatile.Write(ref _nextCheck, now + CheckIntervalMs);
            _full = _count() >= _maxEntries;
            if (_full) RequestSweep(now);
        }
        return !_full;
    }

    private void RequestSweep(long now)
    {
        var nextSweep = Volatile.Read(in _nextSweep);
        // Only the thread whose compare-exchange advances _nextSweep goes on, so with the default
        // 30000 ms, repeated fullness queues at most one sweep every 30 seconds.
        if (now < nextSweep || Interlocked.CompareExchange(ref _nextSweep, now + _sweepIntervalMs, nextSweep) != nextSweep)
            return;

        // Gözlemlenebilirlik: ilk aşımda (ve sonra 5 dk'da bir) uyar — sessiz körlük kalıcı değil.
        if (now >= Volatile.Read(in _nextWarning))
        {
            Volatile.Write(ref _nextWarning, now + 300_000);
            SNIAndYarp.Helpers.AppLogger.LogWarning(
                $"[WAF] {_name} izleme sınırına ulaştı ({_maxEntries}); yeni anahtarlar geçici olarak izlenmiyor.");
        }

        // The sweep runs off the request thread; the static lambda receives this as state, and
        // preferLocal false sends it to the global queue.
        ThreadPool.UnsafeQueueUserWorkItem(static state =>
        {
            try
            {
                state._sweep();
                // Recomputing fullness right after the sweep lets new keys be admitted again
                // without waiting for the next once-per-second check; if the sweep throws, _full
                // keeps its previous value.
                state._full = state._count() >= state._maxEntries;
            }
            catch (Exception ex) { SNIAndYarp.Helpers.AppLogger.LogError(ex, "[WAF] " + state._name + " temizlik hatası"); }
        }, this, preferLocal: false);
    }
}
