using System.Collections.Concurrent;

namespace SNIAndYarp.WAF.Rules.Owasp;

/// <summary>
/// Trap paths no real visitor requests (the domain's HoneypotPaths plus built-in ones). An IP that
/// touched a trap is remembered for an hour and scored on its later requests too.
/// </summary>
public sealed class HoneypotRule : RuleBase
{
    private static readonly string[] _defaultTraps =
        ["/admin.php", "/wp-admin/setup-config.php", "/phpmyadmin", "/.git/config", "/.env", "/backup.sql", "/shell.php", "/xmlrpc.php"];
    private static readonly ConcurrentDictionary<string, DateTime> _trappedIps = new();

    public override string RuleId => "OWASP-016";
    public override string RuleName => "Honeypot Trap";
    public override string Category => "OWASP";
    public override int Priority => 6;

    public override Task<List<WafRuleMatch>> EvaluateAsync(WafRequestContext context)
    {
        var matches = new List<WafRuleMatch>();
        var config = context.Config;
        if (!config.HoneypotEnabled) return Task.FromResult(matches);

        var path = context.DecodedPath;
        var hit = config.HoneypotPaths.Any(p => path.Equals(p, StringComparison.OrdinalIgnoreCase))
                  || _defaultTraps.Any(p => path.Equals(p, StringComparison.OrdinalIgnoreCase));
        if (hit)
        {
            _trappedIps[context.RemoteIp] = DateTime.UtcNow;
            matches.Add(Match(10, "Honeypot path requested", path, "Path"));
        }
        else if (_trappedIps.TryGetValue(context.RemoteIp, out var at) && DateTime.UtcNow - at < TimeSpan.FromHours(1))
        {
            matches.Add(Match(5, "IP previously triggered a honeypot", context.RemoteIp, "RemoteIP"));
        }
        return Task.FromResult(matches);
    }

    public static void Cleanup()
    {
        var cutoff = DateTime.UtcNow.AddHours(-1);
        foreach (var (ip, at) in _trappedIps)
            if (at < cutoff) _trappedIps.TryRemove(ip, out _);
    }

    private WafRuleMatch Match(int score, string description, string value, string field) => new()
    {
        RuleId = RuleId, RuleName = RuleName, Category = Category, Score = score,
        Description = description, MatchedValue = TruncateMatch(value, 100), MatchedField = field
    };
}
