/*
 * Routes requests under the well-known WAF dashboard prefix to handlers for statistics, events,
 * per-domain configuration, custom rules, threat-feed status and manual IP bans. Replies are JSON,
 * HTML pages or a server-sent event stream. HandleRequestAsync strips the prefix to get an action
 * string and runs login and logout without a key. For every other action it builds a
 * DashboardAuthResult from a header, cookie or query key and passes it to the chosen handler,
 * which limits domain clients to their own domain through CanAccessDomain or ResolveDomain with
 * IsValidDomainAccess. Configure must run first, and config edits are written onto the
 * WafConfigStore.GetConfig object and then passed to PropagateToGroup.
 */
using Microsoft.AspNetCore.Http;
using SNIAndYarp.Helpers;
using SNIAndYarp.WAF.Config;
using SNIAndYarp.WAF.Logging;
using System.Net;
using System.Text.Json;

namespace SNIAndYarp.WAF
{
    /// <summary>
    /// Handles <c>/waf-dashboard/*</c> requests.
    /// Access requires the admin API key or a per-domain dashboard key.
    /// </summary>
    public static class WafDashboardApi
    {
        /// <summary>
        /// Admin key compared ordinally by both AuthenticateRequest and HandleLoginAsync. Both
        /// checks skip it while it is empty, so with the default value or after Configure receives
        /// null, admin access is off and only per-domain dashboard keys can sign in.
        /// </summary>
        private static string _dashboardApiKey = string.Empty;
        /// <summary>
        /// Read at the top of every dashboard request. While it is false, HandleRequestAsync still
        /// claims any matching path and answers 404 with no body, so the dashboard looks absent
        /// rather than locked.
        /// </summary>
        private static bool _dashboardEnabled = false;
        /// <summary>
        /// Upper bound passed to WafMiddleware.ReadBodyLimitedAsync for the login body: 16 * 1024 =
        /// 16384 bytes. A null result from that read is taken as "over the bound" and answered with
        /// 413 before anything is parsed.
        /// </summary>
        private const int MaxLoginBodyBytes = 16 * 1024; // 16KB — login only needs a short key

        /// <summary>
        /// Used for most responses and for parsing the login body: indented output, null-valued
        /// properties left out, and camelCase names. An anonymous member such as TopBlockedIps is
        /// written as topBlockedIps, and a null GroupDomains or BanExpiry vanishes from the JSON.
        /// On the reading side, the camelCase policy is what binds the JSON name key to
        /// LoginRequest.Key.
        /// </summary>
        private static readonly JsonSerializerOptions _jsonOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };

        /// <summary>
        /// Configures the dashboard API key and enables the dashboard.
        /// </summary>
        public static void Configure(string apiKey, bool enabled = true)
        {
            // A null key is stored as empty. Both key checks treat empty as "no admin key
            // configured" rather than matching an empty key sent by a caller.
            _dashboardApiKey = apiKey ?? string.Empty;
            // Configure can be called again at runtime. Passing enabled false turns every
            // dashboard path into a 404 on the next request, and the key is still replaced.
            _dashboardEnabled = enabled;
            if (_dashboardEnabled)
            {
                // Only the fact that the dashboard is on is logged; the key itself is masked.
                AppLogger.LogDebug("[WAF] Dashboard API enabled (key: ***)", filePath: null);
            }
        }

        /// <summary>
        /// Gets the current admin API key.
        /// </summary>
        internal static string GetAdminApiKey() => _dashboardApiKey;

        /// <summary>
        /// Handles WAF dashboard API requests.
        /// Supports both API key authentication (X-WAF-Dashboard-Key header) and
        /// cookie-based session auth (set via /waf-dashboard/login endpoint).
        /// </summary>
        public static async Task<bool> HandleRequestAsync(HttpContext context, string? wafPathSegment, string? domainOverride)
        {
            // A null path becomes empty, which cannot start with the prefix, so the method returns
            // false.
            var path = context.Request.Path.Value ?? string.Empty;
            // The optional segment nests the dashboard one level deeper: a segment s gives
            // /.well-known/s/waf-dashboard, and no segment gives /.well-known/waf-dashboard. The
            // same prefix becomes the cookie path for login and logout and the base handed to both
            // HTML views, so all three move together when the segment changes.
            var dashboardPrefix = wafPathSegment is not null
                ? $"/.well-known/{wafPathSegment}/waf-dashboard"
                : "/.well-known/waf-dashboard";

            // A plain case-insensitive prefix test; false tells the caller this request is not for
            // the dashboard. Any path whose text begins with the prefix matches, even if the next
            // character is not a slash.
            if (!path.StartsWith(dashboardPrefix, StringComparison.OrdinalIgnoreCase))
                return false;

            // Checked only after the prefix matched, so a disabled dashboard still reports its own
            // paths as handled (true) instead of returning false to the caller.
            if (!_dashboardEnabled)
            {
                context.Response.StatusCode = 404;
                return true;
            }

            // The action is whatever follows the prefix, with leading slashes removed and
            // lowercased. For example, .../waf-dashboard/Config/Export gives "config/export", and
            // the bare prefix gives "", which the GET branch serves as stats. Rule IDs and IP
            // values sliced from the action arrive lowercased too; the rule lookups compare IDs
            // case-insensitively, so they still find mixed-case IDs.
            var action = path[dashboardPrefix.Length..].TrimStart('/').ToLowerInvariant();

            // Any exception escaping a handler lands in the catch below and becomes a 500 JSON
            // reply. The method still returns true, so the request counts as handled.
            try
            {
                // Handle login/logout BEFORE auth check (login is how you get auth)
                if (context.Request.Method == "POST" && action == "login")
                {
                    // The prefix doubles as the cookie path, so the browser returns the session
                    // cookie only on dashboard URLs.
                    await HandleLoginAsync(context, dashboardPrefix);
                    return true;
                }
                // Logout also skips authentication, since clearing the cookie needs no proof of a
                // key.
                if (context.Request.Method == "POST" && action == "logout")
                {
                    await HandleLogoutAsync(context, dashboardPrefix);
                    return true;
                }

                // Check authentication — supports API key (header/cookie/query) and cookie session
                var auth = AuthenticateRequest(context);

                // Dashboard HTML view — check auth first, serve login page if not authenticated
                if (action == "view" && context.Request.Method == "GET")
                {
                    // A browser opening the view without a valid key gets the login form with
                    // status 200 rather than a 401.
                    if (!auth.IsAuthenticated)
                    {
                        await HandleLoginPageAsync(context, dashboardPrefix);
                        return true;
                    }
                    // GenerateHtml receives the caller's auth result and the prefix to build the
                    // page.
                    await HandleDashboardViewAsync(context, auth, dashboardPrefix);
                    return true;
                }

                // All other endpoints require authentication
                if (!auth.IsAuthenticated)
                {
                    // API routes reject missing or unknown keys with a JSON 401 naming the three
                    // accepted ways to send a key.
                    context.Response.StatusCode = 401;
                    context.Response.ContentType = "application/json";
                    await context.Response.WriteAsync(JsonSerializer.Serialize(
                        new { Error = "Unauthorized", Message = "Invalid or missing API key. Use X-WAF-Dashboard-Key header, _waf_dashboard_key cookie, or login via /view" }, _jsonOptions));
                    return true;
                }

                // GET actions are matched by exact string, with the ip/ prefix test last, so fixed
                // names never reach the prefix branch.
                if (context.Request.Method == "GET")
                {
                    // An empty action, meaning the bare prefix, is served the same as stats.
                    if (action == "stats" || action == "")
                        await HandleStatsAsync(context, auth);
                    else if (action == "events")
                        await HandleEventsAsync(context, auth);
                    else if (action == "config")
                        await HandleConfigGetAsync(context, auth);
                    else if (action == "config/export")
                        await HandleConfigExportAsync(context, auth);
                    else if (action == "threats")
                        await HandleThreatsAsync(context, auth);
                    else if (action == "domains")
                        await HandleDomainsListAsync(context, auth);
                    else if (action == "rules")
                        await HandleRulesListAsync(context, auth);
                    else if (action == "rule-stats")
                        await HandleRuleStatsAsync(context, auth);
                    else if (action == "stream")
                        await HandleSseStreamAsync(context, auth); // SSE — streams real-time events
                    else if (action == "custom-rules")
                        await HandleCustomRulesListAsync(context, auth);
                    else if (action == "custom-rules/templates")
                        await HandleCustomRuleTemplatesAsync(context, auth);
                    else if (action.StartsWith("ip/"))
                    {
                        // GET /ip/{ip} — look up ban status and threat intel for an IP
                        var ip = action[3..];
                        // For action "ip/X", the slice from index 3 gives "X", lowercased along
                        // with the rest of the action. Unlike the POST ban routes, this lookup has
                        // no admin check, so any authenticated caller, domain clients included,
                        // can read ban and threat status for a value.
                        await HandleIpLookupAsync(context, ip);
                    }
                    else
                    {
                        // Unknown GET actions answer 404 with the list of known routes.
                        context.Response.StatusCode = 404;
                        await context.Response.WriteAsync(JsonSerializer.Serialize(
                            new { Error = "Not Found", Available = new[] { "GET /view", "GET /stats", "GET /events", "GET /config?domain=x", "GET /config/export?domain=x", "GET /threats", "GET /domains", "GET /rules", "GET /ip/{ip}", "POST /config?domain=x", "POST /config/import?domain=x", "POST /ban", "POST /unban", "POST /ip/{ip}/ban", "POST /ip/{ip}/unban", "POST /login", "POST /logout" } }, _jsonOptions));
                    }
                }
                else if (context.Request.Method == "POST")
                {
                    // POST actions are tried in this order: exact names, then
                    // custom-rules/{id}/verb forms told apart by their final suffix, then the ban
                    // routes. A rule ID is always split off at the last suffix, whatever text it
                    // contains.
                    if (action == "config")
                        await HandleConfigUpdateAsync(context, auth);
                    else if (action == "custom-rules")
                        await HandleCustomRuleAddAsync(context, auth);
                    else if (action.StartsWith("custom-rules/") && action.EndsWith("/enable"))
                    {
                        // Slices between the 13-character "custom-rules/" and the 7-character
                        // "/enable", so "custom-rules/abc/enable" yields "abc". The action
                        // "custom-rules//enable" yields an empty ID, which matches no rule and
                        // ends in 404.
                        var ruleId = action["custom-rules/".Length..^"/enable".Length];
                        await HandleCustomRuleToggleAsync(context, auth, ruleId, true);
                    }
                    else if (action.StartsWith("custom-rules/") && action.EndsWith("/disable"))
                    {
                        // Same slicing with the 8-character "/disable" suffix:
                        // "custom-rules/abc/disable" yields "abc".
                        var ruleId = action["custom-rules/".Length..^"/disable".Length];
                        await HandleCustomRuleToggleAsync(context, auth, ruleId, false);
                    }
                    else if (action.StartsWith("custom-rules/") && action.EndsWith("/delete"))
                    {
                        // "/delete" is 7 characters, so "custom-rules/abc/delete" yields "abc".
                        var ruleId = action["custom-rules/".Length..^"/delete".Length];
                        await HandleCustomRuleDeleteAsync(context, auth, ruleId);
                    }
                    else if (action.StartsWith("custom-rules/") && action.EndsWith("/update"))
                    {
                        // "/update" is also 7 characters, so the same slice width applies as for
                        // enable and delete.
                        var ruleId = action["custom-rules/".Length..^"/update".Length];
                        await HandleCustomRuleUpdateAsync(context, auth, ruleId);
                    }
                    else if (action.StartsWith("custom-rules/templates/apply"))
                        await HandleCustomRuleApplyTemplateAsync(context, auth);
                    else if (action == "config/import")
                        await HandleConfigImportAsync(context, auth);
                    else if (!auth.IsAdmin && (action == "ban" || action == "unban" || (action.StartsWith("ip/") && (action.EndsWith("/ban") || action.EndsWith("/unban")))))
                    {
                        // The 403 carries a JSON body saying ban and unban are admin-only.
                        context.Response.StatusCode = 403;
                        context.Response.ContentType = "application/json";
                        await context.Response.WriteAsync(JsonSerializer.Serialize(
                            new { Error = "Forbidden", Message = "Ban and unban require admin access" }, _jsonOptions));
                    }
                    else if (action == "ban")
                        await HandleIpBanFromBodyAsync(context);
                    else if (action == "unban")
                        await HandleIpUnbanFromBodyAsync(context);
                    else if (action.StartsWith("ip/") && action.EndsWith("/ban"))
                    {
                        // "ip/" is 3 characters and "/ban" is 4, so "ip/X/ban" yields "X". An
                        // unban action never lands here: the last four characters of "/unban" are
                        // "nban", not "/ban".
                        var ip = action["ip/".Length..^"/ban".Length];
                        await HandleIpBanAsync(context, ip);
                    }
                    else if (action.StartsWith("ip/") && action.EndsWith("/unban"))
                    {
                        // "/unban" is 6 characters, so "ip/X/unban" yields "X".
                        var ip = action["ip/".Length..^"/unban".Length];
                        await HandleIpUnbanAsync(context, ip);
                    }
                    else
                    {
                        // Unknown POST actions answer 405 with a short JSON error.
                        context.Response.StatusCode = 405;
                        await context.Response.WriteAsync(JsonSerializer.Serialize(
                            new { Error = "Method Not Allowed" }, _jsonOptions));
                    }
                }
                else
                {
                    // Methods other than GET and POST get a bare 405 with no body.
                    context.Response.StatusCode = 405;
                }
            }
            catch (Exception ex)
            {
                // The exception's own message is returned in Message alongside the generic error
                // label.
                context.Response.StatusCode = 500;
                context.Response.ContentType = "application/json";
                await context.Response.WriteAsync(JsonSerializer.Serialize(
                    new { Error = "Internal Error", Message = ex.Message }, _jsonOptions));
            }

            // Returns true for every request that matched the prefix, including failures, so the
            // caller never forwards a dashboard path elsewhere.
            return true;
        }

        // ==================== Authentication ====================

        /// <summary>
        /// Authenticates a dashboard request. Supports:
        ///   1. Header: X-WAF-Dashboard-Key
        ///   2. Cookie: _waf_dashboard_key
        ///   3. Query: ?key=xxx
        ///
        /// The key must match the admin API key (admin) or a domain key (scoped).
        /// </summary>
        private static DashboardAuthResult AuthenticateRequest(HttpContext context)
        {
            // Try header first, then cookie, then query string
            var providedKey = context.Request.Headers["X-WAF-Dashboard-Key"].ToString();

            // Sources are tried in the order header, cookie, query, and the first non-empty one is
            // used. A wrong header key is therefore checked even when the cookie holds a valid
            // one. Keys are compared exactly as sent, with no trimming.
            if (string.IsNullOrEmpty(providedKey))
                providedKey = context.Request.Cookies["_waf_dashboard_key"] ?? string.Empty;

            if (string.IsNullOrEmpty(providedKey))
                providedKey = context.Request.Query["key"].ToString();

            // No key provided — unauthenticated
            if (string.IsNullOrEmpty(providedKey))
                return DashboardAuthResult.Unauthenticated;

            // Check against admin API key first
            if (!string.IsNullOrEmpty(_dashboardApiKey) && string.Equals(providedKey, _dashboardApiKey, StringComparison.Ordinal))
            {
                // Admin result: IsAdmin true and AllowedDomain null. Handlers read this as "may
                // choose any domain through ?domain".
                return new DashboardAuthResult { IsAuthenticated = true, IsAdmin = true, AllowedDomain = null, Key = providedKey };
            }

            // Check against per-domain keys
            var domain = WafConfigStore.GetDomainByDashboardKey(providedKey);
            // Per-domain keys are looked up only after the admin comparison fails. A string equal
            // to the admin key therefore always gets admin scope, even if a domain uses the same
            // key.
            if (domain != null)
            {
                // Domain-scoped result. Handlers put AllowedDomain in place of whatever domain the
                // caller names.
                return new DashboardAuthResult { IsAuthenticated = true, IsAdmin = false, AllowedDomain = domain, Key = providedKey };
            }

            // Key doesn't match any known key
            return DashboardAuthResult.Unauthenticated;
        }

