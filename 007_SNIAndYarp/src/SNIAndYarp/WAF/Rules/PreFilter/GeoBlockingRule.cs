/*
 * Blocks requests by the country of their remote IP, using a per-request config that either lists
 * blocked countries or, in AllowedOnly mode, lists the only countries allowed. Before any lookup,
 * the rule skips the request when there is no list, no geo data source, no remote IP, or a private
 * or loopback address. Country codes are cached per IP for an hour in a static dictionary shared
 * by every instance. Cleanup prunes expired entries at most once every 30 minutes.
 */
using System.Collections.Concurrent;
using SNIAndYarp.Helpers;
using SNIAndYarp.WAF.Config;

namespace SNIAndYarp.WAF.Rules.PreFilter;

public sealed class GeoBlockingRule : RuleBase
{
    /// <summary>
    /// This is shared by all requests and instances, keyed by the exact remote IP string.
    /// </summary>
    private static readonly ConcurrentDictionary<string, GeoCache> _geoCache = new();
    private static readonly TimeSpan CacheTtl = TimeSpan.FromHours(1);
    private static DateTime _lastCleanup = DateTime.UtcNow;

    public override string RuleId => "PF-005";
    public override string RuleName => "Geo Blocking";
    public override string Category => "PreFilter";
    public override int Priority => 5;

    public override Task<List<WafRuleMatch>> EvaluateAsync(WafRequestContext context)
    {
        var matches = new List<WafRuleMatch>();

        // With an empty or null list nothing is blocked, even in AllowedOnly mode. An empty allow
        // list does not shut out every country.
        if (context.Config.BlockedCountries == null || context.Config.BlockedCountries.Count == 0)
            return Task.FromResult(matches);

        if (!IpGeoHelper.IsAvailable)
            return Task.FromResult(matches);

        var ip = context.RemoteIp;
        if (string.IsNullOrEmpty(ip))
            return Task.FromResult(matches);

        // This works by string prefixes on IPv4 private, link-local and unspecified ranges. The
        // only IPv6 address it recognises is "::1".
        if (IsPrivateIp(ip))
            return Task.FromResult(matches);

        var countryCode = GetCountryCode(ip);
        // A failed lookup yields no match. Because GetCountryCode caches null codes too, the same
        // IP is not looked up again for an hour.
        if (string.IsNullOrEmpty(countryCode))
            return Task.FromResult(matches);

        var mode = context.Config.GeoBlockingMode;
        // In AllowedOnly mode with list {"US"}, a code of "FR" blocks. In the other mode with list
        // {"CN"}, only "CN" blocks.
        var shouldBlock = mode == GeoBlockingMode.AllowedOnly
            ? !context.Config.BlockedCountries.Contains(countryCode)
            : context.Config.BlockedCountries.Contains(countryCode);

        if (shouldBlock)
        {
            // This richer lookup is not cached and only runs for blocked requests. If it returns
            // null, the country code stands in as the name.
            var geoInfo = GetGeoInfo(ip);
            var countryName = geoInfo?.CountryName ?? countryCode;
            var desc = mode == GeoBlockingMode.AllowedOnly
                ? $"Request from non-allowed country: {countryName} ({countryCode})"
                : $"Request from blocked country: {countryName} ({countryCode})";

            matches.Add(new WafRuleMatch
            {
                RuleId = RuleId,
                RuleName = RuleName,
                Category = Category,
                Score = 10,
                Description = desc,
                MatchedValue = $"{ip} → {countryCode}",
                MatchedField = "RemoteIP",
            });
        }

        return Task.FromResult(matches);
    }

    private static string? GetCountryCode(string ip)
    {
        if (_geoCache.TryGetValue(ip, out var cached) && !cached.IsExpired)
            return cached.CountryCode;

        var countryCode = IpGeoHelper.GetCountryCode(ip);

        // Both branches write a fresh entry, so an expired entry is replaced with a new one-hour
        // expiry.
        _geoCache.AddOrUpdate(ip, new GeoCache
        {
            CountryCode = countryCode,
            ExpiresAt = DateTime.UtcNow.Add(CacheTtl),
        }, (_, _) => new GeoCache { CountryCode = countryCode, ExpiresAt = DateTime.UtcNow.Add(CacheTtl) });

        return countryCode;
    }

    private static IPGeoModel? GetGeoInfo(string ip)
    {
        return IpGeoHelper.GetInfo(ip);
    }

    private static bool IsPrivateIp(string ip)
    {
        if (ip == "127.0.0.1" || ip == "::1" || ip == "0.0.0.0")
            return true;

        if (ip.StartsWith("10."))
            return true;

        if (ip.StartsWith("172."))
        {
            var parts = ip.Split('.');
            if (parts.Length >= 2 && int.TryParse(parts[1], out var second) && second >= 16 && second <= 31)
                return true;
        }

        if (ip.StartsWith("192.168."))
            return true;

        if (ip.StartsWith("169.254."))
            return true;

        return false;
    }

    public static void Cleanup()
    {
        var now = DateTime.UtcNow;
        // This throttles the cleanup: calls within 30 minutes of the last run return without
        // scanning.
        if ((now - _lastCleanup).TotalMinutes < 30)
            return;

        _lastCleanup = now;

        var expired = new List<string>();
        // Expired keys are collected first and removed afterwards.
        foreach (var kvp in _geoCache)
        {
            if (kvp.Value.IsExpired)
                expired.Add(kvp.Key);
        }

        foreach (var key in expired)
            _geoCache.TryRemove(key, out _);

        if (expired.Count > 0)
        {
            AppLogger.LogDebug($"[WAF] GeoBlockingRule: Cleaned {expired.Count} expired cache entries, {_geoCache.Count} remaining");
        }
    }

    private sealed class GeoCache
    {
        public string? CountryCode { get; set; }
        public DateTime ExpiresAt { get; set; }
        /// <summary>
        /// An entry counts as expired from the exact instant ExpiresAt is reached.
        /// </summary>
        public bool IsExpired => DateTime.UtcNow >= ExpiresAt;
    }
}
