using System.Collections.Concurrent;

namespace SNIAndYarp.WAF.Rules.Owasp;

/// <summary>
/// Counts POSTs to the domain's LoginPaths per IP and host; over MaxLoginAttemptsPerMinute or
/// MaxLoginAttemptsPerHour the request is scored as credential stuffing. Off when
/// CredentialStuffingEnabled is false.
/// </summary>
public sealed class CredentialStuffingRule : RuleBase
{
    private static readonly ConcurrentDictionary<string, Queue<DateTime>> _attempts = new();

    public override string RuleId => "ADV-007";
    public override string RuleName => "Credential Stuffing";
    public override string Category => "Advanced";
    public override int Priority => 30;

    public override Task<List<WafRuleMatch>> EvaluateAsync(WafRequestContext context)
    {
        var matches = new List<WafRuleMatch>();
        var config = context.Config;
        if (!config.CredentialStuffingEnabled || context.Method != "POST" ||
            !config.LoginPaths.Any(p => context.Path.StartsWith(p, StringComparison.OrdinalIgnoreCase)))
            return Task.FromResult(matches);

        var now = DateTime.UtcNow;
        var queue = _attempts.GetOrAdd(context.Host + "|" + context.RemoteIp, _ => new Queue<DateTime>());
        int lastMinute, lastHour;
        lock (queue)
        {
            queue.Enqueue(now);
            while (queue.Count > 0 && now - queue.Peek() > TimeSpan.FromHours(1)) queue.Dequeue();
            lastHour = queue.Count;
            lastMinute = queue.Count(t => now - t <= TimeSpan.FromMinutes(1));
        }
        if (lastMinute > config.MaxLoginAttemptsPerMinute)
            matches.Add(Match(10, $"{lastMinute} login attempts in a minute (limit {config.MaxLoginAttemptsPerMinute})", context.Path));
        else if (lastHour > config.MaxLoginAttemptsPerHour)
            matches.Add(Match(10, $"{lastHour} login attempts in an hour (limit {config.MaxLoginAttemptsPerHour})", context.Path));
        return Task.FromResult(matches);
    }

    public static void Cleanup()
    {
        var cutoff = DateTime.UtcNow.AddHours(-1);
        foreach (var (key, queue) in _attempts)
        {
            lock (queue)
            {
                while (queue.Count > 0 && queue.Peek() < cutoff) queue.Dequeue();
                if (queue.Count == 0) _attempts.TryRemove(key, out _);
            }
        }
    }

    private WafRuleMatch Match(int score, string description, string value) => new()
    {
        RuleId = RuleId, RuleName = RuleName, Category = Category, Score = score,
        Description = description, MatchedValue = TruncateMatch(value, 100), MatchedField = "Path"
    };
}
