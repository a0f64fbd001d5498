/*
 * Scores each request by matching its IPv4 remote address against a table of CIDR ranges and,
 * separately, by counting distinct addresses seen from the same /24 subnet. The table is parsed
 * once, on first use, into numeric start/end pairs that EvaluateAsync scans in table order; the
 * first range containing the address decides whether a Tor or Proxy, browser-agent or
 * missing-agent match is produced. Subnet tracking keeps one SubnetRequestProfile per /24 in a
 * static ConcurrentDictionary shared by all requests, with each profile locked while it is read or
 * updated. Profiles are removed only by Cleanup, which nothing in this class calls.
 */
using System.Net;
using System.Net.Sockets;
using System.Collections.Concurrent;

namespace SNIAndYarp.WAF.Rules.Advanced;

/// <summary>
/// ASN/hosting provider reputation checker using embedded CIDR range tables.
/// Detects datacenter/cloud IPs combined with browser user-agents (likely bots)
/// and compiled proxy service IP ranges. Pure in-memory CIDR matching — no
/// external API calls needed at inference time.
/// </summary>
public sealed class AsnReputationRule : RuleBase
{
    // Per-/24-subnet request tracking for botnet detection
    private static readonly ConcurrentDictionary<string, SubnetRequestProfile> _subnetProfiles = new();
    /// <summary>
    /// A /24 is flagged only once at least this many distinct addresses have been recorded for it
    /// and the profile is still inside SubnetWindowSeconds of its current window start.
    /// </summary>
    private const int SubnetBotnetThreshold = 50; // unique IPs from same /24 in window
    /// <summary>
    /// Window length in seconds, used both to reset a profile's address set and in the flag check:
    /// with 60 here and a threshold of 50, fifty distinct addresses from one /24 within a minute of
    /// the window start trigger a match.
    /// </summary>
    private const int SubnetWindowSeconds = 60;

