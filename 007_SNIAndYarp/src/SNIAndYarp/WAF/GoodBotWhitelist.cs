/*
 * Confirms a client that claims to be a known crawler. The user agent is first matched against a
 * fixed list. A reverse DNS lookup must then give a hostname under one of that bot's domains, and
 * a forward lookup of that hostname must give back the client IP. Results are cached per client
 * IP: successes for one hour and failures for ten minutes. VerifyBot never waits on DNS. It
 * answers from the caches and otherwise starts the check in the background, so a success becomes
 * visible only on later calls.
 */
using SNIAndYarp.Helpers;
using System.Collections.Concurrent;
using System.Net;

namespace SNIAndYarp.WAF;

/// <summary>
/// İyi bot (Google, Bing, Yandex, Baidu) için rDNS bazlı doğrulama.
/// Accept-Language, referer gibi passive rule'ları bypass etmek için.
/// </summary>
public static class GoodBotWhitelist
{
    /// <summary>
    /// List order matters, because the first entry whose pattern appears in the user agent is used.
    /// Patterns are lower case, but matching ignores case.
    /// </summary>
    private static readonly List<KnownBotDefinition> _knownBots =
    [
        new KnownBotDefinition("Googlebot", "googlebot", [".googlebot.com", ".google.com"]),
        new KnownBotDefinition("Google-InspectionTool", "google-inspectiontool", [".googlebot.com", ".google.com"]),
        new KnownBotDefinition("Googlebot-Image", "googlebot-image", [".googlebot.com", ".google.com"]),
        new KnownBotDefinition("Googlebot-Video", "googlebot-video", [".googlebot.com", ".google.com"]),
        new KnownBotDefinition("Storebot-Google", "storebot-google", [".googlebot.com", ".google.com"]),
        new KnownBotDefinition("AdsBot-Google", "adsbot-google", [".googlebot.com", ".google.com"]),
        new KnownBotDefinition("Bingbot", "bingbot", [".search.msn.com"]),
        new KnownBotDefinition("BingPreview", "bingpreview", [".search.msn.com"]),
        new KnownBotDefinition("MicrosoftPreview", "microsoftpreview", [".search.msn.com"]),
        new KnownBotDefinition("Yahoo! Slurp", "yahoo! slurp", [".crawl.yahoo.net"]),
        new KnownBotDefinition("YandexBot", "yandexbot", [".yandex.com", ".yandex.ru", ".yandex.net"]),
        new KnownBotDefinition("Baiduspider", "baiduspider", [".baidu.com", ".baidu.jp"]),
        new KnownBotDefinition("DuckDuckBot", "duckduckbot", [".duckduckgo.com"]),
        new KnownBotDefinition("Applebot", "applebot", [".applebot.apple.com"]),
        new KnownBotDefinition("facebookexternalhit", "facebookexternalhit", [".facebook.com", ".fbsv.net"]),
        new KnownBotDefinition("Twitterbot", "twitterbot", [".twttr.com"]),
        new KnownBotDefinition("LinkedInBot", "linkedinbot", [".linkedin.com"]),
        new KnownBotDefinition("Pinterest", "pinterest", [".pinterest.com"]),
    ];

