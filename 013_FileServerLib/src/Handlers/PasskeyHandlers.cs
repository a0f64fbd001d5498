using FileServerLib.Http;
using FileServerLib.Models;
using FileServerLib.Services;
using FileServerLib.Services.Passkeys;
using System.Globalization;
using System.Net;
using System.Text.Json;

namespace FileServerLib.Handlers;

/// <summary>
/// HTTP surface of the passkey subsystem.
/// </summary>
/// <remarks>
/// <para><b>Ceremonies.</b> Sign-in is unauthenticated and reachable without a cookie or a
/// Basic credential (see <see cref="TryHandlePublicAsync"/>). Registration and management need a real
/// signed-in account and go through the ordinary route table.</para>
///
/// <para><b>Body cap.</b> A WebAuthn credential object is under 4 KiB in practice; the 64 KiB
/// cap here is defence in depth against a client streaming an unbounded object into the
/// parser.</para>
///
/// <para><b>Cross-site requests.</b> <see cref="TryHandlePublicAsync"/> runs before
/// authentication and accepts cookieless requests, so it compares the browser's own-origin
/// declaration (<c>Sec-Fetch-Site</c>/<c>Origin</c>) against
/// <see cref="PasskeyOriginInfo.Origins"/> and refuses a mismatch.</para>
/// </remarks>
public sealed class PasskeyHandlers
{
    private const int MaxBodyBytes = 64 * 1024; // 64 KiB

    // ── login throttle (see LoginThrottle) ──
    /// <summary>Failures an account gets before its lockout clock starts.</summary>
    private const int UserFreeAttempts = 5;
    /// <summary>Failures a source address gets before its lockout clock starts. Wider than the
    /// account's, because one household router legitimately carries several people's first tries.</summary>
    private const int IpFreeAttempts = 20;

    private readonly FileServerConfig _config;
    private readonly UserManager _users;
    private readonly PasskeyService _service;

    public event Action<string>? LogMessage;

    /// <summary>
    /// Constructs the handlers.
    /// </summary>
    /// <param name="config">Server configuration.</param>
    /// <param name="users">User manager.</param>
    /// <param name="service">The passkey ceremony service.</param>
    public PasskeyHandlers(FileServerConfig config, UserManager users, PasskeyService service)
    {
        _config = config;
        _users = users;
        _service = service;
        // The lambda reads LogMessage when it fires, so subscribers added after construction also
        // receive the service's messages.
        _service.LogMessage += message => LogMessage?.Invoke(message);
    }

    /// <summary>The passkey service, exposed read-only.</summary>
    public PasskeyService Service => _service;

    private void Log(string message) => LogMessage?.Invoke(message);

    /// <summary>
    /// The small capability document the login page reads. Public and cheap — no username is
    /// involved. <c>anyRegistered</c> lets the page keep its passkey button hidden
    /// until a passkey exists to use it; <c>requiresUserVerification</c> tells it whether the
    /// PIN prompt is mandatory on this server.
    /// </summary>
    public object LoginOptions()
        => new { enabled = _service.IsEnabled, anyRegistered = _service.AnyRegistered, requiresUserVerification = _service.RequiresUserVerification };

    // ============================================================
    //  Response helpers
    // ============================================================
    private static async Task SendAsync(HttpListenerContext ctx, object body, int status = 200)
    {
        ctx.Response.StatusCode = status;
        // Replies carry challenges and account data, so no response may be served again from a
        // cache.
        ctx.Response.Headers["Cache-Control"] = "no-store";
        await HttpHelpers.SendJsonAsync(ctx.Response, body);
    }

    private static Task OkAsync(HttpListenerContext ctx, object data, string? message = null)
        => SendAsync(ctx, ApiResponse<object>.Ok(data, message));

    private static Task FailAsync(HttpListenerContext ctx, int status, string message)
        => SendAsync(ctx, ApiResponse.Error(message), status);

