/*
 * Parses a comma-separated no-proxy list into a match-all flag, lowercase ASCII domain names and
 * IP addresses, then tests hosts against them. Parse throws on malformed entries; Matches compares
 * IPs exactly and names by equality or dot-bounded suffix.
 */
using System.Net;
using System.Collections.Generic;

namespace WelleLia.Networking;
internal sealed class NoProxyMatcher
{
    internal static NoProxyMatcher Empty { get; } = new(false, [], []);
    private readonly bool all;
    private readonly string[] domains;
    private readonly IPAddress[] addresses;
    private NoProxyMatcher(bool all,string[] domains,IPAddress[] addresses){this.all=all;this.domains=domains;this.addresses=addresses;}
    internal static NoProxyMatcher Parse(string? value) {
        if (string.IsNullOrWhiteSpace(value)) return Empty;
        var names = new List<string>(); var ips = new List<IPAddress>(); var all = false;
        foreach (var raw in value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)) {
            if (raw == "*") { all = true; continue; }
            if (IPAddress.TryParse(raw.Trim('[',']'), out var ip)) { ips.Add(Normalize(ip)); continue; }
            var host = raw.TrimStart('.').TrimEnd('.');
            // Edge dots are trimmed so ".example.com" means "example.com"; a leading ".." is still
            // rejected.
            if (Uri.CheckHostName(host) != UriHostNameType.Dns || host.Contains('*') || host.Contains(':') || raw.StartsWith("..", StringComparison.Ordinal))
                throw new ArgumentException("Invalid no_proxy/NO_PROXY entry. Use comma-separated hosts, domains, IP addresses or '*'; CIDR, ports and partial wildcards are not supported.");
            names.Add(new System.Globalization.IdnMapping().GetAscii(host).ToLowerInvariant());
        }
        return new NoProxyMatcher(all, names.ToArray(), ips.ToArray());
    }
    internal bool Matches(string host) {
        if (all) return true;
        if (IPAddress.TryParse(host.Trim('[',']'), out var ip)) return addresses.Contains(Normalize(ip));
        var name = new System.Globalization.IdnMapping().GetAscii(host.TrimEnd('.')).ToLowerInvariant();
        // A suffix needs a dot boundary: "a.example.com" matches "example.com", "badexample.com"
        // does not.
        return domains.Any(domain => name == domain || name.EndsWith("." + domain, StringComparison.Ordinal));
    }
    private static IPAddress Normalize(IPAddress ip)=>ip.IsIPv4MappedToIPv6?ip.MapToIPv4():ip;
}
