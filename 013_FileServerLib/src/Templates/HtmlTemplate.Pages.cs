/*
 * Renders the server's HTML pages (main, login and vault) and its application script from
 * templates loaded through TemplateEngine. Each page replaces `{{KEY}}` placeholders with values
 * that are HTML-encoded (H) or JavaScript-encoded (J) for the place they land. When the config
 * enables production assets and has a CDN base URL, the main page swaps its inline styles and
 * module scripts for versioned CDN links and appends the bundle check script. The version query is
 * the last-write ticks of a local `dist` copy, found by walking up from the base directory, and
 * falls back to the assembly's timestamp or version. Most page builders catch template failures
 * and return a page built in code instead. TryResolveProductionAssetRequestPath uses the same
 * upward search to map a request path onto a local `dist` file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using FileServerLib.Models;

namespace FileServerLib.Templates;

/// <summary>
/// Provides HTML template rendering functionality using external template files
/// </summary>
public static partial class HtmlTemplate
{
    /// <summary>
    /// Encodes a string for safe HTML attribute/text context (e.g. <c>&lt;title&gt;</c>,
    /// <c>&lt;option value="…"&gt;</c>, or a template variable substituted in HTML).
    /// Escapes <c>&amp;</c>, <c>&lt;</c>, <c>&gt;</c>, <c>&quot;</c>, and <c>&#39;</c>.
    /// </summary>
    private static string H(string value) => System.Net.WebUtility.HtmlEncode(value ?? string.Empty);

    /// <summary>
    /// Encodes a string for safe embedding in a JavaScript string literal within a
    /// <c>&lt;script&gt;</c> block. Escapes <c>&lt;/</c> to prevent script-context breakout
    /// (e.g. <c>&lt;/script&gt;</c>) and handles the other JS string-escape characters.
    /// </summary>
    private static string J(string value) => JavaScriptEncoder.Default.Encode(value ?? string.Empty);

    /// <summary>
    /// Builds the CDN URL for one asset and adds a version query that changes whenever the local
    /// copy changes. For example, base `…/dist/` and `fileserver.min.css` become
    /// `…/dist/fileserver.min.css?v=&lt;ticks&gt;`.
    /// </summary>
    private static string BuildProductionAssetUrl(string cdnBaseUrl, string fileName)
    {
        // Removing trailing slashes first means the join below adds exactly one slash, even for a
        // base ending in `//`.
        cdnBaseUrl = cdnBaseUrl.TrimEnd('/');
        // The trimmed base is passed on so any `dist/...` segments in its path become the first
        // candidate when the local file is searched for.
        var version = GetProductionAssetVersion(fileName, cdnBaseUrl);

        // An empty version means every lookup failed, so the URL is left without a query string.
        return string.IsNullOrWhiteSpace(version)
            ? $"{cdnBaseUrl}/{fileName}"
            : $"{cdnBaseUrl}/{fileName}?v={Uri.EscapeDataString(version)}";
    }

    /// <summary>
    /// Timestamp of the locally installed asset (from <c>dist/</c>), so the URL changes with
    /// every update and the CDN does not serve a cached <c>.js</c> / <c>.css</c>.
    /// Falls back to the assembly version.
    /// </summary>
    private static string GetProductionAssetVersion(string fileName, string? cdnBaseUrl = null)
    {
        // First choice is the local asset itself. Any I/O exception here falls through to the
        // assembly-based version.
        try
        {
            // Candidates are tried in order, and the first existing file wins.
            if (TryResolveDistAssetPath(fileName, cdnBaseUrl, out var assetPath))
            {
                // UTC is used so the value does not depend on the machine's time zone.
                var lastWrite = File.GetLastWriteTimeUtc(assetPath);
                // Invariant-culture ticks give a digits-only value that is the same on every
                // culture, so the cache-busting query stays URL-friendly.
                return lastWrite.Ticks.ToString(CultureInfo.InvariantCulture);
            }
        }
        catch
        {
            // fallback below
        }

        // Second choice: tie the version to the library's own build.
        try
        {
            // Location can be empty, which the whitespace check covers before File.Exists is
            // tried.
            var asmPath = typeof(HtmlTemplate).Assembly.Location;
            if (!string.IsNullOrWhiteSpace(asmPath) && File.Exists(asmPath))
            {
                var lastWrite = File.GetLastWriteTimeUtc(asmPath);
                return lastWrite.Ticks.ToString(CultureInfo.InvariantCulture);
            }

            // With no file on disk, the assembly version string is used, or an empty string if it
            // has none.
            return typeof(HtmlTemplate).Assembly.GetName().Version?.ToString() ?? string.Empty;
        }
        catch
        {
            // Any failure yields an empty version, which BuildProductionAssetUrl treats as "no
            // query".
            return string.Empty;
        }
    }

    /// <summary>
    /// Maps a request path onto a file under a local `dist` folder. For example,
    /// `/x/dist/v2/fileserver.min.js?t=1` becomes the segments `x, dist, v2, fileserver.min.js`,
    /// keeps `dist/v2/fileserver.min.js`, and then searches upward from the base directory. Returns
    /// false for empty input, for a path with no `dist` segment, or when `dist` is the last
    /// segment.
    /// </summary>
    public static bool TryResolveProductionAssetRequestPath(string? requestPath, out string assetPath)
    {
        // The out value must be assigned on every return path, so it starts empty.
        assetPath = string.Empty;
        if (string.IsNullOrWhiteSpace(requestPath))
        {
            return false;
        }

        // Backslashes become slashes so that both separator styles split the same way.
        var normalizedPath = requestPath.Replace('\\', '/');
        // Everything from the first `?` or `#` is dropped, because query and fragment are not part
        // of the file name.
        var queryIndex = normalizedPath.IndexOfAny(['?', '#']);
        if (queryIndex >= 0)
        {
            normalizedPath = normalizedPath[..queryIndex];
        }

        // RemoveEmptyEntries folds doubled slashes, and TrimEntries strips spaces around each
        // segment.
        var segments = normalizedPath.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var distIndex = Array.FindIndex(segments, s => string.Equals(s, "dist", StringComparison.OrdinalIgnoreCase));
        // Only the first `dist` segment counts, and at least one segment must follow it.
        if (distIndex < 0 || distIndex >= segments.Length - 1)
        {
            return false;
        }

        // `dist` itself is kept as the first segment, so the relative path always starts at a
        // `dist` folder.
        var requestedSegments = segments.Skip(distIndex).ToArray();
        // Segments are already trimmed, so " .. " is caught here too. Without this check,
        // Path.Combine could climb out of dist/, or start over at a rooted (drive-letter) segment.
        if (requestedSegments.Any(s => s is "." or ".." || Path.IsPathRooted(s)))
        {
            // A dot segment or rooted segment rejects the whole request instead of being skipped.
            return false;
        }

        // Path.Combine joins with the platform separator before the upward search.
        return TryResolveRelativeAssetPath(Path.Combine(requestedSegments), out assetPath);
    }

    /// <summary>
    /// Finds the local copy of a CDN asset by trying each candidate relative path against every
    /// ancestor of the base directory.
    /// </summary>
    private static bool TryResolveDistAssetPath(string fileName, string? cdnBaseUrl, out string assetPath)
    {
        var candidates = GetAssetRelativeCandidates(fileName, cdnBaseUrl);

        foreach (var relativePath in candidates)
        {
            if (TryResolveRelativeAssetPath(relativePath, out assetPath))
            {
                return true;
            }
        }

        // Reached only when no candidate exists under any ancestor.
        assetPath = string.Empty;
        return false;
    }

    /// <summary>
    /// Walks from the process base directory up to the filesystem root and returns the nearest
    /// ancestor holding relativePath. For example, from `/app/bin/Release` it checks
    /// `/app/bin/Release/dist/x`, then `/app/bin/dist/x`, then `/app/dist/x`, then `/dist/x`.
    /// </summary>
    private static bool TryResolveRelativeAssetPath(string relativePath, out string assetPath)
    {
        // The start is the base directory, not the working directory, so the result does not
        // depend on where the process was launched.
        var startDirectory = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        for (var cursor = startDirectory; cursor != null; cursor = cursor.Parent)
        {
            var candidate = Path.Combine(cursor.FullName, relativePath);
            if (File.Exists(candidate))
            {
                assetPath = candidate;
                return true;
            }
        }

        assetPath = string.Empty;
        return false;
    }

    private static IReadOnlyList<string> GetAssetRelativeCandidates(string fileName, string? cdnBaseUrl)
    {
        var candidates = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void Add(string[] segments)
        {
            var relative = Path.Combine(segments);
            if (seen.Add(relative))
            {
                candidates.Add(relative);
            }
        }

        if (TryExtractDistSegments(cdnBaseUrl, out var cdnSegments))
        {
            // The collection spread appends the file name after the CDN's `dist` segments.
            Add([.. cdnSegments, fileName]);
        }

        Add(["dist", fileName]);
        Add(["dist", "v2", fileName]);

        return candidates;

    }

    /// <summary>
    /// Extracts the URL path from its first `dist` segment onward. For example, the path
    /// `/assets/dist/v2` gives `dist, v2`. A relative or unparsable URL returns false.
    /// </summary>
    private static bool TryExtractDistSegments(string? cdnBaseUrl, out string[] distSegments)
    {
        distSegments = [];
        if (string.IsNullOrWhiteSpace(cdnBaseUrl) || !Uri.TryCreate(cdnBaseUrl, UriKind.Absolute, out var uri))
        {
            return false;
        }

        var segments = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var distIndex = Array.FindIndex(segments, s => string.Equals(s, "dist", StringComparison.OrdinalIgnoreCase));
        if (distIndex < 0)
        {
            return false;
        }

        distSegments = segments.Skip(distIndex).ToArray();
        // When a `dist` segment was found this is at least one element, because the result
        // includes `dist` itself.
        return distSegments.Length > 0;
    }



    /// <summary>
    /// Returns the main page. The CDN variant is used only when production assets are on, a CDN
    /// base URL is set and preferLocalAssets is false; otherwise the local `index.html` is
    /// rendered.
    /// </summary>
    public static string GetMainPage(string title, string currentPath, string theme = "auto", FileServerConfig config = null, bool preferLocalAssets = false)
    {
        if (config?.UseProductionAssets == true && !string.IsNullOrEmpty(config.CdnBaseUrl) && !preferLocalAssets)
        {
            return GetProductionHtml(title, currentPath, theme, config.CdnBaseUrl);
        }

        try
        {
            // LoadTemplate throws FileNotFoundException when neither an embedded resource nor a
            // file is found, and the catch turns that into the error page.
            var html = TemplateEngine.LoadTemplate("index.html");

            // CURRENT_PATH uses J, so the template is expected to place it inside a JavaScript
            // string literal, while TITLE and THEME go into HTML.
            var variables = new Dictionary<string, string>
            {
                ["TITLE"] = H(title),
                ["CURRENT_PATH"] = J(currentPath),
                ["THEME"] = H(theme)
            };

            return TemplateEngine.Render(html, variables);
        }
        catch
        {
            return GetFallbackTemplate(title, currentPath, theme);
        }
    }

    /// <summary>
    /// Renders `app.js`. TemplateEngine caches only `.html` names, so this template is read from
    /// disk on every call.
    /// </summary>
    public static string GetJavaScript(string currentPath = "/")
    {
        try
        {
            var js = TemplateEngine.LoadTemplate("app.js");

            var variables = new Dictionary<string, string>
            {
                ["CURRENT_PATH"] = J(currentPath)
            };

            return TemplateEngine.Render(js, variables);
        }
        catch
        {
            // On failure it returns a script that logs an error to the browser console instead of
            // throwing to the caller.
            return "console.error('Failed to load application JavaScript');";
        }
    }

    /// <summary>
    /// Production HTML: loads the JS and CSS from the CDN and a HTML shell.
    /// </summary>
    private static string GetProductionHtml(string title, string currentPath, string theme, string cdnBaseUrl)
    {
        // Any exception from loading, rendering or a regex timeout drops into the catch and yields
        // the minimal page.
        try
        {
            var html = TemplateEngine.LoadTemplate("index.html");

            var variables = new Dictionary<string, string>
            {
                ["TITLE"] = H(title),
                ["CURRENT_PATH"] = J(currentPath),
                ["THEME"] = H(theme)
            };

            // Placeholders are substituted before the rewrites below, so the regexes operate on
            // the final markup.
            var processedHtml = TemplateEngine.Render(html, variables);

            // URL versioned by build
            var cssUrl = BuildProductionAssetUrl(cdnBaseUrl, "fileserver.min.css");
            // Both URLs are built before the three rewrites below. Each Regex.Replace has a
            // two-second timeout, and a timeout exception reaches the catch.
            var jsUrl = BuildProductionAssetUrl(cdnBaseUrl, "fileserver.min.js");

            // Replace the large inline <style> block with a versioned CSS link
            processedHtml = Regex.Replace(
                processedHtml,
                "<style[\\s\\S]*?</style>",
                $"<link rel=\"stylesheet\" href=\"{cssUrl}\">",
                RegexOptions.Singleline,
                TimeSpan.FromSeconds(2));

            // Remove the legacy injected script (window.__FS_CURRENT_PATH__...) so CDN markup
            // does not carry GatewayWebPath into local fallback HTML.
            processedHtml = Regex.Replace(
                processedHtml,
                "\\s*<script>(?:(?!</?script)[\\s\\S])*?window\\.__FS_CURRENT_PATH__(?:(?!</script>)[\\s\\S])*?</script>\\s*",
                "",
                RegexOptions.Singleline,
                TimeSpan.FromSeconds(2));

            // Remove modular JS when a new build bundle is version-specified
            processedHtml = Regex.Replace(
                processedHtml,
                "\\s*<script\\s+src=\"/js/modules/[^\"]+\\.js\"\\s*></script>\\s*",
                "",
                RegexOptions.Singleline,
                TimeSpan.FromSeconds(2));

            // Build script with JSON variables (safe quoting)
            var currentPathJs = JsonSerializer.Serialize(currentPath);
            // JsonSerializer.Serialize produces a quoted JSON string, which is a valid JavaScript
            // literal. Its default encoder also escapes HTML-sensitive characters such as `<` and
            // `>`.
            var titleJs = JsonSerializer.Serialize(title);
            var themeJs = JsonSerializer.Serialize(theme);
            // Every `</body>` occurrence is replaced. Order matters: the globals are set before
            // the bundle runs, and the check script comes after it so it can look for the bundle's
            // result. A template with no `</body>` gets none of these scripts.
            processedHtml = processedHtml.Replace("</body>",
                $@"<script>
                window.__FS_CURRENT_PATH__ = {currentPathJs};
                window.__FS_TITLE__ = {titleJs};
                window.__FS_THEME__ = {themeJs};
            </script>
            <script src=""{jsUrl}""></script>
            <script>{CdnBundleCheckScript}</script>
        </body>");

            return processedHtml;
        }
        catch
        {
            // If it fails, build the HTML from scratch
            return GetMinimalProductionHtml(title, currentPath, theme, cdnBaseUrl);
        }
    }

    /// <summary>
    /// HTML mínimo en caso de error cargando el template
    /// </summary>
    private static string GetMinimalProductionHtml(string title, string currentPath, string theme, string cdnBaseUrl)
    {
        // Built entirely in code with no template, so only URL building could fail here. Values go
        // through J inside double quotes rather than through JSON serialization.
        var cssUrl = BuildProductionAssetUrl(cdnBaseUrl, "fileserver.min.css");
        var jsUrl = BuildProductionAssetUrl(cdnBaseUrl, "fileserver.min.js");

        return $@"<!DOCTYPE html>
        <html lang=""en"" data-theme=""{H(theme)}"">
        <head>
            <meta charset=""UTF-8"">
            <meta name=""viewport"" content=""width=device-width, initial-scale=1.0"">
            <title>{H(title)}</title>
            <link rel=""stylesheet"" href=""{cssUrl}"">
        </head>
        <body>
            <div id=""app"">
                <div style=""display:flex;align-items:center;justify-content:center;height:100vh;font-family:system-ui;color:#666"">
                    <div style=""text-align:center"">
                        <div style=""font-size:48px;margin-bottom:16px"">📁</div>
                        <div style=""font-size:18px;font-weight:600;margin-bottom:8px"">Loading File Server...</div>
                        <div style=""font-size:14px"">Please wait</div>
                    </div>
                </div>
            </div>
            <script>
                window.__FS_CURRENT_PATH__ = ""{J(currentPath)}"";
                window.__FS_TITLE__ = ""{J(title)}"";
                window.__FS_THEME__ = ""{J(theme)}"";
            </script>
            <script src=""{jsUrl}""></script>
        </body>
        </html>";
    }

    /// <summary>
    /// Returns the login page. Unlike GetMainPage it has no local-assets override, so the
    /// production branch is taken whenever production assets and a CDN base URL are configured.
    /// </summary>
    public static string GetLoginPage(string title, string theme = "auto", FileServerConfig config = null)
    {
        if (config?.UseProductionAssets == true && !string.IsNullOrEmpty(config.CdnBaseUrl))
        {
            return GetProductionLoginHtml(title, theme, config.CdnBaseUrl);
        }

        try
        {
            var html = TemplateEngine.LoadTemplate("login.html");

            var variables = new Dictionary<string, string>
            {
                ["TITLE"] = H(title),
                ["THEME"] = H(theme)
            };

            var rendered = TemplateEngine.Render(html, variables);
            // PwaMarkup is applied only on this local branch and only when a config is supplied.
            return config is not null ? Services.PwaMarkup.Apply(rendered, config) : rendered;
        }
        catch
        {
            return GetFallbackLoginTemplate(title, theme);
        }
    }

    /// <summary>
    /// Personal vault page (Bitwarden-compatible clients).
    /// </summary>
    public static string GetBitwardenVaultPage(FileServerConfig config = null)
    {
        // There is no try/catch here, so a missing `bitwarden.html` reaches the caller as
        // FileNotFoundException. A null config falls back to the title "Vault" and the theme
        // "auto".
        var html = TemplateEngine.LoadTemplate("bitwarden.html");
        var variables = new Dictionary<string, string>
        {
            ["TITLE"] = H(config?.Title ?? "Vault"),
            ["THEME"] = H(config?.Theme ?? "auto")
        };
        return TemplateEngine.Render(html, variables);
    }

    /// <summary>
    /// Genera login HTML para producción a partir de la plantilla local
    /// </summary>
    private static string GetProductionLoginHtml(string title, string theme, string cdnBaseUrl)
    {
        try
        {
            var html = TemplateEngine.LoadTemplate("login.html");

            var variables = new Dictionary<string, string>
            {
                ["TITLE"] = H(title),
                ["THEME"] = H(theme)
            };

            // Renders the same local `login.html` with the same variables as the non-production
            // branch.
            return TemplateEngine.Render(html, variables);
        }
        catch
        {
            return GetFallbackLoginTemplate(title, theme);
        }
    }

    /// <summary>
    /// Plantilla de login básica como fallback
    /// </summary>
    private static string GetFallbackLoginTemplate(string title, string theme)
    {
        // Doubled braces are literal braces in this interpolated verbatim string. The inline
        // script posts JSON credentials to `/api/login`, redirects to `/` when `data.success` is
        // true, and otherwise shows the returned message.
        return $@"<!DOCTYPE html>
        <html lang=""en"" data-theme=""{H(theme)}"">
        <head>
            <meta charset=""UTF-8"">
            <meta name=""viewport"" content=""width=device-width, initial-scale=1.0"">
            <title>{H(title)} - Login</title>
            <style>
                body {{ 
                    font-family: system-ui, -apple-system, sans-serif;
                    background: linear-gradient(135deg, #667eea 0%, #764ba2 100%);
                    display: flex;
                    align-items: center;
                    justify-content: center;
                    min-height: 100vh;
                }}
                .login-container {{
                    background: white;
                    padding: 40px;
                    border-radius: 12px;
                    box-shadow: 0 20px 60px rgba(0,0,0,0.3);
                    width: 100%;
                    max-width: 400px;
                }}
                h1 {{ color: #333; margin-bottom: 30px; text-align: center; }}
                .form-group {{ margin-bottom: 20px; }}
                label {{ display: block; margin-bottom: 8px; color: #555; font-weight: 500; }}
                input {{
                    width: 100%;
                    padding: 12px;
                    border: 2px solid #e0e0e0;
                    border-radius: 6px;
                    font-size: 16px;
                    transition: border-color 0.3s;
                }}
                input:focus {{ outline: none; border-color: #667eea; }}
                button {{
                    width: 100%;
                    padding: 14px;
                    background: linear-gradient(135deg, #667eea 0%, #764ba2 100%);
                    color: white;
                    border: none;
                    border-radius: 6px;
                    font-size: 16px;
                    font-weight: 600;
                    cursor: pointer;
                    transition: transform 0.2s;
                }}
                button:hover {{ transform: translateY(-2px); }}
                button:active {{ transform: translateY(0); }}
                .error {{ color: #e53e3e; background: #fed7d7; padding: 12px; border-radius: 6px; margin-bottom: 20px; display: none; }}
            </style>
        </head>
        <body>
            <div class=""login-container"">
                <h1>🔐 {H(title)}</h1>
                <div class=""error"" id=""error""></div>
                <form id=""loginForm"">
                    <div class=""form-group"">
                        <label for=""username"">Username</label>
                        <input type=""text"" id=""username"" name=""username"" required autofocus>
                    </div>
                    <div class=""form-group"">
                        <label for=""password"">Password</label>
                        <input type=""password"" id=""password"" name=""password"" required>
                    </div>
                    <button type=""submit"">Login</button>
                </form>
            </div>
            <script>
                document.getElementById('loginForm').addEventListener('submit', async (e) => {{
                    e.preventDefault();
                    const errorEl = document.getElementById('error');
                    const username = document.getElementById('username').value;
                    const password = document.getElementById('password').value;

                    try {{
                        const res = await fetch('/api/login', {{
                            method: 'POST',
                            headers: {{ 'Content-Type': 'application/json' }},
                            body: JSON.stringify({{ username, password }})
                        }});

                        const data = await res.json();

                        if (data.success) {{
                            window.location.href = '/';
                        }} else {{
                            errorEl.textContent = data.message || 'Login failed';
                            errorEl.style.display = 'block';
                        }}
                    }} catch (err) {{
                        errorEl.textContent = 'Connection error';
                        errorEl.style.display = 'block';
                    }}
                }});
            </script>
        </body>
        </html>";
    }

    /// <summary>
    /// Error page for the main view. It shows no file UI, only a message, and currentPath is
    /// HTML-encoded here because it appears as page text.
    /// </summary>
    private static string GetFallbackTemplate(string title, string currentPath, string theme)
    {
        return $@"<!DOCTYPE html>
        <html lang='en' data-theme='{H(theme)}'>
        <head>
            <meta charset='UTF-8'>
            <meta name='viewport' content='width=device-width, initial-scale=1.0'>
            <title>{H(title)}</title>
            <style>
                body {{ font-family: system-ui; padding: 20px; background: #f5f5f5; }}
                .container {{ max-width: 1200px; margin: 0 auto; background: white; padding: 20px; border-radius: 8px; }}
                h1 {{ color: #333; margin-bottom: 20px; }}
                .error {{ color: red; padding: 15px; background: #fee; border-radius: 4px; }}
            </style>
        </head>
        <body>
            <div class='container'>
                <h1>?? {H(title)}</h1>
                <div class='error'>
                    <strong>Template Loading Error</strong>
                    <p>The external template files could not be loaded. Please ensure the Templates folder exists with index.html and app.js files.</p>
                    <p>Current Path: {H(currentPath)}</p>
                </div>
            </div>
        </body>
        </html>";
    }
}