    private static async Task<bool> RequireMethodAsync(HttpListenerContext ctx, params string[] methods)
    {
        if (methods.Any(m => string.Equals(ctx.Request.HttpMethod, m, StringComparison.OrdinalIgnoreCase)))
            return true;
        // HTTP requires a 405 to list the accepted methods.
        ctx.Response.Headers["Allow"] = string.Join(", ", methods);
        await FailAsync(ctx, 405, "Method not allowed");
        return false;
    }

    /// <summary>Disabled means 404, not a ceremony that could only fail: turning the feature
    /// off must make it invisible, so the wire leaks as little as a route that does not exist.</summary>
    private async Task<bool> RequireEnabledAsync(HttpListenerContext ctx)
    {
        if (_service.IsEnabled) return true;
        await FailAsync(ctx, 404, "Passkeys are switched off on this server.");
        return false;
    }

    /// <summary>Reads and parses a bounded JSON object. Null ⇒ a 400 has already been sent.</summary>
    private static async Task<JsonDocument?> ReadBodyAsync(HttpListenerContext ctx)
    {
        try
        {
            // A bodiless request reads as an empty object, so endpoints whose fields are all
            // optional still get a RootElement with nothing in it.
            if (!ctx.Request.HasEntityBody)
                return JsonDocument.Parse("{}");

            using var body = HttpHelpers.OpenBoundedBody(ctx.Request, MaxBodyBytes);
            // Nesting deeper than 16 throws JsonException and ends as the same 400.
            var doc = await JsonDocument.ParseAsync(body, new JsonDocumentOptions { MaxDepth = 16 });
            if (doc.RootElement.ValueKind == JsonValueKind.Object) return doc;
            // Valid JSON that is an array or a scalar is released here and falls through to the
            // 400.
            doc.Dispose();
        }
        catch (JsonException) { }

        await FailAsync(ctx, 400, "Invalid request body");
        return null;
    }

    /// <summary>
    /// A missing property, a non-string value or a non-object element all yield null rather than
    /// throwing.
    /// </summary>
    private static string? GetString(JsonElement element, string name)
        => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// Registration, management, and step-up all need a named account: an anonymous caller has
    /// nothing a passkey could be attached to, so "anonymous" is refused explicitly.
    /// </summary>
    private static async Task<User?> RequireAccountAsync(HttpListenerContext ctx, User? user)
    {
        // The comparison ignores case, so "Anonymous" is refused as well.
        if (user == null || string.Equals(user.Username, "anonymous", StringComparison.OrdinalIgnoreCase))
        {
            await FailAsync(ctx, 401, "Sign in with a user account to use this");
            return null;
        }
        return user;
    }

    // ============================================================
    //  Public dispatch (pre-auth)
    // ============================================================

    /// <summary>Strips a trailing slash and maps the <c>/api/fs/*</c> aliases onto
    /// <c>/api/*</c>.</summary>
    private static string NormalizePath(string path)
    {
        // TrimEnd drops every trailing slash, so "/api/login/passkey/options//" still matches; the
        // length guard leaves "/" as it is.
        if (path.Length > 1 && path[^1] == '/') path = path.TrimEnd('/');
        // For example "/api/fs/login/passkey/verify" becomes "/api/login/passkey/verify"; the
        // prefix match ignores case.
        return path.StartsWith("/api/fs/", StringComparison.OrdinalIgnoreCase) ? "/api/" + path["/api/fs/".Length..] : path;
    }

    /// <summary>Handles the pre-authentication ceremony endpoints, returning <c>true</c> when
    /// the request was one of them.</summary>
    public async Task<bool> TryHandlePublicAsync(HttpListenerContext ctx, string path)
    {
        path = NormalizePath(path);

        if (path.Equals("/api/login/passkey/options", StringComparison.OrdinalIgnoreCase))
        {
            await HandleLoginOptionsAsync(ctx);
            return true;
        }
        if (path.Equals("/api/login/passkey/verify", StringComparison.OrdinalIgnoreCase))
        {
            await HandleLoginVerifyAsync(ctx);
            return true;
        }
        return false;
    }