    // Embedded datacenter/cloud CIDR ranges with reputation scores
    // Populated with major providers — scores range 2 (CDN/legit) to 8 (Tor)
    // Format: (cidr, score, name, type)
    private static readonly (string cidr, int score, string name, DatacenterType type)[] _datacenterRanges =
    [
        // ===========================================
        // MAJOR CLOUD PROVIDERS — bot origin
        // ===========================================
        ("3.0.0.0/8", 3, "AWS EC2", DatacenterType.MajorCloud),
        ("13.32.0.0/15", 3, "AWS CloudFront", DatacenterType.MajorCloud),
        ("18.0.0.0/8", 3, "AWS EC2", DatacenterType.MajorCloud),
        ("34.192.0.0/10", 3, "AWS EC2 US-East", DatacenterType.MajorCloud),
        ("35.160.0.0/13", 3, "AWS EC2 US-West", DatacenterType.MajorCloud),
        ("52.0.0.0/8", 3, "AWS EC2", DatacenterType.MajorCloud),
        ("54.0.0.0/8", 3, "AWS EC2", DatacenterType.MajorCloud),
        ("99.80.0.0/13", 3, "AWS Ireland", DatacenterType.MajorCloud),

        ("34.0.0.0/9", 3, "GCP US", DatacenterType.MajorCloud),
        ("35.184.0.0/13", 3, "GCP US-Central", DatacenterType.MajorCloud),
        ("35.192.0.0/11", 3, "GCP US", DatacenterType.MajorCloud),
        ("104.154.0.0/15", 3, "GCP US", DatacenterType.MajorCloud),
        ("130.211.0.0/22", 3, "GCP Load Balancing", DatacenterType.MajorCloud),

        ("13.64.0.0/11", 3, "Azure US-West", DatacenterType.MajorCloud),
        ("13.88.0.0/13", 3, "Azure US", DatacenterType.MajorCloud),
        ("20.0.0.0/8", 3, "Azure Global", DatacenterType.MajorCloud),
        ("40.64.0.0/10", 3, "Azure Global", DatacenterType.MajorCloud),
        ("52.128.0.0/9", 3, "Azure Global", DatacenterType.MajorCloud),
        ("104.40.0.0/13", 3, "Azure US", DatacenterType.MajorCloud),

        // ===========================================
        // BUDGET VPS PROVIDERS — bots frequently target
        // ===========================================
        ("64.225.0.0/16", 4, "DigitalOcean NYC", DatacenterType.BudgetVps),
        ("134.209.0.0/16", 4, "DigitalOcean", DatacenterType.BudgetVps),
        ("138.197.0.0/16", 4, "DigitalOcean", DatacenterType.BudgetVps),
        ("138.68.0.0/16", 4, "DigitalOcean", DatacenterType.BudgetVps),
        ("159.65.0.0/16", 4, "DigitalOcean", DatacenterType.BudgetVps),
        ("159.89.0.0/16", 4, "DigitalOcean", DatacenterType.BudgetVps),
        ("161.35.0.0/16", 4, "DigitalOcean", DatacenterType.BudgetVps),
        ("165.22.0.0/16", 4, "DigitalOcean", DatacenterType.BudgetVps),
        ("167.71.0.0/16", 4, "DigitalOcean", DatacenterType.BudgetVps),
        ("167.172.0.0/16", 4, "DigitalOcean", DatacenterType.BudgetVps),
        ("174.138.0.0/17", 4, "DigitalOcean", DatacenterType.BudgetVps),

        ("5.9.0.0/16", 4, "Hetzner DE", DatacenterType.BudgetVps),
        ("23.88.0.0/17", 4, "Hetzner AS", DatacenterType.BudgetVps),
        ("65.21.0.0/17", 4, "Hetzner Helsinki", DatacenterType.BudgetVps),
        ("88.99.0.0/16", 4, "Hetzner DE", DatacenterType.BudgetVps),
        ("95.216.0.0/16", 4, "Hetzner Helsinki", DatacenterType.BudgetVps),
        ("116.202.0.0/15", 4, "Hetzner DE", DatacenterType.BudgetVps),
        ("128.140.0.0/17", 4, "Hetzner", DatacenterType.BudgetVps),
        ("135.181.0.0/16", 4, "Hetzner", DatacenterType.BudgetVps),
        ("157.90.0.0/16", 4, "Hetzner", DatacenterType.BudgetVps),

        ("51.68.0.0/15", 4, "OVH EU", DatacenterType.BudgetVps),
        ("51.75.0.0/16", 4, "OVH EU", DatacenterType.BudgetVps),
        ("51.89.0.0/16", 4, "OVH EU", DatacenterType.BudgetVps),
        ("54.36.0.0/14", 4, "OVH EU", DatacenterType.BudgetVps),
        ("91.134.0.0/16", 4, "OVH EU", DatacenterType.BudgetVps),

        ("45.33.0.0/17", 4, "Linode", DatacenterType.BudgetVps),
        ("45.56.0.0/21", 4, "Linode", DatacenterType.BudgetVps),
        ("45.79.0.0/16", 4, "Linode", DatacenterType.BudgetVps),
        ("45.118.0.0/16", 4, "Linode AP", DatacenterType.BudgetVps),
        ("139.162.0.0/16", 4, "Linode EU", DatacenterType.BudgetVps),
        ("172.104.0.0/15", 4, "Linode US", DatacenterType.BudgetVps),

        ("45.32.0.0/14", 4, "Vultr", DatacenterType.BudgetVps),
        ("66.42.0.0/24", 4, "Vultr", DatacenterType.BudgetVps),
        ("104.207.128.0/17", 4, "Vultr", DatacenterType.BudgetVps),
        ("108.61.0.0/17", 4, "Vultr", DatacenterType.BudgetVps),
        ("136.244.0.0/16", 4, "Vultr", DatacenterType.BudgetVps),
        ("140.82.0.0/15", 4, "Vultr", DatacenterType.BudgetVps),
        ("144.202.0.0/15", 4, "Vultr", DatacenterType.BudgetVps),
        ("155.138.0.0/16", 4, "Vultr", DatacenterType.BudgetVps),

        // ===========================================
        // CDN / EDGE — may be legitimate (lowest datacenter score)
        // ===========================================
        ("104.16.0.0/13", 2, "Cloudflare", DatacenterType.Cdn),
        ("104.24.0.0/14", 2, "Cloudflare", DatacenterType.Cdn),
        ("172.64.0.0/13", 2, "Cloudflare", DatacenterType.Cdn),
        ("108.162.192.0/18", 2, "Cloudflare", DatacenterType.Cdn),

        // ===========================================
        // KNOWN TOR EXIT NODE RANGES
        // ===========================================
        ("185.220.100.0/22", 8, "Tor Exit Node Range", DatacenterType.Tor),
        ("185.220.101.0/24", 8, "Tor Exit Node", DatacenterType.Tor),
        ("199.249.230.0/24", 8, "Tor Exit Node (Noisebridge)", DatacenterType.Tor),
        ("93.115.95.0/24", 8, "Tor Exit Node", DatacenterType.Tor),

        // ===========================================
        // KNOWN PROXY NETWORKS
        // ===========================================
        ("195.206.105.0/24", 6, "Known Proxy Network", DatacenterType.Proxy),
        ("45.155.205.0/24", 6, "Known Proxy/Scanner", DatacenterType.Proxy),
    ];

