using System.Collections.Concurrent;
using System.Net;
using SNIAndYarp.Helpers;

namespace SNIAndYarp.WAF;

/// <summary>
/// Domain bazlı özelleştirilmiş WAF block page yönetimi.
/// Domain başına farklı HTML template, logo, site adı ayarlanabilir.
/// </summary>
public static class CustomBlockPages
{
    /// <summary>
    /// Block-page templates keyed by domain, with case ignored. A later SetCustomPages call
    /// replaces the earlier entry.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DomainBlockPages> _domainPages = new(
        StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Domain için özel block page HTML'i kaydeder.
    /// </summary>
    public static void SetCustomPages(string domain, DomainBlockPages pages)
    {
        if (string.IsNullOrEmpty(domain) || pages == null)
            return;

        _domainPages[domain] = pages;
    }

    /// <summary>
    /// Domain için özel sayfaları kaldırır.
    /// </summary>
    public static void RemoveCustomPages(string domain)
    {
        _domainPages.TryRemove(domain, out _);
    }

    /// <summary>
    /// Domain için özel block page HTML'i var mı?
    /// </summary>
    public static bool HasCustomBlockPage(string domain)
    {
        // An entry with an empty block template counts as having no custom page.
        return _domainPages.TryGetValue(domain, out DomainBlockPages? pages)
            && !string.IsNullOrEmpty(pages.BlockPageHtml);
    }

    /// <summary>
    /// Domain için özel logo/site adı/email bilgilerini döndürür.
    /// </summary>
    public static (string logoUrl, string siteName, string contactEmail) GetCustomSettings(string domain)
    {
        // An unknown domain gives three empty strings, never null.
        if (!_domainPages.TryGetValue(domain, out DomainBlockPages? pages))
            return (string.Empty, string.Empty, string.Empty);

        return (
            pages.LogoUrl ?? string.Empty,
            pages.SiteName ?? string.Empty,
            pages.ContactEmail ?? string.Empty
        );
    }

    /// <summary>
    /// İstek engellendiğinde özelleştirilmiş block page'i döndürür (placeholder'ları doldurur).
    /// </summary>
    public static string? GetBlockPage(string domain, WafResult result, string clientIp)
    {
        if (!_domainPages.TryGetValue(domain, out DomainBlockPages? pages)
            || string.IsNullOrEmpty(pages.BlockPageHtml))
        {
            // Null tells the caller to use its default page.
            return null;
        }

        return ReplacePlaceholders(pages.BlockPageHtml, result, clientIp, domain);
    }

    /// <summary>
    /// Rate limit engellendiğinde özelleştirilmiş sayfayı döndürür.
    /// </summary>
    public static string? GetRateLimitPage(string domain, WafResult result, string clientIp)
    {
        if (!_domainPages.TryGetValue(domain, out DomainBlockPages? pages)
            || string.IsNullOrEmpty(pages.RateLimitPageHtml))
        {
            return null;
        }

        return ReplacePlaceholders(pages.RateLimitPageHtml, result, clientIp, domain);
    }

    /// <summary>
    /// Template placeholder'larını gerçek değerlerle doldurur.
    /// </summary>
    private static string ReplacePlaceholders(string template, WafResult result, string clientIp, string domain)
    {
        // A fresh 16-character hex ID is made on every render. It is not stored anywhere in this
        // class.
        string rayId = Guid.NewGuid().ToString("N")[..16];
        // The plain-text list holds the five highest-scoring matches. The HTML list holds only the
        // top three. Each text is HTML-encoded before it is inserted.
        string rules = result.Matches != null
            ? string.Join(", ", result.Matches.OrderByDescending(m => m.Score).Take(5)
                .Select(m => $"{m.RuleId}: {m.Description}"))
            : string.Empty;
        string rulesList = result.Matches != null
            ? string.Join("", result.Matches.OrderByDescending(m => m.Score).Take(3)
                .Select(m => $"<li>{WebUtility.HtmlEncode(m.RuleId)} — {WebUtility.HtmlEncode(m.Description)}</li>"))
            : string.Empty;

        // The replacements run in order. {{RULES}} is replaced before {{RULES_TEXT}}, yet it does
        // not consume the longer token, because "{{RULES_TEXT}}" does not contain "{{RULES}}". The
        // score and status code are not encoded, while the inserted strings are.
        return template
            .Replace("{{REASON}}", WebUtility.HtmlEncode(result.BlockReason ?? "Access Denied"))
            .Replace("{{SCORE}}", result.TotalScore.ToString())
            .Replace("{{RAYID}}", rayId)
            .Replace("{{RULES}}", rulesList)
            .Replace("{{RULES_TEXT}}", WebUtility.HtmlEncode(rules))
            .Replace("{{IP}}", WebUtility.HtmlEncode(clientIp))
            .Replace("{{TIMESTAMP}}", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss UTC"))
            .Replace("{{DOMAIN}}", WebUtility.HtmlEncode(domain))
            .Replace("{{STATUS_CODE}}", result.StatusCode.ToString());
    }
}

/// <summary>
/// Domain bazlı block page template'leri.
/// </summary>
public class DomainBlockPages
{
    /// <summary>
    /// Engelleme sayfası HTML template'i.
    /// Kullanılabilir placeholder'lar: {{REASON}}, {{SCORE}}, {{RAYID}}, {{RULES}}, {{IP}}, {{TIMESTAMP}}, {{DOMAIN}}, {{STATUS_CODE}}
    /// </summary>
    public string? BlockPageHtml { get; set; }

    /// <summary>
    /// Rate limit sayfası HTML template'i.
    /// </summary>
    public string? RateLimitPageHtml { get; set; }

    /// <summary>
    /// Sayfa logo URL'i.
    /// </summary>
    public string? LogoUrl { get; set; }

    /// <summary>
    /// Site adı.
    /// </summary>
    public string? SiteName { get; set; }

    /// <summary>
    /// İletişim e-posta adresi.
    /// </summary>
    public string? ContactEmail { get; set; }
}