    /// <summary>
    /// True when a pre-auth request declares itself to come from somewhere other than this
    /// server.
    /// </summary>
    private bool IsCrossSite(HttpListenerRequest request, PasskeyOriginInfo origin)
    {
        // With no usable origin there is nothing to compare against, so the request is not treated
        // as cross-site here.
        if (!origin.IsUsable) return false;

        var fetchSite = request.Headers["Sec-Fetch-Site"];
        var header = request.Headers["Origin"];

        // Without an Origin header only Sec-Fetch-Site decides: absent, "same-origin" or "none" (a
        // navigation the user started) passes; any other value, such as "same-site" or
        // "cross-site", is refused.
        if (string.IsNullOrEmpty(header))
            return !string.IsNullOrEmpty(fetchSite)
                && !fetchSite.Equals("same-origin", StringComparison.OrdinalIgnoreCase)
                && !fetchSite.Equals("none", StringComparison.OrdinalIgnoreCase);

        // The header is normalized before the ordinal comparison, so it is matched against the
        // ceremony's origins in the same form.
        var normalized = WebAuthn.NormalizeOrigin(header);
        if (normalized == null) return true; // the browser itself would never send an unparseable Origin

        // One of the origins the ceremony itself accepts.
        if (origin.Origins.Contains(normalized, StringComparer.Ordinal)) return false;

        // A host named in the configured allowed origins is this server, not a stranger.
        var host = WebAuthn.HostOf(new Uri(normalized));
        foreach (var configured in _config.AllowedOrigins)
        {
            if (string.IsNullOrWhiteSpace(configured)) continue;
            var candidate = configured.Contains("://", StringComparison.Ordinal) ? configured.Trim() : $"https://{configured.Trim()}";
            var normCandidate = WebAuthn.NormalizeOrigin(candidate);
            if (normCandidate != null && string.Equals(WebAuthn.HostOf(new Uri(normCandidate)), host, StringComparison.Ordinal))
                return false;
        }
        return true;
    }

    /// <summary>Rejects a request from an address that is locked out. The address key only —
    /// sign-in carries no account lockout of its own here.</summary>
    private async Task<bool> RejectIfThrottledAsync(HttpListenerContext ctx, string ipKey)
    {
        // Only the address key is consulted; the account key comes into play in StepUpAsync. The
        // wait is in seconds, the unit Retry-After expects.
        if (!LoginThrottle.Shared.IsBlocked(ipKey, out var wait)) return false;
        ctx.Response.Headers["Retry-After"] = wait.ToString(CultureInfo.InvariantCulture);
        await FailAsync(ctx, 429, $"Too many failed attempts. Please try again in {wait} seconds.");
        return true;
    }

    /// <summary>Issues a sign-in challenge. Deliberately the same answer for an unknown user
    /// and a user with no passkeys — see <see cref="PasskeyService.BeginAuthentication"/> —
    /// so this endpoint cannot be turned into a username probe.</summary>
    private async Task HandleLoginOptionsAsync(HttpListenerContext ctx)
    {
        if (!await RequireMethodAsync(ctx, "POST")) return;
        if (!await RequireEnabledAsync(ctx)) return;

        var ip = ClientIp.Get(ctx.Request);
        var ipKey = LoginThrottle.IpKey(ip);
        // The throttle is checked before the origin check and the body parse, so a locked-out
        // address gets no further than this.
        if (await RejectIfThrottledAsync(ctx, ipKey)) return;

        var origin = PasskeyOrigin.Resolve(ctx.Request, _config);
        if (IsCrossSite(ctx.Request, origin))
        {
            await FailAsync(ctx, 403, "Cross-site request blocked");
            return;
        }

        using var body = await ReadBodyAsync(ctx);
        if (body == null) return;

        // The username may be null when it is absent or not a string; it is handed to the service
        // unchanged.
        var result = _service.BeginAuthentication(GetString(body.RootElement, "username"), origin);
        if (!result.Ok)
        {
            await FailAsync(ctx, result.Failure!.Status, result.Failure.Message);
            return;
        }
        await OkAsync(ctx, new { options = result.Value });
    }

