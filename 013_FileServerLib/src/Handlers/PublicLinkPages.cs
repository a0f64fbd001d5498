using System;
using System.Net;
using FileServerLib.Models;

namespace FileServerLib.Handlers;

/// <summary>
/// The HTML shell and small pages shown to visitors of public links (error, password prompt,
/// link-preview card), with the encoding and header helpers those pages share.
/// </summary>
internal static class PublicLinkPages
{
    /// <summary>What a messenger's link preview shows for a public link.</summary>
    internal sealed record LinkPreview(string Title, string Description, string Url, string? ImageUrl, string SiteName);

    private const string BaseCss = @":root{--bg:#11131a;--panel:#1b1e28;--panel2:#222633;--border:#333a4d;--text:#e7e9ee;--muted:#9aa3b5;--accent:#4f8cff;--ok:#3ecf8e;--danger:#ff6b6b;--radius:8px;color-scheme:dark;}
*{box-sizing:border-box;}body{margin:0;font-family:system-ui,-apple-system,Segoe UI,Roboto,sans-serif;background:var(--bg);color:var(--text);}
.container{max-width:560px;margin:48px auto;padding:0 16px;}
.card{background:var(--panel);border:1px solid var(--border);border-radius:var(--radius);padding:24px;}
h1{font-size:20px;margin:0 0 8px;}.subtitle,.hint,.note{color:var(--muted);font-size:13px;}
.field{margin-bottom:12px;}label{display:block;font-size:13px;margin-bottom:4px;}
input[type=text],input[type=password],textarea{width:100%;padding:9px 10px;border-radius:var(--radius);border:1px solid var(--border);background:var(--panel2);color:var(--text);font:inherit;}
.btn{padding:9px 16px;border-radius:var(--radius);border:1px solid var(--border);background:var(--panel2);color:var(--text);cursor:pointer;font:inherit;}
.btn.primary{background:var(--accent);border-color:var(--accent);color:#fff;}.btn:disabled{opacity:.5;cursor:default;}
.error{color:var(--danger);font-size:13px;margin-bottom:10px;}";

    public static string H(string? value) => WebUtility.HtmlEncode(value ?? string.Empty);

    /// <summary>A complete page: title, base CSS plus <paramref name="css"/>, body, script and preview meta tags.</summary>
    public static string Shell(string title, string css, string body, string scripts, string previewTags)
    {
        return "<!DOCTYPE html>\r\n<html lang=\"en\"><head><meta charset=\"utf-8\">"
            + "<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">"
            + "<meta name=\"robots\" content=\"noindex, nofollow\"><meta name=\"referrer\" content=\"no-referrer\">"
            + "<title>" + H(title) + "</title>" + (previewTags ?? string.Empty)
            + "<style>" + BaseCss + (css ?? string.Empty) + "</style></head><body>"
            + body
            + (string.IsNullOrEmpty(scripts) ? string.Empty : "<script>" + scripts + "</script>")
            + "</body></html>";
    }

    public static string Error(string title, string message, string detail)
    {
        var body = "<div class=\"container\"><div class=\"card\"><h1>" + H(title) + "</h1><p>" + H(message)
            + "</p><p class=\"hint\">" + H(detail) + "</p></div></div>";
        return Shell(title, string.Empty, body, string.Empty, string.Empty);
    }

    /// <summary>The password prompt; the form posts the password back to the same address.</summary>
    public static string Password(string serverTitle, string subject, bool wrongPassword, string subtitle, string buttonText, string previewTags)
    {
        var body = "<div class=\"container\"><div class=\"card\"><h1>" + H(subject) + "</h1>"
            + "<p class=\"subtitle\">" + H(subtitle) + "</p>"
            + (wrongPassword ? "<div class=\"error\" role=\"alert\">Incorrect password. Please try again.</div>" : string.Empty)
            + "<form method=\"post\"><div class=\"field\"><label for=\"password\">Password</label>"
            + "<input id=\"password\" name=\"password\" type=\"password\" autocomplete=\"current-password\" autofocus required></div>"
            + "<button class=\"btn primary\" type=\"submit\">" + H(buttonText) + "</button></form>"
            + "<p class=\"note\">" + H(serverTitle) + "</p></div></div>";
        return Shell(subject + " - " + serverTitle, string.Empty, body, string.Empty, previewTags);
    }

    public static string FormatBytes(long bytes)
    {
        string[] units = { "B", "KB", "MB", "GB", "TB" };
        double size = bytes;
        int unit = 0;
        while (size >= 1024 && unit < units.Length - 1)
        {
            size /= 1024;
            unit++;
        }
        return unit == 0 ? $"{bytes} B" : $"{size:0.##} {units[unit]}";
    }

    /// <summary>Keeps browsers and proxies from storing a link page.</summary>
    public static void NoStore(HttpListenerResponse response)
    {
        response.Headers["Cache-Control"] = "no-store, max-age=0";
        response.Headers["Pragma"] = "no-cache";
    }

    /// <summary>True for the bots messengers and social sites send to build a link preview.</summary>
    public static bool IsLinkUnfurler(string? userAgent)
    {
        if (string.IsNullOrEmpty(userAgent)) return false;
        string[] bots =
        {
            "facebookexternalhit", "Facebot", "Twitterbot", "Slackbot", "Slack-ImgProxy", "Discordbot", "TelegramBot",
            "WhatsApp", "LinkedInBot", "SkypeUriPreview", "Iframely", "redditbot", "Applebot", "Pinterest", "vkShare",
            "Embedly", "Mastodon", "SignalBot", "Teams"
        };
        foreach (var bot in bots)
        {
            if (userAgent.Contains(bot, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    public static LinkPreview BuildPreview(PublicLink link, string fileName, string serverTitle, string baseUrl, string? imageUrl)
    {
        var title = !string.IsNullOrWhiteSpace(link.Title) ? link.Title! : link.IsUpload ? "Send files" : fileName;
        var description = link.IsUpload
            ? "Upload files for " + serverTitle
            : link.IsView ? "View " + fileName + " on " + serverTitle : "Download " + fileName + " from " + serverTitle;
        if (!string.IsNullOrEmpty(link.Password)) description += " (password protected)";
        return new LinkPreview(title, description, link.GetPublicUrl(baseUrl), imageUrl, serverTitle);
    }

    /// <summary>Open Graph and Twitter card tags for the page head.</summary>
    public static string PreviewTags(LinkPreview preview, string serverTitle)
    {
        var tags = "<meta property=\"og:type\" content=\"website\">"
            + "<meta property=\"og:site_name\" content=\"" + H(string.IsNullOrEmpty(preview.SiteName) ? serverTitle : preview.SiteName) + "\">"
            + "<meta property=\"og:title\" content=\"" + H(preview.Title) + "\">"
            + "<meta property=\"og:description\" content=\"" + H(preview.Description) + "\">"
            + "<meta property=\"og:url\" content=\"" + H(preview.Url) + "\">";
        if (!string.IsNullOrEmpty(preview.ImageUrl))
        {
            tags += "<meta property=\"og:image\" content=\"" + H(preview.ImageUrl) + "\">"
                + "<meta name=\"twitter:card\" content=\"summary_large_image\">";
        }
        else
        {
            tags += "<meta name=\"twitter:card\" content=\"summary\">";
        }
        return tags;
    }

    /// <summary>The minimal page a link unfurler gets: only the preview card, no file.</summary>
    public static string PreviewPage(LinkPreview preview, string serverTitle)
    {
        var body = "<div class=\"container\"><div class=\"card\"><h1>" + H(preview.Title) + "</h1><p>" + H(preview.Description)
            + "</p><p class=\"note\"><a href=\"" + H(preview.Url) + "\" style=\"color:var(--accent)\">" + H(preview.Url) + "</a></p></div></div>";
        return Shell(preview.Title + " - " + serverTitle, string.Empty, body, string.Empty, PreviewTags(preview, serverTitle));
    }
}
