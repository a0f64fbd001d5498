/*
 * Screens every request before it reaches the next pipeline step, and serves the endpoints that
 * let a client clear a WAF challenge. InvokeAsync first matches fixed POST verification paths
 * under /.well-known/ and the dashboard routes, and these return before any domain config or rule
 * evaluation. Otherwise it loads the Host header's config and, when enabled, builds a
 * WafRequestContext for WafEngine and allows, blocks, challenges or aborts on the resulting
 * action. Each verification handler reads its body through ReadBodyLimitedAsync and, on success,
 * appends the `_waf_challenge` cookie. CheckChallengeTokens reads that cookie back on later
 * requests, so the engine sees the client as verified. Exceptions are logged; those raised after
 * the request was forwarded are rethrown.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using SNIAndYarp.Helpers;
using SNIAndYarp.WAF.Config;

namespace SNIAndYarp.WAF;

/// <summary>
/// WAF middleware - intercepts all requests before proxying.
/// Single instance reads domain from Host header and applies
/// that domain's config + challenge cookies.
/// Handles challenge verification at /.well-known/waf-verify.
/// </summary>
public sealed class WafMiddleware
{
    /// <summary>
    /// Next pipeline delegate, invoked only on the allow paths; every call site sets `forwarded`
    /// first so the catch block knows whether to rethrow.
    /// </summary>
    private readonly RequestDelegate _next;
    /// <summary>
    /// Shared by all three deserializing handlers; case-insensitive matching lets camelCase bodies
    /// such as {"challengeId":..} bind to the PascalCase DTO properties.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    public WafMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    /// <summary>
    /// 64 * 1024 = 65536 bytes, the largest body any verification endpoint will buffer; a body of
    /// exactly this size is still accepted.
    /// </summary>
    internal const int MaxEndpointBodyBytes = 64 * 1024;
    /// <summary>
    /// Fixed JSON body for the 413 response, so oversized requests get the same shape as the other
    /// endpoint errors.
    /// </summary>
    private const string BodyTooLargeJson = "{\"success\":false,\"error\":\"Body too large\"}";

    /// <summary>
    /// Returns null when the body exceeds maxBytes and an empty string when it has no bytes, so
    /// callers can answer 413 and 400 separately; otherwise it returns the buffered bytes decoded
    /// as text by a StreamReader.
    /// </summary>
    internal static async Task<string?> ReadBodyLimitedAsync(HttpRequest request, int maxBytes)
    {
        // Cheap early exit when the declared Content-Length is already too large; a missing or
        // understated header still falls through to the byte-counting loop below.
        if (request.ContentLength is long declared && declared > maxBytes)
            return null;

        using var buffered = new MemoryStream();
        // Rent may hand back an array larger than 8192, which is why the read uses chunk.Length
        // rather than the requested size.
        var chunk = System.Buffers.ArrayPool<byte>.Shared.Rent(8192);
        try
        {
            int read;
            // RequestAborted cancels the read if the client disconnects, and the resulting
            // exception reaches the calling handler's catch, which answers 500.
            while ((read = await request.Body.ReadAsync(chunk.AsMemory(0, chunk.Length), request.HttpContext.RequestAborted)) > 0)
            {
                // Checked before writing, so memory never grows past the limit: with 60000 bytes
                // buffered and 8192 just read, 68192 > 65536 and null is returned.
                if (buffered.Length + read > maxBytes)
                    return null;
                // Early returns inside this loop still run the finally block, so the rented buffer
                // always goes back to the pool.
                buffered.Write(chunk, 0, read);
            }
        }
        finally
        {
            System.Buffers.ArrayPool<byte>.Shared.Return(chunk);
        }

        // Rewinds after writing; without this the reader would start at the end and every body
        // would decode as an empty string.
        buffered.Position = 0;
        using var reader = new StreamReader(buffered);
        return await reader.ReadToEndAsync();
    }

    /// <summary>
    /// Writes 413 with the fixed JSON error; callers set the JSON content type before calling it.
    /// </summary>
    private static Task RejectTooLargeAsync(HttpContext context)
    {
        context.Response.StatusCode = 413;
        return context.Response.WriteAsync(BodyTooLargeJson);
    }

    /// <summary>
    /// Routing order matters: verification endpoints, then the default dashboard, then the
    /// per-domain dashboard path, and only then rule evaluation, so none of the earlier routes are
    /// ever scored or challenged.
    /// </summary>
    public async Task InvokeAsync(HttpContext context)
    {
        // This is set just before each call to _next. If an exception is caught after the request
        // was forwarded, it is rethrown from the catch block. If it was never forwarded, it is
        // handled here.
        var forwarded = false;
        try
        {
            // A null path becomes empty, which matches no endpoint and makes TryGetWafPathDomain
            // return false.
            var path = context.Request.Path.Value ?? string.Empty;
            var method = context.Request.Method;

            // Both path and method compare case-insensitively; a GET to this path is not handled
            // here and falls through to normal evaluation.
            if (path.Equals("/.well-known/waf-verify", StringComparison.OrdinalIgnoreCase) &&
                method.Equals("POST", StringComparison.OrdinalIgnoreCase))
            {
                await HandleChallengeVerification(context);
                return;
            }

            if (path.Equals("/.well-known/waf-captcha-verify", StringComparison.OrdinalIgnoreCase) &&
                method.Equals("POST", StringComparison.OrdinalIgnoreCase))
            {
                await HandleCaptchaVerification(context);
                return;
            }

            if (path.Equals("/.well-known/waf-captcha-new", StringComparison.OrdinalIgnoreCase) &&
                method.Equals("POST", StringComparison.OrdinalIgnoreCase))
            {
                await HandleCaptchaNew(context);
                return;
            }

            if (path.Equals("/.well-known/waf-turnstile-verify", StringComparison.OrdinalIgnoreCase) &&
                method.Equals("POST", StringComparison.OrdinalIgnoreCase))
            {
                await HandleTurnstileVerification(context);
                return;
            }

            // Prefix match, so sub-paths enter too. When the host has a custom WafPath, the
            // default dashboard URL answers 404, so the dashboard is reachable only through the
            // custom segment. If HandleRequestAsync returns false, the request continues to
            // evaluation.
            if (path.StartsWith("/.well-known/waf-dashboard", StringComparison.OrdinalIgnoreCase))
            {
                var primaryDomainConfig = WafConfigStore.GetConfig(context.Request.Host.Host);
                if (!string.IsNullOrEmpty(primaryDomainConfig.WafPath))
                {
                    context.Response.StatusCode = 404;
                    return;
                }

                if (await WafDashboardApi.HandleRequestAsync(context, null, null))
                    return;
            }

            if (TryGetWafPathDomain(path, out var wafPathSegment, out var pathDomain))
            {
                if (!NormalizeDomain(context.Request.Host.Host).Equals(NormalizeDomain(pathDomain), StringComparison.OrdinalIgnoreCase))
                {
                    context.Response.StatusCode = 404;
                    return;
                }

                if (await WafDashboardApi.HandleRequestAsync(context, wafPathSegment, pathDomain))
                    return;
            }

            // Looked up by the Host header's host part, so the port plays no part in choosing the
            // domain config.
            var config = WafConfigStore.GetConfig(context.Request.Host.Host);

            // Disabled domains skip evaluation entirely; `forwarded` is set so downstream
            // exceptions propagate instead of being turned into a 500 here.
            if (!config.Enabled)
            {
                forwarded = true;
                await _next(context);
                return;
            }

            // WebSocket upgrades skip body buffering and the JA3 lookup. Only IsBlocked is
            // checked: a blocked result gets a plain-text 403, and any other result forwards the
            // upgrade whatever its Action is.
            if (context.WebSockets.IsWebSocketRequest)
            {
                var wsClientIp = context.Connection.RemoteIpAddress?.ToString() ?? "unknown";
                var (wsChallengeValid, wsTurnstileVerified) = CheckChallengeTokens(context, wsClientIp);

                var wsRequest = WafRequestContext.Create(context, config, wsChallengeValid, wsTurnstileVerified);
                var wsResult = await WafEngine.Instance.EvaluateAsync(wsRequest);
                if (wsResult.IsBlocked)
                {
                    context.Response.StatusCode = 403;
                    context.Response.ContentType = "text/plain";
                    context.Response.Headers["X-WAF-Block"] = "true";
                    await context.Response.WriteAsync("WebSocket connection blocked by WAF");
                    return;
                }

                forwarded = true;
                await _next(context);
                return;
            }

            // Lets the body be read more than once, so evaluation can inspect it and the
            // downstream handler can still receive it.
            context.Request.EnableBuffering();

            var clientIp = context.Connection.RemoteIpAddress?.ToString() ?? "unknown";
            // The cookie token is validated against the raw remote address string, the same form
            // the verification endpoints pass when the token is issued.
            var (isValid, isTurnstileVerified) = CheckChallengeTokens(context, clientIp);
            // The SNI router saw this client's ClientHello; its JA3 goes to the fingerprint rules.
            if (TlsFingerprintHelper.GetLastJa3(clientIp.Replace("::ffff:", "")) is { } ja3)
                context.Items["WAF.Ja3Hash"] = ja3;

            var wafRequest = WafRequestContext.Create(context, config, isValid, isTurnstileVerified);
            var result = await WafEngine.Instance.EvaluateAsync(wafRequest);

            // Maps the engine's action to a response: Allow and Log forward, Block and
            // Challenge/Captcha write the engine's HTML page, Drop aborts, and unlisted actions
            // forward.
            switch (result.Action)
            {
                case WafAction.Allow:
                case WafAction.Log:
                    // Registered with OnStarting because the downstream handler writes the
                    // response and headers cannot change once it starts; the score header is added
                    // only when the score is positive.
                    context.Response.OnStarting(() =>
                    {
                        if (result.TotalScore > 0)
                            context.Response.Headers["X-WAF-Score"] = result.TotalScore.ToString();
                        return Task.CompletedTask;
                    });
                    forwarded = true;
                    await _next(context);
                    break;

                // Block uses the engine's chosen status code and marks the response with
                // X-WAF-Block plus the score; no-store keeps caches from replaying the block page.
                case WafAction.Block:
                    context.Response.StatusCode = result.StatusCode;
                    context.Response.ContentType = "text/html; charset=utf-8";
                    context.Response.Headers["X-WAF-Block"] = "true";
                    context.Response.Headers["X-WAF-Score"] = result.TotalScore.ToString();
                    context.Response.Headers["Cache-Control"] = "no-store, no-cache";
                    await context.Response.WriteAsync(result.BlockPageHtml);
                    break;

                // Challenge and Captcha share a fixed 403 and the engine's page HTML, without the
                // X-WAF-Block or score headers that Block adds.
                case WafAction.Challenge:
                case WafAction.Captcha:
                    context.Response.StatusCode = 403;
                    context.Response.ContentType = "text/html; charset=utf-8";
                    context.Response.Headers["Cache-Control"] = "no-store, no-cache";
                    await context.Response.WriteAsync(result.BlockPageHtml);
                    break;

                // Abort tears down the connection with no status or body.
                case WafAction.Drop:
                    context.Abort();
                    break;

                // Any action not listed above is forwarded like Allow.
                default:
                    forwarded = true;
                    await _next(context);
                    break;
            }
        }
        catch (Exception ex)
        {
            AppLogger.LogError(ex, "[WAF] Middleware error");
            // After forwarding, the downstream may have written part of a response, so the
            // exception is rethrown for outer handlers rather than masked here.
            if (forwarded)
            {
                throw;
            }

            // Status and headers can change only if nothing was sent yet; the 500 carries no body.
            if (!context.Response.HasStarted)
            {
                context.Response.StatusCode = 500;
                context.Response.Headers["Cache-Control"] = "no-store, no-cache";
            }
        }
    }
    /// <summary>
    /// Proof-of-work endpoint: body, then JSON, then required fields, then VerifyPowAndSign with
    /// the client IP, and on success a signed token in both the cookie and the JSON reply; replies
    /// are 413, 400, 403, 200 or 500.
    /// </summary>
    private static async Task HandleChallengeVerification(HttpContext context)
    {
        try
        {
            // Set first so every reply from this handler, including the 413, is labeled JSON.
            context.Response.ContentType = "application/json";

            var bodyText = await ReadBodyLimitedAsync(context.Request, MaxEndpointBodyBytes);
            if (bodyText is null)
            {
                await RejectTooLargeAsync(context);
                return;
            }

            // Null was already handled as too large, so this only catches a body with no bytes.
            if (string.IsNullOrEmpty(bodyText))
            {
                context.Response.StatusCode = 400;
                await context.Response.WriteAsync("{\"success\":false,\"error\":\"Empty body\"}");
                return;
            }

            ChallengeVerifyRequest? request;
            try
            {
                // A body of the literal `null` deserializes to null without throwing and is caught
                // by the field check below.
                request = JsonSerializer.Deserialize<ChallengeVerifyRequest>(bodyText, _jsonOptions);
            }
            catch
            {
                context.Response.StatusCode = 400;
                await context.Response.WriteAsync("{\"success\":false,\"error\":\"Invalid JSON\"}");
                return;
            }

            if (request == null || string.IsNullOrEmpty(request.ChallengeId) || string.IsNullOrEmpty(request.Nonce))
            {
                context.Response.StatusCode = 400;
                await context.Response.WriteAsync("{\"success\":false,\"error\":\"Missing challengeId or nonce\"}");
                return;
            }

            var clientIp = context.Connection.RemoteIpAddress?.ToString() ?? "unknown";
            // The client IP given here is the same string CheckChallengeTokens later passes to
            // ValidateTokenEx.
            var (isValid, token) = WAF.WafChallengeService.VerifyPowAndSign(request.ChallengeId, request.Nonce, clientIp);

            if (!isValid)
            {
                context.Response.StatusCode = 403;
                await context.Response.WriteAsync("{\"success\":false,\"error\":\"Invalid proof-of-work\"}");
                return;
            }

            // One-hour cookie on the whole site. HttpOnly is false, so page script can read it,
            // and Secure is false, so it is also sent over plain HTTP. IsEssential lets it be
            // written even when a cookie consent policy would withhold non-essential cookies.
            context.Response.Cookies.Append("_waf_challenge", token!, new CookieOptions
            {
                Path = "/",
                MaxAge = TimeSpan.FromHours(1),
                SameSite = SameSiteMode.Lax,
                Secure = false,
                HttpOnly = false,
                IsEssential = true,
            });

            context.Response.StatusCode = 200;
            // The token is echoed in the body as well as set in the cookie.
            await context.Response.WriteAsync(JsonSerializer.Serialize(new { success = true, token }));
        }
        catch (Exception ex)
        {
            AppLogger.LogError(ex, "[WAF] Challenge verification error");
            context.Response.StatusCode = 500;
            await context.Response.WriteAsync("{\"success\":false,\"error\":\"Server error\"}");
        }
    }

    /// <summary>
    /// CAPTCHA answer endpoint; follows the same body and JSON checks as the proof-of-work handler,
    /// but a correct answer mints a fresh challenge and signs it with a "captcha-verified" marker
    /// and the client IP into the same cookie.
    /// </summary>
    private static async Task HandleCaptchaVerification(HttpContext context)
    {
        try
        {
            context.Response.ContentType = "application/json";

            var bodyText = await ReadBodyLimitedAsync(context.Request, MaxEndpointBodyBytes);
            if (bodyText is null)
            {
                await RejectTooLargeAsync(context);
                return;
            }

            if (string.IsNullOrEmpty(bodyText))
            {
                context.Response.StatusCode = 400;
                await context.Response.WriteAsync("{\"success\":false,\"error\":\"Empty body\"}");
                return;
            }

            CaptchaVerifyRequest? request;
            try
            {
                request = JsonSerializer.Deserialize<CaptchaVerifyRequest>(bodyText, _jsonOptions);
            }
            catch
            {
                context.Response.StatusCode = 400;
                await context.Response.WriteAsync("{\"success\":false,\"error\":\"Invalid JSON\"}");
                return;
            }

            if (request == null || string.IsNullOrEmpty(request.ChallengeId) || string.IsNullOrEmpty(request.Answer))
            {
                context.Response.StatusCode = 400;
                await context.Response.WriteAsync("{\"success\":false,\"error\":\"Missing challengeId or answer\"}");
                return;
            }

            // Only a yes/no comes back, so a wrong answer and an unknown challengeId both yield
            // the same 403.
            var isCorrect = WafCaptchaService.VerifyCaptcha(request.ChallengeId, request.Answer);

            if (!isCorrect)
            {
                context.Response.StatusCode = 403;
                await context.Response.WriteAsync("{\"success\":false,\"error\":\"Incorrect answer\"}");
                return;
            }

            var clientIp = context.Connection.RemoteIpAddress?.ToString() ?? "unknown";
            // This new challenge exists only to be signed into the token; the client never has to
            // solve it.
            var newChallenge = WafChallengeService.CreateChallenge();
            var token = WafChallengeService.GenerateSignedToken(newChallenge, "captcha-verified", clientIp);

            context.Response.Cookies.Append("_waf_challenge", token, new CookieOptions
            {
                Path = "/",
                MaxAge = TimeSpan.FromHours(1),
                SameSite = SameSiteMode.Lax,
                Secure = false,
                HttpOnly = false,
                IsEssential = true,
            });

            context.Response.StatusCode = 200;
            await context.Response.WriteAsync(JsonSerializer.Serialize(new { success = true, token }));
        }
        catch (Exception ex)
        {
            AppLogger.LogError(ex, "[WAF] CAPTCHA verification error");
            context.Response.StatusCode = 500;
            await context.Response.WriteAsync("{\"success\":false,\"error\":\"Server error\"}");
        }
    }

    /// <summary>
    /// Issues a new CAPTCHA without reading the body; the SVG text is UTF-8 encoded and base64'd so
    /// it travels as a plain JSON string next to its id. Its 500 body omits the success field the
    /// other endpoints include.
    /// </summary>
    private static async Task HandleCaptchaNew(HttpContext context)
    {
        try
        {
            context.Response.ContentType = "application/json";
            var (id, svgText) = WafCaptchaService.CreateCaptcha();
            var svgBase64 = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(svgText));
            context.Response.StatusCode = 200;
            await context.Response.WriteAsync(JsonSerializer.Serialize(new { challengeId = id, svgBase64 }));
        }
        catch (Exception ex)
        {
            AppLogger.LogError(ex, "[WAF] CAPTCHA new error");
            context.Response.StatusCode = 500;
            await context.Response.WriteAsync("{\"error\":\"Server error\"}");
        }
    }

    /// <summary>
    /// No cookie gives (false, false). The Turnstile flag counts only when the token itself is
    /// valid, so a result of (false, true) from ValidateTokenEx still yields (false, false).
    /// </summary>
    private static (bool Valid, bool TurnstileVerified) CheckChallengeTokens(HttpContext context, string clientIp)
    {
        if (context.Request.Cookies.TryGetValue("_waf_challenge", out var cookie))
        {
            var (valid, turnstileVerified) = WafChallengeService.ValidateTokenEx(cookie, clientIp);
            return (valid, valid && turnstileVerified);
        }
        return (false, false);
    }

    /// <summary>
    /// Trace: "/.well-known/abc/waf-dashboard/stats" gives suffix "abc/waf-dashboard/stats",
    /// slashIndex 3, seg "abc", rest "/waf-dashboard/stats"; the character after the prefix is '/',
    /// so "abc" is looked up. "/.well-known/waf-dashboard" has no slash in its suffix and returns
    /// false.
    /// </summary>
    private static bool TryGetWafPathDomain(string path, out string wafPathSegment, out string domain)
    {
        wafPathSegment = string.Empty;
        domain = string.Empty;

        if (!path.StartsWith("/.well-known/", StringComparison.OrdinalIgnoreCase))
            return false;

        var suffix = path[("/.well-known/".Length)..];
        var slashIndex = suffix.IndexOf('/');
        // A slash at index 0 means an empty segment, as in "/.well-known//waf-dashboard", and is
        // rejected just like a missing slash.
        if (slashIndex <= 0)
            return false;

        var seg = suffix[..slashIndex];

        var rest = suffix[slashIndex..];
        if (!rest.StartsWith("/waf-dashboard", StringComparison.OrdinalIgnoreCase))
            return false;

        // Stops partial-word matches: "/waf-dashboardx" fails, while "/waf-dashboard" alone or
        // followed by '/' or '?' passes.
        if (rest.Length > "/waf-dashboard".Length &&
            rest["/waf-dashboard".Length] is not ('/' or '?'))
            return false;

        // Returns the domain mapped to this segment, or null when no config uses it; the out
        // values stay empty on every false return.
        var cfg = WafConfigStore.GetDomainByWafPath(seg);
        if (cfg == null)
            return false;

        wafPathSegment = seg;
        domain = cfg;
        return true;
    }

    private static string NormalizeDomain(string host) =>
        host.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? host[4..] : host;

    /// <summary>
    /// Precedence: the first comma-separated X-Forwarded-Proto value, e.g. "https, http" gives
    /// "https" and true; else X-Forwarded-Ssl equal to "on"; else the connection's own scheme.
    /// </summary>
    private static bool IsClientHttps(HttpContext context)
    {
        if (context.Request.Headers.TryGetValue("X-Forwarded-Proto", out var proto))
        {
            var conn = proto.ToString().Split(',')[0].Trim();
            return string.Equals(conn, "https", StringComparison.OrdinalIgnoreCase);
        }
        if (context.Request.Headers.TryGetValue("X-Forwarded-Ssl", out var ssl))
        {
            return string.Equals(ssl.ToString().Trim(), "on", StringComparison.OrdinalIgnoreCase);
        }
        return context.Request.IsHttps;
    }

    /// <summary>
    /// Body of the proof-of-work endpoint; both fields must be non-empty or the request gets 400.
    /// </summary>
    private sealed class ChallengeVerifyRequest
    {
        public string? ChallengeId { get; set; }
        public string? Nonce { get; set; }
    }

    /// <summary>
    /// Body of the CAPTCHA answer endpoint; both fields must be non-empty or the request gets 400.
    /// </summary>
    private sealed class CaptchaVerifyRequest
    {
        public string? ChallengeId { get; set; }
        public string? Answer { get; set; }
    }

    /// <summary>
    /// Dispatches on Type, "behavioral" or "slider" in any case; any other value gets 400.
    /// Exceptions thrown in either sub-handler are caught here and answered with 500.
    /// </summary>
    private static async Task HandleTurnstileVerification(HttpContext context)
    {
        try
        {
            context.Response.ContentType = "application/json";

            var bodyText = await ReadBodyLimitedAsync(context.Request, MaxEndpointBodyBytes);
            if (bodyText is null)
            {
                await RejectTooLargeAsync(context);
                return;
            }

            if (string.IsNullOrEmpty(bodyText))
            {
                context.Response.StatusCode = 400;
                await context.Response.WriteAsync("{\"success\":false,\"error\":\"Empty body\"}");
                return;
            }

            TurnstileVerifyRequest? request;
            try
            {
                request = JsonSerializer.Deserialize<TurnstileVerifyRequest>(bodyText, _jsonOptions);
            }
            catch
            {
                context.Response.StatusCode = 400;
                await context.Response.WriteAsync("{\"success\":false,\"error\":\"Invalid JSON\"}");
                return;
            }

            // ChallengeId is proven non-empty here, which is what the `!` in both sub-handlers
            // relies on.
            if (request == null || string.IsNullOrEmpty(request.ChallengeId) || string.IsNullOrEmpty(request.Type))
            {
                context.Response.StatusCode = 400;
                await context.Response.WriteAsync("{\"success\":false,\"error\":\"Missing challengeId or type\"}");
                return;
            }

            var clientIp = context.Connection.RemoteIpAddress?.ToString() ?? "unknown";

            if (request.Type.Equals("behavioral", StringComparison.OrdinalIgnoreCase))
            {
                await HandleTurnstileBehavioral(context, request, clientIp);
            }
            else if (request.Type.Equals("slider", StringComparison.OrdinalIgnoreCase))
            {
                await HandleTurnstileSlider(context, request, clientIp);
            }
            else
            {
                context.Response.StatusCode = 400;
                await context.Response.WriteAsync("{\"success\":false,\"error\":\"Invalid type\"}");
            }
        }
        catch (Exception ex)
        {
            AppLogger.LogError(ex, "[WAF] Turnstile verification error");
            context.Response.StatusCode = 500;
            await context.Response.WriteAsync("{\"success\":false,\"error\":\"Server error\"}");
        }
    }

    /// <summary>
    /// Copies the client-reported browser and interaction signals into the service's type and
    /// verifies them. A failure still answers with status 200 and success false, carrying
    /// needsPuzzle, the error and the score; only a missing Signals object gets 400.
    /// </summary>
    private static async Task HandleTurnstileBehavioral(HttpContext context, TurnstileVerifyRequest request, string clientIp)
    {
        if (request.Signals == null)
        {
            context.Response.StatusCode = 400;
            await context.Response.WriteAsync("{\"success\":false,\"error\":\"Missing signals\"}");
            return;
        }

        // Convert DTO mouse points to service TrackPoints (capped to 200)
        List<WAF.WafTurnstileService.TrackPoint>? trackPoints = null;
        if (request.Signals.MousePoints != null)
        {
            // Caps the list before conversion, so 350 submitted points become the first 200.
            // MouseMoveCount is passed through separately and may exceed the list length.
            trackPoints = request.Signals.MousePoints.Take(200)
                .Select(p => new WAF.WafTurnstileService.TrackPoint { X = p.X, Y = p.Y, T = p.T })
                .ToList();
        }

        var signals = new WAF.WafTurnstileService.BehavioralSignals
        {
            MousePoints = trackPoints,
            TimeToClickMs = request.Signals.TimeToClickMs,
            IsWebdriver = request.Signals.IsWebdriver,
            HasLanguages = request.Signals.HasLanguages,
            IsHeadless = request.Signals.IsHeadless,
            PluginCount = request.Signals.PluginCount,
            ScreenWidth = request.Signals.ScreenWidth,
            ScreenHeight = request.Signals.ScreenHeight,
            ColorDepth = request.Signals.ColorDepth,
            DevicePixelRatio = request.Signals.DevicePixelRatio,
            TimezoneOffset = request.Signals.TimezoneOffset,
            CanvasLength = request.Signals.CanvasLength,
            WebGLRenderer = request.Signals.WebGLRenderer,
            AudioFingerprint = request.Signals.AudioFingerprint,
            HasCDP = request.Signals.HasCDP,
            HasAutomationProps = request.Signals.HasAutomationProps,
            HasScrolled = request.Signals.HasScrolled,
            HasFocusBlur = request.Signals.HasFocusBlur,
            HasTouchStart = request.Signals.HasTouchStart,
            HasKeyboardEvent = request.Signals.HasKeyboardEvent,
            HasVisibilityChange = request.Signals.HasVisibilityChange,
            HasResize = request.Signals.HasResize,
            HasContextMenu = request.Signals.HasContextMenu,
            HasMouseDown = request.Signals.HasMouseDown,
            EventOrder = request.Signals.EventOrder,
            RafTimingAvgMs = request.Signals.RafTimingAvgMs,
            HoneypotFilled = request.Signals.HoneypotFilled,
            PerfNowPrecision = request.Signals.PerfNowPrecision,
            PowSolved = request.Signals.PowSolved,
            MouseMoveCount = request.Signals.MouseMoveCount,
            HasMouseCurve = request.Signals.HasMouseCurve,
            MouseVarianceX = request.Signals.MouseVarianceX,
            MouseVarianceY = request.Signals.MouseVarianceY,
            HasPlugins = request.Signals.HasPlugins
        };

        // The behavioral score is returned to the client on both success and failure.
        var result = WafTurnstileService.VerifyBehavioral(request.ChallengeId!, clientIp, signals);

        if (result.Success && result.Token != null)
        {
            context.Response.Cookies.Append("_waf_challenge", result.Token, new CookieOptions
            {
                Path = "/",
                MaxAge = TimeSpan.FromHours(1),
                SameSite = SameSiteMode.Lax,
                Secure = false,
                HttpOnly = false,
                IsEssential = true,
            });
            await context.Response.WriteAsync(JsonSerializer.Serialize(new { success = true, token = result.Token, score = result.BehavioralScore }));
        }
        else
        {
            await context.Response.WriteAsync(JsonSerializer.Serialize(new { success = false, needsPuzzle = result.NeedsPuzzle, error = result.Error, score = result.BehavioralScore }));
        }
    }

    /// <summary>
    /// Slider counterpart of the behavioral handler: it caps the track points, verifies them
    /// together with the reported slider position, and sets the cookie on success. Failures answer
    /// 200 with success false.
    /// </summary>
    private static async Task HandleTurnstileSlider(HttpContext context, TurnstileVerifyRequest request, string clientIp)
    {
        if (request.SliderSignals == null)
        {
            context.Response.StatusCode = 400;
            await context.Response.WriteAsync("{\"success\":false,\"error\":\"Missing slider signals\"}");
            return;
        }

        // Convert DTO track points to service TrackPoints (capped to 500)
        List<WAF.WafTurnstileService.TrackPoint>? trackPoints = null;
        if (request.SliderSignals.TrackPoints != null)
        {
            // Caps the list at 500, so 800 submitted points become the first 500; the client's own
            // TrackPointCount is passed unchanged and need not match.
            trackPoints = request.SliderSignals.TrackPoints.Take(500)
                .Select(p => new WAF.WafTurnstileService.TrackPoint { X = p.X, Y = p.Y, T = p.T })
                .ToList();
        }

        var signals = new WAF.WafTurnstileService.SliderSignals
        {
            TrackPoints = trackPoints,
            DragDurationMs = request.SliderSignals.DragDurationMs,
            TrackPointCount = request.SliderSignals.TrackPointCount,
            YVariance = request.SliderSignals.YVariance,
            SpeedVariance = request.SliderSignals.SpeedVariance,
            HasDeceleration = request.SliderSignals.HasDeceleration,
            HasBacktrack = request.SliderSignals.HasBacktrack,
            ReleaseJitter = request.SliderSignals.ReleaseJitter
        };

        // SliderPosition is an int, so a body that omits it verifies position 0.
        var result = WafTurnstileService.VerifySlider(request.ChallengeId!, clientIp, request.SliderPosition, signals);

        if (result.Success && result.Token != null)
        {
            context.Response.Cookies.Append("_waf_challenge", result.Token, new CookieOptions
            {
                Path = "/",
                MaxAge = TimeSpan.FromHours(1),
                SameSite = SameSiteMode.Lax,
                Secure = false,
                HttpOnly = false,
                IsEssential = true,
            });
            await context.Response.WriteAsync(JsonSerializer.Serialize(new { success = true, token = result.Token }));
        }
        else
        {
            await context.Response.WriteAsync(JsonSerializer.Serialize(new { success = false, needsPuzzle = result.NeedsPuzzle, error = result.Error }));
        }
    }

    /// <summary>
    /// Type decides which signal object is read; the other one is ignored even when present.
    /// </summary>
    private sealed class TurnstileVerifyRequest
    {
        public string? ChallengeId { get; set; }
        public string? Type { get; set; }
        public int SliderPosition { get; set; }
        public TurnstileBehavioralSignalsDto? Signals { get; set; }
        public TurnstileSliderSignalsDto? SliderSignals { get; set; }
    }

    /// <summary>
    /// One sampled pointer position and timestamp, copied unchanged into the service's TrackPoint.
    /// </summary>
    private sealed class TrackPointDto
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double T { get; set; }
    }

    /// <summary>
    /// Everything here is reported by the client; value-type fields that are missing from the JSON
    /// default to 0 or false rather than failing deserialization.
    /// </summary>
    private sealed class TurnstileBehavioralSignalsDto
    {
        public List<TrackPointDto>? MousePoints { get; set; }
        public long TimeToClickMs { get; set; }
        public bool IsWebdriver { get; set; }
        public bool HasLanguages { get; set; }
        public bool IsHeadless { get; set; }
        public int PluginCount { get; set; }
        public int ScreenWidth { get; set; }
        public int ScreenHeight { get; set; }
        public int ColorDepth { get; set; }
        public double DevicePixelRatio { get; set; }
        public int TimezoneOffset { get; set; }
        public int CanvasLength { get; set; }
        public string? WebGLRenderer { get; set; }
        public double AudioFingerprint { get; set; }
        public bool HasCDP { get; set; }
        public bool HasAutomationProps { get; set; }
        public bool HasScrolled { get; set; }
        public bool HasFocusBlur { get; set; }
        public bool HasTouchStart { get; set; }
        public bool HasKeyboardEvent { get; set; }
        public bool HasVisibilityChange { get; set; }
        public bool HasResize { get; set; }
        public bool HasContextMenu { get; set; }
        public bool HasMouseDown { get; set; }
        public List<string>? EventOrder { get; set; }
        public double RafTimingAvgMs { get; set; }
        public bool HoneypotFilled { get; set; }
        public int PerfNowPrecision { get; set; }
        public bool PowSolved { get; set; }
        public int MouseMoveCount { get; set; }
        public bool HasMouseCurve { get; set; }
        public double MouseVarianceX { get; set; }
        public double MouseVarianceY { get; set; }
        public bool HasPlugins { get; set; }
    }

    /// <summary>
    /// Slider drag metrics as reported by the client; missing numeric fields default to 0 and
    /// missing flags to false.
    /// </summary>
    private sealed class TurnstileSliderSignalsDto
    {
        public List<TrackPointDto>? TrackPoints { get; set; }
        public long DragDurationMs { get; set; }
        public int TrackPointCount { get; set; }
        public double YVariance { get; set; }
        public double SpeedVariance { get; set; }
        public bool HasDeceleration { get; set; }
        public bool HasBacktrack { get; set; }
        public double ReleaseJitter { get; set; }
    }
}