    /// <summary>
    /// Checks a signed assertion. The session token travels in a cookie, not in the response body.
    /// </summary>
    private async Task HandleLoginVerifyAsync(HttpListenerContext ctx)
    {
        if (!await RequireMethodAsync(ctx, "POST")) return;
        if (!await RequireEnabledAsync(ctx)) return;

        var ip = ClientIp.Get(ctx.Request);
        var ipKey = LoginThrottle.IpKey(ip);
        if (await RejectIfThrottledAsync(ctx, ipKey))
        {
            Log($"[Passkeys] sign-in blocked ip={ip}");
            return;
        }

        var origin = PasskeyOrigin.Resolve(ctx.Request, _config);
        if (IsCrossSite(ctx.Request, origin))
        {
            await FailAsync(ctx, 403, "Cross-site request blocked");
            return;
        }

        using var body = await ReadBodyAsync(ctx);
        if (body == null) return;

        // Accept either the bare credential or a wrapper object holding it under "credential".
        var root = body.RootElement;
        // A "credential" property that is not an object is ignored and the whole root is used
        // instead.
        var credentialElement = root.TryGetProperty("credential", out var nested) && nested.ValueKind == JsonValueKind.Object
            ? nested
            : root;

        var outcome = _service.CompleteAuthentication(credentialElement, origin,
            LoginClient.FromRequest(ctx.Request, "web", ip));

        // Success needs both Ok and a token; an Ok without a token falls through to the failure
        // path with the generic failure below.
        if (outcome.Ok && outcome.SessionToken != null)
        {
            // A sign-in only clears its own account key's history; the address keeps its
            // full one. Clearing by address would let one person unlock another behind the
            // same router by signing in themselves.
            LoginThrottle.Shared.RecordSuccess(LoginThrottle.UserKey(outcome.Username!));
            HttpHelpers.SetSessionCookie(ctx, outcome.SessionToken);
            await OkAsync(ctx, new { loggedIn = true, twoFactorRequired = false, method = "passkey", userVerified = outcome.UserVerified }, "Login successful");
            return;
        }

        // With no failure detail, a generic 400 is used, and its code "failed" reaches the default
        // branch and counts against the address.
        var failure = outcome.Failure ?? new PasskeyFailure("failed", "Passkey sign-in failed. Try again, or use your password.", 400);
        switch (failure.Code)
        {
            // These codes are reported with the service's own status and do not count against the
            // address.
            case "disabled":
            case "store":
            case "origin":
                await FailAsync(ctx, failure.Status, failure.Message);
                return;
            // An account that is switched off is reported as 403 whatever status the service gave,
            // and is not counted against the address.
            case "account_disabled":
                await FailAsync(ctx, 403, failure.Message);
                return;
            case "must_change_password":
                // No session cookie is set on this path; the flag tells the page that a password
                // change is still required.
                await SendAsync(ctx, new { loggedIn = false, error = failure.Message, mustChangePassword = true }, 403);
                return;
            default:
                // A failed proof counts against the address.
                LoginThrottle.Shared.RecordFailure(ipKey, IpFreeAttempts);
                // Report the lockout itself as the security event, not each miss before it.
                if (LoginThrottle.Shared.IsBlocked(ipKey, out var wait))
                    _users.PublishIdentityEvent("auth.lockout", null, ip, "Address blocked after repeated failures",
                        new Dictionary<string, object?> { ["ip"] = ip, ["method"] = "passkey", ["scope"] = "address", ["seconds"] = wait });
                // The reply keeps the failure's own status, including after the lockout event
                // above.
                await FailAsync(ctx, failure.Status, failure.Message);
                return;
        }
    }

