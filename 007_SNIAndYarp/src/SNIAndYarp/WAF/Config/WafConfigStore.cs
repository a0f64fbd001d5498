using System.Collections.Concurrent;

namespace SNIAndYarp.WAF.Config;

/// <summary>
/// Per-domain WAF configs. Domains applied together (one WAFConfigModel) form a group that shares
/// one WafConfig object; a dashboard change to one member is propagated to the others.
/// </summary>
public static class WafConfigStore
{
    private static readonly ConcurrentDictionary<string, WafConfig> _configs = new(StringComparer.OrdinalIgnoreCase);
    private static readonly ConcurrentDictionary<string, List<string>> _groups = new(StringComparer.OrdinalIgnoreCase);
    private static readonly WafConfig _default = new() { Enabled = false };

    private static string Normalize(string host) =>
        host.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? host[4..] : host;

    /// <summary>Never null: an unknown domain gets a disabled default config.</summary>
    public static WafConfig GetConfig(string host)
    {
        if (string.IsNullOrEmpty(host)) return _default;
        return _configs.TryGetValue(host, out var cfg) || _configs.TryGetValue(Normalize(host), out cfg) ? cfg : _default;
    }

    public static bool HasConfig(string host) =>
        !string.IsNullOrEmpty(host) && (_configs.ContainsKey(host) || _configs.ContainsKey(Normalize(host)));

    public static string? GetDomainByDashboardKey(string? key)
    {
        if (string.IsNullOrEmpty(key)) return null;
        foreach (var (domain, cfg) in _configs)
        {
            if (!string.IsNullOrEmpty(cfg.DashboardKey) &&
                System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                    System.Text.Encoding.UTF8.GetBytes(cfg.DashboardKey), System.Text.Encoding.UTF8.GetBytes(key)))
                return domain;
        }
        return null;
    }

    public static string? GetDomainByWafPath(string? wafPath)
    {
        if (string.IsNullOrEmpty(wafPath)) return null;
        foreach (var (domain, cfg) in _configs)
        {
            if (string.Equals(cfg.WafPath?.Trim('/'), wafPath.Trim('/'), StringComparison.OrdinalIgnoreCase))
                return domain;
        }
        return null;
    }

    /// <summary>The domain's group, or a one-element list when it has none.</summary>
    public static List<string> GetGroupMembers(string domain) =>
        _groups.TryGetValue(domain, out var members) ? members.ToList() : [domain];

    public static void PropagateToGroup(string domain, WafConfig config)
    {
        foreach (var member in GetGroupMembers(domain))
            _configs[member] = config;
    }

    public static void RemoveConfig(string domain)
    {
        _configs.TryRemove(domain, out _);
        if (_groups.TryRemove(domain, out var members))
        {
            members.Remove(domain);
            foreach (var other in members)
                if (_groups.TryGetValue(other, out var list)) list.Remove(domain);
        }
    }

    public static void SetConfigGroup(List<string> domains, WafConfig config)
    {
        var members = domains.Where(d => !string.IsNullOrWhiteSpace(d)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        foreach (var domain in members)
        {
            _configs[domain] = config;
            _groups[domain] = members;
        }
    }

    public static List<string> GetAllDomains() => _configs.Keys.OrderBy(d => d, StringComparer.OrdinalIgnoreCase).ToList();
}