        /// <summary>
        /// Checks whether the caller can access a specific domain.
        /// Admins can access all domains; domain clients can only access their own.
        /// </summary>
        private static bool CanAccessDomain(DashboardAuthResult auth, string domain)
        {
            // Admins pass for every domain, including names with no stored config. Checking that
            // the store holds the domain is left to callers such as IsValidDomainAccess.
            if (auth.IsAdmin) return true;
            // Names are compared case-insensitively, so a client for A.B may ask for a.b. An empty
            // or null AllowedDomain denies every domain.
            return !string.IsNullOrEmpty(auth.AllowedDomain)
                && auth.AllowedDomain.Equals(domain, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// POST /waf-dashboard/login — Sets a secure cookie with the API key for session-based access.
        /// POST body: { "key": "..." }
        /// Response: JSON with success/failure and scope info.
        /// </summary>
        private static async Task HandleLoginAsync(HttpContext context, string cookiePath)
        {
            // Filled from a JSON body first, then from a form field. It stays empty if neither
            // yields a key.
            string key;
            try
            {
                // Bounded read rejects oversized bodies before buffering
                var rawBody = await WafMiddleware.ReadBodyLimitedAsync(context.Request, MaxLoginBodyBytes);
                // Null means the body exceeded MaxLoginBodyBytes. The reply is a bare 413 and no
                // cookie is set.
                if (rawBody == null)
                {
                    context.Response.StatusCode = 413;
                    return;
                }
                // An empty body is not an error here. It leaves the key empty so the form fallback
                // below gets its turn.
                if (!string.IsNullOrEmpty(rawBody))
                {
                    // Binds {"key": "..."} into LoginRequest through the camelCase policy. JSON
                    // null or a missing key property leaves the key empty.
                    var loginRequest = JsonSerializer.Deserialize<LoginRequest>(rawBody, _jsonOptions);
                    key = loginRequest?.Key ?? string.Empty;
                }
                else
                {
                    key = string.Empty;
                }
            }
            catch
            {
                // Any failure while reading or parsing is swallowed and leaves the key empty, so
                // the form path below is tried. A form-encoded body that is not JSON ends here,
                // for example.
                key = string.Empty;
            }

            if (string.IsNullOrEmpty(key))
            {
                // Also accept form-encoded body (for the login page form POST)
                if (context.Request.HasFormContentType)
                {
                    // Form parse errors are ignored and leave the key empty, which leads to the
                    // 400 below.
                    try
                    {
                        var form = await context.Request.ReadFormAsync();
                        key = form["key"].ToString();
                    }
                    catch { /* ignore form parse errors */ }
                }
            }

            // No key from either source gives 400, and no cookie is set.
            if (string.IsNullOrEmpty(key))
            {
                context.Response.StatusCode = 400;
                context.Response.ContentType = "application/json";
                await context.Response.WriteAsync(JsonSerializer.Serialize(
                    new { Error = "Missing key" }, _jsonOptions));
                return;
            }

            // Check admin key first, then domain keys
            var isAdmin = false;
            // Stays null for admins. For a domain key it is set to the owning domain and echoed in
            // the reply.
            string? allowedDomain = null;

            // Must match AuthenticateRequest's admin test exactly: ordinal, and skipped when the
            // admin key is empty. If the two differ, a key could log in here yet fail on every
            // later request, or the reverse.
            if (!string.IsNullOrEmpty(_dashboardApiKey) && string.Equals(key, _dashboardApiKey, StringComparison.Ordinal))
            {
                isAdmin = true;
            }
            else
            {
                var domain = WafConfigStore.GetDomainByDashboardKey(key);
                if (domain != null)
                {
                    allowedDomain = domain;
                }
                else
                {
                    // A key matching neither the admin key nor any domain key gets 401 and no
                    // cookie.
                    context.Response.StatusCode = 401;
                    context.Response.ContentType = "application/json";
                    await context.Response.WriteAsync(JsonSerializer.Serialize(
                        new { Error = "Invalid API key", Message = "Wrong key." }, _jsonOptions));
                    return;
                }
            }

            // Key is valid — set secure session cookie
            context.Response.Cookies.Append("_waf_dashboard_key", key, new CookieOptions
            {
                HttpOnly = true,
                Secure = true,
                SameSite = SameSiteMode.Lax,
                MaxAge = TimeSpan.FromHours(24),
                Path = cookiePath
            });

            // The cookie set just above holds the raw key, not a session token. Each later request
            // re-runs AuthenticateRequest's cookie branch, so changing or removing a key cuts off
            // existing logins at once. The cookie is HttpOnly, Secure and SameSite Lax, lasts 24
            // hours and is scoped to the dashboard prefix.
            context.Response.ContentType = "application/json";
            await context.Response.WriteAsync(JsonSerializer.Serialize(
                new { success = true, isAdmin, domain = allowedDomain,
                       message = isAdmin ? "Logged in as admin" : $"Logged in for domain: {allowedDomain}" }, _jsonOptions));
        }

        /// <summary>
        /// POST /waf-dashboard/logout — Clears the dashboard session cookie.
        /// </summary>
        private static async Task HandleLogoutAsync(HttpContext context, string cookiePath)
        {
            // Delete must carry the same Path the login cookie was set with, because a browser
            // removes a cookie only when both name and path match.
            context.Response.Cookies.Delete("_waf_dashboard_key", new CookieOptions
            {
                Path = cookiePath
            });

            context.Response.ContentType = "application/json";
            await context.Response.WriteAsync(JsonSerializer.Serialize(
                new { success = true, message = "Logged out" }, _jsonOptions));
        }

        /// <summary>
        /// Serves the login page (waf-login.html view template). Shown when a user accesses /view without a session.
        /// </summary>
        private static async Task HandleLoginPageAsync(HttpContext context, string dashboardPrefix)
        {
            // The error text comes from ?error and is HTML-encoded before insertion, so a value
            // like <b> shows as text rather than markup. With no error, the message element gets
            // only the base class, without the extra show class.
            var error = context.Request.Query.ContainsKey("error") ? context.Request.Query["error"].ToString() : "";
            // The waf-login template receives three values: the dashboard prefix, the CSS class
            // string and the encoded message.
            var replacements = new Dictionary<string, string>
            {
                ["DASHBOARD_BASE"] = dashboardPrefix,
                ["ERROR_CLASS"] = string.IsNullOrEmpty(error) ? "error-msg" : "error-msg show",
                ["ERROR_MESSAGE"] = WebUtility.HtmlEncode(error)
            };
            // Render returns null when the template cannot be loaded. A minimal inline page is
            // served instead, so the route never answers with an empty body.
            var html = WafViewLoader.Render("waf-login", replacements)
                ?? @"<html><body><h1>WAF Dashboard Login</h1><p>View template not found.</p></body></html>";

            context.Response.ContentType = "text/html; charset=utf-8";
            // no-cache and no-store keep browsers and intermediaries from reusing a stored copy of
            // the page.
            context.Response.Headers["Cache-Control"] = "no-cache, no-store";
            await context.Response.WriteAsync(html);
        }

        /// <summary>
        /// Serves the dashboard HTML view (waf-dashboard.html template).
        /// URL: /.well-known/waf-dashboard/view
        /// </summary>
        private static async Task HandleDashboardViewAsync(HttpContext context, DashboardAuthResult auth, string dashboardPrefix)
        {
            // The page is built from the caller's auth result and the prefix, and is served
            // uncached like the login page.
            var html = WafDashboardView.GenerateHtml(auth, dashboardPrefix);
            context.Response.ContentType = "text/html; charset=utf-8";
            context.Response.Headers["Cache-Control"] = "no-cache, no-store";
            await context.Response.WriteAsync(html);
        }

        // ==================== API Endpoints ====================

        /// <summary>
        /// GET /waf-dashboard/stats?domain=x.com
        /// Returns aggregated stats. If domain filter, returns per-domain stats.
        /// Admins can see any domain. Domain clients can only see their own domain.
        /// </summary>
        private static async Task HandleStatsAsync(HttpContext context, DashboardAuthResult auth)
        {
            // An admin's chosen domain; when missing, the admin gets global stats.
            var domain = context.Request.Query.ContainsKey("domain") ? context.Request.Query["domain"].ToString() : string.Empty;

            // Domain clients are scoped to their own domain
            if (!auth.IsAdmin)
                domain = auth.AllowedDomain!;

            // A domain client always arrives here with their own domain, because the query value
            // was overwritten above. Only an admin who sent no ?domain, or a domain client without
            // AllowedDomain, skips to the global branch.
            if (!string.IsNullOrEmpty(domain))
            {
                // Validate the use has access to this domain
                if (!CanAccessDomain(auth, domain))
                {
                    context.Response.StatusCode = 403;
                    context.Response.ContentType = "application/json";
                    await context.Response.WriteAsync(JsonSerializer.Serialize(
                        new { Error = "Forbidden", Message = "You can only access your own domain's stats" }, _jsonOptions));
                    return;
                }

                // Domain-scoped stats: show group stats if the domain is in a domain group
                var groupMembers = WafConfigStore.GetGroupMembers(domain);
                // A group count above 1 means the domain shares a group, so figures are summed
                // over every member. A count of 1 means the domain stands alone and only its own
                // figures are used. For a group of 3 domains, GetGroupStats receives all 3 names.
                var stats = groupMembers.Count > 1
                    ? WafLogger.GetGroupStats(groupMembers)
                    : WafLogger.GetDomainStats(domain);
                // Enabled and Mode come from the named domain's own config, even when the counts
                // cover the whole group.
                var config = WafConfigStore.GetConfig(domain);

                // BlockRate is a percentage rounded to two decimals: 25 blocked out of 400 total
                // gives 25 / 400 * 100 = 6.25. With zero total requests it is 0 rather than a NaN
                // from 0/0. GroupDomains is null for a lone domain and is then omitted by
                // _jsonOptions.
                var domainResponse = new
                {
                    Timestamp = DateTime.UtcNow,
                    Domain = domain,
                    GroupDomains = groupMembers.Count > 1 ? groupMembers : null,
                    Enabled = config.Enabled,
                    Mode = config.Mode.ToString(),
                    Stats = new
                    {
                        TotalRequests = stats.TotalRequests,
                        BlockedRequests = stats.BlockedRequests,
                        ChallengedRequests = stats.ChallengedRequests,
                        LoggedRequests = stats.LoggedRequests,
                        AllowedRequests = stats.AllowedRequests,
                        BlockRate = stats.TotalRequests > 0
                            ? Math.Round(stats.BlockedRequests / (double)stats.TotalRequests * 100, 2)
                            : 0,
                        TopTriggeredRules = stats.TopTriggeredRules,
                        TopBlockedIps = stats.TopBlockedIps,
                    }
                };

                context.Response.ContentType = "application/json";
                context.Response.Headers["Cache-Control"] = "no-cache, no-store";
                await context.Response.WriteAsync(JsonSerializer.Serialize(domainResponse, _jsonOptions));
                return;
            }

            // Global stats — requires admin access
            if (!auth.IsAdmin)
            {
                // Global figures are for admins only. A domain client reaches this check only when
                // AllowedDomain is empty.
                context.Response.StatusCode = 403;
                context.Response.ContentType = "application/json";
                await context.Response.WriteAsync(JsonSerializer.Serialize(
                    new { Error = "Forbidden", Message = "Global stats require admin access" }, _jsonOptions));
                return;
            }

            // Five snapshots are read one after another, from the logger, the adaptive rate
            // limiter, the threat feed, the layer-4 helper and the logger's event buffer, and
            // merged into one reply.
            var globalStats = WafLogger.GetStats();
            var adaptiveStats = SNIAndYarp.WAF.RateLimiting.AdaptiveRateLimiter.GetStats();
            var threatStats = SNIAndYarp.WAF.Data.ThreatIntelFeed.GetStats();
            var l4Stats = L4ProtectionHelper.GetStats();
            var bufferStats = WafLogger.GetBufferStats();

            // BlockRate follows the same rule as the domain branch. The L4 section renames
            // TrackedIpCount and BannedIpCount to TrackedIps and BannedIps.
            var response = new
            {
                Timestamp = DateTime.UtcNow,
                Stats = new
                {
                    TotalRequests = globalStats.TotalRequests,
                    BlockedRequests = globalStats.BlockedRequests,
                    ChallengedRequests = globalStats.ChallengedRequests,
                    LoggedRequests = globalStats.LoggedRequests,
                    AllowedRequests = globalStats.AllowedRequests,
                    BlockRate = globalStats.TotalRequests > 0
                        ? Math.Round(globalStats.BlockedRequests / (double)globalStats.TotalRequests * 100, 2)
                        : 0,
                    TopTriggeredRules = globalStats.TopTriggeredRules,
                    TopBlockedIps = globalStats.TopBlockedIps,
                },
                Buffer = new
                {
                    DomainCount = bufferStats.DomainCount,
                    TotalEvents = bufferStats.TotalEvents,
                    MaxEventsPerDomain = bufferStats.MaxEventsPerDomain,
                    EstimatedMemoryMB = bufferStats.EstimatedMemoryMB,
                },
                AdaptiveRateLimit = new
                {
                    TrackedIps = adaptiveStats.TrackedIps,
                    TrackedDomains = adaptiveStats.TrackedDomains,
                },
                ThreatIntel = new
                {
                    threatStats.Enabled,
                    threatStats.TotalThreatIps,
                    threatStats.TotalCidrBlocks,
                    threatStats.LastUpdateUtc,
                    threatStats.HasAbuseIpDbKey,
                    threatStats.SpamhausEnabled,
                    threatStats.BlocklistDeEnabled,
                    threatStats.FireholEnabled,
                    threatStats.IpsumEnabled,
                    threatStats.CustomBlocklistCount,
                    threatStats.UpdateErrorCount,
                    threatStats.SpamhausIpCount,
                    threatStats.BlocklistDeIpCount,
                    threatStats.FireholIpCount,
                    threatStats.IpsumIpCount,
                    threatStats.AbuseIpDbIpCount,
                    threatStats.CustomIpCount
                },
                L4 = new
                {
                    TotalAccepted = l4Stats.TotalAccepted,
                    TotalBlocked = l4Stats.TotalBlocked,
                    TotalBans = l4Stats.TotalBans,
                    GlobalConcurrent = l4Stats.GlobalConcurrent,
                    TrackedIps = l4Stats.TrackedIpCount,
                    BannedIps = l4Stats.BannedIpCount,
                }
            };

            // Served uncached, so each poll of the dashboard sees fresh counts.
            context.Response.ContentType = "application/json";
            context.Response.Headers["Cache-Control"] = "no-cache, no-store";
            await context.Response.WriteAsync(JsonSerializer.Serialize(response, _jsonOptions));
        }

        /// <summary>
        /// GET /waf-dashboard/events?count=50&domain=x.com&action=Block
        /// Returns recent WAF events, optionally filtered by domain and action.
        /// Domain clients are scoped to their own domain.
        /// </summary>
        private static async Task HandleEventsAsync(HttpContext context, DashboardAuthResult auth)
        {
            // Page size used when count is missing or rejected.
            var count = 50;
            // Only whole numbers from 1 to 500 are accepted: "20" gives 20, while "0", "1000" or
            // "abc" all leave 50.
            if (context.Request.Query.ContainsKey("count") && int.TryParse(context.Request.Query["count"], out var c) && c > 0 && c <= 500)
                count = c;

            // Compared later against each event's Action name case-insensitively, so "block"
            // matches Block.
            var actionFilter = context.Request.Query.ContainsKey("action") ? context.Request.Query["action"].ToString() : string.Empty;
            // Used only by admins. For domain clients, the branch below uses their own domain
            // instead.
            var domain = context.Request.Query.ContainsKey("domain") ? context.Request.Query["domain"].ToString() : string.Empty;

            // Domain clients are scoped to their own domain (or their domain group)
            List<WafEventLog> events;
            // Domain clients: the query domain is ignored, and events come from their own domain
            // or its whole group.
            if (!auth.IsAdmin && !string.IsNullOrEmpty(auth.AllowedDomain))
            {
                var groupMembers = WafConfigStore.GetGroupMembers(auth.AllowedDomain);
                // As in stats, a group with more than one member reads merged group events under
                // the same count limit.
                events = groupMembers.Count > 1
                    ? WafLogger.GetGroupEvents(groupMembers, count)
                    : WafLogger.GetDomainEvents(auth.AllowedDomain, count);
            }
            else if (auth.IsAdmin && !string.IsNullOrEmpty(domain))
            {
                // Admin with ?domain: events for that domain or its group, chosen by the same
                // member-count rule.
                var groupMembers = WafConfigStore.GetGroupMembers(domain);
                events = groupMembers.Count > 1
                    ? WafLogger.GetGroupEvents(groupMembers, count)
                    : WafLogger.GetDomainEvents(domain, count);
            }
            else
            {
                // Admin without a domain: the most recent events across all domains.
                events = WafLogger.GetRecentEvents(count);
            }

            // Apply action filter
            if (!string.IsNullOrEmpty(actionFilter))
                events = events.Where(e => e.Action.ToString().Equals(actionFilter, StringComparison.OrdinalIgnoreCase)).ToList();

            // The action filter just above runs after the count limit. With count 50 and ten Block
            // events among them, a Block filter returns ten rows, not fifty. Each row keeps the
            // match count and the three highest-scoring matches. When Matches is null, MatchCount
            // is 0 and TopMatches is null, so it is dropped from the JSON.
            var summarized = events.Select(e => new
            {
                e.Timestamp,
                e.RemoteIp,
                e.Country,
                e.Host,
                e.Method,
                e.Url,
                e.Path,
                Action = e.Action.ToString(),
                e.TotalScore,
                e.BlockReason,
                e.StatusCode,
                e.ProcessingTimeMs,
                e.HasChallengeToken,
                MatchCount = e.Matches?.Count ?? 0,
                TopMatches = e.Matches?.OrderByDescending(m => m.Score).Take(3).Select(m => new { m.RuleId, m.RuleName, m.Score, m.Description })
            }).ToList();

            // Count is the number of rows after action filtering, not the requested count.
            var response = new
            {
                Timestamp = DateTime.UtcNow,
                Count = summarized.Count,
                Events = summarized
            };

            context.Response.ContentType = "application/json";
            context.Response.Headers["Cache-Control"] = "no-cache, no-store";
            await context.Response.WriteAsync(JsonSerializer.Serialize(response, _jsonOptions));
        }

        /// <summary>
        /// GET /waf-dashboard/config?domain=x.com
        /// Returns domain-specific WAF config.
        /// </summary>
        private static async Task HandleConfigGetAsync(HttpContext context, DashboardAuthResult auth)
        {
            // An admin's chosen domain. For domain clients it is replaced by their own in the next
            // step.
            var domain = context.Request.Query.ContainsKey("domain") ? context.Request.Query["domain"].ToString() : string.Empty;

            // Domain clients are scoped to their own domain
            if (!auth.IsAdmin)
                domain = auth.AllowedDomain!;

            // With no domain the reply is a 200 hint, not an error. Admins are pointed to GET
            // /domains, and domain clients are told their own domain.
            if (string.IsNullOrEmpty(domain))
            {
                // Admin with no domain — return helpful message
                context.Response.ContentType = "application/json";
                await context.Response.WriteAsync(JsonSerializer.Serialize(
                    new { Error = "Specify ?domain=example.com to view config", Message = auth.IsAdmin ? "Use GET /domains to see all configured domains" : $"Your domain: {auth.AllowedDomain}" }, _jsonOptions));
                return;
            }

            // Admins always pass. Domain clients pass because their domain was substituted above.
            if (!CanAccessDomain(auth, domain))
            {
                context.Response.StatusCode = 403;
                context.Response.ContentType = "application/json";
                await context.Response.WriteAsync(JsonSerializer.Serialize(
                    new { Error = "Forbidden" }, _jsonOptions));
                return;
            }

            // There is no HasConfig gate here, unlike the update and import routes, so GetConfig
            // is read for any name. IsConfigured is true when the store holds an entry or the
            // returned config is enabled.
            var config = WafConfigStore.GetConfig(domain);
            // Sets are copied to lists so they serialize as JSON arrays. BlockThreshold and
            // ChallengeThreshold are computed by the config rather than stored. WebhookSecret,
            // AbuseIpDbApiKey, the AbuseIpDb confidence and age values, the feed update interval
            // and the custom blocklist URLs are not part of this view.
            var response = new
            {
                Domain = domain,
                IsConfigured = config.Enabled || WafConfigStore.HasConfig(domain),
                Config = new
                {
                    config.Enabled,
                    Mode = config.Mode.ToString(),
                    Sensitivity = config.Sensitivity.ToString(),
                    config.RateLimitPerMinute,
                    config.RateLimitPerSecond,
                    config.MaxRequestBodySize,
                    config.MaxUrlLength,
                    config.MaxHeaderSize,
                    config.MaxCookieCount,
                    DisabledRules = config.DisabledRules.ToList(),
                    WhitelistPaths = config.WhitelistPaths.ToList(),
                    WhitelistIps = config.WhitelistIps.ToList(),
                    BlockedCountries = config.BlockedCountries.ToList(),
                    GeoBlockingMode = config.GeoBlockingMode.ToString(),
                    config.PathRateLimits,
                    CustomRules = config.CustomRules.Select(r => new { r.Id, r.Name, r.Enabled, r.Field, r.MatchType, r.MatchValue, Action = r.Action.ToString(), r.Score, r.Negate }).ToList(),
                    // Anti-scraping / zero-trust
                    config.HoneypotEnabled,
                    HoneypotPaths = config.HoneypotPaths.ToList(),
                    // File upload security
                    config.MaxUploadSize,
                    AllowedFileExtensions = config.AllowedFileExtensions.ToList(),
                    BlockedFileExtensions = config.BlockedFileExtensions.ToList(),
                    // GraphQL / WebSocket
                    config.GraphQLMaxDepth,
                    config.GraphQLBlockIntrospection,
                    config.WebSocketInspectionEnabled,
                    config.WebSocketMaxFrameSize,
                    config.WebSocketMaxTextLength,
                    config.WebSocketMaxFramesPerSecond,
                    // Threat intel
                    config.ThreatIntelEnabled,
                    config.SpamhausEnabled,
                    config.BlocklistDeEnabled,
                    config.FireholEnabled,
                    config.IpsumEnabled,
                    config.AdaptiveRateLimitEnabled,
                    config.DomainRateLimitPerMinute,
                    config.WebhookUrl,
                    // TLS Fingerprint
                    config.TlsFingerprintEnabled,
                    // API Schema Validation
                    config.ApiSchemaValidationEnabled,
                    config.ApiJsonMaxDepth,
                    config.ApiJsonMaxKeys,
                    // Credential Stuffing Protection
                    config.CredentialStuffingEnabled,
                    LoginPaths = config.LoginPaths.ToList(),
                    config.MaxLoginAttemptsPerMinute,
                    config.MaxLoginAttemptsPerHour,
                    // Thresholds
                    BlockThreshold = config.GetBlockThreshold(),
                    ChallengeThreshold = config.GetChallengeThreshold(),
                    // Custom Block Pages
                    config.CustomBlockPageHtml,
                    config.CustomRateLimitPageHtml,
                    config.CustomLogoUrl,
                    config.CustomSiteName,
                    config.CustomContactEmail,
                }
            };

            // Written without the cache headers that the stats and events replies set.
            context.Response.ContentType = "application/json";
            await context.Response.WriteAsync(JsonSerializer.Serialize(response, _jsonOptions));
        }

        /// <summary>
        /// POST /waf-dashboard/config?domain=example.com — Update config (requires API key).
        /// Request body: { "enabled": true, "mode": "Block", ... }
        /// </summary>
        private static async Task HandleConfigUpdateAsync(HttpContext context, DashboardAuthResult auth)
        {
            // Domain clients can only modify their own domain
            var domain = context.Request.Query.ContainsKey("domain") ? context.Request.Query["domain"].ToString() : string.Empty;
            // Domain clients cannot pick a target; the query value is replaced with their own
            // domain.
            if (!auth.IsAdmin)
            {
                domain = auth.AllowedDomain!;
            }

            // Answers 400 when neither the query nor the auth result supplied a domain.
            if (string.IsNullOrEmpty(domain))
            {
                context.Response.StatusCode = 400;
                context.Response.ContentType = "application/json";
                await context.Response.WriteAsync(JsonSerializer.Serialize(
                    new { Error = "Missing domain parameter", Message = "POST /config?domain=example.com" }, _jsonOptions));
                return;
            }

            // Admins pass for any name; domain clients pass for their substituted domain.
            if (!CanAccessDomain(auth, domain))
            {
                context.Response.StatusCode = 403;
                context.Response.ContentType = "application/json";
                await context.Response.WriteAsync(JsonSerializer.Serialize(
                    new { Error = "Forbidden" }, _jsonOptions));
                return;
            }

            // Updates need an existing store entry. An unknown domain gets 404 and nothing is
            // created.
            if (!WafConfigStore.HasConfig(domain))
            {
                context.Response.StatusCode = 404;
                context.Response.ContentType = "application/json";
                await context.Response.WriteAsync(JsonSerializer.Serialize(
                    new { Error = "Domain not found", domain }, _jsonOptions));
                return;
            }

            string bodyStr;
            // The whole body is read into one string before parsing. Disposing the reader also
            // closes the request body stream.
            using (var reader = new StreamReader(context.Request.Body))
            {
                bodyStr = await reader.ReadToEndAsync();
            }

            // An empty body gives 400 and leaves the config untouched.
            if (string.IsNullOrEmpty(bodyStr))
            {
                context.Response.StatusCode = 400;
                context.Response.ContentType = "application/json";
                await context.Response.WriteAsync(JsonSerializer.Serialize(
                    new { Error = "Empty request body" }, _jsonOptions));
                return;
            }

            JsonElement body;
            // Any syntactically valid JSON parses here, including an array or a bare number. A
            // non-object value then makes the first TryGetProperty below throw
            // InvalidOperationException, which the try block turns into 500.
            try { body = JsonSerializer.Deserialize<JsonElement>(bodyStr); }
            catch (Exception ex)
            {
                context.Response.StatusCode = 400;
                context.Response.ContentType = "application/json";
                await context.Response.WriteAsync(JsonSerializer.Serialize(new { Error = "Invalid JSON", Message = ex.Message }, _jsonOptions));
                return;
            }

            // Settings are written straight onto the object GetConfig returns, then passed to
            // PropagateToGroup. The changes list collects "name=value" strings for the reply and
            // the log.
            var config = WafConfigStore.GetConfig(domain);
            var changes = new List<string>();

            // Each field below is applied only when present with the right JSON kind, so the body
            // works as a partial update. Omitted fields keep their values, and a wrong kind, such
            // as "enabled" sent as the string "true", is skipped silently. A number that GetInt32
            // or GetInt64 cannot hold, such as 1.5, throws FormatException. Fields set before that
            // stay on the config object, PropagateToGroup is not reached, and the reply is 500.
            try
            {
                // Apply updates using the raw JSON element (unambiguous property access)
                if (TryGetBool(body, "enabled", out var en)) { config.Enabled = en; changes.Add($"enabled={en}"); }
                // Only "DetectionOnly", in any case, selects detection mode. Every other string,
                // including a misspelling, selects Prevention.
                if (TryGetString(body, "mode", out var mode)) { config.Mode = mode.Equals("DetectionOnly", StringComparison.OrdinalIgnoreCase) ? WafMode.DetectionOnly : WafMode.Prevention; changes.Add($"mode={config.Mode}"); }
                // Accepts a level name or its digit from 1 to 5, so "high" and "4" both give High.
                // An unknown value keeps the current level but is still recorded as a change.
                if (TryGetString(body, "sensitivity", out var sens)) { config.Sensitivity = sens.ToLowerInvariant() switch { "low" or "1" => WafSensitivity.Low, "medium" or "2" => WafSensitivity.Medium, "standard" or "3" => WafSensitivity.Standard, "high" or "4" => WafSensitivity.High, "paranoid" or "5" => WafSensitivity.Paranoid, _ => config.Sensitivity }; changes.Add($"sensitivity={config.Sensitivity}"); }
                // Floors, not ranges: a per-minute limit of 5 is stored as 10, and no upper bound
                // applies. The change entry records the value stored after flooring.
                if (TryGetInt(body, "rateLimitPerMinute", out var rlm)) { config.RateLimitPerMinute = Math.Max(10, rlm); changes.Add($"rateLimitPerMinute={config.RateLimitPerMinute}"); }
                // The per-second floor is 1, so 0 is stored as 1.
                if (TryGetInt(body, "rateLimitPerSecond", out var rls)) { config.RateLimitPerSecond = Math.Max(1, rls); changes.Add($"rateLimitPerSecond={config.RateLimitPerSecond}"); }
                // The domain-wide limit may be 0; negative values are stored as 0.
                if (TryGetInt(body, "domainRateLimitPerMinute", out var drl)) { config.DomainRateLimitPerMinute = Math.Max(0, drl); changes.Add($"domainRateLimitPerMinute={config.DomainRateLimitPerMinute}"); }
                // A 64-bit size; negative values are stored as 0.
                if (TryGetLong(body, "maxRequestBodySize", out var maxBody)) { config.MaxRequestBodySize = Math.Max(0, maxBody); changes.Add($"maxRequestBodySize={config.MaxRequestBodySize}"); }
                // The URL length floor is 256, so 100 is stored as 256.
                if (TryGetInt(body, "maxUrlLength", out var maxUrl)) { config.MaxUrlLength = Math.Max(256, maxUrl); changes.Add($"maxUrlLength={config.MaxUrlLength}"); }
                // The header size floor is 1024, so 512 is stored as 1024.
                if (TryGetInt(body, "maxHeaderSize", out var maxHdr)) { config.MaxHeaderSize = Math.Max(1024, maxHdr); changes.Add($"maxHeaderSize={config.MaxHeaderSize}"); }
                // The cookie count floor is 1, so 0 or a negative value is stored as 1.
                if (TryGetInt(body, "maxCookieCount", out var maxCk)) { config.MaxCookieCount = Math.Max(1, maxCk); changes.Add($"maxCookieCount={config.MaxCookieCount}"); }
                if (TryGetBool(body, "honeypotEnabled", out var hp)) { config.HoneypotEnabled = hp; changes.Add($"honeypotEnabled={hp}"); }
                if (TryGetBool(body, "webSocketInspectionEnabled", out var wsi)) { config.WebSocketInspectionEnabled = wsi; changes.Add($"webSocketInspectionEnabled={wsi}"); }
                if (TryGetBool(body, "threatIntelEnabled", out var ti)) { config.ThreatIntelEnabled = ti; changes.Add($"threatIntelEnabled={ti}"); }
                if (TryGetBool(body, "spamhausEnabled", out var sp)) { config.SpamhausEnabled = sp; changes.Add($"spamhausEnabled={sp}"); }
                if (TryGetBool(body, "blocklistDeEnabled", out var bl)) { config.BlocklistDeEnabled = bl; changes.Add($"blocklistDeEnabled={bl}"); }
                if (TryGetBool(body, "fireholEnabled", out var fh)) { config.FireholEnabled = fh; changes.Add($"fireholEnabled={fh}"); }
                if (TryGetBool(body, "ipsumEnabled", out var ip)) { config.IpsumEnabled = ip; changes.Add($"ipsumEnabled={ip}"); }
                if (TryGetBool(body, "adaptiveRateLimitEnabled", out var ar)) { config.AdaptiveRateLimitEnabled = ar; changes.Add($"adaptiveRateLimitEnabled={ar}"); }
                if (TryGetBool(body, "graphQLBlockIntrospection", out var gbi)) { config.GraphQLBlockIntrospection = gbi; changes.Add($"graphQLBlockIntrospection={gbi}"); }
                // The GraphQL depth floor is 1.
                if (TryGetInt(body, "graphQLMaxDepth", out var gqd)) { config.GraphQLMaxDepth = Math.Max(1, gqd); changes.Add($"graphQLMaxDepth={config.GraphQLMaxDepth}"); }
                if (TryGetBool(body, "tlsFingerprintEnabled", out var tfe)) { config.TlsFingerprintEnabled = tfe; changes.Add($"tlsFingerprintEnabled={tfe}"); }
                if (TryGetBool(body, "apiSchemaValidationEnabled", out var asv)) { config.ApiSchemaValidationEnabled = asv; changes.Add($"apiSchemaValidationEnabled={asv}"); }
                // The JSON depth floor is 1, and the key-count floor on the next line is 10, so 5
                // keys are stored as 10.
                if (TryGetInt(body, "apiJsonMaxDepth", out var jmd)) { config.ApiJsonMaxDepth = Math.Max(1, jmd); changes.Add($"apiJsonMaxDepth={config.ApiJsonMaxDepth}"); }
                if (TryGetInt(body, "apiJsonMaxKeys", out var jmk)) { config.ApiJsonMaxKeys = Math.Max(10, jmk); changes.Add($"apiJsonMaxKeys={config.ApiJsonMaxKeys}"); }
                if (TryGetBool(body, "credentialStuffingEnabled", out var cse)) { config.CredentialStuffingEnabled = cse; changes.Add($"credentialStuffingEnabled={cse}"); }
                // The login attempt limits, per minute and per hour on the next line, each have a
                // floor of 1.
                if (TryGetInt(body, "maxLoginAttemptsPerMinute", out var mlapm)) { config.MaxLoginAttemptsPerMinute = Math.Max(1, mlapm); changes.Add($"maxLoginAttemptsPerMinute={config.MaxLoginAttemptsPerMinute}"); }
                if (TryGetInt(body, "maxLoginAttemptsPerHour", out var mlaph)) { config.MaxLoginAttemptsPerHour = Math.Max(1, mlaph); changes.Add($"maxLoginAttemptsPerHour={config.MaxLoginAttemptsPerHour}"); }
                // WebSocket frame size and text length both have a floor of 1024; frames per
                // second has a floor of 1.
                if (TryGetInt(body, "webSocketMaxFrameSize", out var wfs)) { config.WebSocketMaxFrameSize = Math.Max(1024, wfs); changes.Add($"webSocketMaxFrameSize={config.WebSocketMaxFrameSize}"); }
                if (TryGetInt(body, "webSocketMaxTextLength", out var wtl)) { config.WebSocketMaxTextLength = Math.Max(1024, wtl); changes.Add($"webSocketMaxTextLength={config.WebSocketMaxTextLength}"); }
                if (TryGetInt(body, "webSocketMaxFramesPerSecond", out var wfps)) { config.WebSocketMaxFramesPerSecond = Math.Max(1, wfps); changes.Add($"webSocketMaxFramesPerSecond={config.WebSocketMaxFramesPerSecond}"); }
                if (TryGetLong(body, "maxUploadSize", out var mus)) { config.MaxUploadSize = Math.Max(0, mus); changes.Add($"maxUploadSize={config.MaxUploadSize}"); }
                // The URL is echoed in the change list. The secret on the next line is stored but
                // logged only as ***.
                if (TryGetString(body, "webhookUrl", out var wu)) { config.WebhookUrl = wu; changes.Add($"webhookUrl={wu}"); }
                if (TryGetString(body, "webhookSecret", out var ws)) { config.WebhookSecret = ws; changes.Add($"webhookSecret=***"); }
                // Custom block pages
                if (TryGetString(body, "customBlockPageHtml", out var cbp)) { config.CustomBlockPageHtml = cbp; changes.Add($"customBlockPageHtml=updated"); }
                // Page HTML is recorded only as "updated". The logo URL, site name and contact
                // email that follow are echoed in full.
                if (TryGetString(body, "customRateLimitPageHtml", out var crlp)) { config.CustomRateLimitPageHtml = crlp; changes.Add($"customRateLimitPageHtml=updated"); }
                if (TryGetString(body, "customLogoUrl", out var clu)) { config.CustomLogoUrl = clu; changes.Add($"customLogoUrl={clu}"); }
                if (TryGetString(body, "customSiteName", out var csn)) { config.CustomSiteName = csn; changes.Add($"customSiteName={csn}"); }
                if (TryGetString(body, "customContactEmail", out var cce)) { config.CustomContactEmail = cce; changes.Add($"customContactEmail={cce}"); }

                // Apply per-domain custom block pages
                if (changes.Any(c => c.StartsWith("custom")))
                {
                    // Combine all custom block page fields and apply/remove
                    if (!string.IsNullOrEmpty(config.CustomBlockPageHtml) ||
                        !string.IsNullOrEmpty(config.CustomRateLimitPageHtml) ||
                        !string.IsNullOrEmpty(config.CustomLogoUrl) ||
                        !string.IsNullOrEmpty(config.CustomSiteName) ||
                        !string.IsNullOrEmpty(config.CustomContactEmail))
                    {
                        // Runs when a change entry starts with "custom", meaning one of the five
                        // page fields. The customRules entry is added further down, after this
                        // check, so it never triggers it. All five fields are read from the config
                        // after this request's edits, so sending only customSiteName pushes the
                        // stored other four along with it. Only when all five are empty does the
                        // else branch remove the domain's pages; sending "" for each field is how
                        // pages are cleared.
                        CustomBlockPages.SetCustomPages(domain, new DomainBlockPages
                        {
                            BlockPageHtml = config.CustomBlockPageHtml,
                            RateLimitPageHtml = config.CustomRateLimitPageHtml,
                            LogoUrl = config.CustomLogoUrl,
                            SiteName = config.CustomSiteName,
                            ContactEmail = config.CustomContactEmail
                        });
                    }
                    else
                    {
                        CustomBlockPages.RemoveCustomPages(domain);
                    }
                }

                // Each list replaces the whole set with a case-insensitive HashSet. Blank and
                // non-string items are dropped by TryGetStringArray, and an empty array clears the
                // set. The change entry joins the items kept, so ["a", " ", 3, "b"] is recorded as
                // [a,b].
                if (TryGetStringArray(body, "disabledRules", out var dr)) { config.DisabledRules = new HashSet<string>(dr, StringComparer.OrdinalIgnoreCase); changes.Add($"disabledRules=[{string.Join(",", dr)}]"); }
                if (TryGetStringArray(body, "whitelistPaths", out var wp)) { config.WhitelistPaths = new HashSet<string>(wp, StringComparer.OrdinalIgnoreCase); changes.Add($"whitelistPaths=[{string.Join(",", wp)}]"); }
                if (TryGetStringArray(body, "whitelistIps", out var wi)) { config.WhitelistIps = new HashSet<string>(wi, StringComparer.OrdinalIgnoreCase); changes.Add($"whitelistIps=[{string.Join(",", wi)}]"); }
                if (TryGetStringArray(body, "blockedCountries", out var bc)) { config.BlockedCountries = new HashSet<string>(bc, StringComparer.OrdinalIgnoreCase); changes.Add($"blockedCountries=[{string.Join(",", bc)}]"); }
                // Only "AllowedOnly", in any case, selects that mode. Any other string selects
                // Blocked.
                if (TryGetString(body, "geoBlockingMode", out var gm)) { config.GeoBlockingMode = gm.Equals("AllowedOnly", StringComparison.OrdinalIgnoreCase) ? GeoBlockingMode.AllowedOnly : GeoBlockingMode.Blocked; changes.Add($"geoBlockingMode={config.GeoBlockingMode}"); }
                if (TryGetStringArray(body, "honeypotPaths", out var hpp)) { config.HoneypotPaths = new HashSet<string>(hpp, StringComparer.OrdinalIgnoreCase); changes.Add($"honeypotPaths=[{string.Join(",", hpp)}]"); }
                if (TryGetStringArray(body, "blockedFileExtensions", out var bfe)) { config.BlockedFileExtensions = new HashSet<string>(bfe, StringComparer.OrdinalIgnoreCase); changes.Add($"blockedFileExtensions=[{string.Join(",", bfe)}]"); }
                if (TryGetStringArray(body, "allowedFileExtensions", out var afe)) { config.AllowedFileExtensions = new HashSet<string>(afe, StringComparer.OrdinalIgnoreCase); changes.Add($"allowedFileExtensions=[{string.Join(",", afe)}]"); }
                if (TryGetStringArray(body, "loginPaths", out var lp)) { config.LoginPaths = new HashSet<string>(lp, StringComparer.OrdinalIgnoreCase); changes.Add($"loginPaths=[{string.Join(",", lp)}]"); }

                // Path rate limits — manual iteration
                if (body.TryGetProperty("pathRateLimits", out var prlEl) && prlEl.ValueKind == JsonValueKind.Object)
                {
                    // The whole map is replaced, and only positive whole-number values are kept.
                    // For {"/a": 5, "/b": 0, "/c": "x"}, only "/a" survives, with 5. Path keys are
                    // matched case-insensitively.
                    var prl = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    foreach (var prop in prlEl.EnumerateObject())
                    {
                        if (prop.Value.TryGetInt32(out var val) && val > 0)
                            prl[prop.Name] = val;
                    }
                    config.PathRateLimits = prl;
                    changes.Add($"pathRateLimits={prl.Count} entries");
                }

                // Custom rules — each element is parsed into a WafCustomRule
                if (body.TryGetProperty("customRules", out var crEl) && crEl.ValueKind == JsonValueKind.Array)
                {
                    // The whole rule list is replaced, keeping IDs from the body when present.
                    // Rules with a blank matchValue are dropped rather than rejected, so the
                    // reported count can be lower than the array length.
                    var rules = new List<WafCustomRule>();
                    foreach (var ruleEl in crEl.EnumerateArray())
                    {
                        // Throws on badly typed fields (see ParseCustomRuleElement); that
                        // exception ends in the 500 catch below.
                        var rule = ParseCustomRuleElement(ruleEl);
                        if (!string.IsNullOrWhiteSpace(rule.MatchValue))
                            rules.Add(rule);
                    }
                    config.CustomRules = rules;
                    changes.Add($"customRules={rules.Count} rules");
                }

                // Apply changes to all domains in the same domain group (if any).
                // If the domain is not in a group, only this domain is updated.
                var groupMembers = WafConfigStore.GetGroupMembers(domain);
                // groupMembers is only reported back in SyncedDomains and the message count. The
                // edited config itself goes to PropagateToGroup, which the earlier comment
                // describes as syncing group members.
                WafConfigStore.PropagateToGroup(domain, config);

                context.Response.ContentType = "application/json";
                await context.Response.WriteAsync(JsonSerializer.Serialize(new
                {
                    Success = true,
                    Domain = domain,
                    SyncedDomains = groupMembers,
                    ChangesCount = changes.Count,
                    Changes = changes,
                    Message = $"WAF config updated for {domain}. Changes are applied immediately (runtime). Synced to {groupMembers.Count} domain(s)."
                }, _jsonOptions));

                // The change list is logged with the webhook secret already masked and page HTML
                // shown only as "updated".
                AppLogger.LogDebug($"[WAF] Dashboard: Config updated for {domain} (group: {string.Join(", ", groupMembers)}) by {(auth.IsAdmin ? "admin" : "domain owner")}. Changes: {string.Join(", ", changes)}", filePath: null);
            }
            catch (Exception ex)
            {
                // Any failure after parsing, such as an oversized number, ends here as 500 with
                // the exception message.
                context.Response.StatusCode = 500;
                context.Response.ContentType = "application/json";
                await context.Response.WriteAsync(JsonSerializer.Serialize(
                    new { Error = "Config update failed", Message = ex.Message }, _jsonOptions));
            }
        }

        // ==================== Config Export/Import ====================

        // Stats and events are NEVER included in import

        /// <summary>
        /// GET /waf-dashboard/config/export?domain=x.com
        /// Returns a JSON config file containing all WAF config fields (including custom rules).
        /// Requires API key. Does NOT include stats or events data.
        /// Content-Disposition header triggers browser file download.
        /// </summary>
        private static async Task HandleConfigExportAsync(HttpContext context, DashboardAuthResult auth)
        {
            // Domain resolution, the 400 for a missing domain and the 403 check match the update
            // route. There is no HasConfig gate here, so an admin can export whatever GetConfig
            // returns for an unknown name.
            var domain = context.Request.Query.ContainsKey("domain") ? context.Request.Query["domain"].ToString() : string.Empty;

            // Domain clients are scoped to their own domain
            if (!auth.IsAdmin)
            {
                domain = auth.AllowedDomain!;
            }

            if (string.IsNullOrEmpty(domain))
            {
                context.Response.StatusCode = 400;
                context.Response.ContentType = "application/json";
                await context.Response.WriteAsync(JsonSerializer.Serialize(
                    new { Error = "Missing domain parameter", Message = "GET /config/export?domain=example.com" }, _jsonOptions));
                return;
            }

            if (!CanAccessDomain(auth, domain))
            {
                context.Response.StatusCode = 403;
                context.Response.ContentType = "application/json";
                await context.Response.WriteAsync(JsonSerializer.Serialize(
                    new { Error = "Forbidden" }, _jsonOptions));
                return;
            }

            // The export carries only configuration, marked format 1, with a UTC timestamp. Unlike
            // GET /config, it includes webhookSecret, abuseIpDbApiKey, abuseIpDbMinConfidence,
            // abuseIpDbMaxAgeInDays, threatIntelUpdateIntervalHours and customBlocklistUrls. Sets
            // become lists, and null values are omitted by the serializer options below.
            var config = WafConfigStore.GetConfig(domain);

            // Build the export object — config only, NO stats or events
            var exportObj = new
            {
                format = 1,
                exportedAt = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + " UTC",
                domain = domain,
                enabled = config.Enabled,
                mode = config.Mode.ToString(),
                sensitivity = config.Sensitivity.ToString(),
                rateLimitPerMinute = config.RateLimitPerMinute,
                rateLimitPerSecond = config.RateLimitPerSecond,
                domainRateLimitPerMinute = config.DomainRateLimitPerMinute,
                adaptiveRateLimitEnabled = config.AdaptiveRateLimitEnabled,
                pathRateLimits = config.PathRateLimits,
                maxRequestBodySize = config.MaxRequestBodySize,
                maxUrlLength = config.MaxUrlLength,
                maxHeaderSize = config.MaxHeaderSize,
                maxCookieCount = config.MaxCookieCount,
                disabledRules = config.DisabledRules.ToList(),
                whitelistPaths = config.WhitelistPaths.ToList(),
                whitelistIps = config.WhitelistIps.ToList(),
                blockedCountries = config.BlockedCountries.ToList(),
                geoBlockingMode = config.GeoBlockingMode.ToString(),
                honeypotEnabled = config.HoneypotEnabled,
                honeypotPaths = config.HoneypotPaths.ToList(),
                maxUploadSize = config.MaxUploadSize,
                allowedFileExtensions = config.AllowedFileExtensions.ToList(),
                blockedFileExtensions = config.BlockedFileExtensions.ToList(),
                graphQLMaxDepth = config.GraphQLMaxDepth,
                graphQLBlockIntrospection = config.GraphQLBlockIntrospection,
                webSocketInspectionEnabled = config.WebSocketInspectionEnabled,
                webSocketMaxFrameSize = config.WebSocketMaxFrameSize,
                webSocketMaxTextLength = config.WebSocketMaxTextLength,
                webSocketMaxFramesPerSecond = config.WebSocketMaxFramesPerSecond,
                threatIntelEnabled = config.ThreatIntelEnabled,
                abuseIpDbApiKey = config.AbuseIpDbApiKey,
                abuseIpDbMinConfidence = config.AbuseIpDbMinConfidence,
                abuseIpDbMaxAgeInDays = config.AbuseIpDbMaxAgeInDays,
                threatIntelUpdateIntervalHours = config.ThreatIntelUpdateIntervalHours,
                spamhausEnabled = config.SpamhausEnabled,
                blocklistDeEnabled = config.BlocklistDeEnabled,
                fireholEnabled = config.FireholEnabled,
                ipsumEnabled = config.IpsumEnabled,
                customBlocklistUrls = config.CustomBlocklistUrls,
                webhookUrl = config.WebhookUrl,
                webhookSecret = config.WebhookSecret,
                tlsFingerprintEnabled = config.TlsFingerprintEnabled,
                apiSchemaValidationEnabled = config.ApiSchemaValidationEnabled,
                apiJsonMaxDepth = config.ApiJsonMaxDepth,
                apiJsonMaxKeys = config.ApiJsonMaxKeys,
                credentialStuffingEnabled = config.CredentialStuffingEnabled,
                loginPaths = config.LoginPaths.ToList(),
                maxLoginAttemptsPerMinute = config.MaxLoginAttemptsPerMinute,
                maxLoginAttemptsPerHour = config.MaxLoginAttemptsPerHour,
                customBlockPageHtml = config.CustomBlockPageHtml,
                customRateLimitPageHtml = config.CustomRateLimitPageHtml,
                customLogoUrl = config.CustomLogoUrl,
                customSiteName = config.CustomSiteName,
                customContactEmail = config.CustomContactEmail,
                customRules = config.CustomRules.Select(r => new
                {
                    r.Id,
                    r.Name,
                    r.Enabled,
                    r.Field,
                    r.MatchType,
                    r.MatchValue,
                    Action = r.Action.ToString(),
                    r.Score,
                    r.Negate
                }).ToList()
            };

            // Same settings as _jsonOptions: indented, nulls skipped, camelCase. Rule members Id
            // and MatchType therefore come out as id and matchType, exactly the names
            // ParseCustomRuleElement reads back on import.
            var exportJson = JsonSerializer.Serialize(exportObj, new JsonSerializerOptions
            {
                WriteIndented = true,
                DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            });

            // Dots become hyphens and a UTC stamp is appended. For domain a.b the file is named
            // waf-config-a-b-yyyyMMdd-HHmmss.json, with the actual date and time digits.
            var filename = $"waf-config-{domain.Replace(".", "-")}-{DateTime.UtcNow:yyyyMMdd-HHmmss}.json";
            context.Response.ContentType = "application/json";
            // attachment makes browsers save the JSON under that file name instead of showing it.
            context.Response.Headers["Content-Disposition"] = $"attachment; filename=\"{filename}\"";
            context.Response.Headers["Cache-Control"] = "no-cache, no-store";
            await context.Response.WriteAsync(exportJson);

            // The log notes who exported (admin or domain owner) but not the content.
            AppLogger.LogDebug($"[WAF] Dashboard: Config exported for {domain} by {(auth.IsAdmin ? "admin" : "domain owner")}", filePath: null);
        }

        /// <summary>
        /// POST /waf-dashboard/config/import?domain=x.com
        /// Accepts a JSON config file (from export) and applies all settings.
        /// Requires API key. Stats/events are NEVER imported.
        /// Unknown fields are silently ignored.
        /// </summary>
        private static async Task HandleConfigImportAsync(HttpContext context, DashboardAuthResult auth)
        {
            // Domain resolution, the 400/403/404 gates and body reading match the update route.
            // The target is always the query or auth domain, never a domain named inside the file.
            var domain = context.Request.Query.ContainsKey("domain") ? context.Request.Query["domain"].ToString() : string.Empty;

            // Domain clients are scoped to their own domain
            if (!auth.IsAdmin)
            {
                domain = auth.AllowedDomain!;
            }

            if (string.IsNullOrEmpty(domain))
            {
                context.Response.StatusCode = 400;
                context.Response.ContentType = "application/json";
                await context.Response.WriteAsync(JsonSerializer.Serialize(
                    new { Error = "Missing domain parameter", Message = "POST /config/import?domain=target.com with exported JSON as body" }, _jsonOptions));
                return;
            }

            if (!CanAccessDomain(auth, domain))
            {
                context.Response.StatusCode = 403;
                context.Response.ContentType = "application/json";
                await context.Response.WriteAsync(JsonSerializer.Serialize(
                    new { Error = "Forbidden" }, _jsonOptions));
                return;
            }

            // Import also needs a stored entry; an unknown domain gets 404 before the body is
            // read.
            if (!WafConfigStore.HasConfig(domain))
            {
                context.Response.StatusCode = 404;
                context.Response.ContentType = "application/json";
                await context.Response.WriteAsync(JsonSerializer.Serialize(
                    new { Error = "Domain not found", domain }, _jsonOptions));
                return;
            }

            string bodyStr;
            using (var reader = new StreamReader(context.Request.Body))
            {
                bodyStr = await reader.ReadToEndAsync();
            }

            // An empty body gives 400 and nothing is applied.
            if (string.IsNullOrEmpty(bodyStr))
            {
                context.Response.StatusCode = 400;
                context.Response.ContentType = "application/json";
                await context.Response.WriteAsync(JsonSerializer.Serialize(
                    new { Error = "Empty request body" }, _jsonOptions));
                return;
            }

            // As with update, a non-object JSON value parses here but makes the first property
            // lookup throw, which becomes 500.
            JsonElement importJson;
            try { importJson = JsonSerializer.Deserialize<JsonElement>(bodyStr); }
            catch (Exception ex)
            {
                context.Response.StatusCode = 400;
                context.Response.ContentType = "application/json";
                await context.Response.WriteAsync(JsonSerializer.Serialize(new { Error = "Invalid JSON", Message = ex.Message }, _jsonOptions));
                return;
            }

            // Settings are written onto the object from GetConfig. Stats or events in the file
            // have no branch below, and unknown fields are skipped because only named properties
            // are read.
            var config = WafConfigStore.GetConfig(domain);
            var changes = new List<string>();

            try
            {
                // === Apply all settings from the import (ignoring stats/events/unknown fields)

                if (TryGetBool(importJson, "enabled", out var en)) { config.Enabled = en; changes.Add($"enabled={en}"); }
                // Same mode and sensitivity mapping as the update route: only DetectionOnly picks
                // detection, and unknown levels keep the current one.
                if (TryGetString(importJson, "mode", out var mode)) { config.Mode = mode.Equals("DetectionOnly", StringComparison.OrdinalIgnoreCase) ? WafMode.DetectionOnly : WafMode.Prevention; changes.Add($"mode={config.Mode}"); }
                if (TryGetString(importJson, "sensitivity", out var sens)) { config.Sensitivity = sens.ToLowerInvariant() switch { "low" or "1" => WafSensitivity.Low, "medium" or "2" => WafSensitivity.Medium, "standard" or "3" => WafSensitivity.Standard, "high" or "4" => WafSensitivity.High, "paranoid" or "5" => WafSensitivity.Paranoid, _ => config.Sensitivity }; changes.Add($"sensitivity={config.Sensitivity}"); }
                // Same floors as the update route: 10 per minute, 1 per second, 0 for the domain
                // limit, 256 for URL length, 1024 for headers and 1 for cookies.
                if (TryGetInt(importJson, "rateLimitPerMinute", out var rlm)) { config.RateLimitPerMinute = Math.Max(10, rlm); changes.Add($"rateLimitPerMinute={config.RateLimitPerMinute}"); }
                if (TryGetInt(importJson, "rateLimitPerSecond", out var rls)) { config.RateLimitPerSecond = Math.Max(1, rls); changes.Add($"rateLimitPerSecond={config.RateLimitPerSecond}"); }
                if (TryGetInt(importJson, "domainRateLimitPerMinute", out var drl)) { config.DomainRateLimitPerMinute = Math.Max(0, drl); changes.Add($"domainRateLimitPerMinute={config.DomainRateLimitPerMinute}"); }
                if (TryGetBool(importJson, "adaptiveRateLimitEnabled", out var ar)) { config.AdaptiveRateLimitEnabled = ar; changes.Add($"adaptiveRateLimitEnabled={ar}"); }
                if (TryGetLong(importJson, "maxRequestBodySize", out var mb)) { config.MaxRequestBodySize = Math.Max(0, mb); changes.Add($"maxRequestBodySize={config.MaxRequestBodySize}"); }
                if (TryGetInt(importJson, "maxUrlLength", out var mu)) { config.MaxUrlLength = Math.Max(256, mu); changes.Add($"maxUrlLength={config.MaxUrlLength}"); }
                if (TryGetInt(importJson, "maxHeaderSize", out var mh)) { config.MaxHeaderSize = Math.Max(1024, mh); changes.Add($"maxHeaderSize={config.MaxHeaderSize}"); }
                if (TryGetInt(importJson, "maxCookieCount", out var mc)) { config.MaxCookieCount = Math.Max(1, mc); changes.Add($"maxCookieCount={config.MaxCookieCount}"); }
                // Lists replace whole sets as in the update route. Here the change entry records
                // only the item count, for example "disabledRules=3 items".
                if (TryGetStringArray(importJson, "disabledRules", out var drs)) { config.DisabledRules = new HashSet<string>(drs, StringComparer.OrdinalIgnoreCase); changes.Add($"disabledRules={drs.Length} items"); }
                if (TryGetStringArray(importJson, "whitelistPaths", out var wps)) { config.WhitelistPaths = new HashSet<string>(wps, StringComparer.OrdinalIgnoreCase); changes.Add($"whitelistPaths={wps.Length} items"); }
                if (TryGetStringArray(importJson, "whitelistIps", out var wis)) { config.WhitelistIps = new HashSet<string>(wis, StringComparer.OrdinalIgnoreCase); changes.Add($"whitelistIps={wis.Length} items"); }
                if (TryGetStringArray(importJson, "blockedCountries", out var bcs)) { config.BlockedCountries = new HashSet<string>(bcs, StringComparer.OrdinalIgnoreCase); changes.Add($"blockedCountries={bcs.Length} items"); }
                if (TryGetString(importJson, "geoBlockingMode", out var gm)) { config.GeoBlockingMode = gm.Equals("AllowedOnly", StringComparison.OrdinalIgnoreCase) ? GeoBlockingMode.AllowedOnly : GeoBlockingMode.Blocked; changes.Add($"geoBlockingMode={config.GeoBlockingMode}"); }
                if (TryGetBool(importJson, "honeypotEnabled", out var he)) { config.HoneypotEnabled = he; changes.Add($"honeypotEnabled={he}"); }
                if (TryGetStringArray(importJson, "honeypotPaths", out var hps)) { config.HoneypotPaths = new HashSet<string>(hps, StringComparer.OrdinalIgnoreCase); changes.Add($"honeypotPaths={hps.Length} items"); }
                if (TryGetLong(importJson, "maxUploadSize", out var mus)) { config.MaxUploadSize = Math.Max(0, mus); changes.Add($"maxUploadSize={config.MaxUploadSize}"); }
                if (TryGetStringArray(importJson, "allowedFileExtensions", out var afe)) { config.AllowedFileExtensions = new HashSet<string>(afe, StringComparer.OrdinalIgnoreCase); changes.Add($"allowedFileExtensions={afe.Length} items"); }
                if (TryGetStringArray(importJson, "blockedFileExtensions", out var bfe)) { config.BlockedFileExtensions = new HashSet<string>(bfe, StringComparer.OrdinalIgnoreCase); changes.Add($"blockedFileExtensions={bfe.Length} items"); }
                if (TryGetInt(importJson, "graphQLMaxDepth", out var gqd)) { config.GraphQLMaxDepth = Math.Max(1, gqd); changes.Add($"graphQLMaxDepth={config.GraphQLMaxDepth}"); }
                if (TryGetBool(importJson, "graphQLBlockIntrospection", out var gbi)) { config.GraphQLBlockIntrospection = gbi; changes.Add($"graphQLBlockIntrospection={gbi}"); }
                if (TryGetBool(importJson, "webSocketInspectionEnabled", out var wsi)) { config.WebSocketInspectionEnabled = wsi; changes.Add($"webSocketInspectionEnabled={wsi}"); }
                if (TryGetInt(importJson, "webSocketMaxFrameSize", out var wfs)) { config.WebSocketMaxFrameSize = Math.Max(1024, wfs); changes.Add($"webSocketMaxFrameSize={config.WebSocketMaxFrameSize}"); }
                if (TryGetInt(importJson, "webSocketMaxTextLength", out var wtl)) { config.WebSocketMaxTextLength = Math.Max(1024, wtl); changes.Add($"webSocketMaxTextLength={config.WebSocketMaxTextLength}"); }
                if (TryGetInt(importJson, "webSocketMaxFramesPerSecond", out var wfp)) { config.WebSocketMaxFramesPerSecond = Math.Max(1, wfp); changes.Add($"webSocketMaxFramesPerSecond={config.WebSocketMaxFramesPerSecond}"); }
                if (TryGetBool(importJson, "threatIntelEnabled", out var te)) { config.ThreatIntelEnabled = te; changes.Add($"threatIntelEnabled={te}"); }
                // The API key is applied whenever present as a string and recorded only as ***.
                if (TryGetString(importJson, "abuseIpDbApiKey", out var abk)) { config.AbuseIpDbApiKey = abk; changes.Add($"abuseIpDbApiKey=***"); }
                // Clamped to the range 0 to 100: 150 is stored as 100, and -5 as 0.
                if (TryGetInt(importJson, "abuseIpDbMinConfidence", out var amc)) { config.AbuseIpDbMinConfidence = Math.Clamp(amc, 0, 100); changes.Add($"abuseIpDbMinConfidence={config.AbuseIpDbMinConfidence}"); }
                // Floor of 1 day, so 0 is stored as 1.
                if (TryGetInt(importJson, "abuseIpDbMaxAgeInDays", out var amad)) { config.AbuseIpDbMaxAgeInDays = Math.Max(1, amad); changes.Add($"abuseIpDbMaxAgeInDays={config.AbuseIpDbMaxAgeInDays}"); }
                if (TryGetBool(importJson, "spamhausEnabled", out var se)) { config.SpamhausEnabled = se; changes.Add($"spamhausEnabled={se}"); }
                if (TryGetBool(importJson, "blocklistDeEnabled", out var be)) { config.BlocklistDeEnabled = be; changes.Add($"blocklistDeEnabled={be}"); }
                if (TryGetBool(importJson, "fireholEnabled", out var fe)) { config.FireholEnabled = fe; changes.Add($"fireholEnabled={fe}"); }
                if (TryGetBool(importJson, "ipsumEnabled", out var ie)) { config.IpsumEnabled = ie; changes.Add($"ipsumEnabled={ie}"); }
                // Stored as a list in the file's order, with blank and non-string items removed.
                if (TryGetStringArray(importJson, "customBlocklistUrls", out var cbls)) { config.CustomBlocklistUrls = cbls.ToList(); changes.Add($"customBlocklistUrls={cbls.Length} items"); }
                if (TryGetBool(importJson, "tlsFingerprintEnabled", out var tfe)) { config.TlsFingerprintEnabled = tfe; changes.Add($"tlsFingerprintEnabled={tfe}"); }
                if (TryGetBool(importJson, "apiSchemaValidationEnabled", out var asv)) { config.ApiSchemaValidationEnabled = asv; changes.Add($"apiSchemaValidationEnabled={asv}"); }
                if (TryGetInt(importJson, "apiJsonMaxDepth", out var jmd)) { config.ApiJsonMaxDepth = Math.Max(1, jmd); changes.Add($"apiJsonMaxDepth={config.ApiJsonMaxDepth}"); }
                if (TryGetInt(importJson, "apiJsonMaxKeys", out var jmk)) { config.ApiJsonMaxKeys = Math.Max(10, jmk); changes.Add($"apiJsonMaxKeys={config.ApiJsonMaxKeys}"); }
                if (TryGetBool(importJson, "credentialStuffingEnabled", out var cse)) { config.CredentialStuffingEnabled = cse; changes.Add($"credentialStuffingEnabled={cse}"); }
                if (TryGetInt(importJson, "maxLoginAttemptsPerMinute", out var mlapm)) { config.MaxLoginAttemptsPerMinute = Math.Max(1, mlapm); changes.Add($"maxLoginAttemptsPerMinute={config.MaxLoginAttemptsPerMinute}"); }
                if (TryGetInt(importJson, "maxLoginAttemptsPerHour", out var mlaph)) { config.MaxLoginAttemptsPerHour = Math.Max(1, mlaph); changes.Add($"maxLoginAttemptsPerHour={config.MaxLoginAttemptsPerHour}"); }
                if (TryGetStringArray(importJson, "loginPaths", out var lps)) { config.LoginPaths = new HashSet<string>(lps, StringComparer.OrdinalIgnoreCase); changes.Add($"loginPaths={lps.Length} items"); }
                if (TryGetString(importJson, "webhookUrl", out var wu)) { config.WebhookUrl = wu; changes.Add($"webhookUrl={wu}"); }
                // The secret is applied when present and recorded only as ***.
                if (TryGetString(importJson, "webhookSecret", out var ws)) { config.WebhookSecret = ws; changes.Add($"webhookSecret=***"); }
                if (TryGetString(importJson, "customBlockPageHtml", out var cbp)) { config.CustomBlockPageHtml = cbp; changes.Add($"customBlockPageHtml=updated"); }
                if (TryGetString(importJson, "customRateLimitPageHtml", out var crp)) { config.CustomRateLimitPageHtml = crp; changes.Add($"customRateLimitPageHtml=updated"); }
                if (TryGetString(importJson, "customLogoUrl", out var clu)) { config.CustomLogoUrl = clu; changes.Add($"customLogoUrl={clu}"); }
                if (TryGetString(importJson, "customSiteName", out var csn)) { config.CustomSiteName = csn; changes.Add($"customSiteName={csn}"); }
                if (TryGetString(importJson, "customContactEmail", out var cce)) { config.CustomContactEmail = cce; changes.Add($"customContactEmail={cce}"); }

                // Path rate limits — manual iteration
                if (importJson.TryGetProperty("pathRateLimits", out var prl) && prl.ValueKind == JsonValueKind.Object)
                {
                    // Same path-limit rule as the update route: the whole map is replaced and only
                    // positive integers are kept.
                    var prlDict = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    foreach (var prop in prl.EnumerateObject())
                    {
                        if (prop.Value.TryGetInt32(out var val) && val > 0)
                            prlDict[prop.Name] = val;
                    }
                    config.PathRateLimits = prlDict;
                    changes.Add($"pathRateLimits={prlDict.Count} entries");
                }

                // Custom rules — parse each element (preserving IDs for import fidelity)
                if (importJson.TryGetProperty("customRules", out var cr) && cr.ValueKind == JsonValueKind.Array)
                {
                    // IDs from the file are kept, so an export followed by an import preserves
                    // rule IDs. A missing or non-string id gets a new GUID, and rules with a blank
                    // matchValue are dropped.
                    var rules = new List<WafCustomRule>();
                    foreach (var ruleEl in cr.EnumerateArray())
                    {
                        // A wrongly typed field throws here and ends in the 500 catch below.
                        var rule = ParseCustomRuleElement(ruleEl);
                        if (!string.IsNullOrWhiteSpace(rule.MatchValue))
                            rules.Add(rule);
                    }
                    config.CustomRules = rules;
                    changes.Add($"customRules={rules.Count} rules");
                }

                // === Apply all changes to the target domain.
                // Changes are ALSO propagated to all other domains in the same domain group.
                var groupMembers = WafConfigStore.GetGroupMembers(domain);
                // As in the update route, the member list is only reported, while the edited
                // config goes to PropagateToGroup.
                WafConfigStore.PropagateToGroup(domain, config);

                // Extract source domain from the imported JSON for logging
                var sourceDomain = string.Empty;
                // An optional sourceDomain string in the body is used only in the reply and the
                // log. When it is absent, both say unknown.
                if (TryGetString(importJson, "sourceDomain", out var srcDomain)) { sourceDomain = srcDomain; }

                // The reply counts every setting applied, including those whose value did not
                // actually change.
                context.Response.ContentType = "application/json";
                await context.Response.WriteAsync(JsonSerializer.Serialize(new
                {
                    Success = true,
                    Domain = domain,
                    SyncedDomains = groupMembers,
                    SourceDomain = string.IsNullOrEmpty(sourceDomain) ? "(unknown)" : sourceDomain,
                    ChangesCount = changes.Count,
                    Changes = changes,
                    Message = $"WAF config imported to {domain}. {changes.Count} settings applied immediately. Synced to {groupMembers.Count} domain(s)."
                }, _jsonOptions));

                AppLogger.LogDebug($"[WAF] Dashboard: Config imported to {domain} (group: {string.Join(", ", groupMembers)}) from {(string.IsNullOrEmpty(sourceDomain) ? "unknown" : sourceDomain)} by {(auth.IsAdmin ? "admin" : "domain owner")}. {changes.Count} changes applied.", filePath: null);
            }
            catch (Exception ex)
            {
                // A failure after parsing leaves any settings already written on the config object
                // and answers 500.
                context.Response.StatusCode = 500;
                context.Response.ContentType = "application/json";
                await context.Response.WriteAsync(JsonSerializer.Serialize(
                    new { Error = "Config import failed", Message = ex.Message }, _jsonOptions));
            }
        }

        /// <summary>
        /// GET /waf-dashboard/threats — Threat intel feed status.
        /// </summary>
        private static async Task HandleThreatsAsync(HttpContext context, DashboardAuthResult auth)
        {
            // A status-only view of the threat feed. It takes no domain and is available to any
            // authenticated caller. It adds LastError and the per-feed update times, which /stats
            // leaves out.
            var threatStats = SNIAndYarp.WAF.Data.ThreatIntelFeed.GetStats();
            var response = new
            {
                Timestamp = DateTime.UtcNow,
                Status = new
                {
                    threatStats.Enabled,
                    threatStats.TotalThreatIps,
                    threatStats.TotalCidrBlocks,
                    threatStats.LastUpdateUtc,
                    threatStats.LastAbuseIpDbUpdate,
                    threatStats.LastSpamhausUpdate,
                    threatStats.LastBlocklistDeUpdate,
                    threatStats.LastFireholUpdate,
                    threatStats.LastIpsumUpdate,
                    threatStats.LastCustomListUpdate,
                    threatStats.HasAbuseIpDbKey,
                    threatStats.SpamhausEnabled,
                    threatStats.BlocklistDeEnabled,
                    threatStats.FireholEnabled,
                    threatStats.IpsumEnabled,
                    threatStats.CustomBlocklistCount,
                    threatStats.UpdateErrorCount,
                    threatStats.LastError,
                    threatStats.SpamhausIpCount,
                    threatStats.BlocklistDeIpCount,
                    threatStats.FireholIpCount,
                    threatStats.IpsumIpCount,
                    threatStats.AbuseIpDbIpCount,
                    threatStats.CustomIpCount
                }
            };

            // Served uncached like the other status replies.
            context.Response.ContentType = "application/json";
            context.Response.Headers["Cache-Control"] = "no-cache, no-store";
            await context.Response.WriteAsync(JsonSerializer.Serialize(response, _jsonOptions));
        }

        /// <summary>
        /// GET /waf-dashboard/domains — List configured domains with summary stats.
        /// Admin: all domains. Domain client: only their own domain.
        /// </summary>
        private static async Task HandleDomainsListAsync(HttpContext context, DashboardAuthResult auth)
        {
            // Domain clients only see their own domain
            if (!auth.IsAdmin)
            {
                // Domain clients get a one-item list with just their domain and its Enabled flag,
                // without counts.
                var ownConfig = WafConfigStore.GetConfig(auth.AllowedDomain!);
                context.Response.ContentType = "application/json";
                await context.Response.WriteAsync(JsonSerializer.Serialize(
                    new { Domains = new[] { new { domain = auth.AllowedDomain, enabled = ownConfig.Enabled } } }, _jsonOptions));
                return;
            }

            // Admins get every stored domain, each with its own config and counts, sorted by name.
            var domains = WafConfigStore.GetAllDomains();
            var result = domains.Select(d =>
            {
                // hasDashboardKey reports only whether a key is set; the key itself is never
                // returned.
                var config = WafConfigStore.GetConfig(d);
                // Per-domain counts even for grouped domains, unlike /stats, which merges a group.
                var stats = WafLogger.GetDomainStats(d);
                return new
                {
                    domain = d,
                    enabled = config.Enabled,
                    mode = config.Mode.ToString(),
                    sensitivity = config.Sensitivity.ToString(),
                    totalRequests = stats.TotalRequests,
                    blockedRequests = stats.BlockedRequests,
                    hasDashboardKey = !string.IsNullOrEmpty(config.DashboardKey),
                };
            }).OrderBy(d => d.domain).ToList();

            var response = new
            {
                Timestamp = DateTime.UtcNow,
                Count = result.Count,
                Domains = result
            };

            context.Response.ContentType = "application/json";
            await context.Response.WriteAsync(JsonSerializer.Serialize(response, _jsonOptions));
        }

        /// <summary>
        /// GET /waf-dashboard/rules — List all available WAF detection rules with descriptions.
        /// </summary>
        private static async Task HandleRulesListAsync(HttpContext context, DashboardAuthResult auth)
        {
            // Descriptions come from the engine singleton and are the same for every caller and
            // domain.
            var descriptions = WafEngine.Instance.GetRuleDescriptions();

            var response = new
            {
                Timestamp = DateTime.UtcNow,
                Count = descriptions.Count,
                Rules = descriptions
            };

            context.Response.ContentType = "application/json";
            await context.Response.WriteAsync(JsonSerializer.Serialize(response, _jsonOptions));
        }

        /// <summary>
        /// GET /waf-dashboard/ip/{ip} — Look up ban status and threat intel for a specific IP.
        /// </summary>
        private static async Task HandleIpLookupAsync(HttpContext context, string ip)
        {
            // Four separate lookups on the raw value: escalation ban state, threat feed,
            // verified-bot list and adaptive anomaly average.
            var escalation = IpBanEscalation.CheckBan(ip);
            var threatResult = SNIAndYarp.WAF.Data.ThreatIntelFeed.CheckIp(ip);
            var isVerifiedBot = GoodBotWhitelist.IsVerifiedBot(ip);
            var anomalyAverage = SNIAndYarp.WAF.RateLimiting.AdaptiveRateLimiter.GetIpAnomalyAverage(ip);

            // AverageScore is rounded to two decimals, but Level uses the unrounded value: up to 2
            // is Low, up to 5 Medium, up to 8 High, and above 8 Critical. An average of 2.004
            // displays as 2 yet reads Medium, and 5.3 reads High. BanExpiry is null when not
            // banned and is then omitted.
            var response = new
            {
                Timestamp = DateTime.UtcNow,
                Ip = ip,
                Ban = new
                {
                    escalation.IsBanned,
                    escalation.Level,
                    BanExpiry = escalation.IsBanned ? escalation.BanExpiry.ToString("yyyy-MM-dd HH:mm:ss UTC") : null
                },
                ThreatIntel = new
                {
                    threatResult.IsThreat,
                    threatResult.Source,
                    threatResult.Confidence,
                    threatResult.Category,
                    threatResult.Description,
                },
                VerifiedBot = new
                {
                    IsVerifiedBot = isVerifiedBot,
                    IsWebhookIp = false,
                },
                Anomaly = new
                {
                    AverageScore = Math.Round(anomalyAverage, 2),
                    Level = anomalyAverage <= 2 ? "Low" : anomalyAverage <= 5 ? "Medium" : anomalyAverage <= 8 ? "High" : "Critical"
                }
            };

            context.Response.ContentType = "application/json";
            await context.Response.WriteAsync(JsonSerializer.Serialize(response, _jsonOptions));
        }

        /// <summary>
        /// POST /waf-dashboard/ip/{ip}/ban — Manually ban an IP address or CIDR range.
        /// Optional request body: { "durationMinutes": 60 }
        /// Bans in the WAF layer and the IP reputation cache.
        /// </summary>
        private static async Task HandleIpBanAsync(HttpContext context, string ipOrCidr, int durationOverride = 0)
        {
            // Single addresses and CIDR ranges both pass CidrHelper.IsValidIpOrCidr. Anything else
            // gets 400 before any ban state changes.
            if (string.IsNullOrEmpty(ipOrCidr) || !CidrHelper.IsValidIpOrCidr(ipOrCidr))
            {
                context.Response.StatusCode = 400;
                context.Response.ContentType = "application/json";
                await context.Response.WriteAsync(JsonSerializer.Serialize(
                    new { Error = "Invalid IP address or CIDR range", Message = "Supported formats: 192.168.1.1 (single IP), 192.168.1.0/24 (CIDR range)" }, _jsonOptions));
                return;
            }

            // Default duration, used when neither the body nor the override gives a positive
            // value.
            var durationMinutes = 60;
            try
            {
                // The body is read only when Content-Length is known and positive. A body sent
                // without a length is not read, and the default stays.
                if (context.Request.ContentLength > 0)
                {
                    using var reader = new StreamReader(context.Request.Body);
                    var body = await reader.ReadToEndAsync();
                    if (!string.IsNullOrEmpty(body))
                    {
                        // Binds durationMinutes through the camelCase options. A zero, negative or
                        // missing value leaves 60.
                        var banRequest = JsonSerializer.Deserialize<IpBanRequest>(body, _jsonOptions);
                        if (banRequest?.DurationMinutes > 0)
                            durationMinutes = banRequest.DurationMinutes;
                    }
                }
            }
            catch { /* Use default duration */ }

            // An override from the body-based /ban route beats anything read here, and 0 means
            // "not given". For example, /ban with durationMinutes 15 passes 15, while -5 arrives
            // as -5, is not used, and 60 applies.
            if (durationOverride > 0)
                durationMinutes = durationOverride;

            // Ban in WAF layer (handles both single IPs and CIDR ranges)
            IpBanEscalation.ManualBan(ipOrCidr, TimeSpan.FromMinutes(durationMinutes));

            // Also ban in the IP reputation rule's in-memory cache (handles both)
            SNIAndYarp.WAF.Rules.PreFilter.IpReputationRule.BlockIp(ipOrCidr, "Dashboard manual ban", TimeSpan.FromMinutes(durationMinutes));

            // Reached after the same duration was applied in two places: the escalation store and
            // the IP reputation rule's cache. The reply's BanExpiry is the current UTC time plus
            // that duration.
            bool isCidr = CidrHelper.IsCidr(ipOrCidr);

            // CidrDescription is filled only for ranges. For single addresses it is null and is
            // omitted.
            context.Response.ContentType = "application/json";
            await context.Response.WriteAsync(JsonSerializer.Serialize(
                new { Success = true, IpOrCidr = ipOrCidr, Type = isCidr ? "cidr" : "ip", CidrDescription = isCidr ? CidrHelper.Describe(ipOrCidr) : null, Action = "banned", DurationMinutes = durationMinutes, BanExpiry = DateTime.UtcNow.AddMinutes(durationMinutes).ToString("yyyy-MM-dd HH:mm:ss UTC") }, _jsonOptions));

            // Logs whether a single address or a range was banned, and for how long.
            AppLogger.LogDebug($"[WAF] Dashboard: {(isCidr ? "CIDR " : "IP ")}{ipOrCidr} manually banned for {durationMinutes} minutes", filePath: null);
        }

        /// <summary>
        /// POST /waf-dashboard/ip/{ip}/unban — Manually unban an IP address or CIDR range.
        /// Unbans from both WAF (application) and L4 proxy layer.
        /// </summary>
        private static async Task HandleIpUnbanAsync(HttpContext context, string ipOrCidr)
        {
            // Same format check as the ban route; an invalid value gets 400 before anything is
            // cleared.
            if (string.IsNullOrEmpty(ipOrCidr) || !CidrHelper.IsValidIpOrCidr(ipOrCidr))
            {
                context.Response.StatusCode = 400;
                context.Response.ContentType = "application/json";
                await context.Response.WriteAsync(JsonSerializer.Serialize(
                    new { Error = "Invalid IP address or CIDR range", Message = "Supported formats: 192.168.1.1 (single IP), 192.168.1.0/24 (CIDR range)" }, _jsonOptions));
                return;
            }

            // Unban from WAF layer (handles both single IPs and CIDR ranges)
            IpBanEscalation.Unban(ipOrCidr);

            // Unban from IP reputation rule's in-memory cache
            SNIAndYarp.WAF.Rules.PreFilter.IpReputationRule.UnblockIp(ipOrCidr);

            // Unban from L4 proxy layer
            L4ProtectionHelper.UnbanIp(ipOrCidr);

            // By this point the value has been cleared from the escalation store, the reputation
            // cache and the layer-4 proxy bans. The reply says "unbanned" whether or not a ban
            // existed.
            bool isCidr = CidrHelper.IsCidr(ipOrCidr);

            context.Response.ContentType = "application/json";
            await context.Response.WriteAsync(JsonSerializer.Serialize(
                new { Success = true, IpOrCidr = ipOrCidr, Type = isCidr ? "cidr" : "ip", Action = "unbanned" }, _jsonOptions));

            AppLogger.LogDebug($"[WAF] Dashboard: {(isCidr ? "CIDR " : "IP ")}{ipOrCidr} manually unbanned", filePath: null);
        }

        /// <summary>
        /// POST /ban — Manual ban via request body (supports single IPs and CIDR ranges).
        /// Body: { "target": "192.168.1.0/24", "durationMinutes": 60 }
        /// Also accepts "ip" as alias for "target" for backward compatibility.
        /// </summary>
        private static async Task HandleIpBanFromBodyAsync(HttpContext context)
        {
            // Empty means no target was found. The format is checked later, in HandleIpBanAsync.
            string ipOrCidr = string.Empty;
            // 0 means "not given", so HandleIpBanAsync falls back to its own default.
            var durationMinutes = 0;
            // Malformed JSON or a non-object body throws inside this try and is ignored, which
            // leads to the 400 below.
            try
            {
                using var reader = new StreamReader(context.Request.Body);
                var body = await reader.ReadToEndAsync();
                if (!string.IsNullOrEmpty(body))
                {
                    // "target" wins. "ip" is read only when target is missing or empty, so
                    // {"ip":"X","durationMinutes":15} bans X for 15 minutes.
                    var el = JsonSerializer.Deserialize<JsonElement>(body);

                    // Accept "target" (CIDR-friendly) or "ip" as alias
                    if (el.TryGetProperty("target", out var targetEl) && targetEl.ValueKind == JsonValueKind.String)
                        ipOrCidr = targetEl.GetString() ?? string.Empty;

                    if (string.IsNullOrEmpty(ipOrCidr) && el.TryGetProperty("ip", out var ipEl) && ipEl.ValueKind == JsonValueKind.String)
                        ipOrCidr = ipEl.GetString() ?? string.Empty;

                    // Any whole number is accepted here, negatives included. HandleIpBanAsync then
                    // ignores values that are not positive.
                    if (el.TryGetProperty("durationMinutes", out var durEl) && durEl.TryGetInt32(out var dur))
                        durationMinutes = dur;
                }
            }
            catch { /* ignore */ }

            // No target or ip string was found, so the reply is 400 with an example body.
            if (string.IsNullOrEmpty(ipOrCidr))
            {
                context.Response.StatusCode = 400;
                context.Response.ContentType = "application/json";
                await context.Response.WriteAsync(JsonSerializer.Serialize(
                    new { Error = "Missing target", Message = "POST body: { \"target\": \"192.168.1.0/24\", \"durationMinutes\": 60 }" }, _jsonOptions));
                return;
            }

            // The format check and both ban calls happen inside HandleIpBanAsync.
            await HandleIpBanAsync(context, ipOrCidr, durationMinutes);
        }

        /// <summary>
        /// POST /unban — Manual unban via request body (supports single IPs and CIDR ranges).
        /// Body: { "target": "192.168.1.0/24" }
        /// </summary>
        private static async Task HandleIpUnbanFromBodyAsync(HttpContext context)
        {
            // Same target-then-ip lookup as the ban route, without a duration.
            string ipOrCidr = string.Empty;
            try
            {
                using var reader = new StreamReader(context.Request.Body);
                var body = await reader.ReadToEndAsync();
                if (!string.IsNullOrEmpty(body))
                {
                    var el = JsonSerializer.Deserialize<JsonElement>(body);
                    if (el.TryGetProperty("target", out var targetEl) && targetEl.ValueKind == JsonValueKind.String)
                        ipOrCidr = targetEl.GetString() ?? string.Empty;
                    if (string.IsNullOrEmpty(ipOrCidr) && el.TryGetProperty("ip", out var ipEl) && ipEl.ValueKind == JsonValueKind.String)
                        ipOrCidr = ipEl.GetString() ?? string.Empty;
                }
            }
            catch { /* ignore */ }

            // No usable target gives 400 with an example body.
            if (string.IsNullOrEmpty(ipOrCidr))
            {
                context.Response.StatusCode = 400;
                context.Response.ContentType = "application/json";
                await context.Response.WriteAsync(JsonSerializer.Serialize(
                    new { Error = "Missing target", Message = "POST body: { \"target\": \"192.168.1.0/24\" }" }, _jsonOptions));
                return;
            }

            // The format check and the clearing of all three ban stores happen inside
            // HandleIpUnbanAsync.
            await HandleIpUnbanAsync(context, ipOrCidr);
        }

        // ==================== Body Parsing Helpers ====================
        // Manual extraction from JsonElement.

        private static bool TryGetBool(JsonElement el, string prop, out bool value)
        {
            // Accepts only JSON true or false. A string "true", a number or null returns false, so
            // callers treat the field as absent and leave the setting alone.
            value = false;
            if (el.TryGetProperty(prop, out var val) && (val.ValueKind == JsonValueKind.True || val.ValueKind == JsonValueKind.False))
            { value = val.GetBoolean(); return true; }
            return false;
        }

        /// <summary>
        /// Checks only that the value is a JSON number. GetInt32 then throws FormatException for
        /// 1.5 or 3000000000, and none of its callers catches that locally.
        /// </summary>
        private static bool TryGetInt(JsonElement el, string prop, out int value)
        {
            value = 0;
            if (el.TryGetProperty(prop, out var val) && val.ValueKind == JsonValueKind.Number)
            { value = val.GetInt32(); return true; }
            return false;
        }

        /// <summary>
        /// Same as TryGetInt but with a 64-bit range, so 3000000000 fits while 1.5 still throws.
        /// </summary>
        private static bool TryGetLong(JsonElement el, string prop, out long value)
        {
            value = 0;
            if (el.TryGetProperty(prop, out var val) && val.ValueKind == JsonValueKind.Number)
            { value = val.GetInt64(); return true; }
            return false;
        }

        /// <summary>
        /// Only JSON strings count. null or a number returns false, so "webhookUrl": null keeps the
        /// old URL, while "" sets it to empty.
        /// </summary>
        private static bool TryGetString(JsonElement el, string prop, out string value)
        {
            value = string.Empty;
            if (el.TryGetProperty(prop, out var val) && val.ValueKind == JsonValueKind.String)
            { value = val.GetString() ?? string.Empty; return true; }
            return false;
        }

        /// <summary>
        /// Returns true for any array, even one left empty after filtering, and callers then
        /// replace their set with that empty result. A missing property or a non-array returns
        /// false and leaves the set unchanged.
        /// </summary>
        private static bool TryGetStringArray(JsonElement el, string prop, out string[] value)
        {
            value = [];
            if (el.TryGetProperty(prop, out var val) && val.ValueKind == JsonValueKind.Array)
            {
                // Keeps non-blank string items in order, so ["a", 3, " ", "b"] gives ["a","b"].
                // Items are not trimmed and duplicates survive here; the callers' HashSets
                // collapse duplicates.
                value = val.EnumerateArray()
                    .Where(x => x.ValueKind == JsonValueKind.String)
                    .Select(x => x.GetString() ?? string.Empty)
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .ToArray();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Parses a WafAction from string. Accepts enum names (Block, Log, Challenge, Captcha, Allow, Drop)
        /// and lowercase variants. Defaults to Block for unrecognized values.
        /// </summary>
        private static WafAction ParseAction(string? action)
        {
            // Null or blank maps to Block.
            if (string.IsNullOrWhiteSpace(action)) return WafAction.Block;
            // Case-insensitive through lowercasing: "Captcha" and "CAPTCHA" both give Captcha,
            // while an unknown word such as "deny" gives Block.
            return action.ToLowerInvariant() switch
            {
                "block" => WafAction.Block,
                "log" => WafAction.Log,
                "challenge" => WafAction.Challenge,
                "captcha" => WafAction.Captcha,
                "allow" => WafAction.Allow,
                "drop" => WafAction.Drop,
                _ => WafAction.Block
            };
        }

        // ==================== Custom Rules CRUD ====================

        /// <summary>
        /// GET /waf-dashboard/custom-rules — List all custom rules for the domain.
        /// </summary>
        private static async Task HandleCustomRulesListAsync(HttpContext context, DashboardAuthResult auth)
        {
            // Domain clients use their own domain; admins must name one with ?domain.
            var domain = ResolveDomain(context, auth);
            // On failure, IsValidDomainAccess has already set the status and started the JSON
            // write. Awaiting that task before returning lets the write finish before the handler
            // completes.
            if (!IsValidDomainAccess(context, auth, domain, out var earlyReturn)) { await earlyReturn!; return; }

            // Lists every rule, enabled or not, in stored order.
            var rules = WafConfigStore.GetConfig(domain).CustomRules.Select(r => SerializeRule(r)).ToList();
            context.Response.ContentType = "application/json";
            await context.Response.WriteAsync(JsonSerializer.Serialize(new { domain, count = rules.Count, rules }, _jsonOptions));
        }

        /// <summary>
        /// GET /waf-dashboard/custom-rules/templates — List available rule templates.
        /// </summary>
        private static async Task HandleCustomRuleTemplatesAsync(HttpContext context, DashboardAuthResult auth)
        {
            // The template list is the same for every domain, so no domain is resolved or checked.
            var templates = WafCustomRuleTemplates.GetAll().Select(t => new
            {
                t.TemplateId, t.Category, t.Name, t.Description,
                t.Field, t.MatchType, t.MatchValue, Action = t.Action.ToString(), t.Score, t.Negate
            }).ToList();

            // Groups templates by category and sorts the groups by name. The reply carries the
            // flat list, the category names and the grouped lists side by side.
            var categories = templates.GroupBy(t => t.Category).Select(g => new
            {
                category = g.Key,
                count = g.Count(),
                templates = g.ToList()
            }).OrderBy(g => g.category).ToList();

            context.Response.ContentType = "application/json";
            await context.Response.WriteAsync(JsonSerializer.Serialize(new { totalTemplates = templates.Count, categories = categories.Select(c => c.category).ToList(), categoryGroups = categories, templates }, _jsonOptions));
        }

        /// <summary>
        /// POST /waf-dashboard/custom-rules — Add a custom rule.
        /// Body: { "name": "...", "field": "Url", "matchType": "Contains", "matchValue": "...",
        ///         "action": "Block", "score": 10, "enabled": true, "negate": false }
        /// </summary>
        private static async Task HandleCustomRuleAddAsync(HttpContext context, DashboardAuthResult auth)
        {
            // Same domain resolution and 400/403/404 gates as the other rule routes.
            var domain = ResolveDomain(context, auth);
            if (!IsValidDomainAccess(context, auth, domain, out var earlyReturn)) { await earlyReturn!; return; }

            string bodyStr;
            // The body is read in full; an empty body gives 400.
            using (var reader = new StreamReader(context.Request.Body)) { bodyStr = await reader.ReadToEndAsync(); }
            if (string.IsNullOrEmpty(bodyStr))
            {
                context.Response.StatusCode = 400;
                context.Response.ContentType = "application/json";
                await context.Response.WriteAsync(JsonSerializer.Serialize(new { Error = "Empty body", Message = "POST body must contain a WafCustomRule JSON object" }, _jsonOptions));
                return;
            }

            JsonElement ruleEl;
            try { ruleEl = JsonSerializer.Deserialize<JsonElement>(bodyStr); }
            catch (Exception ex)
            {
                context.Response.StatusCode = 400;
                context.Response.ContentType = "application/json";
                await context.Response.WriteAsync(JsonSerializer.Serialize(new { Error = "Invalid JSON", Message = ex.Message }, _jsonOptions));
                return;
            }

            // forceNewId ignores any id in the body, so every add gets a fresh 32-hex-digit GUID.
            // Missing fields take defaults: Field Url, MatchType Contains, Action Block, Score 10,
            // Enabled true.
            var rule = ParseCustomRuleElement(ruleEl, forceNewId: true);
            // The only required field: a missing or blank matchValue gives 400 and nothing is
            // stored. The score is stored as sent, without the 0–100 check the update route
            // applies.
            if (string.IsNullOrWhiteSpace(rule.MatchValue))
            {
                context.Response.StatusCode = 400;
                context.Response.ContentType = "application/json";
                await context.Response.WriteAsync(JsonSerializer.Serialize(new { Error = "matchValue is required" }, _jsonOptions));
                return;
            }

            var config = WafConfigStore.GetConfig(domain);
            // Appended at the end of the domain's list. Nothing compares it with existing rules,
            // so posting the same body twice stores two rules.
            config.CustomRules.Add(rule);
            // Propagated to the group the same way as a full config update.
            WafConfigStore.PropagateToGroup(domain, config);

            AppLogger.LogDebug($"[WAF] Dashboard: Custom rule added to {domain}: {rule.Name} (id={rule.Id})", filePath: null);
            context.Response.ContentType = "application/json";
            await context.Response.WriteAsync(JsonSerializer.Serialize(new
            {
                success = true,
                domain,
                rule = SerializeRule(rule),
                message = $"Custom rule '{rule.Name}' added. Applied immediately."
            }, _jsonOptions));
        }

        /// <summary>
        /// POST /waf-dashboard/custom-rules/{id}/update — Update a custom rule by ID.
        /// Body: partial — only fields that are present are updated.
        /// </summary>
        private static async Task HandleCustomRuleUpdateAsync(HttpContext context, DashboardAuthResult auth, string ruleId)
        {
            // Same domain resolution and gates as the other rule routes.
            var domain = ResolveDomain(context, auth);
            if (!IsValidDomainAccess(context, auth, domain, out var earlyReturn)) { await earlyReturn!; return; }

            var config = WafConfigStore.GetConfig(domain);
            // IDs are matched case-insensitively, so a rule whose ID has capitals is still found
            // from the lowercased action. When several rules share an ID, only the first is
            // changed.
            var existing = config.CustomRules.FirstOrDefault(r => r.Id.Equals(ruleId, StringComparison.OrdinalIgnoreCase));
            if (existing == null)
            {
                context.Response.StatusCode = 404;
                context.Response.ContentType = "application/json";
                await context.Response.WriteAsync(JsonSerializer.Serialize(new { Error = "Rule not found", ruleId }, _jsonOptions));
                return;
            }

            // The body is read only after the rule is found, so an unknown ID answers 404 without
            // reading it.
            string bodyStr;
            using (var reader = new StreamReader(context.Request.Body)) { bodyStr = await reader.ReadToEndAsync(); }
            if (string.IsNullOrEmpty(bodyStr))
            {
                context.Response.StatusCode = 400;
                context.Response.ContentType = "application/json";
                await context.Response.WriteAsync(JsonSerializer.Serialize(new { Error = "Empty body" }, _jsonOptions));
                return;
            }

            JsonElement updates;
            // Invalid JSON gives 400. A non-object value throws at the first field lookup and ends
            // as 500 through HandleRequestAsync's catch.
            try { updates = JsonSerializer.Deserialize<JsonElement>(bodyStr); }
            catch (Exception ex)
            {
                context.Response.StatusCode = 400;
                context.Response.ContentType = "application/json";
                await context.Response.WriteAsync(JsonSerializer.Serialize(new { Error = "Invalid JSON", Message = ex.Message }, _jsonOptions));
                return;
            }

            // A partial update applied in place on the stored rule object; its Id never changes.
            var changes = new List<string>();
            // Blank strings for name, field, matchType and matchValue are ignored rather than
            // clearing the value.
            if (TryGetString(updates, "name", out var name) && !string.IsNullOrWhiteSpace(name)) { existing.Name = name; changes.Add($"name={name}"); }
            if (TryGetBool(updates, "enabled", out var enabled)) { existing.Enabled = enabled; changes.Add($"enabled={enabled}"); }
            if (TryGetString(updates, "field", out var field) && !string.IsNullOrWhiteSpace(field)) { existing.Field = field; changes.Add($"field={field}"); }
            if (TryGetString(updates, "matchType", out var mt) && !string.IsNullOrWhiteSpace(mt)) { existing.MatchType = mt; changes.Add($"matchType={mt}"); }
            if (TryGetString(updates, "matchValue", out var mv) && !string.IsNullOrWhiteSpace(mv)) { existing.MatchValue = mv; changes.Add($"matchValue=updated"); }
            // Any string is accepted and passed to ParseAction, so a misspelled action becomes
            // Block without an error.
            if (TryGetString(updates, "action", out var actionStr)) { existing.Action = ParseAction(actionStr); changes.Add($"action={existing.Action}"); }
            // Scores outside 0 to 100 are skipped without an error: 150 keeps the old score and
            // adds no change entry.
            if (TryGetInt(updates, "score", out var score) && score >= 0 && score <= 100) { existing.Score = score; changes.Add($"score={score}"); }
            if (TryGetBool(updates, "negate", out var negate)) { existing.Negate = negate; changes.Add($"negate={negate}"); }

            // Propagated even when no field changed; the reply then shows changesCount 0.
            WafConfigStore.PropagateToGroup(domain, config);
            AppLogger.LogDebug($"[WAF] Dashboard: Custom rule updated in {domain}: {existing.Name} (id={ruleId}). Changes: {string.Join(", ", changes)}", filePath: null);
            context.Response.ContentType = "application/json";
            await context.Response.WriteAsync(JsonSerializer.Serialize(new
            {
                success = true,
                domain,
                ruleId,
                changesCount = changes.Count,
                changes,
                rule = SerializeRule(existing),
                message = $"Rule '{existing.Name}' updated. Applied immediately."
            }, _jsonOptions));
        }

        /// <summary>
        /// POST custom-rules/{id}/delete: removes the first rule whose Id matches
        /// case-insensitively, propagates the config to the group and echoes the removed rule. An
        /// unknown ID gets 404 and nothing changes.
        /// </summary>
        private static async Task HandleCustomRuleDeleteAsync(HttpContext context, DashboardAuthResult auth, string ruleId)
        {
            var domain = ResolveDomain(context, auth);
            if (!IsValidDomainAccess(context, auth, domain, out var earlyReturn)) { await earlyReturn!; return; }

            var config = WafConfigStore.GetConfig(domain);
            var existing = config.CustomRules.FirstOrDefault(r => r.Id.Equals(ruleId, StringComparison.OrdinalIgnoreCase));
            if (existing == null)
            {
                context.Response.StatusCode = 404;
                context.Response.ContentType = "application/json";
                await context.Response.WriteAsync(JsonSerializer.Serialize(new { Error = "Rule not found", ruleId }, _jsonOptions));
                return;
            }

            config.CustomRules.Remove(existing);
            WafConfigStore.PropagateToGroup(domain, config);

            AppLogger.LogDebug($"[WAF] Dashboard: Custom rule deleted from {domain}: {existing.Name} (id={ruleId})", filePath: null);
            context.Response.ContentType = "application/json";
            await context.Response.WriteAsync(JsonSerializer.Serialize(new
            {
                success = true,
                domain,
                ruleId,
                rule = SerializeRule(existing),
                message = $"Rule '{existing.Name}' deleted."
            }, _jsonOptions));
        }

        /// <summary>
        /// POST /waf-dashboard/custom-rules/{id}/enable or /disable — Enable or disable a custom rule.
        /// </summary>
        private static async Task HandleCustomRuleToggleAsync(HttpContext context, DashboardAuthResult auth, string ruleId, bool enable)
        {
            var domain = ResolveDomain(context, auth);
            if (!IsValidDomainAccess(context, auth, domain, out var earlyReturn)) { await earlyReturn!; return; }

            var config = WafConfigStore.GetConfig(domain);
            var existing = config.CustomRules.FirstOrDefault(r => r.Id.Equals(ruleId, StringComparison.OrdinalIgnoreCase));
            if (existing == null)
            {
                context.Response.StatusCode = 404;
                context.Response.ContentType = "application/json";
                await context.Response.WriteAsync(JsonSerializer.Serialize(new { Error = "Rule not found", ruleId }, _jsonOptions));
                return;
            }

            // Sets the flag even when it already has that value; the reply is the same either way.
            existing.Enabled = enable;
            WafConfigStore.PropagateToGroup(domain, config);

            context.Response.ContentType = "application/json";
            await context.Response.WriteAsync(JsonSerializer.Serialize(new
            {
                success = true,
                domain,
                ruleId,
                enabled = enable,
                rule = SerializeRule(existing),
                message = $"Rule '{existing.Name}' {(enable ? "enabled" : "disabled")}."
            }, _jsonOptions));
        }

        /// <summary>
        /// POST /waf-dashboard/custom-rules/templates/apply?templateId=TPL-001
        /// Applies a built-in template as a new active custom rule for the domain.
        /// Optional body to override: { "name": "...", "action": "Block", "score": 10, "matchValue": "..." }
        /// </summary>
        private static async Task HandleCustomRuleApplyTemplateAsync(HttpContext context, DashboardAuthResult auth)
        {
            var domain = ResolveDomain(context, auth);
            if (!IsValidDomainAccess(context, auth, domain, out var earlyReturn)) { await earlyReturn!; return; }

            // The template ID comes from the query, not the path. A missing ID gives 400 with the
            // list of valid IDs.
            var templateId = context.Request.Query.ContainsKey("templateId") ? context.Request.Query["templateId"].ToString() : string.Empty;
            if (string.IsNullOrEmpty(templateId))
            {
                context.Response.StatusCode = 400;
                context.Response.ContentType = "application/json";
                await context.Response.WriteAsync(JsonSerializer.Serialize(new { Error = "Missing templateId query parameter", Message = "POST /custom-rules/templates/apply?domain=x.com&templateId=TPL-001", Templates = WafCustomRuleTemplates.GetAll().Select(t => t.TemplateId).ToList() }, _jsonOptions));
                return;
            }

            // Case-insensitive match against the built-in list.
            var template = WafCustomRuleTemplates.GetAll().FirstOrDefault(t => t.TemplateId.Equals(templateId, StringComparison.OrdinalIgnoreCase));
            if (template == null)
            {
                context.Response.StatusCode = 404;
                context.Response.ContentType = "application/json";
                await context.Response.WriteAsync(JsonSerializer.Serialize(new { Error = "Template not found", templateId, AvailableTemplates = WafCustomRuleTemplates.GetAll().Select(t => new { t.TemplateId, t.Name }).ToList() }, _jsonOptions));
                return;
            }

            // A new rule object built from the template; how its ID is assigned is left to
            // ToCustomRule.
            var newRule = template.ToCustomRule();

            // Allow optional body overrides
            string bodyStr = string.Empty;
            // Read errors are ignored, leaving the template values in place.
            try
            {
                using (var reader = new StreamReader(context.Request.Body)) { bodyStr = await reader.ReadToEndAsync(); }
            }
            catch { /* No body — use template defaults */ }

            // Only name, score, action, enabled and matchValue can be overridden; field and
            // matchType always come from the template. A body that fails to parse is ignored
            // entirely. If a later lookup throws, such as an oversized score, overrides already
            // applied stay on the rule.
            if (!string.IsNullOrEmpty(bodyStr))
            {
                try
                {
                    var overrides = JsonSerializer.Deserialize<JsonElement>(bodyStr);
                    if (TryGetString(overrides, "name", out var n) && !string.IsNullOrWhiteSpace(n)) newRule.Name = n;
                    // Scores outside 0 to 100 are ignored and the template score is kept.
                    if (TryGetInt(overrides, "score", out var s) && s >= 0 && s <= 100) newRule.Score = s;
                    if (TryGetString(overrides, "action", out var a)) newRule.Action = ParseAction(a);
                    if (TryGetBool(overrides, "enabled", out var e)) newRule.Enabled = e;
                    if (TryGetString(overrides, "matchValue", out var mv) && !string.IsNullOrWhiteSpace(mv)) newRule.MatchValue = mv;
                }
                catch { /* Ignore invalid body — use template defaults */ }
            }

            // Appended and propagated like a manual add, so applying the same template twice
            // yields two rules.
            var config = WafConfigStore.GetConfig(domain);
            config.CustomRules.Add(newRule);
            WafConfigStore.PropagateToGroup(domain, config);

            AppLogger.LogDebug($"[WAF] Dashboard: Template {templateId} applied to {domain} as rule '{newRule.Name}' (id={newRule.Id})", filePath: null);
            context.Response.ContentType = "application/json";
            await context.Response.WriteAsync(JsonSerializer.Serialize(new
            {
                success = true,
                domain,
                templateId,
                rule = SerializeRule(newRule),
                message = $"Template '{template.Name}' applied as custom rule. Applied immediately."
            }, _jsonOptions));
        }

        /// <summary>
        /// Resolves the domain from request query params + auth context.
        /// Admins with ?domain= parameter use that domain; domain clients use their own.
        /// </summary>
        private static string ResolveDomain(HttpContext context, DashboardAuthResult auth)
        {
            // Domain clients always get their own domain, whatever the query says. Null becomes
            // empty, which IsValidDomainAccess turns into 400.
            if (!auth.IsAdmin)
                return auth.AllowedDomain ?? string.Empty;

            // Admins get the query value, or empty when it is absent.
            return context.Request.Query.ContainsKey("domain")
                ? context.Request.Query["domain"].ToString()
                : string.Empty;
        }

        /// <summary>
        /// Validates domain access, returns 400/403/404 response if invalid. Returns true if access is OK.
        /// </summary>
        private static bool IsValidDomainAccess(HttpContext context, DashboardAuthResult auth, string domain, out Task earlyReturn)
        {
            // Checks run in a fixed order and stop at the first failure: empty name gives 400, no
            // access gives 403, no stored config gives 404. The task returned through earlyReturn
            // is the already-started response write, which callers await and then return.
            if (string.IsNullOrEmpty(domain))
            {
                context.Response.StatusCode = 400;
                context.Response.ContentType = "application/json";
                earlyReturn = context.Response.WriteAsync(JsonSerializer.Serialize(new { Error = "Missing domain parameter", Message = "Use ?domain=example.com" }, _jsonOptions));
                return false;
            }
            if (!CanAccessDomain(auth, domain))
            {
                context.Response.StatusCode = 403;
                context.Response.ContentType = "application/json";
                earlyReturn = context.Response.WriteAsync(JsonSerializer.Serialize(new { Error = "Forbidden" }, _jsonOptions));
                return false;
            }
            // Beyond CanAccessDomain, a stored entry is required, so rule edits cannot target a
            // domain the store does not hold.
            if (!WafConfigStore.HasConfig(domain))
            {
                context.Response.StatusCode = 404;
                context.Response.ContentType = "application/json";
                earlyReturn = context.Response.WriteAsync(JsonSerializer.Serialize(new { Error = "Domain not found", domain }, _jsonOptions));
                return false;
            }
            // Meaningful only when false is returned. On success the value is null and callers do
            // not await it.
            earlyReturn = null!;
            return true;
        }

        /// <summary>
        /// Serializes a custom rule to a JSON-compatible object for API responses.
        /// </summary>
        private static object SerializeRule(WafCustomRule r) => new
        {
            r.Id,
            r.Name,
            r.Enabled,
            r.Field,
            r.MatchType,
            r.MatchValue,
            Action = r.Action.ToString(),
            r.Score,
            r.Negate
        };

        /// <summary>
        /// GET /waf-dashboard/rule-stats?domain=x.com — rule match statistics.
        /// Aggregates rule match data from recent events to show which rules are triggered most,
        /// per-rule hit counts and the IPs with the highest total score.
        /// </summary>
        private static async Task HandleRuleStatsAsync(HttpContext context, DashboardAuthResult auth)
        {
            // Admins may name a domain or leave it out for all domains.
            var domain = context.Request.Query.ContainsKey("domain") ? context.Request.Query["domain"].ToString() : string.Empty;
            // Domain clients are forced onto their own domain, with null read as empty.
            if (!auth.IsAdmin) domain = auth.AllowedDomain ?? string.Empty;

            List<WafEventLog> events;
            // With a domain, events come from it or its whole group, using the same
            // more-than-one-member rule as the stats route.
            if (!string.IsNullOrEmpty(domain))
            {
                if (!CanAccessDomain(auth, domain))
                {
                    context.Response.StatusCode = 403;
                    context.Response.ContentType = "application/json";
                    await context.Response.WriteAsync(JsonSerializer.Serialize(new { Error = "Forbidden" }, _jsonOptions));
                    return;
                }
                var groupMembers = WafConfigStore.GetGroupMembers(domain);
                // The window is fixed at the last 500 events, so the figures describe recent
                // traffic, not all-time totals.
                events = groupMembers.Count > 1
                    ? WafLogger.GetGroupEvents(groupMembers, 500)
                    : WafLogger.GetDomainEvents(domain, 500);
            }
            else
            {
                // Without a domain, the window is the last 500 events across all domains.
                events = WafLogger.GetRecentEvents(500);
            }

            // Aggregate per-rule statistics
            var ruleStats = events
                .SelectMany(e => e.Matches ?? [])
                .GroupBy(m => m.RuleId)
                .Select(g =>
                {
                    // Matches from every event are flattened, with a null list counted as empty,
                    // and grouped by RuleId; the first match supplies name and category. A rule
                    // hit three times with scores 10, 20 and 30 gives hitCount 3, totalScore 60,
                    // avgScore 20 and maxScore 30. topMatchedValues counts MatchedField names,
                    // with null shown as "unknown", keeping three at most. Rules are sorted by hit
                    // count, highest first.
                    var sample = g.First();
                    return new
                    {
                        ruleId = g.Key,
                        ruleName = sample.RuleName,
                        category = sample.Category,
                        hitCount = g.Count(),
                        totalScore = g.Sum(m => m.Score),
                        avgScore = Math.Round(g.Average(m => (double)m.Score), 2),
                        maxScore = g.Max(m => m.Score),
                        topMatchedValues = g.GroupBy(m => m.MatchedField ?? "unknown")
                            .OrderByDescending(f => f.Count())
                            .Take(3)
                            .Select(f => new { field = f.Key, count = f.Count() })
                            .ToList()
                    };
                })
                .OrderByDescending(r => r.hitCount)
                .ToList();

            // IPs with the highest total score, with their most frequent actions
            var topIps = events
                .GroupBy(e => e.RemoteIp)
                .Select(g => new
                {
                    ip = g.Key,
                    totalScore = g.Sum(e => e.TotalScore),
                    eventCount = g.Count(),
                    topActions = g.GroupBy(e => e.Action.ToString())
                        .OrderByDescending(a => a.Count())
                        .Take(3)
                        .Select(a => new { action = a.Key, count = a.Count() })
                        .ToList()
                })
                .OrderByDescending(x => x.totalScore)
                .Take(10)
                .ToList();

            // TopIps, built above, sums each event's TotalScore per RemoteIp over the same window.
            // It keeps the ten highest totals, each with its three most frequent actions.
            // CustomRulePatterns is the current size of the custom rule regex cache.
            var response = new
            {
                Timestamp = DateTime.UtcNow,
                Domain = string.IsNullOrEmpty(domain) ? "(all)" : domain,
                WindowEvents = $"last {events.Count} events",
                DistinctRules = ruleStats.Count,
                RuleStats = ruleStats,
                TopIps = topIps,
                CustomRulePatterns = CustomRuleRegexCache.Count
            };

            context.Response.ContentType = "application/json";
            context.Response.Headers["Cache-Control"] = "no-cache, no-store";
            await context.Response.WriteAsync(JsonSerializer.Serialize(response, _jsonOptions));
        }

        /// <summary>
        /// GET /waf-dashboard/stream?domain=x.com — Server-Sent Events stream of WAF events.
        /// Clients (waf-dashboard.html) subscribe to receive real-time event notifications.
        /// Polls the in-memory buffer at ~0.5Hz (every 2s) and streams new events.
        /// </summary>
        private static async Task HandleSseStreamAsync(HttpContext context, DashboardAuthResult auth)
        {
            // Admins may filter the stream by domain or receive everything.
            var domainFilter = context.Request.Query.ContainsKey("domain")
                ? context.Request.Query["domain"].ToString() : string.Empty;
            // Domain clients are pinned to their own domain, whatever the query says.
            if (!auth.IsAdmin) domainFilter = auth.AllowedDomain ?? string.Empty;
            // Rejected before any stream header is set, so the 403 goes out as an ordinary empty
            // response.
            if (!string.IsNullOrEmpty(domainFilter) && !CanAccessDomain(auth, domainFilter))
            {
                context.Response.StatusCode = 403;
                return;
            }

            // Content type for server-sent events.
            context.Response.ContentType = "text/event-stream";
            context.Response.Headers["Cache-Control"] = "no-cache, no-store";
            // X-Accel-Buffering: no asks reverse proxies that honour it not to buffer the
            // response, so each event reaches the browser as soon as it is flushed.
            context.Response.Headers["X-Accel-Buffering"] = "no";
            context.Response.Headers["Connection"] = "keep-alive";
            // The status is set explicitly before the first write commits the headers.
            context.Response.StatusCode = 200;

            // Cancelled when the client disconnects; every write, flush and delay below observes
            // it.
            var ct = context.RequestAborted;
            // The stream closes itself after five minutes and first sends a session_end message so
            // the client can reconnect.
            var sessionEnd = DateTime.UtcNow.AddMinutes(5); // max 5min SSE session per connection
            // Starts at connect time, so events from before the client subscribed are not
            // replayed.
            var lastEventTime = DateTime.UtcNow;
            var heartbeatInterval = TimeSpan.FromSeconds(15);
            // Heartbeats are checked only after each 2-second poll. The first one therefore goes
            // out on the first poll at or after 15 seconds, the eighth poll, at about 16 seconds.
            var pollInterval = TimeSpan.FromSeconds(2);
            var lastHeartbeat = DateTime.UtcNow;

            // Cancellation and other errors from anything inside the loop are handled by the two
            // catches at the end.
            try
            {
                // Send initial connected event
                await context.Response.WriteAsync($"data: {{\"connected\":true,\"domain\":\"{domainFilter}\",\"ts\":\"{DateTime.UtcNow:O}\"}}\n\n", ct);
                // Flushing after each message sends it immediately instead of waiting for the
                // response buffer to fill.
                await context.Response.Body.FlushAsync(ct);

                // The loop stops on client disconnect or once sessionEnd has passed.
                while (!ct.IsCancellationRequested && DateTime.UtcNow < sessionEnd)
                {
                    // The delay throws OperationCanceledException when the client leaves mid-wait,
                    // which ends in the quiet catch below.
                    await Task.Delay(pollInterval, ct);

                    // Fetch only new events since last poll
                    List<WafEventLog> newEvents;
                    if (!string.IsNullOrEmpty(domainFilter))
                    {
                        var groupMembers = WafConfigStore.GetGroupMembers(domainFilter);
                        // Each poll asks for at most 10 events and keeps only those strictly newer
                        // than the last one sent. Any events beyond what that call returns within
                        // one poll interval are not sent.
                        newEvents = (groupMembers.Count > 1
                            ? WafLogger.GetGroupEvents(groupMembers, 10)
                            : WafLogger.GetDomainEvents(domainFilter, 10))
                            .Where(e => e.Timestamp > lastEventTime).ToList();
                    }
                    else
                    {
                        // The same rule without a domain, using events from all domains.
                        newEvents = WafLogger.GetRecentEvents(10)
                            .Where(e => e.Timestamp > lastEventTime).ToList();
                    }

                    // Sent oldest first, so lastEventTime ends on the newest. Because the test is
                    // strictly greater than, a later event with exactly that timestamp would be
                    // skipped on the next poll.
                    foreach (var evt in newEvents.OrderBy(e => e.Timestamp))
                    {
                        lastEventTime = evt.Timestamp;
                        // topRule is the RuleId of the highest-scoring match. With no matches it
                        // is null and is omitted.
                        var payload = JsonSerializer.Serialize(new
                        {
                            type = "event",
                            ts = evt.Timestamp.ToString("O"),
                            ip = evt.RemoteIp,
                            country = evt.Country,
                            host = evt.Host,
                            path = evt.Path,
                            method = evt.Method,
                            action = evt.Action.ToString(),
                            score = evt.TotalScore,
                            reason = evt.BlockReason,
                            topRule = evt.Matches?.OrderByDescending(m => m.Score).FirstOrDefault()?.RuleId,
                            matchCount = evt.Matches?.Count ?? 0
                        }, _jsonOptions);
                        // Each event is one data line followed by a blank line, the separator
                        // server-sent events require.
                        await context.Response.WriteAsync($"data: {payload}\n\n", ct);
                        await context.Response.Body.FlushAsync(ct);
                    }

                    // Periodic heartbeat
                    if (DateTime.UtcNow - lastHeartbeat >= heartbeatInterval)
                    {
                        lastHeartbeat = DateTime.UtcNow;
                        // The heartbeat carries totals from WafLogger.GetStats, so an idle stream
                        // still sends counts at regular intervals.
                        var statsJson = WafLogger.GetStats();
                        var hbPayload = JsonSerializer.Serialize(new
                        {
                            type = "heartbeat",
                            ts = DateTime.UtcNow.ToString("O"),
                            total = statsJson.TotalRequests,
                            blocked = statsJson.BlockedRequests,
                            challenged = statsJson.ChallengedRequests
                        }, _jsonOptions);
                        await context.Response.WriteAsync($"data: {hbPayload}\n\n", ct);
                        await context.Response.Body.FlushAsync(ct);
                    }
                }

                // Send disconnect signal if session expired (not client abort)
                if (!ct.IsCancellationRequested)
                {
                    // Sent only when the time limit ended the loop; a client abort cancels the
                    // token and skips it.
                    await context.Response.WriteAsync($"data: {{\"type\":\"session_end\",\"ts\":\"{DateTime.UtcNow:O}\",\"reason\":\"max session reached, reconnect\"}}\n\n", ct);
                    await context.Response.Body.FlushAsync(ct);
                }
            }
            catch (OperationCanceledException) { /* Client disconnected */ }
            catch (Exception ex)
            {
                // Other errors are logged and the stream just ends, with no error event sent to
                // the client.
                AppLogger.LogError(ex, "[WAF] SSE stream error");
            }
        }

        /// <summary>
        /// Parses a single custom rule object from a JSON element.
        /// Used by manual binding in config POST, import POST, and individual rule CRUD.
        /// Defaults are applied for missing fields.
        /// </summary>
        private static WafCustomRule ParseCustomRuleElement(JsonElement el, bool forceNewId = false)
        {
            // Missing fields take defaults: Name "Custom Rule", Enabled true, Field "Url",
            // MatchType "Contains", MatchValue "", Action Block, Score 10, Negate false. The id is
            // kept only when forceNewId is false and id is a JSON string; otherwise a new
            // 32-hex-digit GUID is used. Present fields must have the right kind, or
            // InvalidOperationException is thrown, as for "enabled": "yes" or "name": 5. Score
            // falls back to 10 when not a whole number and is not range-checked here.
            return new WafCustomRule
            {
                Id = forceNewId || !el.TryGetProperty("id", out var idEl) || idEl.ValueKind != JsonValueKind.String
                    ? Guid.NewGuid().ToString("N")
                    : (idEl.GetString() ?? Guid.NewGuid().ToString("N")),
                Name = el.TryGetProperty("name", out var nameEl) ? (nameEl.GetString() ?? "Custom Rule") : "Custom Rule",
                Enabled = !el.TryGetProperty("enabled", out var enabledEl) || enabledEl.GetBoolean(),
                Field = el.TryGetProperty("field", out var fieldEl) ? (fieldEl.GetString() ?? "Url") : "Url",
                MatchType = el.TryGetProperty("matchType", out var mtEl) ? (mtEl.GetString() ?? "Contains") : "Contains",
                MatchValue = el.TryGetProperty("matchValue", out var mvEl) ? (mvEl.GetString() ?? "") : "",
                Action = el.TryGetProperty("action", out var actEl) ? ParseAction(actEl.GetString()) : WafAction.Block,
                Score = el.TryGetProperty("score", out var scoreEl) && scoreEl.TryGetInt32(out var sc) ? sc : 10,
                Negate = el.TryGetProperty("negate", out var negEl) && negEl.GetBoolean()
            };
        }
    }
}