    // ============================================================
    //  Authenticated routes
    // ============================================================

    /// <summary>Wires the registration and management endpoints into the route table.</summary>
    public void MapRoutes(RouteTableBuilder builder)
    {
        // No required permission: a passkey belongs to the signed-in account itself.
        builder.Map("POST", "/api/passkeys/register/options", null, (ctx, user) => HandleRegisterOptionsAsync(ctx, user));
        builder.Map("POST", "/api/passkeys/register/verify", null, (ctx, user) => HandleRegisterVerifyAsync(ctx, user));
        // Every method reaches HandleManageAsync, which does its own method check and answers 405
        // with an Allow list.
        builder.MapAnyMethod("/api/passkeys", null, (ctx, user) => HandleManageAsync(ctx, user));
    }

    // ============================================================
    //  Step-up
    // ============================================================

    /// <summary>
    /// Handing out a new credential needs proof of the account behind the session. Two cases,
    /// checked in order:
    /// <list type="bullet">
    /// <item><description>A session that signed in within the last ten minutes through a strong
    /// factor — passkey or external OIDC — is already that proof.</description></item>
    /// <item><description>Otherwise the current password (plus the user's TOTP code when they
    /// have one) is required in the body, with per-account and per-address throttling.</description></item>
    /// </list>
    /// </summary>
    private async Task<bool> StepUpAsync(HttpListenerContext ctx, User user, JsonElement body)
    {
        var ip = ClientIp.Get(ctx.Request);
        var userKey = LoginThrottle.UserKey(user.Username);
        var ipKey = LoginThrottle.IpKey(ip);

        // Both keys are checked before the fresh-session shortcut, so a locked account or address
        // cannot add a credential even with a fresh strong session.
        if (LoginThrottle.Shared.IsBlocked(new[] { userKey, ipKey }, out var wait))
        {
            ctx.Response.Headers["Retry-After"] = wait.ToString(CultureInfo.InvariantCulture);
            await FailAsync(ctx, 429, $"Too many failed attempts. Please try again in {wait} seconds.");
            return false;
        }

        // The shortcut neither records a success nor touches throttle history.
        if (IsFreshStrongSession(ctx.Request))
            return true;

        switch (_users.VerifyStepUp(user.Username, GetString(body, "password"), GetString(body, "code"),
                    null, true, false, out var retryAfter, out var lockedOut))
        {
            case StepUpResult.Ok:
                // Only the account key is cleared; the address keeps its history, as with passkey
                // sign-in.
                LoginThrottle.Shared.RecordSuccess(userKey);
                return true;
            case StepUpResult.WrongPassword:
                // A wrong password counts against both the account and the address.
                LoginThrottle.Shared.RecordFailure(userKey, UserFreeAttempts);
                LoginThrottle.Shared.RecordFailure(ipKey, IpFreeAttempts);
                _users.ReportFailedLogin(user.Username, ip, "web", "step_up");
                await FailAsync(ctx, 400, "Current password is incorrect");
                return false;
            case StepUpResult.WrongCode:
                // A wrong code counts only against the address, not against the account key.
                LoginThrottle.Shared.RecordFailure(ipKey, IpFreeAttempts);
                _users.ReportFailedLogin(user.Username, ip, "web", "totp");
                await FailAsync(ctx, 400, "Invalid verification code");
                return false;
            case StepUpResult.Locked:
                // Math.Max keeps the advertised wait at one second or more, never zero or
                // negative.
                ctx.Response.Headers["Retry-After"] = Math.Max(1, retryAfter).ToString(CultureInfo.InvariantCulture);
                await FailAsync(ctx, 429, $"Too many failed attempts. Please try again in {Math.Max(1, retryAfter)} seconds.");
                return false;
            default:
                // Any other result is answered as unauthenticated.
                await FailAsync(ctx, 401, "Not authenticated");
                return false;
        }
    }

