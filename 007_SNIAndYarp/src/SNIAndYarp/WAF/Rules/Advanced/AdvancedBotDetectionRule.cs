/*
 * Scores one request for signs of an automated client. It compares header combinations with the
 * User-Agent, checks the HTTP protocol version, analyses per-IP request timing, inspects the TLS
 * fingerprint stored in the request items and asks the tracker about challenge-cookie compliance.
 * EvaluateAsync runs these checks one after another, and each finding appends a scored match built
 * by Match. Timing state lives in the static _profiles map keyed by remote IP, so it is shared by
 * every request from that address; each profile is locked while it is read or written. Cleanup has
 * to be called from outside to drop idle profiles.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Text.RegularExpressions;

namespace SNIAndYarp.WAF.Rules.Advanced;

/// <summary>
/// Gelişmiş bot tespit kuralı (ADV-009).
///
/// Tespit yöntemleri:
/// 1. JA3 + UA tutarsızlık analizi — Scripting araç JA3 + browser UA gönderme tespiti
/// 2. Sec-Fetch-* headers — Gerçek browser'lar Sec-Fetch-Dest/Mode/Site gönderir
/// 3. Modern Chrome/Firefox UA ama Sec-Fetch yok — UA sahteciliği (browser değil!)
/// 4. HTTP/1.1 vs HTTP/2 tutarsızlık — Chrome/Firefox HTTP/2 kullanır
/// 5. Request timing analizi — Robotik zamanlama desenleri
/// 6. Accept-Language ve encoding — UA ile tutarsızlıklar
/// 7. Cookie gönderme davranışı — challenge cookie'leri yok sayıyor mu?
/// </summary>
public sealed class AdvancedBotDetectionRule : RuleBase
{
    public override string RuleId => "ADV-009";
    public override string RuleName => "Advanced Bot Detection";
    public override string Category => "Advanced";
    public override int Priority => 3;

    /// <summary>
    /// Static, so profiles outlive a single request and are shared by every instance of the rule.
    /// It gains one entry per distinct remote IP and only shrinks when Cleanup runs.
    /// </summary>
    private static readonly ConcurrentDictionary<string, IpTimingProfile> _profiles = new();

    // Modern Chrome/Firefox sürümleri — UA'larında Sec-Fetch beklenmeli
    private static readonly Regex _modernChromeRegex = new(
        @"Chrome/([7-9]\d|[1-9]\d{2})", RegexOptions.IgnoreCase | RegexOptions.Compiled,
        TimeSpan.FromMilliseconds(100));
    /// <summary>
    /// The version group accepts 80–99 or any three-digit number starting 1–9, so "Firefox/79"
    /// fails and "Firefox/115" passes. The Chrome pattern above works the same way from 70. Every
    /// regex has a 100 ms timeout, which MatchSafe turns into "no match".
    /// </summary>
    private static readonly Regex _modernFirefoxRegex = new(
        @"Firefox/([8-9]\d|[1-9]\d{2})", RegexOptions.IgnoreCase | RegexOptions.Compiled,
        TimeSpan.FromMilliseconds(100));
    // Browser UA key'leri
    private static readonly Regex _anyBrowserRegex = new(
        @"(Firefox|Chrome|Safari|Edge|Opera|Trident|MSIE)", RegexOptions.IgnoreCase | RegexOptions.Compiled,
        TimeSpan.FromMilliseconds(100));

    // JA3 → UA uyumsuzluk haritası: JA3 hash → beklenen scripting araç UA key wordleri
    private static readonly (string Ja3, string ExpectedUaFragment, string ToolName, bool IsScriptingTool)[] _ja3UaMap =
    [
        ("a0e9f5d64349fb13191bc781f81f42e1", "curl", "curl", true),
        ("116f40bd2bf7e06820b1fa2d1fca1c31", "curl", "curl", true),
        ("771,4866-4867-4865-49195-49196-52393-49199-49200-52392-49171-49172-156-157-47-53,0-23-65281-10-11-35-16-5-13-18-51-45-43-27-21,29-23-24,0", "curl", "curl/libssl", true),
        ("e6f7a8c88e5de8b76f8a42f0ecf16f8a", "python", "python-requests", true),
        ("2a52a39a8a2b235f1e4e52af4dab2b2f", "python", "python-requests", true),
        ("eb1d94daa7e0344597e756a1fb6d7049", "python", "python-urllib", true),
        ("8481e19ce7538a8e6e39b1726a6f5405", "go-http-client", "Go HTTP", true),
        ("a0ae6c57fbf55b5abb04bdf3e64cdfe1", "go-http-client", "Go HTTP", true),
        ("4d7a28d6f2263ed61de88ca66eb011e3", "java", "Java HTTP", true),
        ("d7b8b8a1f9f96c2428cc2aab77b7e0f5", "java", "Java HTTP", true),
        ("b32309a26951912be7dba376398abc3b", "scrapy", "Scrapy", true),
        ("d5a08da0a775e5b8e2e04a04e9f6e0e7", "nikto", "Nikto Scanner", true),
        ("5c0b2b8eb45fc7e08f80174e6a7a6c96", "PhantomJS", "PhantomJS", false),
        ("a0e9f5d64349fb13191bc781f81f42e1", "Chrome", "Headless Chrome (old)", false),
    ];

    /// <summary>
    /// Runs synchronously and wraps the list with Task.FromResult. The checks are independent, so
    /// one request can collect several matches with different scores.
    /// </summary>
    public override Task<List<WafRuleMatch>> EvaluateAsync(WafRequestContext context)
    {
        var matches = new List<WafRuleMatch>();
        // A null UA becomes empty so the later Contains and regex calls never receive null. The
        // empty string fails every browser test.
        var ua = context.UserAgent ?? string.Empty;
        // The remote IP keys the timing profiles and is also passed to the JA3 and cookie
        // trackers.
        var ip = context.RemoteIp;

        // ── 1. Accept header analizi ──
        if (context.Headers.TryGetValue("Accept", out var accept))
        {
            var acceptTrimmed = accept.Trim();
            // Browser UA ama "*/*" Accept → scripting aracı sahte UA kullanıyor
            if (!string.IsNullOrEmpty(ua) && MatchSafe(_anyBrowserRegex, ua) && (acceptTrimmed == "*/*" || acceptTrimmed == "*"))
            {
                matches.Add(Match(3, "Browser UA ile Accept:*/* (UA sahteciliği — scripting aracı)", accept, "Accept"));
            }
        }
        else if (!string.IsNullOrEmpty(ua) && ua.Length > 10)
        {
            // Reached only when Accept is absent and the UA is longer than 10 characters, so
            // requests with no UA or a very short one skip this penalty.
            matches.Add(Match(2, "Accept header yok", "(missing)", "Accept"));
        }

        // ── 2. Modern Chrome/Firefox (v70+/v80+) UA — Sec-Fetch bekliyoruz ──
        var isModernChrome = MatchSafe(_modernChromeRegex, ua);
        var isModernFirefox = MatchSafe(_modernFirefoxRegex, ua);
        // Feeds the Sec-Fetch, Accept-Language and HTTP/1.x-over-HTTPS checks. The looser
        // isBrowser test below is used elsewhere.
        var isModernBrowser = isModernChrome || isModernFirefox;

        var hasSecFetchDest = context.Headers.ContainsKey("Sec-Fetch-Dest");
        var hasSecFetchMode = context.Headers.ContainsKey("Sec-Fetch-Mode");
        var hasSecFetchSite = context.Headers.ContainsKey("Sec-Fetch-Site");
        // Any one of the three Sec-Fetch headers is enough to treat them as present.
        var hasSecFetchAny = hasSecFetchDest || hasSecFetchMode || hasSecFetchSite;

        // KEY BULGUSU: Modern Chrome/Firefox UA'sı ama Sec-Fetch yok → UA sahteciliği kesin
        if (isModernBrowser && !hasSecFetchAny)
        {
            matches.Add(Match(4, "Modern Chrome/Firefox UA'sı ama Sec-Fetch-* headerları yok (UA sahteciliği tespit edildi)", TruncateMatch(ua, 100), "UserAgent"));
        }
        else if (hasSecFetchAny)
        {
            // Sec-Fetch var — browser'ların tutarlı kalıpları
            context.Headers.TryGetValue("Sec-Fetch-Dest", out var secDest);
            context.Headers.TryGetValue("Sec-Fetch-Mode", out var secMode);

            // Dest = document ama Mode beklenen değerlerden biri değil
            if (secDest == "document" && secMode != null && secMode != "navigate" && secMode != "same-origin" && secMode != "cors")
            {
                // Fires only when Dest is exactly "document" and Mode is present with a value
                // other than navigate, same-origin or cors. A missing Mode header does not trigger
                // it.
                matches.Add(Match(3, $"Tutarsız Sec-Fetch: Dest=document ama Mode={secMode} (headerlar sahte üretilmiş)", $"Dest={secDest} Mode={secMode}", "Sec-Fetch"));
            }
        }

        // ── 3. Client Hints (Sec-Ch-Ua) ──
        // Modern Chrome gerçek browser'lar Client Hints header'larını gönderir
        // Eğer UA "HeadlessChrome" değil ama Sec-Ch-Ua yoksa → UA forged veya eski bot
        if (isModernChrome && !ua.Contains("HeadlessChrome", StringComparison.Ordinal))
        {
            // Either client-hint header satisfies the check. The "HeadlessChrome" exclusion above
            // uses a case-sensitive comparison.
            var hasClientHints = context.Headers.ContainsKey("Sec-Ch-Ua") ||
                                 context.Headers.ContainsKey("Sec-Ch-Ua-Mobile");
            if (!hasClientHints)
            {
                matches.Add(Match(3, "Chrome UA'sı ama Client Hints (Sec-Ch-Ua) yok (headless veya eski bot)", TruncateMatch(ua, 80), "Sec-Ch-Ua"));
            }
        }

        // ── 4. HTTP protokol versiyonu (HTTP/1.1 vs HTTP/2) ──
        var protocol = context.HttpContext.Request.Protocol;

        // Modern browser'lar HTTP/1.0 kullanmaz
        if (protocol == "HTTP/1.0" && ua.Contains("Mozilla/", StringComparison.OrdinalIgnoreCase))
        {
            // The protocol is compared as the exact string "HTTP/1.0". Any UA containing
            // "Mozilla/", in any case, counts as a browser here.
            matches.Add(Match(4, "HTTP/1.0 protokolü ile browser UA (imkânsız kombinasyon — eski bot/araç)", protocol, "Protocol"));
        }

        // ── 5. Upgrade-Insecure-Requests tutarsızlık ──
        // Browser (Chrome/Firefox) GET isteklerinde bu header'ı gönderir
        var isBrowser = !string.IsNullOrEmpty(ua) &&
            (ua.Contains("Chrome/", StringComparison.OrdinalIgnoreCase) ||
             ua.Contains("Firefox/", StringComparison.OrdinalIgnoreCase) ||
             ua.Contains("Safari/", StringComparison.OrdinalIgnoreCase));

        // For a GET, a present Sec-Fetch-Dest decides by its value. Without it, a path with no dot
        // is treated as a page: "/account/settings" counts, "/app.js" does not. The method test is
        // case-sensitive.
        var isDocumentRequest = context.HttpContext.Request.Method == "GET" &&
            (context.Headers.TryGetValue("Sec-Fetch-Dest", out var dest) ? dest == "document" : !context.Path.Contains('.'));

        // isBrowser is broader than isModernBrowser: any version with a Chrome/, Firefox/ or
        // Safari/ substring qualifies.
        if (isBrowser && isDocumentRequest && !context.Headers.ContainsKey("Upgrade-Insecure-Requests"))
        {
            matches.Add(Match(2, "Browser UA ile GET isteğinde Upgrade-Insecure-Requests header'ı yok", "(missing)", "Upgrade-Insecure-Requests"));
        }

        // ── 6. Request Timing Analizi ──
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // The profile is created on the first request from an IP. The static lambda captures
        // nothing.
        var profile = _profiles.GetOrAdd(ip, static _ => new IpTimingProfile());

        // Queue is not thread-safe, and concurrent requests from one IP share the same profile, so
        // all access goes through this lock. Cleanup locks the same object.
        lock (profile)
        {
            profile.Timestamps.Enqueue(now);
            // Keeps only the newest 20 timestamps; the oldest sit at the head of the queue.
            while (profile.Timestamps.Count > MaxTimingWindow)
                profile.Timestamps.Dequeue();

            var count = profile.Timestamps.Count;
            if (count >= 2)
            {
                var arr = profile.Timestamps.ToArray();
                // Only the newest interval is checked. For example, timestamps 1000 and 1030 give
                // 30 ms, which is below 50 and adds a score-3 match. A negative interval from a
                // clock step is ignored.
                var lastInterval = arr[^1] - arr[^2];
                if (lastInterval < MinHumanIntervalMs && lastInterval >= 0)
                {
                    matches.Add(Match(3, $"İnsanüstü istek hızı: {lastInterval}ms (< {MinHumanIntervalMs}ms)", $"{lastInterval}ms", "RequestTiming"));
                }
            }

            // Six timestamps yield five intervals. The mean > 0 test below guards the division in
            // the CV formula.
            if (count >= MinSamplesForAnalysis)
            {
                var arr = profile.Timestamps.ToArray();
                var intervals = new double[arr.Length - 1];
                for (int i = 1; i < arr.Length; i++)
                    intervals[i - 1] = arr[i] - arr[i - 1];

                var mean = intervals.Average();
                if (mean > 0 && intervals.Length >= 4)
                {
                    // The coefficient of variation is the population standard deviation divided by
                    // the mean. Example: intervals 1000, 1000, 1000, 1000, 1010 give mean 1002 and
                    // squared deviations summing to 80; 80/5 = 16, sqrt = 4, and 4/1002 ≈ 0.004 is
                    // below 0.05, so the timing is flagged as robotic.
                    var cv = Math.Sqrt(intervals.Sum(t => Math.Pow(t - mean, 2)) / intervals.Length) / mean;
                    if (cv < BotTimingCvThreshold)
                    {
                        matches.Add(Match(4, $"Robotik istek zamanlaması: CV={cv:F4} (normal insan CV>0.3) — programatik döngü", $"Ort={mean:F0}ms CV={cv:F4}", "RequestTiming"));
                    }

                    // The queue never exceeds 20, so this holds only once the window is full.
                    if (count >= MaxTimingWindow)
                    {
                        var totalSpanMs = arr[^1] - arr[0];
                        // Flags 20 requests whose first and last timestamps are under 10,000 ms
                        // apart, an average faster than about two per second.
                        if (totalSpanMs < 10_000 && count >= 15)
                        {
                            matches.Add(Match(3, $"Yüksek istek yoğunluğu: {count} istek {totalSpanMs}ms içinde", $"{count} req/{totalSpanMs}ms", "RequestTiming"));
                        }
                    }
                }
            }
        }

        // ── 7. API endpoint + browser UA + POST davranışı ──
        var path = context.Path;
        // Substring tests match anywhere in the path and ignore case, so "/shop/v1/items" counts
        // as an API path.
        var isApiPath = path.Contains("/api/", StringComparison.OrdinalIgnoreCase) ||
                        path.Contains("/graphql", StringComparison.OrdinalIgnoreCase) ||
                        path.Contains("/v1/", StringComparison.OrdinalIgnoreCase) ||
                        path.Contains("/v2/", StringComparison.OrdinalIgnoreCase) ||
                        path.Contains("/rest/", StringComparison.OrdinalIgnoreCase);

        var hasCookie = context.Headers.ContainsKey("Cookie");

        if (isApiPath && !hasCookie && isBrowser)
        {
            matches.Add(Match(2, "Browser UA ile API yoluna cookie olmadan doğrudan erişim (bot/tarayıcı şüphesi)", path, "Path"));
        }

        // Derin yola Referer olmadan doğrudan erişim
        var slashCount = CountSlashes(path);
        // Three or more slashes counts as deep. "/a/b/c" qualifies, and so does "/a/b/" because
        // the trailing slash is counted. It carries the lowest score in the rule.
        var isDeepPath = slashCount >= 3;
        var hasReferer = context.Headers.ContainsKey("Referer");

        if (isDeepPath && !hasReferer && isBrowser && context.HttpContext.Request.Method == "GET")
        {
            matches.Add(Match(1, $"Derin yola ({slashCount} seviye) Referer olmadan doğrudan erişim", path, "Referer"));
        }

        // ── 8. Accept-Language tutarsızlık ──
        if (context.Headers.TryGetValue("Accept-Language", out var lang))
        {
            // Çok basit Accept-Language (örn: "en-US" sadece) gerçek browser'da nadir
            if (lang.Trim().Length <= 5 && !lang.Contains(';') && isModernBrowser)
            {
                // Trimmed values of 5 characters or fewer with no ';' weight are flagged: "en-US"
                // triggers, "en-US,en;q=0.9" does not. Only modern-browser UAs are checked.
                matches.Add(Match(2, $"Çok basit Accept-Language: '{lang}' (headless browser göstergesi)", lang, "Accept-Language"));
            }
        }

        // ── 9. JA3-UA Tutarsızlık Analizi ──
        // JA3 TLS parmak izi + User-Agent karşılaştırma
        if (context.HttpContext.Items.TryGetValue("WAF.Ja3Hash", out var ja3Obj) &&
            ja3Obj is string ja3Hash && !string.IsNullOrEmpty(ja3Hash))
        {
            // Bilinen kötü JA3
            if (TlsFingerprintHelper.IsKnownBadJa3(ja3Hash))
            {
                matches.Add(Match(7, "Bilinen kötü TLS parmak izi tespit edildi (scanner/bot araç)", ja3Hash, "JA3"));
            }

            // JA3 ile UA tutarsızlık tespiti
            var expectedUaHint = GetExpectedUaHint(ja3Hash);
            // A hint exists only for hashes listed in _ja3UaMap. An empty UA skips the comparison.
            if (expectedUaHint != null && !string.IsNullOrEmpty(ua))
            {
                var uaMatchesExpected = ua.Contains(expectedUaHint.ExpectedUaFragment, StringComparison.OrdinalIgnoreCase);
                var uaIsBrowser = MatchSafe(_anyBrowserRegex, ua);

                // Scripting araç JA3 parmak izi + browser UA → UA forging açık kanıt
                if (!uaMatchesExpected && uaIsBrowser && expectedUaHint.IsScriptingTool)
                {
                    // A scripting-tool fingerprint with a browser UA scores 8. A non-browser UA
                    // that lacks the expected fragment scores 5. A UA that contains the fragment
                    // adds nothing, and entries whose IsScriptingTool is false never add a match
                    // here.
                    matches.Add(Match(8, $"JA3 parmak izi ({expectedUaHint.ToolName}) Browser UA ile çelişiyor — UA sahteciliği", $"JA3={ja3Hash[..8]}... UA={TruncateMatch(ua, 60)}", "JA3+UA"));
                }
                else if (!uaMatchesExpected && !uaIsBrowser && expectedUaHint.IsScriptingTool)
                {
                    matches.Add(Match(5, $"JA3 parmak izi {expectedUaHint.ToolName} ile eşleşiyor", $"JA3={ja3Hash[..8]}...", "JA3"));
                }
            }

            // IP bazlı JA3 rotasyon kontrolü
            var multiAnalysis = TlsFingerprintHelper.AnalyzeConnection(ip, ja3Hash);
            // Only anomalies at Medium threat or above count, and the helper's own reason text
            // becomes the description.
            if (multiAnalysis.IsAnomaly && multiAnalysis.ThreatLevel >= Ja3ThreatLevel.Medium)
            {
                matches.Add(Match(3, multiAnalysis.Reason, ja3Hash[..Math.Min(8, ja3Hash.Length)] + "...", "JA3-Multi"));
            }
        }

        // ── 10. HTTP/2-Specific Header Analizi ──
        // Browser'lar (Chrome/Firefox) HTTPS'te HTTP/2 kullanır
        // Eğer 1.1 ve modern browser UA varsa → UA değiştirilmiş
        if (protocol == "HTTP/2")
        {
            // Each of these HTTP/2 checks adds its own match, so one request can score several
            // times here.
            if (context.Headers.ContainsKey("Connection"))
            {
                matches.Add(Match(4, "HTTP/2 bağlantısında Connection header var (RFC 7540 §8.1.2.2 ihlali — bot/sahte istemci)", context.Headers["Connection"], "Connection"));
            }
            if (context.Headers.ContainsKey("Keep-Alive"))
            {
                matches.Add(Match(3, "HTTP/2 bağlantısında Keep-Alive header var (HTTP/1.1 only header — bot sahte HTTP/2)", context.Headers["Keep-Alive"], "Keep-Alive"));
            }
            if (context.Headers.TryGetValue("TE", out var te2) && te2.Contains("chunked", StringComparison.OrdinalIgnoreCase))
            {
                matches.Add(Match(4, "HTTP/2'de TE: chunked header (RFC 7540 ihlali)", te2, "TE"));
            }
        }
        else if ((protocol == "HTTP/1.1" || protocol == "HTTP/1.0") && isModernBrowser)
        {
            // HTTPS bağlantısında modern browser UA ama HTTP/1.1 → gerçek browser HTTP/2 kullanır
            var isHttps = context.HttpContext.Request.IsHttps || 
                          (context.Headers.TryGetValue("X-Forwarded-Proto", out var fwdProto2) && fwdProto2 == "https");
            // HTTPS is taken from the connection itself or from an X-Forwarded-Proto value exactly
            // equal to "https", which is case-sensitive.
            if (isHttps)
            {
                matches.Add(Match(3, $"HTTPS bağlantısında modern browser UA ama {protocol} (gerçek Chrome/Firefox HTTP/2 kullanır)", protocol, "Protocol"));
            }
        }

        // ── 11. Cookie Compliance Tracking ──
        // WAF'ın gönderdiği challenge cookie takip edilerek ihlal sayılır
        var complianceScore = WafCookieTracker.CheckCookieCompliance(ip, context.HasChallengeToken);
        // The tracker's return value is used directly as the score, and 4 or more selects the
        // "repeatedly ignored" description.
        if (complianceScore > 0)
        {
            matches.Add(Match(complianceScore, complianceScore >= 4 
                ? "WAF challenge cookie defalarca yok sayıldı (kesin bot davranışı)" 
                : "WAF challenge cookie gönderildi ama sonraki istekte yok (bot şüphesi)", ip, "CookieCompliance"));
        }

        return Task.FromResult(matches);
    }

    /// <summary>JA3 hash için beklenen UA pattern'ini bulur.</summary>
    private static Ja3UaHint? GetExpectedUaHint(string ja3Hash)
    {
        // A linear scan where the first entry with a case-insensitively equal hash wins.
        foreach (var (ja3, uaFragment, tool, isScripting) in _ja3UaMap)
        {
            if (string.Equals(ja3, ja3Hash, StringComparison.OrdinalIgnoreCase))
                return new Ja3UaHint(uaFragment, tool, isScripting);
        }
        return null;
    }

    public static void Cleanup()
    {
        // 600,000 ms is ten minutes before now.
        var cutoff = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - 600_000;
        foreach (var kvp in _profiles)
        {
            var profile = kvp.Value;
            bool shouldRemove;
            lock (profile)
            {
                // A profile is dropped when its queue is empty or the oldest of its retained
                // timestamps is before the cutoff. Because up to 20 are kept, an IP whose
                // twentieth-newest request is over ten minutes old is removed even if it was
                // active recently, and its profile starts fresh on its next request.
                shouldRemove = kvp.Value.Timestamps.Count == 0 ||
                    (kvp.Value.Timestamps.TryPeek(out var oldest) && oldest < cutoff);
            }
            if (shouldRemove) _profiles.TryRemove(kvp.Key, out _);
        }
    }

    /// <summary>
    /// Fills the rule identity fields from the overrides so every match carries RuleId, RuleName
    /// and Category.
    /// </summary>
    private WafRuleMatch Match(int score, string description, string value, string field) => new()
    {
        RuleId = RuleId, RuleName = RuleName, Category = Category, Score = score, Description = description,
        MatchedValue = value, MatchedField = field,
    };

    private static int CountSlashes(string s) { int c = 0; foreach (char ch in s) if (ch == '/') c++; return c; }

    /// <summary>
    /// A timeout counts as no match, so a UA that makes a regex run too long is treated as a
    /// non-browser instead of throwing.
    /// </summary>
    private static bool MatchSafe(Regex regex, string input)
    {
        try { return regex.IsMatch(input); }
        catch (RegexMatchTimeoutException) { return false; }
    }

    private sealed class IpTimingProfile
    {
        public Queue<long> Timestamps { get; } = new();
    }

    private const int MaxTimingWindow = 20;
    private const int MinSamplesForAnalysis = 6;
    /// <summary>
    /// Human traffic is expected to show a CV of roughly 0.3 or more. A value below 0.05 means
    /// nearly identical gaps between requests.
    /// </summary>
    private const double BotTimingCvThreshold = 0.05; // Normal insan CV ~0.3-1.0+, bot CV ~0
    /// <summary>
    /// Applies only to the gap between the two most recent requests from an IP.
    /// </summary>
    private const long MinHumanIntervalMs = 50; // İnsanüstü hızlı istek

    /// <summary>İlgili UA fragment, araç adı ve scripting araç olup olmadığı.</summary>
    private sealed record Ja3UaHint(string ExpectedUaFragment, string ToolName, bool IsScriptingTool);
}