    /// <summary>
    /// Built once, on first access to Value, after which every request scans the same array.
    /// Entries that fail parsing are dropped, so the array can be shorter than the table. Table
    /// order is kept, and it matters because the scan stops at the first containing range, so where
    /// entries overlap the earlier one wins.
    /// </summary>
    private static readonly Lazy<(uint start, uint end, int score, string name, DatacenterType type)[]> _parsedRanges =
        new(() => ParseRanges());

    public override string RuleId => "ADV-010";
    public override string RuleName => "ASN / Hosting Reputation";
    public override string Category => "Advanced";
    public override int Priority => 2;

    /// <summary>
    /// Returns at most one datacenter match plus at most one botnet match. Both checks run for the
    /// same request, and the subnet count grows for every IPv4 request, whether or not its address
    /// lies in a listed range.
    /// </summary>
    public override Task<List<WafRuleMatch>> EvaluateAsync(WafRequestContext context)
    {
        var matches = new List<WafRuleMatch>();
        var ip = context.RemoteIp;
        // A missing agent becomes empty, so the Contains checks below never see null and the
        // whitespace check treats it as absent.
        var userAgent = context.UserAgent ?? "";

        if (string.IsNullOrEmpty(ip))
            return Task.FromResult(matches);

        var ipVal = IpToUint(ip);
        // Zero marks an unparsable or non-IPv4 address; returning here also skips subnet tracking,
        // so IPv6 clients are never counted.
        if (ipVal == 0) return Task.FromResult(matches);

        // Check against datacenter ranges
        foreach (var (start, end, score, name, type) in _parsedRanges.Value)
        {
            if (ipVal >= start && ipVal <= end)
            {
                // Found in a known range

                // If it's a Tor exit node or proxy service, always flag
                if (type == DatacenterType.Tor || type == DatacenterType.Proxy)
                {
                    matches.Add(new WafRuleMatch
                    {
                        RuleId = RuleId,
                        RuleName = RuleName,
                        Category = Category,
                        Score = score,
                        Description = $"{type} network detected: {name} ({ip})",
                        MatchedValue = ip,
                        MatchedField = "RemoteIP"
                    });
                    break;
                }

                // CDN traffic is usually legitimate (Cloudflare, etc.)
                if (type == DatacenterType.Cdn)
                {
                    // Cdn entries end the scan with no match, so a later overlapping range cannot
                    // score the address either.
                    break; // A likely legit CDN request, skip heavier scoring
                }

                // Cloud/VPS networked with browser user agent → likely bot
                if (userAgent.Contains("Mozilla/", StringComparison.OrdinalIgnoreCase) ||
                    userAgent.Contains("Chrome/", StringComparison.OrdinalIgnoreCase) ||
                    userAgent.Contains("Firefox/", StringComparison.OrdinalIgnoreCase))
                {
                    // Only BudgetVps ranges are worded "likely", and MajorCloud ranges reaching
                    // here are worded "possible"; the score stays the range's own value, 4 or 3 in
                    // the table.
                    string BotConfidence = type == DatacenterType.BudgetVps ? "likely" : "possible";

                    matches.Add(new WafRuleMatch
                    {
                        RuleId = RuleId,
                        RuleName = RuleName,
                        Category = Category,
                        Score = score, // Use base datacenter score, no bonus
                        Description = $"Datacenter/cloud IP with browser UA ({BotConfidence} bot) — {name}",
                        MatchedValue = $"{ip} [{name}]",
                        MatchedField = "RemoteIP"
                    });
                    break;
                }

                // No user-agent at all from a datacenter IP → moderate suspicion
                if (string.IsNullOrWhiteSpace(userAgent))
                {
                    // A missing or blank agent gets a flat score of 2, whatever the range's own
                    // score.
                    matches.Add(new WafRuleMatch
                    {
                        RuleId = RuleId,
                        RuleName = RuleName,
                        Category = Category,
                        Score = 2,
                        Description = $"Datacenter IP with no User-Agent — {name}",
                        MatchedValue = ip,
                        MatchedField = "RemoteIP"
                    });
                    break;
                }

                // A datacenter address with a non-browser agent, such as a command-line client
                // string, produces no match and still stops the scan.
                break; // Only match once
            }
        }

        // Check subnet characteristics for botnet detection
        var subnetKey = GetSubnet24(ip);
        // Empty when the string does not split into exactly four dot-separated parts.
        if (!string.IsNullOrEmpty(subnetKey))
        {
            // GetOrAdd returns the existing profile when another request created it first; the
            // lock then serialises RecordIp and the count check across concurrent requests from
            // the same /24.
            var profile = _subnetProfiles.GetOrAdd(subnetKey, _ => new SubnetRequestProfile());
            lock (profile)
            {
                profile.RecordIp(ip);
                // The window is tumbling, not sliding. Once a window is older than 60 s the next
                // recorded request clears the addresses and starts a fresh window.
                if (profile.UniqueIpCount >= SubnetBotnetThreshold && profile.IsWithinWindow(SubnetWindowSeconds))
                {
                    // Once 50 distinct addresses are held, every further request from that subnet
                    // in the same window also gets this score-5 match, since the count does not
                    // drop until the window resets.
                    matches.Add(new WafRuleMatch
                    {
                        RuleId = RuleId,
                        RuleName = RuleName,
                        Category = Category,
                        Score = 5,
                        Description = $"Possible botnet: {profile.UniqueIpCount} unique IPs from /{subnetKey}/24 in last {SubnetWindowSeconds}s",
                        MatchedValue = $"{subnetKey}.0/24",
                        MatchedField = "RemoteIP"
                    });
                }
            }
        }

        return Task.FromResult(matches);
    }