    /// <summary>How recent a strong sign-in has to be to count as proof of the account.</summary>
    private static readonly TimeSpan FreshSessionWindow = TimeSpan.FromMinutes(10);

    /// <summary>True when the request's session was opened by a strong factor (OIDC or passkey)
    /// and is recent enough to stand in for a password — see <see cref="StepUpAsync"/>.</summary>
    private bool IsFreshStrongSession(HttpListenerRequest request)
    {
        var info = _users.GetSessionInfo(HttpHelpers.GetSessionToken(request));
        // An unknown or absent session yields false. Age runs from CreatedAt, so a passkey session
        // opened eleven minutes ago needs the password again.
        if (info == null || DateTime.UtcNow - info.CreatedAt > FreshSessionWindow) return false;
        // Method names are compared ordinally, so only these exact lower-case values count.
        return string.Equals(info.AuthMethod, "oidc", StringComparison.Ordinal)
            || string.Equals(info.AuthMethod, "passkey", StringComparison.Ordinal);
    }

    /// <summary>Issues a registration challenge for the signed-in account. Needs a password
    /// in the body unless the session itself signed in recently with a strong factor.</summary>
    private async Task HandleRegisterOptionsAsync(HttpListenerContext ctx, User? currentUser)
    {
        if (!await RequireMethodAsync(ctx, "POST")) return;
        if (!await RequireEnabledAsync(ctx)) return;
        var user = await RequireAccountAsync(ctx, currentUser);
        if (user == null) return;

        // The body is read before step-up because the password and code travel in it.
        using var body = await ReadBodyAsync(ctx);
        if (body == null) return;

        var origin = PasskeyOrigin.Resolve(ctx.Request, _config);
        if (!origin.IsUsable)
        {
            // Say so before the person is asked to authenticate anything.
            await FailAsync(ctx, 400, origin.Problem!);
            return;
        }

        // Step-up follows the origin check; a wrong password here counts toward both lockouts.
        if (!await StepUpAsync(ctx, user, body.RootElement)) return;

        var result = _service.BeginRegistration(user, origin);
        if (!result.Ok)
        {
            await FailAsync(ctx, result.Failure!.Status, result.Failure.Message);
            return;
        }
        await OkAsync(ctx, new { options = result.Value });
    }

    /// <summary>Verifies an attestation and files the resulting key under the account.</summary>
    private async Task HandleRegisterVerifyAsync(HttpListenerContext ctx, User? currentUser)
    {
        if (!await RequireMethodAsync(ctx, "POST")) return;
        if (!await RequireEnabledAsync(ctx)) return;
        var user = await RequireAccountAsync(ctx, currentUser);
        if (user == null) return;

        using var body = await ReadBodyAsync(ctx);
        if (body == null) return;

        var root = body.RootElement;
        var credentialElement = root.TryGetProperty("credential", out var nested) && nested.ValueKind == JsonValueKind.Object
            ? nested
            : root;

        var origin = PasskeyOrigin.Resolve(ctx.Request, _config);
        var result = _service.CompleteRegistration(user, credentialElement, GetString(root, "name"), origin,
            ClientIp.Get(ctx.Request));
        if (!result.Ok)
        {
            await FailAsync(ctx, result.Failure!.Status, result.Failure.Message);
            return;
        }
        await OkAsync(ctx, new { added = result.Value }, "Passkey added");
    }

