using System;
using System.Net;
using FileServerLib.Models;

namespace FileServerLib.Services;

/// <summary>
/// Adds the installable-app tags (manifest, theme colour, touch icon, service worker) to a page
/// head, pointing at the files PwaHandlers serves.
/// </summary>
public static class PwaMarkup
{
    public static string Apply(string html, FileServerConfig config)
    {
        if (string.IsNullOrEmpty(html) || config == null || !config.PwaEnabled) return html;
        if (html.Contains("manifest.webmanifest", StringComparison.OrdinalIgnoreCase)) return html;
        int head = html.IndexOf("</head>", StringComparison.OrdinalIgnoreCase);
        if (head < 0) return html;
        var color = WebUtility.HtmlEncode(string.IsNullOrWhiteSpace(config.PwaThemeColor) ? "#1e1e2e" : config.PwaThemeColor);
        var tags =
            "<link rel=\"manifest\" href=\"/manifest.webmanifest\">" +
            $"<meta name=\"theme-color\" content=\"{color}\">" +
            "<link rel=\"apple-touch-icon\" href=\"/apple-touch-icon.png\">" +
            "<script>if('serviceWorker' in navigator){navigator.serviceWorker.register('/sw.js').catch(function(){});}</script>";
        return html.Insert(head, tags);
    }
}
