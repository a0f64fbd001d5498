using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace SNIAndYarp.WAF;

/// <summary>
///     Result of checking a dashboard session.
/// </summary>
public sealed class DashboardAuthResult
{
    /// <summary>True when the caller presented a valid session key.</summary>
    public bool IsAuthenticated { get; set; }

    /// <summary>True when the session has admin rights.</summary>
    public bool IsAdmin { get; set; }

    /// <summary>Domain the session is scoped to, if any.</summary>
    public string? AllowedDomain { get; set; }

    /// <summary>The key itself, if any.</summary>
    public string? Key { get; set; }

    /// <summary>Unauthenticated result for unknown / missing keys.</summary>
    public static readonly DashboardAuthResult Unauthenticated = new()
    {
        IsAuthenticated = false,
        IsAdmin = false,
        AllowedDomain = null,
        Key = null
    };
}

/// <summary>
/// A body that omits durationMinutes bans for 60 minutes.
/// </summary>
internal class IpBanRequest
{
    [JsonPropertyName("durationMinutes")]
    public int DurationMinutes { get; set; } = 60;
}

internal class LoginRequest
{
    [JsonPropertyName("key")]
    public string Key { get; set; } = string.Empty;
}

/// <summary>
///     Builds the HTML for the WAF dashboard page, applying session-aware UI rendering.
/// </summary>
public static class WafDashboardView
{
    /// <summary>
    /// A user scoped to one domain gets the domain badge and a pre-filled host filter; admins get
    /// neither.
    /// </summary>
    public static string GenerateHtml(DashboardAuthResult auth, string dashboardPrefix = "/.well-known/waf-dashboard")
    {
        // Determine UI behavior based on auth result
        bool isAdmin = auth.IsAdmin;
        // A missing domain becomes an empty string, so the escapes, badge and JS value see ""
        // rather than null.
        string hostname = auth.AllowedDomain ?? "";

        // Escape the hostname for safe HTML/JS embedding
        string escapedHostname = EscapeHtml(hostname);
        string escapedHostnameJs = EscapeJs(hostname);

        // Session badge
        string badgeClass = isAdmin ? "auth-admin" : "auth-domain";
        // Uses the HTML-escaped hostname because the badge text lands in markup; an admin badge
        // never shows a domain.
        string badgeText = isAdmin ? "👑 ADMIN" : "🌐 " + escapedHostname;

        // Host filter: pre-fill it for non-admin users
        string hostFilterValue = !isAdmin && !string.IsNullOrEmpty(hostname)
            ? "value=\"" + escapedHostname + "\""
            : "";

        // Placeholder text for the configuration panel
        string configPlaceholder = isAdmin
            ? "Select a domain to configure its WAF settings."
            : "Loading your domain configuration...";

        // Keys are template placeholder names; the values are inserted without further escaping
        // here, so hostname-derived values go in pre-escaped for HTML or JS.
        var sbReplacements = new Dictionary<string, string>
        {
            ["AUTH_BADGE_CLASS"] = badgeClass,
            ["AUTH_BADGE_TEXT"] = badgeText,
            ["IS_ADMIN_JS"] = isAdmin ? "true" : "false",
            ["ALLOWED_DOMAIN_JS"] = escapedHostnameJs,
            ["HOST_FILTER_VALUE"] = hostFilterValue,
            ["CONFIG_PLACEHOLDER"] = configPlaceholder,
            ["DASHBOARD_BASE"] = dashboardPrefix
        };

        var boolReplacements = new Dictionary<string, bool>
        {
            ["IS_ADMIN"] = isAdmin
        };

        // When the template cannot be rendered, a fixed fallback page is returned, so the method
        // never returns null.
        return WafViewLoader.RenderFull("waf-dashboard", sbReplacements, boolReplacements)
               ?? "<html><body><h1>WAF Dashboard</h1><p>Dashboard view template not found.</p></body></html>";
    }

    private static string EscapeJs(string input)
    {
        if (string.IsNullOrEmpty(input)) return string.Empty;
        // Backslash must be doubled first; doing it after the quote escapes would double the
        // backslashes those escapes add. Example: a'b becomes a\'b, not a\\'b.
        return input
            .Replace("\\", "\\\\")
            .Replace("'", "\\'")
            .Replace("\"", "\\\"")
            .Replace("\n", "\\n")
            .Replace("\r", "\\r");
    }

    private static string EscapeHtml(string input)
    {
        return System.Net.WebUtility.HtmlEncode(input ?? string.Empty);
    }
}