    /// <summary>Lists, renames, or removes the signed-in account's passkeys.</summary>
    private async Task HandleManageAsync(HttpListenerContext ctx, User? currentUser)
    {
        if (!await RequireMethodAsync(ctx, "GET", "PATCH", "DELETE")) return;
        if (!await RequireEnabledAsync(ctx)) return;
        var caller = await RequireAccountAsync(ctx, currentUser);
        if (caller == null) return;

        var request = ctx.Request;
        var method = request.HttpMethod.ToUpperInvariant();

        // Another account's passkeys — admin only, and never to rename: renaming is the
        // owner's own correction.
        var username = request.QueryString["username"];
        // Usernames are compared ordinally, so one differing from the caller's only in case is
        // treated as another account.
        var isOther = !string.IsNullOrEmpty(username) && !string.Equals(username, caller.Username, StringComparison.Ordinal);
        // Permission is checked before the lookup below, so a non-admin learns nothing about
        // whether the named account exists.
        if (isOther && (!caller.HasPermission(FilePermission.Admin) || method == "PATCH"))
        {
            await FailAsync(ctx, 403, method == "PATCH" ? "A passkey can only be renamed by its owner" : "Admin permission required");
            return;
        }

        var target = caller;
        if (isOther)
        {
            target = _users.GetUser(username!);
            if (target == null)
            {
                await FailAsync(ctx, 404, "Account not found");
                return;
            }
        }

        var ip = ClientIp.Get(request);

        if (method == "GET")
        {
            // Listing needs no step-up; freshness only shapes the stepUp hint sent back.
            var fresh = IsFreshStrongSession(request);
            await OkAsync(ctx, new
            {
                passkeys = _service.List(target.Username),
                max = _service.MaxPerUser,
                requiresUserVerification = _service.RequiresUserVerification,
                canRegister = PasskeyOrigin.Resolve(request, _config).IsUsable,
                // Lets the sheet skip asking for a password it can already see will not be needed.
                stepUp = new { needed = !fresh, password = !fresh && caller.TwoFactorEnabled },
            });
            return;
        }

        // Only PATCH reads a body; GET has returned already and DELETE takes its id from the query
        // string, leaving body null.
        using var body = method == "PATCH" ? await ReadBodyAsync(ctx) : null;
        if (method == "PATCH" && body == null) return;

        // A query-string id takes precedence over one in the body.
        var id = request.QueryString["id"] ?? (body != null ? GetString(body.RootElement, "id") : null);

        if (method == "PATCH")
        {
            var name = body != null ? GetString(body.RootElement, "name") : null;
            // A name that CleanName rejects (returns null) is refused before Rename is called.
            if (string.IsNullOrWhiteSpace(id) || PasskeyService.CleanName(name) == null)
            {
                await FailAsync(ctx, 400, "Give the passkey a name.");
                return;
            }
            // A false result, including an id not found under the target account, is reported as
            // 404.
            if (!_service.Rename(target.Username, id, name, caller.Username, ip))
            {
                await FailAsync(ctx, 404, "Passkey not found");
                return;
            }
            await OkAsync(ctx, new { ok = true }, "Passkey renamed");
            return;
        }

        if (string.IsNullOrWhiteSpace(id))
        {
            // No id: forget every credential. Only an admin acting on another account may do
            // this — the escape hatch for someone who has lost their device.
            if (!isOther)
            {
                await FailAsync(ctx, 400, "Say which passkey to remove.");
                return;
            }
            // The count is returned as given and may be zero when the account had no passkeys.
            var cleared = _service.RemoveAll(target.Username, caller.Username, ip);
            await OkAsync(ctx, new { removed = cleared }, "Passkeys removed");
            return;
        }

        // The id is looked up under the target account's username.
        if (!_service.Remove(target.Username, id, caller.Username, ip))
        {
            await FailAsync(ctx, 404, "Passkey not found");
            return;
        }
        await OkAsync(ctx, new { removed = 1 }, "Passkey removed");
    }
}

/// <summary>A public-link request assembled for a handler, carrying everything it needs.</summary>
internal sealed class PublicLinkCall
{
    public required HttpListenerContext Context { get; init; }
    public required PublicLink Link { get; init; }
    public required string LinkId { get; init; }
    public required string CanonicalPath { get; init; }
    public required string ClientIp { get; init; }
    public string? UserAgent { get; init; }

    /// <summary>
    /// Request and Response read through to Context on each access.
    /// </summary>
    public HttpListenerRequest Request => Context.Request;
    public HttpListenerResponse Response => Context.Response;
}
