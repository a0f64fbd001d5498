namespace SNIAndYarp.WAF.Rules.Owasp;

/// <summary>
/// Multipart uploads: size over MaxUploadSize, file names with blocked (or, when an allow list is
/// set, unlisted) extensions, double extensions, and script content inside the upload.
/// </summary>
public sealed class FileUploadProtectionRule : RuleBase
{
    private static readonly System.Text.RegularExpressions.Regex _fileName = CompilePattern(@"filename\*?=""?([^""\r\n;]+)");
    private static readonly System.Text.RegularExpressions.Regex _scriptContent = CompilePattern(@"<\?php|<%@?|<script[\s>]|#!/bin/");

    public override string RuleId => "ADV-003";
    public override string RuleName => "File Upload Protection";
    public override string Category => "Advanced";
    public override int Priority => 27;

    public override async Task<List<WafRuleMatch>> EvaluateAsync(WafRequestContext context)
    {
        var matches = new List<WafRuleMatch>();
        if (!context.ContentType.StartsWith("multipart/form-data", StringComparison.OrdinalIgnoreCase)) return matches;
        var config = context.Config;
        if (config.MaxUploadSize > 0 && context.ContentLength > config.MaxUploadSize)
            matches.Add(Match(10, $"Upload larger than {config.MaxUploadSize} bytes", context.ContentLength.ToString(), "Content-Length"));

        var body = await context.GetRequestBodyAsync();
        foreach (System.Text.RegularExpressions.Match m in _fileName.Matches(body))
        {
            var name = m.Groups[1].Value.Trim();
            var ext = Path.GetExtension(name);
            if (string.IsNullOrEmpty(ext)) continue;
            if (config.BlockedFileExtensions.Contains(ext))
                matches.Add(Match(10, "Blocked file extension " + ext, name, "Filename"));
            else if (config.AllowedFileExtensions.Count > 0 && !config.AllowedFileExtensions.Contains(ext))
                matches.Add(Match(7, "File extension not in allow list: " + ext, name, "Filename"));
            else if (Path.GetFileNameWithoutExtension(name) is var stem && config.BlockedFileExtensions.Contains(Path.GetExtension(stem)))
                matches.Add(Match(8, "Double extension hides " + Path.GetExtension(stem), name, "Filename"));
        }
        var script = _scriptContent.Match(body);
        if (script.Success)
            matches.Add(Match(8, "Script content inside upload", script.Value, "Body"));
        return matches;
    }

    private WafRuleMatch Match(int score, string description, string value, string field) => new()
    {
        RuleId = RuleId, RuleName = RuleName, Category = Category, Score = score,
        Description = description, MatchedValue = TruncateMatch(value, 100), MatchedField = field
    };
}
