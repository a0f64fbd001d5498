using SNIAndYarp.WAF.Config;

namespace SNIAndYarp.WAF;

/// <summary>A ready-made custom rule the dashboard can add to a domain.</summary>
public sealed class WafCustomRuleTemplate
{
    public string TemplateId { get; init; } = string.Empty;
    public string Category { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public string Field { get; init; } = "Url";
    public string MatchType { get; init; } = "Contains";
    public string MatchValue { get; init; } = string.Empty;
    public WafAction Action { get; init; } = WafAction.Block;
    public int Score { get; init; } = 10;
    public bool Negate { get; init; }

    public WafCustomRule ToCustomRule() => new()
    {
        Id = Guid.NewGuid().ToString("N"),
        Name = Name,
        Enabled = true,
        Field = Field,
        MatchType = MatchType,
        MatchValue = MatchValue,
        Action = Action,
        Score = Score,
        Negate = Negate
    };
}

public static class WafCustomRuleTemplates
{
    private static readonly List<WafCustomRuleTemplate> _templates =
    [
        new() { TemplateId = "TPL-001", Category = "CMS", Name = "Block WordPress admin", Description = "Blocks /wp-admin and /wp-login.php on sites that do not run WordPress.", Field = "Path", MatchType = "Regex", MatchValue = "^/(wp-admin|wp-login\\.php)" },
        new() { TemplateId = "TPL-002", Category = "CMS", Name = "Block XML-RPC", Description = "Blocks /xmlrpc.php, a common brute-force and pingback target.", Field = "Path", MatchType = "EndsWith", MatchValue = "/xmlrpc.php" },
        new() { TemplateId = "TPL-003", Category = "Files", Name = "Block dotfiles", Description = "Blocks /.env, /.git and other hidden files.", Field = "Path", MatchType = "Regex", MatchValue = "/\\.(env|git|svn|htaccess|htpasswd|DS_Store)" },
        new() { TemplateId = "TPL-004", Category = "Files", Name = "Block backup files", Description = "Blocks .bak, .old, .sql and .swp downloads.", Field = "Path", MatchType = "Regex", MatchValue = "\\.(bak|old|sql|swp|backup)$" },
        new() { TemplateId = "TPL-005", Category = "Bots", Name = "Challenge empty User-Agent", Description = "Challenges requests without a User-Agent.", Field = "UserAgent", MatchType = "Regex", MatchValue = "^.+$", Action = WafAction.Challenge, Score = 5, Negate = true },
        new() { TemplateId = "TPL-006", Category = "Bots", Name = "Block curl and wget", Description = "Blocks command-line HTTP clients.", Field = "UserAgent", MatchType = "Regex", MatchValue = "^(curl|wget)/" },
        new() { TemplateId = "TPL-007", Category = "API", Name = "Only GET/POST on API", Description = "Blocks API methods other than GET and POST.", Field = "Method", MatchType = "Regex", MatchValue = "^(GET|POST|OPTIONS|HEAD)$", Negate = true, Score = 8 },
        new() { TemplateId = "TPL-008", Category = "Admin", Name = "Challenge admin area", Description = "Requires the proof-of-work challenge on /admin.", Field = "Path", MatchType = "StartsWith", MatchValue = "/admin", Action = WafAction.Challenge, Score = 5 }
    ];

    public static IReadOnlyList<WafCustomRuleTemplate> GetAll() => _templates;
}