    /// <summary>
    /// Both caches are keyed by the client IP string exactly as passed in.
    /// </summary>
    private static readonly ConcurrentDictionary<string, VerifiedBotEntry> _verifiedBotCache = new();
    private static readonly ConcurrentDictionary<string, DateTime> _failedDnsCache = new();
    private static readonly TimeSpan CacheTtl = TimeSpan.FromHours(1);
    private static readonly TimeSpan FailedDnsTtl = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan DnsTimeout = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Checks only the claimed user agent. No DNS lookup is done.
    /// </summary>
    public static bool IsKnownBotUserAgent(string? userAgent)
    {
        if (string.IsNullOrEmpty(userAgent))
            return false;

        foreach (KnownBotDefinition bot in _knownBots)
        {
            if (userAgent.Contains(bot.UserAgentPattern, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    public static VerifiedBotInfo VerifyBot(string clientIp, string? userAgent)
    {
        if (string.IsNullOrEmpty(userAgent) || string.IsNullOrEmpty(clientIp))
            return VerifiedBotInfo.NotVerified;

        // An expired success is dropped, and the call falls through to verify the IP again.
        if (_verifiedBotCache.TryGetValue(clientIp, out VerifiedBotEntry? cached))
        {
            if (DateTime.UtcNow - cached.VerifiedAt < CacheTtl)
            {
                return new VerifiedBotInfo
                {
                    IsVerified = true,
                    BotName = cached.BotName,
                    Hostname = cached.Hostname,
                    FromCache = true
                };
            }
            _verifiedBotCache.TryRemove(clientIp, out _);
        }

        // A recent failure stops any new DNS lookup for this IP for ten minutes.
        if (_failedDnsCache.TryGetValue(clientIp, out DateTime failedAt))
        {
            if (DateTime.UtcNow - failedAt < FailedDnsTtl)
                return VerifiedBotInfo.NotVerified;

            _failedDnsCache.TryRemove(clientIp, out _);
        }

        KnownBotDefinition? matchedBot = null;
        foreach (KnownBotDefinition bot in _knownBots)
        {
            if (userAgent.Contains(bot.UserAgentPattern, StringComparison.OrdinalIgnoreCase))
            {
                matchedBot = bot;
                break;
            }
        }

        if (matchedBot == null)
            return VerifiedBotInfo.NotVerified;

        // The task is deliberately not awaited. VerifyBotAsync catches its own exceptions and
        // records the outcome in the caches.
        _ = VerifyBotAsync(clientIp, matchedBot);

        // A pending check still reports NotVerified on this call. IsVerified becomes true only on
        // a later call that hits the success cache.
        return VerifiedBotInfo.NotVerified;
    }

    private static async Task VerifyBotAsync(string clientIp, KnownBotDefinition bot)
    {
        try
        {
            // Skips the lookup when a success for this IP has already been stored.
            if (_verifiedBotCache.ContainsKey(clientIp))
                return;

            // Each of the two lookups gets its own 3-second timeout. The slowest total is about 6
            // seconds.
            using var cts = new CancellationTokenSource(DnsTimeout);
            IPHostEntry entry;

            try
            {
                // Passing an IP address string makes GetHostEntryAsync do a reverse lookup.
                entry = await Dns.GetHostEntryAsync(clientIp, cts.Token);
            }
            catch
            {
                _failedDnsCache.TryAdd(clientIp, DateTime.UtcNow);
                return;
            }

            string hostname = entry.HostName;
            if (string.IsNullOrEmpty(hostname))
            {
                _failedDnsCache.TryAdd(clientIp, DateTime.UtcNow);
                return;
            }

            bool domainValid = false;
            foreach (string validDomain in bot.ValidDomains)
            {
                // Each suffix starts with a dot, so the hostname must be a subdomain. A name that
                // only ends with the same letters without the dot does not pass.
                if (hostname.EndsWith(validDomain, StringComparison.OrdinalIgnoreCase))
                {
                    domainValid = true;
                    break;
                }
            }

            if (!domainValid)
            {
                _failedDnsCache.TryAdd(clientIp, DateTime.UtcNow);
                AppLogger.LogDebug($"[WAF-BOT] rDNS domain mismatch: IP={clientIp}, Hostname={hostname}, Expected domains: {string.Join(", ", bot.ValidDomains)}");
                return;
            }

            // The reverse-lookup name alone is not accepted; the hostname must resolve back to the
            // same client IP.
            using var forwardCts = new CancellationTokenSource(DnsTimeout);
            IPHostEntry forwardEntry;

            try
            {
                forwardEntry = await Dns.GetHostEntryAsync(hostname, forwardCts.Token);
            }
            catch
            {
                _failedDnsCache.TryAdd(clientIp, DateTime.UtcNow);
                return;
            }

            // Parse throws on an invalid IP string. The outer catch then logs the error and
            // records a failure.
            IPAddress clientIpAddress = IPAddress.Parse(clientIp);
            bool ipMatched = false;
            foreach (IPAddress address in forwardEntry.AddressList)
            {
                if (address.Equals(clientIpAddress))
                {
                    ipMatched = true;
                    break;
                }

                // Also accepts an IPv4-mapped IPv6 result that matches an IPv4 client address.
                if (address.IsIPv4MappedToIPv6 && address.MapToIPv4().Equals(clientIpAddress))
                {
                    ipMatched = true;
                    break;
                }
            }

            if (!ipMatched)
            {
                _failedDnsCache.TryAdd(clientIp, DateTime.UtcNow);
                AppLogger.LogDebug($"[WAF-BOT] Forward DNS mismatch: IP={clientIp}, Hostname={hostname}");
                return;
            }

            VerifiedBotEntry botEntry = new()
            {
                BotName = bot.Name,
                Hostname = hostname,
                VerifiedAt = DateTime.UtcNow
            };

            // TryAdd keeps any entry that was already stored for this IP.
            _verifiedBotCache.TryAdd(clientIp, botEntry);
            AppLogger.LogDebug($"[WAF-BOT] Verified: {bot.Name} from {clientIp} ({hostname})");
        }
        catch (Exception ex)
        {
            AppLogger.LogError(ex, $"[WAF-BOT] Verification error: IP={clientIp}", null, null);
            _failedDnsCache.TryAdd(clientIp, DateTime.UtcNow);
        }
    }

    /// <summary>
    /// Only reads the cache. It never starts a lookup and never removes expired entries.
    /// </summary>
    public static bool IsVerifiedBot(string clientIp)
    {
        return _verifiedBotCache.TryGetValue(clientIp, out VerifiedBotEntry? entry)
               && DateTime.UtcNow - entry.VerifiedAt < CacheTtl;
    }

    /// <summary>
    /// Expired entries are removed while the dictionaries are being enumerated, which
    /// ConcurrentDictionary allows.
    /// </summary>
    public static void Cleanup()
    {
        DateTime now = DateTime.UtcNow;

        foreach (KeyValuePair<string, VerifiedBotEntry> kvp in _verifiedBotCache)
        {
            if (now - kvp.Value.VerifiedAt > CacheTtl)
                _verifiedBotCache.TryRemove(kvp.Key, out _);
        }

        foreach (KeyValuePair<string, DateTime> kvp in _failedDnsCache)
        {
            if (now - kvp.Value > FailedDnsTtl)
                _failedDnsCache.TryRemove(kvp.Key, out _);
        }
    }
}

internal sealed class VerifiedBotEntry
{
    public string BotName { get; init; } = string.Empty;
    public string Hostname { get; init; } = string.Empty;
    public DateTime VerifiedAt { get; init; }
}

public sealed class VerifiedBotInfo
{
    public bool IsVerified { get; init; }
    public string BotName { get; init; } = string.Empty;
    public string Hostname { get; init; } = string.Empty;
    public bool FromCache { get; init; }

    /// <summary>
    /// Each access creates a new instance, so callers can't change a shared value.
    /// </summary>
    public static VerifiedBotInfo NotVerified => new() { IsVerified = false };
}

/// <summary>
/// ValidDomains holds hostname suffixes, each starting with a dot, that are accepted for this bot's
/// reverse DNS name.
/// </summary>
internal sealed class KnownBotDefinition
{
    public string Name { get; }
    public string UserAgentPattern { get; }
    public string[] ValidDomains { get; }

    public KnownBotDefinition(string name, string userAgentPattern, string[] validDomains)
    {
        Name = name;
        UserAgentPattern = userAgentPattern;
        ValidDomains = validDomains;
    }
}
