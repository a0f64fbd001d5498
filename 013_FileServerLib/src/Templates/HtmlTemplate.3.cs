/*
 * Builds the HTML for the file server's main, login and vault pages, and the text of the app
 * script. It picks either local template rendering or production markup that points at minified
 * CSS and JS under a CDN base URL. Each page loads a template through TemplateEngine and fills its
 * double-brace placeholders. Production pages then rewrite the markup and add the bootstrap
 * globals and the bundle script. When loading throws, built-in fallback markup is returned. Asset
 * URLs carry a ?v= value taken from the write time of a matching dist file, found by walking up
 * from the app base directory. TryResolveProductionAssetRequestPath uses the same upward search to
 * map incoming request paths to files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Linq;
using FileServerLib.Models;

namespace FileServerLib.Templates
{
    /// <summary>
    /// HTML Template - Loads external files instead of embedded strings
    /// </summary>
    public static class HtmlTemplate
    {
        /// <summary>
        /// A base ending in "dist/" plus "fileserver.min.css" gives
        /// "…dist/fileserver.min.css?v=&lt;ticks&gt;". The ?v= query is left off when the version
        /// is empty or whitespace, and the version is escaped so it is valid inside a query string.
        /// </summary>
        private static string BuildProductionAssetUrl(string cdnBaseUrl, string fileName)
        {
            // Callers pass a base URL only after checking it is not null or empty, which TrimEnd
            // needs. The trimmed base is also used for the version lookup, so the dist-segment
            // extraction sees the same path that ends up in the URL.
            cdnBaseUrl = cdnBaseUrl.TrimEnd('/');
            var version = GetProductionAssetVersion(fileName, cdnBaseUrl);
            return string.IsNullOrWhiteSpace(version)
                ? $"{cdnBaseUrl}/{fileName}"
                : $"{cdnBaseUrl}/{fileName}?v={Uri.EscapeDataString(version)}";
        }

        /// <summary>
        /// Versions are tried in order: the resolved dist file's UTC write time in ticks, then the
        /// library assembly file's write ticks, then the assembly version string, then an empty
        /// string. Invariant culture keeps the digits stable. Any exception in the first stage is
        /// swallowed and drops to the assembly fallback.
        /// </summary>
        private static string GetProductionAssetVersion(string fileName, string cdnBaseUrl = null)
        {
            try
            {
                if (TryResolveDistAssetPath(fileName, cdnBaseUrl, out var distAssetPath))
                {
                    return File.GetLastWriteTimeUtc(distAssetPath).Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture);
                }
            }
            catch { }

            // Fallback to current library assembly write-time version.
            try
            {
                // Location can be empty, for example for assemblies not loaded from a file on
                // disk. In that case, or when the file does not exist, the assembly version number
                // is used instead.
                var assemblyLocation = typeof(HtmlTemplate).Assembly.Location;
                if (!string.IsNullOrWhiteSpace(assemblyLocation) && File.Exists(assemblyLocation))
                {
                    return File.GetLastWriteTimeUtc(assemblyLocation).Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture);
                }

                // A null version becomes an empty string, which makes BuildProductionAssetUrl emit
                // the URL without a query.
                return typeof(HtmlTemplate).Assembly.GetName().Version?.ToString() ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Example: "/static/dist/v2/app.js?x=1" loses its query and splits into [static, dist, v2,
        /// app.js]. The dist index is 1, giving "dist/v2/app.js", which is then looked up in each
        /// ancestor of the base directory. Returns false with an empty assetPath for null or
        /// whitespace input, or when no usable file is found.
        /// </summary>
        public static bool TryResolveProductionAssetRequestPath(string requestPath, out string assetPath)
        {
            assetPath = string.Empty;
            if (string.IsNullOrWhiteSpace(requestPath)) return false;

            // Backslashes are normalized so Windows-style request paths split into the same
            // segments.
            var normalized = requestPath.Replace('\\', '/');
            // The query and fragment are cut off first so that "app.js?v=123" matches a file named
            // app.js.
            var queryIndex = normalized.IndexOfAny(new[] { '?', '#' });
            if (queryIndex >= 0)
            {
                normalized = normalized.Substring(0, queryIndex);
            }

            // Removing empty entries collapses "//dist//a.js" to [dist, a.js]. TrimEntries also
            // strips whitespace around each segment.
            var segments = normalized.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // Only the first "dist" is used, matched case-insensitively. Any later "dist" segment
            // stays part of the relative path.
            var distIndex = Array.FindIndex(segments, s => string.Equals(s, "dist", StringComparison.OrdinalIgnoreCase));
            // At least one segment must follow "dist", so "/dist" or "/dist/" alone is rejected.
            if (distIndex < 0 || distIndex >= segments.Length - 1)
            {
                return false;
            }

            var relativeSegments = segments.Skip(distIndex).ToArray();
            // Path.Combine discards earlier parts when a later part is rooted. Rejecting dot
            // segments and rooted segments keeps the combined path inside the dist folder of
            // whichever ancestor directory it is joined to.
            if (relativeSegments.Any(s => s == "." || s == ".." || Path.IsPathRooted(s)))
            {
                return false;
            }

            // The relative path still begins with the "dist" segment, because the upward search
            // looks for a dist folder inside each ancestor.
            var relativePath = Path.Combine(relativeSegments);
            return TryResolveRelativeAssetPath(relativePath, out assetPath);
        }

        /// <summary>
        /// Candidates are tried in order and the first existing file wins, so candidate order
        /// decides which file's write time versions the asset URL.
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

            assetPath = string.Empty;
            return false;
        }

        /// <summary>
        /// From a base of /app/bin/Debug/net8.0 with "dist/x.js", this checks
        /// /app/bin/Debug/net8.0/dist/x.js, then /app/bin/Debug/dist/x.js, and so on up to the
        /// filesystem root. The nearest match wins.
        /// </summary>
        private static bool TryResolveRelativeAssetPath(string relativePath, out string assetPath)
        {
            var current = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (current != null)
            {
                var candidatePath = Path.Combine(current.FullName, relativePath);
                if (File.Exists(candidatePath))
                {
                    assetPath = candidatePath;
                    return true;
                }

                current = current.Parent;
            }

            assetPath = string.Empty;
            return false;
        }

        /// <summary>
        /// The order is: the dist path taken from the CDN URL, then dist/file, then dist/v2/file.
        /// Duplicates are dropped case-insensitively. For example, a CDN path ending in /dist/v2
        /// yields dist/v2/fileserver.min.css first, and the later identical entry is skipped.
        /// </summary>
        private static IReadOnlyList<string> GetAssetRelativeCandidates(string fileName, string? cdnBaseUrl)
        {
            var candidates = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (TryExtractDistSegments(cdnBaseUrl, out var distSegments))
            {
                Add(distSegments.Concat(new[] { fileName }).ToArray());
            }

            Add("dist", fileName);
            Add("dist", "v2", fileName);
            return candidates;

            // The local function shares the candidates list and the seen set. seen.Add returns
            // false for a path already queued, which keeps each candidate unique.
            void Add(params string[] segments)
            {
                var combined = Path.Combine(segments);
                if (seen.Add(combined))
                {
                    candidates.Add(combined);
                }
            }
        }

        /// <summary>
        /// Takes the absolute URL path from its first "dist" segment onward. A CDN path of
        /// /assets/dist/v2 gives [dist, v2]. Relative or unparsable URLs, and paths without "dist",
        /// return false with an empty array.
        /// </summary>
        private static bool TryExtractDistSegments(string? cdnBaseUrl, out string[] distSegments)
        {
            distSegments = Array.Empty<string>();
            if (string.IsNullOrWhiteSpace(cdnBaseUrl) || !Uri.TryCreate(cdnBaseUrl, UriKind.Absolute, out var uri))
            {
                return false;
            }

            var urlSegments = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var distIndex = Array.FindIndex(urlSegments, s => string.Equals(s, "dist", StringComparison.OrdinalIgnoreCase));
            if (distIndex < 0)
            {
                return false;
            }

            distSegments = urlSegments.Skip(distIndex).ToArray();
            return distSegments.Length > 0;
        }

        /// <summary>
        /// Gets the main HTML page with external templates
        /// </summary>
        public static string GetMainPage(string title, string currentPath, string theme = "auto", FileServerConfig? config = null)
        {
            // Production mode: use CDN assets
            if (config?.UseProductionAssets == true && !string.IsNullOrEmpty(config.CdnBaseUrl))
            {
                // Production markup requires both the flag and a non-empty CdnBaseUrl. Otherwise
                // the development template path below is used.
                return GetProductionHtml(title, currentPath, theme, config.CdnBaseUrl);
            }
            
            // Development mode: use local template
            try
            {
                // LoadTemplate throws FileNotFoundException when index.html is missing, and that
                // sends this method to the fallback error page. HTML templates are cached by
                // TemplateEngine, so later file edits show up only after ClearCache.
                var template = TemplateEngine.LoadTemplate("index.html");
                // The keys match the {{TITLE}}, {{CURRENT_PATH}} and {{THEME}} placeholders.
                // Render does a plain text replace for each of them.
                var variables = new Dictionary<string, string>
                {
                    ["TITLE"] = title,
                    ["CURRENT_PATH"] = currentPath,
                    ["THEME"] = theme
                };
                return TemplateEngine.Render(template, variables);
            }
            catch
            {
                // Fallback if template loading fails
                return GetFallbackTemplate(title, currentPath, theme);
            }
        }

        /// <summary>
        /// Gets the JavaScript application code
        /// </summary>
        public static string GetJavaScript(string currentPath = "/")
        {
            try
            {
                // A non-.html name is read from the file system on every call, with no cache and
                // no embedded resource lookup, so edits to app.js take effect immediately.
                var template = TemplateEngine.LoadTemplate("app.js");
                var variables = new Dictionary<string, string>
                {
                    ["CURRENT_PATH"] = currentPath
                };
                return TemplateEngine.Render(template, variables);
            }
            catch
            {
                // On failure a one-line script that logs an error is returned, so the browser
                // still receives valid JavaScript.
                return "console.error('Failed to load application JavaScript');";
            }
        }

        /// <summary>
        /// The steps depend on their order. Placeholders are rendered first. Then every inline
        /// style block becomes one stylesheet link, the dev bootstrap script and the /js/modules/
        /// scripts are stripped, and finally the globals and the bundle are added before
        /// &lt;/body&gt;.
        /// </summary>
        private static string GetProductionHtml(string title, string currentPath, string theme, string cdnBaseUrl)
        {
            try
            {
                var template = TemplateEngine.LoadTemplate("index.html");
                
                // Replace template variables
                var variables = new Dictionary<string, string>
                {
                    ["TITLE"] = title,
                    ["CURRENT_PATH"] = currentPath,
                    ["THEME"] = theme
                };
                // Rendering happens before the regex rewrites, so the patterns see the final
                // title, path and theme text.
                var result = TemplateEngine.Render(template, variables);
                
                // Both URLs are built here and can trigger filesystem walks. An exception from
                // these steps sends the page to the minimal fallback below.
                var cssUrl = BuildProductionAssetUrl(cdnBaseUrl, "fileserver.min.css");
                var jsUrl = BuildProductionAssetUrl(cdnBaseUrl, "fileserver.min.js");
                
                // Replace CSS link
                result = Regex.Replace(result, 
                    @"<style[\s\S]*?</style>", 
                    $"<link rel=\"stylesheet\" href=\"{cssUrl}\">",
                    RegexOptions.Singleline,
                    TimeSpan.FromSeconds(2));
                
                // Strip dev-only path bootstrap (not a URL extraction — initial path is injected below)
                result = Regex.Replace(result,
                    @"\s*<script>(?:(?!</?script)[\s\S])*?window\.__FS_CURRENT_PATH__(?:(?!</script>)[\s\S])*?</script>\s*",
                    "",
                    RegexOptions.Singleline,
                    TimeSpan.FromSeconds(2));

                // Remove dev module scripts before production bundle; embed bootstrap explicitly.
                result = Regex.Replace(result,
                    @"\s*<script\s+src=""/js/modules/[^""]+\.js""\s*></script>\s*",
                    "",
                    RegexOptions.Singleline,
                    TimeSpan.FromSeconds(2));

                // Each value is serialized to a quoted, escaped JavaScript string literal so it
                // can be assigned directly in the injected script.
                var currentPathJson = JsonSerializer.Serialize(currentPath);
                var titleJson = JsonSerializer.Serialize(title);
                var themeJson = JsonSerializer.Serialize(theme);

                // string.Replace changes every "</body>" occurrence. If the template has none,
                // neither the globals nor the bundle script are added.
                result = result.Replace(
                    "</body>",
                    $@"<script>
                window.__FS_CURRENT_PATH__ = {currentPathJson};
                window.__FS_TITLE__ = {titleJson};
                window.__FS_THEME__ = {themeJson};
            </script>
            <script src=""{jsUrl}""></script>
        </body>");
                
                return result;
            }
            catch
            {
                // Fallback if template loading fails
                return GetMinimalProductionHtml(title, currentPath, theme, cdnBaseUrl);
            }
        }
        
        /// <summary>
        /// Built without any template and used when the production path throws. It shows a centered
        /// loading placeholder and still sets the same three window globals before loading the
        /// bundle.
        /// </summary>
        private static string GetMinimalProductionHtml(string title, string currentPath, string theme, string cdnBaseUrl)
        {
            var cssUrl = BuildProductionAssetUrl(cdnBaseUrl, "fileserver.min.css");
            var jsUrl = BuildProductionAssetUrl(cdnBaseUrl, "fileserver.min.js");
            var currentPathJson = JsonSerializer.Serialize(currentPath);
            var titleJson = JsonSerializer.Serialize(title);
            var themeJson = JsonSerializer.Serialize(theme);
            // Values placed in HTML text or attributes are HTML-encoded, while the copies placed
            // in the script use the JSON literals above.
            var titleHtml = WebUtility.HtmlEncode(title);
            var themeHtml = WebUtility.HtmlEncode(theme);
            var cssUrlHtml = WebUtility.HtmlEncode(cssUrl);
            var jsUrlHtml = WebUtility.HtmlEncode(jsUrl);
            
            return $@"<!DOCTYPE html>
        <html lang=""en"" data-theme=""{themeHtml}"">
        <head>
            <meta charset=""UTF-8"">
            <meta name=""viewport"" content=""width=device-width, initial-scale=1.0"">
            <title>{titleHtml}</title>
            <link rel=""stylesheet"" href=""{cssUrlHtml}"">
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
                window.__FS_CURRENT_PATH__ = {currentPathJson};
                window.__FS_TITLE__ = {titleJson};
                window.__FS_THEME__ = {themeJson};
            </script>
            <script src=""{jsUrlHtml}""></script>
        </body>
        </html>";
        }

        /// <summary>
        /// Gets the login page
        /// </summary>
        public static string GetLoginPage(string title, string theme = "auto", FileServerConfig? config = null)
        {
            // Production mode: use CDN assets
            if (config?.UseProductionAssets == true && !string.IsNullOrEmpty(config.CdnBaseUrl))
            {
                // The login page uses only the stylesheet from the CDN. The check matches the one
                // in GetMainPage.
                return GetProductionLoginHtml(title, theme, config.CdnBaseUrl);
            }
            
            // Development mode: use local template
            try
            {
                // login.html goes through the same cache as index.html, embedded resource first
                // and then file.
                var template = TemplateEngine.LoadTemplate("login.html");
                var variables = new Dictionary<string, string>
                {
                    ["TITLE"] = title,
                    ["THEME"] = theme
                };
                return TemplateEngine.Render(template, variables);
            }
            catch
            {
                // Fallback if template loading fails
                return GetFallbackLoginTemplate(title, theme);
            }
        }

        /// <summary>
        /// There is no try/catch here, so a missing template surfaces as FileNotFoundException to
        /// the caller. Title defaults to "Vault" and theme to "auto" when config or its values are
        /// null.
        /// </summary>
        public static string GetBitwardenVaultPage(FileServerConfig? config = null)
        {
            var template = TemplateEngine.LoadTemplate("bitwarden.html");
            var variables = new Dictionary<string, string>
            {
                ["TITLE"] = config?.Title ?? "Vault",
                ["THEME"] = config?.Theme ?? "auto"
            };
            return TemplateEngine.Render(template, variables);
        }
        
        /// <summary>
        /// Unlike the main page, nothing is stripped. Only a stylesheet link is added before every
        /// "&lt;/head&gt;", and the template's own inline styles and scripts stay as they are.
        /// </summary>
        private static string GetProductionLoginHtml(string title, string theme, string cdnBaseUrl)
        {
            try
            {
                var template = TemplateEngine.LoadTemplate("login.html");
                
                // Replace template variables
                var variables = new Dictionary<string, string>
                {
                    ["TITLE"] = title,
                    ["THEME"] = theme
                };
                var result = TemplateEngine.Render(template, variables);
                
                var cssUrl = BuildProductionAssetUrl(cdnBaseUrl, "fileserver.min.css");
                
                // Insert CSS link only (login page has no JS)
                result = result.Replace("</head>", 
                    $@"    <link rel=""stylesheet"" href=""{cssUrl}"">
                </head>");
                
                return result;
            }
            catch
            {
                // Fallback if template loading fails
                return GetFallbackLoginTemplate(title, theme);
            }
        }

        /// <summary>
        /// A self-contained login page; doubled braces emit literal CSS and JS braces. The script
        /// posts JSON {username, password} to /api/login and goes to "/" when the response has
        /// success true. Otherwise it shows the returned message, "Login failed", or "Connection
        /// error" on a network or parse failure.
        /// </summary>
        private static string GetFallbackLoginTemplate(string title, string theme)
        {
            var titleHtml = WebUtility.HtmlEncode(title);
            var themeHtml = WebUtility.HtmlEncode(theme);
            return $@"<!DOCTYPE html>
        <html lang=""en"" data-theme=""{themeHtml}"">
        <head>
            <meta charset=""UTF-8"">
            <meta name=""viewport"" content=""width=device-width, initial-scale=1.0"">
            <title>{titleHtml} - Login</title>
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
                <h1>🔐 {titleHtml}</h1>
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
        /// Shows only an error page with no app script. It reports the encoded current path so the
        /// missing Templates folder can be traced.
        /// </summary>
        private static string GetFallbackTemplate(string title, string currentPath, string theme)
        {
            var titleHtml = WebUtility.HtmlEncode(title);
            var currentPathHtml = WebUtility.HtmlEncode(currentPath);
            var themeHtml = WebUtility.HtmlEncode(theme);
            return $@"<!DOCTYPE html>
        <html lang='en' data-theme='{themeHtml}'>
        <head>
            <meta charset='UTF-8'>
            <meta name='viewport' content='width=device-width, initial-scale=1.0'>
            <title>{titleHtml}</title>
            <style>
                body {{ font-family: system-ui; padding: 20px; background: #f5f5f5; }}
                .container {{ max-width: 1200px; margin: 0 auto; background: white; padding: 20px; border-radius: 8px; }}
                h1 {{ color: #333; margin-bottom: 20px; }}
                .error {{ color: red; padding: 15px; background: #fee; border-radius: 4px; }}
            </style>
        </head>
        <body>
            <div class='container'>
                <h1>?? {titleHtml}</h1>
                <div class='error'>
                    <strong>Template Loading Error</strong>
                    <p>The external template files could not be loaded. Please ensure the Templates folder exists with index.html and app.js files.</p>
                    <p>Current Path: {currentPathHtml}</p>
                </div>
            </div>
        </body>
        </html>";
        }
    }
}