    private static uint IpToUint(string ip)
    {
        if (!IPAddress.TryParse(ip, out var addr)) return 0;
        if (addr.AddressFamily != AddressFamily.InterNetwork) return 0; // Only IPv4
        var d = addr.GetAddressBytes();
        return (uint)d[0] << 24 | (uint)d[1] << 16 | (uint)d[2] << 8 | d[3];
    }

    private static string GetSubnet24(string ip)
    {
        var parts = ip.Split('.');
        if (parts.Length != 4) return string.Empty;
        return $"{parts[0]}.{parts[1]}.{parts[2]}";
    }

    /// <summary>
    /// Periodically clean up stale subnet profiles.
    /// </summary>
    public static void Cleanup()
    {
        // Profiles whose LastSeen is more than 300 seconds old are removed; a subnet that returns
        // later starts over with a fresh profile and an empty count.
        var cutoff = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 300;
        // Enumerating a ConcurrentDictionary while other threads add or remove entries does not
        // throw, so removing inside this loop is allowed.
        foreach (var kvp in _subnetProfiles)
        {
            bool stale;
            // LastSeen is read under the same lock that RecordIp takes, so the check sees a
            // consistent value.
            lock (kvp.Value)
            {
                stale = kvp.Value.LastSeen < cutoff;
            }
            if (stale)
                _subnetProfiles.TryRemove(kvp.Key, out _);
        }
    }

    private static (uint start, uint end, int score, string name, DatacenterType type)[] ParseRanges()
    {
        var result = new List<(uint, uint, int, string, DatacenterType)>(_datacenterRanges.Length);
        foreach (var (cidr, score, name, type) in _datacenterRanges)
        {
            try
            {
                var parts = cidr.Split('/');
                if (parts.Length != 2) continue;
                if (!IPAddress.TryParse(parts[0], out var addr)) continue;
                if (!int.TryParse(parts[1], out var prefix)) continue;

                var d = addr.GetAddressBytes();
                var ipVal = (uint)d[0] << 24 | (uint)d[1] << 16 | (uint)d[2] << 8 | d[3];
                // The mask keeps only the network bits: prefix 24 gives ~((1 << 8) - 1) =
                // 0xFFFFFF00, and prefix 32 gives all ones, a single address. Prefix 0 is
                // special-cased to an empty mask covering the whole address space.
                var mask = (uint)(prefix == 0 ? 0 : ~((1 << (32 - prefix)) - 1));
                var start = ipVal & mask;
                var end = start | ~mask;
                result.Add((start, end, score, name, type));
            }
            catch { /* skip malformed */ }
        }
        return result.ToArray();
    }

    /// <summary>
    /// Per-/24 state: the distinct addresses in the current tumbling window, the window start, and
    /// the last request time that Cleanup reads. Callers lock the instance before touching it.
    /// </summary>
    private sealed class SubnetRequestProfile
    {
        /// <summary>
        /// The set is cleared when a new window starts, and Cleanup releases idle profiles.
        /// </summary>
        private readonly HashSet<string> _ips = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Window start in Unix seconds, set at creation and moved forward only by RecordIp once
        /// the window has expired.
        /// </summary>
        private long _firstSeen = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        public long LastSeen { get; private set; } = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        public int UniqueIpCount => _ips.Count;

        public void RecordIp(string ip)
        {
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Uses strict greater-than, so a request exactly 60 s after the window start still
            // joins the old window; at 61 s the set is cleared first.
            if (now - _firstSeen > SubnetWindowSeconds)
            {
                _ips.Clear();
                _firstSeen = now;
            }
            _ips.Add(ip);
            // LastSeen advances on every request, even from an address already held, so busy
            // subnets stay clear of Cleanup.
            LastSeen = now;
        }

        public bool IsWithinWindow(int windowSeconds)
        {
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // The inclusive bound mirrors RecordIp, so a gap of exactly windowSeconds still counts
            // as inside the window.
            return now - _firstSeen <= windowSeconds;
        }
    }
}
