/*
 * Serves the identity side of an HttpListener host. A public router answers the login options
 * endpoint, the two OpenID Connect redirect legs and invitation links. MapRoutes registers
 * administrative JSON endpoints for OIDC settings, account links, invitations, groups and group
 * path rules. Public endpoints are throttled twice: by per-endpoint fixed window counters held in
 * this instance, and by the shared LoginThrottle, which blocks a key after recorded failures. The
 * OIDC login leg sets a binding cookie that the callback clears and hands to OidcService along
 * with the query's state and code, and a successful result becomes a session cookie. Invitation
 * acceptance validates the input, consumes a use and then creates the account, refunding the use
 * when a later step refuses.
 */
using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;
using FileServerLib.Http;
using FileServerLib.Models;
using FileServerLib.Services;

namespace FileServerLib.Handlers;

/// <summary>
/// Identity: OpenID Connect single sign on, invitations and user groups.
///
/// OpenID Connect support lets users sign in with an account at an external identity provider. The
/// callback creates a session through UserManager, so a single sign on sign in and a password sign in
/// produce the same kind of session cookie.
///
/// An invitation creates an account. The store keeps only a hash of its token, the invitation can name
/// a root folder created for the new user, a quota and groups, and an invitation link is redacted from
/// logs.
///
/// A group is a set of path rules each member has. Its management endpoints require the Admin permission.
/// </summary>
public sealed class IdentityHandlers
{
    /// <summary>
    /// Name of the binding cookie. The login leg writes it, and the callback reads it from the
    /// request and expires it in the response, both with OidcService's cookie path.
    /// </summary>
    public const string StateCookieName = "fs_oidc";

    /// <summary>The body of an authentication request, accepted or refused, has this cap.</summary>
    private const int MaxBodyBytes = 64 * 1024;

    // Request shapes, each with only the fields this file reads. They share one options instance.
    private sealed class AcceptInviteRequest
    {
        /// <summary>
        /// Trimmed before validation. The two password fields are used exactly as sent.
        /// </summary>
        public string? Username { get; set; }
        public string? Password { get; set; }
        public string? PasswordConfirm { get; set; }
    }

    private sealed class TestRequest
    {
        /// <summary>
        /// Passed to OidcService.TestAsync unchanged, and null when the body is absent or omits it.
        /// </summary>
        public string? Issuer { get; set; }
    }

    private sealed class AddLinkRequest
    {
        /// <summary>
        /// Both values must be non-blank, but only the username is trimmed before linking.
        /// </summary>
        public string? Username { get; set; }
        public string? Subject { get; set; }
    }

    private sealed class CreateInviteRequest
    {
        public string? Note { get; set; }
        /// <summary>
        /// CreateInviteAsync fills each missing value: 168 hours, one use, permission value 3, a
        /// quota of 0 and no groups.
        /// </summary>
        public int? ExpiresInHours { get; set; }
        public int? MaxUses { get; set; }
        /// <summary>
        /// Cast directly to FilePermission here. The template is checked again by ValidateTemplate
        /// when someone accepts the invitation.
        /// </summary>
        public int? Permissions { get; set; }
        public string? RootPath { get; set; }
        public long? QuotaBytes { get; set; }
        /// <summary>
        /// Each name is resolved through GroupService when the invitation is created. The stored
        /// list holds the name as the group store returns it.
        /// </summary>
        public List<string>? Groups { get; set; }
    }

    /// <summary>
    /// One shape serves every group endpoint, and each endpoint reads only its own fields: Name and
    /// Description for create and update, Id and Username for membership, and GroupId, Path, Allow
    /// and Deny for path rules.
    /// </summary>
    private sealed class GroupRequest
    {
        public string? Id { get; set; }
        public string? Name { get; set; }
        public string? Description { get; set; }
        public string? Username { get; set; }
        public string? GroupId { get; set; }
        public string? Path { get; set; }
        /// <summary>
        /// Allow and Deny are bit values cast to FilePermission. A missing one becomes 0, which
        /// sets no flag.
        /// </summary>
        public int? Allow { get; set; }
        public int? Deny { get; set; }
    }

    /// <summary>
    /// Case-insensitive matching accepts both camelCase and PascalCase property names from clients.
    /// </summary>
    private static readonly JsonSerializerOptions ReadOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    private readonly FileServerConfig _config;
    private readonly UserManager _users;
    private readonly GroupService _groups;
    private readonly InviteService _invites;
    private readonly OidcService _oidc;
    /// <summary>
    /// Store of group path rules, which the group endpoints list, set and delete.
    /// </summary>
    private readonly PathPermissionService _rbac;
    /// <summary>
    /// Checked for null before use in AcceptInviteAsync, so a host without quotas can pass none.
    /// </summary>
    private readonly QuotaService _quota;
    /// <summary>
    /// Host callback that creates a folder for a root path. It is called only after the invited
    /// account exists, and a throw from it is only logged.
    /// </summary>
    private readonly Action<string> _ensureFolder;

    /// <summary>
    /// Subscribers receive each log line, and nothing is written when none is attached.
    /// </summary>
    public event Action<string>? LogMessage;

    /// <summary>The passkey options the host supplies for the login options endpoint.</summary>
    public Func<object>? PasskeyOptions { get; set; }

    // Separate windows so each endpoint keeps an independent counter.
    private readonly FixedWindowLimiter _optionsLimiter = new();
    /// <summary>
    /// Serves both OIDC legs under separate "login|" and "callback|" key prefixes, so they share a
    /// limiter but never a counter.
    /// </summary>
    private readonly FixedWindowLimiter _oidcLimiter = new();
    /// <summary>
    /// GET and POST on invitation links share one counter per remote address: 60 per minute.
    /// </summary>
    private readonly FixedWindowLimiter _inviteLimiter = new();
    /// <summary>
    /// Keyed by the admin's username rather than the remote address, with 12 tests per minute.
    /// </summary>
    private readonly FixedWindowLimiter _testLimiter = new();

    /// <summary>
    /// Only stores the collaborators and makes no call to them.
    /// </summary>
    public IdentityHandlers(FileServerConfig config, UserManager users, GroupService groups, InviteService invites, OidcService oidc, PathPermissionService rbac, QuotaService quota, Action<string> ensureFolder)
    {
        _config = config;
        _users = users;
        _groups = groups;
        _invites = invites;
        _oidc = oidc;
        _rbac = rbac;
        _quota = quota;
        _ensureFolder = ensureFolder;
    }

    /// <summary>Redact the token an invitation link carries so it can never appear in a log.</summary>
    public static string RedactPathForLog(string? path)
    {
        if (path != null && path.StartsWith("/invite/", StringComparison.OrdinalIgnoreCase))
            return "/invite/***";
        return path;
    }

    /// <summary>
    /// The null-conditional invoke makes logging a no-op when nobody has subscribed.
    /// </summary>
    private void Log(string message) => LogMessage?.Invoke(message);

    /// <summary>Strips control characters from remote text and caps its length before it is logged.</summary>
    private static string Safe(string? value) =>
        string.IsNullOrEmpty(value) ? string.Empty : new string(value.Where(c => !char.IsControl(c)).Take(64).ToArray());

    // --- shared response shapes (the same envelope every other handler uses) ---

    private static async Task SendOkAsync(HttpListenerContext context, object? data = null, string? message = null)
    {
        // no-store keeps responses that may carry tokens or session data out of caches.
        context.Response.Headers["Cache-Control"] = "no-store";
        await HttpHelpers.SendJsonAsync(context.Response, ApiResponse<object>.Ok(data, message));
    }

    private static async Task SendErrorAsync(HttpListenerContext context, int status, string message)
    {
        context.Response.StatusCode = status;
        context.Response.Headers["Cache-Control"] = "no-store";
        await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error(message));
    }

    private static async Task<T?> ReadBodyAsync<T>(HttpListenerContext context, int maxBytes = MaxBodyBytes) where T : class
    {
        // A request without a body yields null. Callers answer that with "Body required" or treat
        // it as an empty request.
        if (!context.Request.HasEntityBody) return null;
        // The body is bounded at maxBytes: 64 KiB by default and 16 KiB for invitation accepts.
        // What happens past the cap is decided by OpenBoundedBody.
        using var body = HttpHelpers.OpenBoundedBody(context.Request, maxBytes);
        // Malformed JSON throws JsonException, which every caller catches. A literal JSON null
        // also deserializes to null.
        return await JsonSerializer.DeserializeAsync<T>(body, ReadOptions);
    }

    private static void Redirect(HttpListenerContext context, string location)
    {
        // Close ends the response, so every caller must return straight after Redirect. Headers
        // added later would not be sent.
        context.Response.StatusCode = 302;
        context.Response.Headers.Add("Location", location);
        context.Response.Headers["Cache-Control"] = "no-store";
        context.Response.Close();
    }

    private static string? QueryValue(HttpListenerRequest request, string name)
    {
        var value = request.QueryString[name];
        // An empty parameter counts as missing, so "?id=" gets the same answer as no id at all.
        return string.IsNullOrEmpty(value) ? null : value;
    }

    // --- public, unauthenticated entry points -------------------------------------------------

    /// <summary>
    /// Routes the paths this file owns. Returns false when the path is not one of them so the host
    /// keeps walking.
    /// </summary>
    public async Task<bool> TryHandlePublicAsync(HttpListenerContext context, string path)
    {
        // Trailing slashes are stripped from every path except "/", so "/auth/oidc/login/" routes
        // like "/auth/oidc/login".
        if (path.Length > 1 && path[^1] == '/') path = path.TrimEnd('/');

        // Both aliases serve the same options payload.
        if (path.Equals("/api/login/options", StringComparison.OrdinalIgnoreCase)
            || path.Equals("/api/fs/login/options", StringComparison.OrdinalIgnoreCase))
        { await HandleLoginOptionsAsync(context); return true; }

        // While the OIDC service is not ready, both OIDC paths fall through to the final false and
        // are left to the host.
        if (path.Equals("/auth/oidc/login", StringComparison.OrdinalIgnoreCase) && _oidc.IsReady)
        { await HandleOidcLoginAsync(context); return true; }

        if (path.Equals("/auth/oidc/callback", StringComparison.OrdinalIgnoreCase) && _oidc.IsReady)
        { await HandleOidcCallbackAsync(context); return true; }

        // Invitation links are claimed only while the store counts at least one invitation. The
        // rest of the path is passed raw, so "/invite/abc%2D1" hands over "abc%2D1".
        if (path.StartsWith("/invite/", StringComparison.OrdinalIgnoreCase) && _invites.Count > 0)
        { await HandleInviteAsync(context, path["/invite/".Length..]); return true; }

        return false;
    }

    private async Task HandleLoginOptionsAsync(HttpListenerContext context)
    {
        // Only GET is served. Other methods get 405 with an Allow header naming GET.
        if (!context.Request.HttpMethod.Equals("GET", StringComparison.OrdinalIgnoreCase))
        {
            context.Response.Headers["Allow"] = "GET";
            await SendErrorAsync(context, 405, "Method not allowed");
            return;
        }

        // Refused without recording anything, so a refresh flood stays inert.
        if (!_optionsLimiter.Allow(ClientIp.Get(context.Request), max: 120, TimeSpan.FromMinutes(1)))
        {
            // The client is asked to wait the full one-minute window.
            context.Response.Headers["Retry-After"] = "60";
            await SendErrorAsync(context, 429, "Too many requests");
            return;
        }

        context.Response.Headers["Cache-Control"] = "no-store";
        // The label is blanked whenever OIDC is not ready. When the host set no passkey delegate,
        // the passkey section reports both disabled and unavailable.
        await HttpHelpers.SendJsonAsync(context.Response, new
        {
            oidc = new
            {
                enabled = _oidc.IsReady,
                label = _oidc.IsReady ? _oidc.ButtonLabel : string.Empty,
            },
            password = new
            {
                minLength = _users.PasswordPolicy.MinLength,
                hint = _users.PasswordPolicy.Hint(),
            },
            passkey = PasskeyOptions?.Invoke() ?? new { enabled = false, available = false },
        });
    }

    /// <summary>
    /// One throttle key covers both OpenID Connect endpoints per remote address, since a browser
    /// interleaves them while it redirects.
    /// </summary>
    private static string OidcOkKey(string ip) => "oidc:ip:" + ip;

    /// <summary>Sets or clears the cookie that binds a sign in to the browser that started it.</summary>
    private void SetStateCookie(HttpListenerContext context, string value, bool clear)
    {
        // The clearing form sends both an epoch Expires and Max-Age=0. The setting form lives as
        // long as OidcService.StateLifetime, cut to whole seconds. HttpOnly hides the cookie from
        // scripts, and SameSite=Lax still lets it travel on the provider's top-level GET redirect
        // back.
        var cookie = clear
            ? $"{StateCookieName}=; Path={_oidc.CookiePath}; Expires=Thu, 01 Jan 1970 00:00:00 GMT; Max-Age=0; HttpOnly; SameSite=Lax"
            : $"{StateCookieName}={value}; Path={_oidc.CookiePath}; Max-Age={(int)OidcService.StateLifetime.TotalSeconds}; HttpOnly; SameSite=Lax";
        // Secure is added only for requests that arrived over a secure channel, so the cookie is
        // still set on plain HTTP.
        if (HttpHelpers.IsSecureRequest(context.Request)) cookie += "; Secure";
        context.Response.Headers.Add("Set-Cookie", cookie);
    }

    private async Task HandleOidcLoginAsync(HttpListenerContext context)
    {
        var ip = ClientIp.Get(context.Request);
        if (!context.Request.HttpMethod.Equals("GET", StringComparison.OrdinalIgnoreCase))
        {
            context.Response.Headers["Allow"] = "GET";
            await SendErrorAsync(context, 405, "Method not allowed");
            return;
        }

        // Either a full 20-per-minute window or a block from recorded callback failures sends the
        // browser back to the login page before any flow starts.
        if (!_oidcLimiter.Allow("login|" + ip, max: 20, TimeSpan.FromMinutes(1))
            || LoginThrottle.Shared.IsBlocked(OidcOkKey(ip), out _))
        {
            Redirect(context, "/login?error=oidc_throttled");
            return;
        }

        OidcBeginResult begin;
        try
        {
            // The optional "redirect" query value goes to OidcService, which decides what return
            // address the flow carries.
            begin = await _oidc.BeginLoginAsync(QueryValue(context.Request, "redirect"), CancellationToken.None);
        }
        catch (Exception ex)
        {
            // Only the exception type is logged, so exception messages stay out of the log.
            Log("[OIDC] could not start a sign-in (" + ex.GetType().Name + ")");
            Redirect(context, "/login?error=oidc_failed");
            return;
        }

        if (!begin.Ok)
        {
            // When the service gives no error code, the generic oidc_failed is used.
            Redirect(context, "/login?error=" + (begin.ErrorCode ?? "oidc_failed"));
            return;
        }

        // The cookie is set first because Redirect closes the response, and a header added after
        // it would never reach the browser.
        SetStateCookie(context, begin.BindingCookie!, clear: false);
        Redirect(context, begin.Location!);
    }

    private async Task HandleOidcCallbackAsync(HttpListenerContext context)
    {
        var request = context.Request;
        var ip = ClientIp.Get(request);
        if (!request.HttpMethod.Equals("GET", StringComparison.OrdinalIgnoreCase))
        {
            context.Response.Headers["Allow"] = "GET";
            await SendErrorAsync(context, 405, "Method not allowed");
            return;
        }

        // Cleared before the result is acted on, so a binding cookie is used at most once.
        SetStateCookie(context, string.Empty, clear: true);

        // The callback leg has its own window of 30 per minute, higher than the login leg's 20,
        // and it checks the same address block.
        if (!_oidcLimiter.Allow("callback|" + ip, max: 30, TimeSpan.FromMinutes(1))
            || LoginThrottle.Shared.IsBlocked(OidcOkKey(ip), out _))
        {
            Redirect(context, "/login?error=oidc_throttled");
            return;
        }

        // Read from the incoming request, so the clearing header already queued on the response
        // does not affect it.
        var cookie = request.Cookies[StateCookieName]?.Value;
        // Describes the client type and remote address for the session the service may create.
        var client = LoginClient.FromRequest(request, "web", ip);
        OidcLoginResult result;
        try
        {
            // Arguments go in the order state, binding cookie, code, error and issuer. Any of them
            // may be null when absent or empty.
            result = await _oidc.CompleteLoginAsync(
                QueryValue(request, "state"),
                cookie,
                QueryValue(request, "code"),
                QueryValue(request, "error"),
                QueryValue(request, "iss"),
                client,
                CancellationToken.None);
        }
        catch (Exception ex)
        {
            // An unexpected throw becomes an ordinary failure, so it is counted, logged and
            // redirected like any other refusal.
            result = OidcLoginResult.Fail("oidc_failed", "internal:" + ex.GetType().Name);
        }

        // The three outcomes that belong to the user, not to an attacker's guess, are not counted against
        // their remote address; everything else is.
        if (!result.Success || result.SessionToken is null)
        {
            // For example, oidc_no_account leaves the counter alone, while an oidc_failed from a
            // bad state records a failure, passing 10, under the shared OIDC address key that both
            // legs check.
            bool counts = !(result.Code is "oidc_no_account" or "oidc_denied" or "oidc_account_disabled");
            if (counts) LoginThrottle.Shared.RecordFailure(OidcOkKey(ip), 10);
            // Reason comes from the service and may echo provider text, so it passes through Safe.
            // The code is also placed in the redirect query.
            Log($"[OIDC] sign-in rejected code={result.Code} reason={Safe(result.Reason)} ip={ip}");
            _users.ReportVerifiedLoginFailure("web", ip, "oidc", result.Reason, null);
            Redirect(context, "/login?error=" + result.Code);
            return;
        }

        Log($"[OIDC] sign-in ok user={Safe(result.Username)} provisioned={result.Provisioned} ip={ip}");
        // The session cookie and the redirect leave on the same 302 response.
        HttpHelpers.SetSessionCookie(context, result.SessionToken);
        // The return address is sanitised again at this point. When it is refused or absent, the
        // user lands on "/".
        Redirect(context, OidcService.SanitizeReturnTo(result.ReturnTo) ?? "/");
    }

    // --- invitations --------------------------------------------------------------------------

    private static string InviteThrottleKey(string ip) => "invite:ip:" + ip;

    /// <summary>
    /// Two requests per link: a GET returns the acceptance page, a POST creates the account. The token
    /// travels in the link, so neither needs a session.
    /// </summary>
    private async Task HandleInviteAsync(HttpListenerContext context, string rawToken)
    {
        var request = context.Request;
        var ip = ClientIp.Get(request);
        // Surrounding slashes are trimmed and percent-escapes decoded, so "/invite/abc/" and
        // "/invite/abc" look up the same token.
        var token = Uri.UnescapeDataString(rawToken.Trim('/'));
        // This flag also chooses JSON error bodies for POST and HTML pages for GET further down.
        bool post = request.HttpMethod.Equals("POST", StringComparison.OrdinalIgnoreCase);
        if (!post && !request.HttpMethod.Equals("GET", StringComparison.OrdinalIgnoreCase))
        {
            context.Response.Headers["Allow"] = "GET, POST";
            await SendErrorAsync(context, 405, "Method not allowed");
            return;
        }

        // A guess at a token is cheap, so the window is keyed by remote address rather than by link.
        if (!_inviteLimiter.Allow("invite|" + ip, max: 60, TimeSpan.FromMinutes(1)))
        {
            // The client is asked to wait the full one-minute window.
            context.Response.Headers["Retry-After"] = "60";
            await SendErrorAsync(context, 429, "Too many requests. Please try again shortly.");
            return;
        }

        // An address that has piled up failures on unknown tokens is refused before any lookup.
        // retry is the number of seconds the throttle reports.
        if (LoginThrottle.Shared.IsBlocked(InviteThrottleKey(ip), out var retry))
        {
            context.Response.Headers["Retry-After"] = retry.ToString(CultureInfo.InvariantCulture);
            await SendErrorAsync(context, 429, $"Too many attempts. Please try again in {retry} seconds.");
            return;
        }

        // A malformed token is refused before the store is asked.
        var record = InviteService.LooksLikeToken(token) ? _invites.Find(token) : null;
        if (record == null)
        {
            // An unknown link counts against this remote address; a known but spent one does not.
            LoginThrottle.Shared.RecordFailure(InviteThrottleKey(ip), 10);
            // A GET receives an HTML page and a POST a JSON error, both with status 404.
            await SendInviteProblemAsync(context, post, 404, "This invitation link is not valid.");
            return;
        }

        // State is judged at the current UTC time. Expired, revoked and used-up invitations all
        // answer 410 without recording a failure.
        if (InviteService.StateOf(record, DateTime.UtcNow) != InviteState.Active)
        {
            await SendInviteProblemAsync(context, post, 410, "This invitation is no longer valid. Ask the person who invited you for a new link.");
            return;
        }

        if (!post)
        {
            // A valid GET only renders the form. Nothing is consumed until a POST arrives.
            await SendInvitePageAsync(context);
            return;
        }

        // The decoded token is passed on because the use is consumed by token, not through the
        // record found above.
        await AcceptInviteAsync(context, token, ip);
    }

    /// <summary>
    /// json is true for POST callers, who get the shared JSON envelope, and false for browsers
    /// following a link, who get a themed HTML page.
    /// </summary>
    private async Task SendInviteProblemAsync(HttpListenerContext context, bool json, int status, string message)
    {
        context.Response.StatusCode = status;
        context.Response.Headers["Cache-Control"] = "no-store";
        if (json)
        {
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error(message));
            return;
        }
        await HttpHelpers.SendHtmlAsync(context.Response, IdentityPages.InviteProblem(_config.Title, _config.Theme, message));
    }

    private async Task SendInvitePageAsync(HttpListenerContext context)
    {
        context.Response.Headers["Cache-Control"] = "no-store";
        // noindex and nofollow ask crawlers not to list or follow a page whose URL holds the
        // token.
        context.Response.Headers["X-Robots-Tag"] = "noindex, nofollow";
        await HttpHelpers.SendHtmlAsync(context.Response, IdentityPages.InviteForm(_config.Title, _config.Theme, _users.PasswordPolicy.Hint()));
    }

    private async Task AcceptInviteAsync(HttpListenerContext context, string token, string ip)
    {
        AcceptInviteRequest? body = null;
        // Malformed JSON leaves body null, and that fails the password check just below.
        try { body = await ReadBodyAsync<AcceptInviteRequest>(context, maxBytes: 16 * 1024); }
        catch (JsonException) { /* refused below */ }

        var username = body?.Username?.Trim();
        var password = body?.Password;
        // A missing body, a missing password and an empty password all take this branch. The
        // username is checked later.
        if (string.IsNullOrEmpty(password))
        {
            await SendErrorAsync(context, 400, "Choose a username and a password.");
            return;
        }

        // The shared policy is checked here too so the user gets the policy's own message instead
        // of the generic one the account creation below returns.
        var policyError = _users.PasswordPolicy.Validate(password);
        if (policyError != null)
        {
            await SendErrorAsync(context, 400, policyError);
            return;
        }

        // The comparison is ordinal and untrimmed, so "abc " does not match "abc".
        if (!string.Equals(password, body?.PasswordConfirm, StringComparison.Ordinal))
        {
            await SendErrorAsync(context, 400, "The two passwords do not match.");
            return;
        }

        // This check runs after the password checks, so a request with both problems reports the
        // password problem first.
        if (!IdentityUsernames.IsValid(username))
        {
            await SendErrorAsync(context, 400, "That username can't be used. Please choose another one.");
            return;
        }

        // Consumed before the account is created, so a second accept during the creation window finds
        // it spent.
        var state = _invites.TryConsume(token, out var record);
        // Any result other than Ok, or a missing record, ends with the same 410 answer as a spent
        // invitation.
        if (state != InviteConsumeResult.Ok || record == null)
        {
            await SendErrorAsync(context, 410, "This invitation is no longer valid. Ask the person who invited you for a new link.");
            return;
        }

        // A refusal that follows the consume is compensated, so a typo'd username cannot burn the only
        // invitation someone was given. The counter is keyed by the invitation, not the addresses it travelled to.
        var invitationKey = "invite:" + record.Id;
        // This check runs after the consume so the refund can give the use back. The block builds
        // up from failed account creations on this same invitation.
        if (LoginThrottle.Shared.IsBlocked(invitationKey, out var inviteRetry))
        {
            _invites.Refund(record.Id);
            context.Response.Headers["Retry-After"] = inviteRetry.ToString(CultureInfo.InvariantCulture);
            await SendErrorAsync(context, 429, $"Too many attempts. Please try again in {inviteRetry} seconds.");
            return;
        }

        FilePermission permissions;
        // An ArgumentException from the stored template takes the compensated path below.
        try { permissions = InviteService.ValidateTemplate(record.Permissions); }
        catch (ArgumentException)
        {
            // Refused like a spent invitation rather than granting a value that fails validation.
            _invites.Refund(record.Id);
            await SendErrorAsync(context, 410, "This invitation is no longer valid. Ask the person who invited you for a new link.");
            return;
        }

        // The root template is expanded with the requested username. When this yields null, the
        // folder step near the end is skipped.
        var root = InviteService.ExpandRoot(record.RootPath, username!);
        // A taken or refused username refunds the use and records a failure, passing 8, under the
        // invitation's own key. Repeated guesses therefore block this invitation rather than the
        // address.
        if (!_users.TryCreateManagedUser(username!, password, permissions, root, false, out var created) || created is null)
        {
            _invites.Refund(record.Id);
            LoginThrottle.Shared.RecordFailure(invitationKey, 8);
            await SendErrorAsync(context, 400, "That username can't be used. Please choose another one.");
            return;
        }

        // Success resets the invitation's failure counter.
        LoginThrottle.Shared.RecordSuccess(invitationKey);

        // Groups are looked up by name again at acceptance. A group deleted since creation is
        // skipped, and a failing add is only logged, so the account stays created either way.
        foreach (var name in record.Groups)
        {
            var group = _groups.FindByName(name);
            if (group is null) continue;
            try { _groups.AddMember(group.Id, created.Username, "invite"); }
            catch (Exception ex) { Log("[Invite] could not add the new user to a group (" + ex.GetType().Name + ")"); }
        }

        // A quota of zero or less means no quota is applied.
        if (record.QuotaBytes > 0 && _quota != null)
        {
            try { _quota.SetQuota(created, record.QuotaBytes, 0, "invitation"); }
            catch (Exception ex) { Log("[Invite] could not apply the quota (" + ex.GetType().Name + ")"); }
        }

        // The folder is created after the account exists; a failure is only logged.
        if (root != null)
        {
            try { _ensureFolder.Invoke(root); }
            catch (Exception ex) { Log("[Invite] could not create the root folder (" + ex.GetType().Name + ")"); }
        }

        // Recorded after the follow-up steps, whether or not they succeeded.
        _invites.RecordAccepted(record.Id, created.Username);
        _users.PublishIdentityEvent("auth.invite_accepted", created.Username, created.Username,
            "Invitation accepted: account created", new Dictionary<string, object?>
            {
                ["inviteId"] = record.Id,
                ["ip"] = ip,
            });
        Log($"[Invite] accepted invite={record.Id} user={Safe(created.Username)} ip={ip}");

        // Signs in with the password just chosen and labels the method "invite". A refusal here
        // still leaves the account in place.
        var auth = _users.SignInVerified(created.Username, LoginClient.FromRequest(context.Request, "web", ip), "invite", password);
        if (auth.Success && auth.SessionToken is not null)
        {
            HttpHelpers.SetSessionCookie(context, auth.SessionToken);
            // twoFactorRequired tells the page that enrolment is still due: the server demands
            // two-factor and the new account has not enabled it.
            await SendOkAsync(context, new { redirect = "/", signedIn = true, twoFactorRequired = _users.RequireTwoFactor && !created.TwoFactorEnabled }, "Account created");
            return;
        }

        // The account exists but no session could be started here; the user signs in on the login page.
        await SendOkAsync(context, new { redirect = "/login", signedIn = false }, "Account created. Please sign in.");
    }

    // --- administration -----------------------------------------------------------------------

    /// <summary>Maps the administration endpoints; each requires the Admin permission.</summary>
    public void MapRoutes(RouteTableBuilder builder)
    {
        // OpenID Connect
        builder.Map("GET", "/api/identity/oidc", FilePermission.Admin, (ctx, user) => GetOidcAsync(ctx));
        // Handlers that need the caller receive it for events and logs. The others ignore it.
        builder.Map("PUT", "/api/identity/oidc", FilePermission.Admin, (ctx, user) => PutOidcAsync(ctx, user));
        builder.Map("POST", "/api/identity/oidc/test", FilePermission.Admin, (ctx, user) => TestOidcAsync(ctx, user));

        // OpenID Connect accounts
        builder.Map("GET", "/api/identity/oidc/links", FilePermission.Admin, (ctx, user) => GetLinksAsync(ctx));
        builder.Map("POST", "/api/identity/oidc/links", FilePermission.Admin, (ctx, user) => AddLinkAsync(ctx, user));
        builder.Map("DELETE", "/api/identity/oidc/links", FilePermission.Admin, (ctx, user) => RemoveLinkAsync(ctx, user));

        // Invitations
        builder.Map("GET", "/api/identity/invites", FilePermission.Admin, (ctx, user) => ListInvitesAsync(ctx));
        // Creating an invitation is the one call whose response contains the token.
        builder.Map("POST", "/api/identity/invites", FilePermission.Admin, (ctx, user) => CreateInviteAsync(ctx, user));
        builder.Map("DELETE", "/api/identity/invites", FilePermission.Admin, (ctx, user) => RevokeInviteAsync(ctx, user));

        // Groups
        builder.Map("GET", "/api/identity/groups", FilePermission.Admin, (ctx, user) => ListGroupsAsync(ctx));
        builder.Map("POST", "/api/identity/groups", FilePermission.Admin, (ctx, user) => CreateGroupAsync(ctx, user));
        builder.Map("PUT", "/api/identity/groups", FilePermission.Admin, (ctx, user) => UpdateGroupAsync(ctx, user));
        builder.Map("DELETE", "/api/identity/groups", FilePermission.Admin, (ctx, user) => DeleteGroupAsync(ctx, user));
        // Membership and rule endpoints sit under sub-paths. Their DELETEs take keys from the
        // query string, while the POSTs read a JSON body.
        builder.Map("POST", "/api/identity/groups/members", FilePermission.Admin, (ctx, user) => AddMemberAsync(ctx, user));
        builder.Map("DELETE", "/api/identity/groups/members", FilePermission.Admin, (ctx, user) => RemoveMemberAsync(ctx, user));
        builder.Map("GET", "/api/identity/groups/permissions", FilePermission.Admin, (ctx, user) => ListGroupPermissionsAsync(ctx));
        builder.Map("POST", "/api/identity/groups/permissions", FilePermission.Admin, (ctx, user) => SetGroupPermissionAsync(ctx, user));
        builder.Map("DELETE", "/api/identity/groups/permissions", FilePermission.Admin, (ctx, user) => DeleteGroupPermissionAsync(ctx, user));
    }

    // --- OIDC ---------------------------------------------------------------------------------

    private async Task GetOidcAsync(HttpListenerContext context)
    {
        // Returns the service's settings view as is, inside the shared envelope.
        await SendOkAsync(context, _oidc.GetView());
    }

    private async Task PutOidcAsync(HttpListenerContext context, User admin)
    {
        OidcSettingsUpdate? update;
        try { update = await ReadBodyAsync<OidcSettingsUpdate>(context); }
        catch (JsonException) { await SendErrorAsync(context, 400, "Invalid JSON"); return; }
        // Both a missing body and a JSON null are refused with 400.
        if (update is null) { await SendErrorAsync(context, 400, "Body required"); return; }

        try
        {
            // ArgumentException maps to 400 and InvalidOperationException to 409. The returned
            // view is what the client sees after saving.
            var view = _oidc.Update(update, admin?.Username);
            Log($"[OIDC] settings saved by={Safe(admin?.Username)} enabled={view.Enabled}");
            await SendOkAsync(context, view, "Saved");
        }
        catch (ArgumentException ex) { await SendErrorAsync(context, 400, ex.Message); }
        catch (InvalidOperationException ex) { await SendErrorAsync(context, 409, ex.Message); }
    }

    private async Task TestOidcAsync(HttpListenerContext context, User admin)
    {
        // Each test queries the provider, so a client looping on the button is answered 429.
        if (!_testLimiter.Allow(admin?.Username ?? "?", max: 12, TimeSpan.FromMinutes(1)))
        {
            context.Response.Headers["Retry-After"] = "60";
            await SendErrorAsync(context, 429, "Too many tests. Please wait a minute.");
            return;
        }
        TestRequest? request = null;
        // A missing body is allowed, and TestAsync then receives a null issuer.
        try { request = await ReadBodyAsync<TestRequest>(context); }
        catch (JsonException) { await SendErrorAsync(context, 400, "Invalid JSON"); return; }

        try
        {
            var result = await _oidc.TestAsync(request?.Issuer, CancellationToken.None);
            await SendOkAsync(context, result, "The provider answered correctly");
        }
        catch (OidcException ex)
        {
            // Only the category is logged. The full message goes back to the admin.
            Log("[OIDC] test failed category=" + ex.Category);
            context.Response.StatusCode = 400;
            // This failure uses its own shape with a category field rather than the shared
            // envelope.
            await HttpHelpers.SendJsonAsync(context.Response, new { success = false, error = ex.Message, category = ex.Category });
        }
    }

    // --- OIDC accounts ------------------------------------------------------------------------

    private async Task GetLinksAsync(HttpListenerContext context)
    {
        await SendOkAsync(context, _oidc.GetLinkViews());
    }

    private async Task AddLinkAsync(HttpListenerContext context, User admin)
    {
        AddLinkRequest? request;
        try { request = await ReadBodyAsync<AddLinkRequest>(context); }
        catch (JsonException) { await SendErrorAsync(context, 400, "Invalid JSON"); return; }
        // Blank or whitespace-only values are refused before the service is asked.
        if (request == null || string.IsNullOrWhiteSpace(request.Username) || string.IsNullOrWhiteSpace(request.Subject))
        { await SendErrorAsync(context, 400, "username and subject are required"); return; }

        try
        {
            var view = _oidc.AddLinkManually(request.Username.Trim(), request.Subject, admin?.Username);
            await SendOkAsync(context, view, "Linked");
        }
        catch (ArgumentException ex) { await SendErrorAsync(context, 400, ex.Message); }
        catch (InvalidOperationException ex) { await SendErrorAsync(context, 409, ex.Message); }
    }

    private async Task RemoveLinkAsync(HttpListenerContext context, User admin)
    {
        var id = QueryValue(context.Request, "id");
        if (id == null) { await SendErrorAsync(context, 400, "id required"); return; }
        try
        {
            // A false result from RemoveLink answers 404, and conflicts raised by the service
            // answer 409.
            if (!_oidc.RemoveLink(id, admin?.Username)) { await SendErrorAsync(context, 404, "Link not found"); return; }
            await SendOkAsync(context, null, "Unlinked");
        }
        catch (InvalidOperationException ex) { await SendErrorAsync(context, 409, ex.Message); }
    }

    // --- invitations admin --------------------------------------------------------------------

    /// <summary>
    /// The token itself is returned only when the invitation is created: the store keeps a hash of it
    /// and nothing that would let the link be shown again.
    /// </summary>
    private static object InviteView(InviteRecord invite) => new
    {
        invite.Id,
        invite.Note,
        invite.CreatedBy,
        invite.CreatedUtc,
        invite.ExpiresUtc,
        invite.MaxUses,
        invite.Used,
        state = InviteService.StateOf(invite, DateTime.UtcNow) switch
        {
            InviteState.Active => "active",
            InviteState.Expired => "expired",
            InviteState.Revoked => "revoked",
            _ => "used_up",
        },
        permissions = (int)invite.Permissions,
        rootPath = invite.RootPath,
        quotaBytes = invite.QuotaBytes,
        groups = invite.Groups,
        accepted = invite.Accepted.Select(a => new { username = a.Username, atUtc = a.AtUtc }),
    };

    /// <summary>
    /// Views are built per request, so each state reflects the current UTC clock.
    /// </summary>
    private async Task ListInvitesAsync(HttpListenerContext context)
    {
        await SendOkAsync(context, _invites.List().Select(InviteView).ToList());
    }

    private async Task CreateInviteAsync(HttpListenerContext context, User admin)
    {
        CreateInviteRequest? request;
        try { request = await ReadBodyAsync<CreateInviteRequest>(context); }
        catch (JsonException) { await SendErrorAsync(context, 400, "Invalid JSON"); return; }
        if (request == null) { await SendErrorAsync(context, 400, "Body required"); return; }

        try
        {
            // Group names are resolved before the record is written so a typo is refused rather than
            // producing an invitation that grants nothing.
            var groupNames = new List<string>();
            // A missing group list is treated as empty.
            foreach (var name in request.Groups ?? new List<string>())
            {
                var group = _groups.FindByName(name);
                // The ArgumentException is caught below and returned as 400. Safe strips control
                // characters and caps the echoed name at 64 characters.
                if (group is null) throw new ArgumentException("Group not found: " + Safe(name));
                // The name stored is the one the group store returns, not the raw input.
                groupNames.Add(group.Name);
            }

            // The defaults are one week (168 hours), a single use, permission value 3 and a quota
            // of 0.
            var (invite, token) = _invites.Create(
                request.Note,
                admin?.Username,
                TimeSpan.FromHours(request.ExpiresInHours ?? 168),
                request.MaxUses ?? 1,
                (FilePermission)(request.Permissions ?? 3),
                request.RootPath,
                request.QuotaBytes ?? 0,
                groupNames);

            _users.PublishIdentityEvent("auth.invite_created", admin?.Username, null,
                "Invitation created", new Dictionary<string, object?> { ["inviteId"] = invite.Id, ["maxUses"] = invite.MaxUses, ["expiresUtc"] = invite.ExpiresUtc });
            Log($"[Invite] created invite={invite.Id} by={Safe(admin?.Username)}");

            // The token leaves the server only in this response. The link is a relative path the
            // admin shares.
            await SendOkAsync(context, new { invite = InviteView(invite), token, link = "/invite/" + token }, "Invitation created");
        }
        catch (ArgumentException ex) { await SendErrorAsync(context, 400, ex.Message); }
        catch (InvalidOperationException ex) { await SendErrorAsync(context, 409, ex.Message); }
    }

    private async Task RevokeInviteAsync(HttpListenerContext context, User admin)
    {
        var id = QueryValue(context.Request, "id");
        if (id == null) { await SendErrorAsync(context, 400, "id required"); return; }

        try
        {
            // False covers both an unknown id and one already revoked. The event below is
            // published only after a successful revoke.
            if (!_invites.Revoke(id)) { await SendErrorAsync(context, 404, "Invitation not found or already revoked"); return; }
        }
        catch (InvalidOperationException ex) { await SendErrorAsync(context, 409, ex.Message); return; }

        _users.PublishIdentityEvent("auth.invite_revoked", admin?.Username, null,
            "Invitation revoked", new Dictionary<string, object?> { ["inviteId"] = id });
        Log($"[Invite] revoked invite={Safe(id)} by={Safe(admin?.Username)}");
        await SendOkAsync(context, null, "Revoked");
    }

    // --- groups -------------------------------------------------------------------------------

    private object GroupView(UserGroup group, List<GroupPathPermission>? rules = null)
    {
        // Rules are fetched for this group only when the caller passed none. ListGroupsAsync
        // passes pre-filtered lists, so listing every group makes a single rule query.
        rules ??= _rbac.GetGroupPermissions(group.Id);
        return new
        {
            group.Id,
            group.Name,
            group.Description,
            group.CreatedUtc,
            group.CreatedBy,
            members = group.Members.OrderBy(m => m.Username, StringComparer.OrdinalIgnoreCase)
                .Select(m => new { username = m.Username, source = m.Source, addedUtc = m.AddedUtc }),
            rules = rules.Select(RuleView).ToList(),
        };
    }

    /// <summary>
    /// Allow and Deny are sent as integers so clients can combine bit values.
    /// </summary>
    private static object RuleView(GroupPathPermission rule) => new
    {
        rule.Id,
        rule.GroupId,
        rule.Path,
        allow = (int)rule.Allow,
        deny = (int)rule.Deny,
        rule.CreatedUtc,
    };

    private async Task ListGroupsAsync(HttpListenerContext context)
    {
        // A null id asks for every group's rules, which are then split by GroupId for each group.
        var all = _rbac.GetGroupPermissions(null);
        await SendOkAsync(context, _groups.List().Select(g => GroupView(g, all.Where(r => r.GroupId == g.Id).ToList())).ToList());
    }

    private async Task CreateGroupAsync(HttpListenerContext context, User admin)
    {
        GroupRequest? request;
        try { request = await ReadBodyAsync<GroupRequest>(context); }
        catch (JsonException) { await SendErrorAsync(context, 400, "Invalid JSON"); return; }

        try
        {
            // Name and description may be null. GroupService decides what it accepts and throws
            // for the rest.
            var group = _groups.Create(request?.Name, request?.Description, admin?.Username);
            _users.PublishIdentityEvent("auth.group_changed", admin?.Username, group.Name, "Group created", null);
            await SendOkAsync(context, GroupView(group), "Created");
        }
        catch (ArgumentException ex) { await SendErrorAsync(context, 400, ex.Message); }
        catch (InvalidOperationException ex) { await SendErrorAsync(context, 409, ex.Message); }
    }

    private async Task UpdateGroupAsync(HttpListenerContext context, User admin)
    {
        var id = QueryValue(context.Request, "id");
        GroupRequest? request;
        try { request = await ReadBodyAsync<GroupRequest>(context); }
        catch (JsonException) { await SendErrorAsync(context, 400, "Invalid JSON"); return; }
        if (id == null || request == null) { await SendErrorAsync(context, 400, "id and a body are required"); return; }

        try
        {
            // The last argument says whether a description was sent, so the service can tell an
            // omitted description from one to change.
            var group = _groups.Update(id, request.Name, request.Description, request.Description != null);
            if (group == null) { await SendErrorAsync(context, 404, "Group not found"); return; }
            _users.PublishIdentityEvent("auth.group_changed", admin?.Username, group.Name, "Group changed", null);
            await SendOkAsync(context, GroupView(group), "Saved");
        }
        catch (ArgumentException ex) { await SendErrorAsync(context, 400, ex.Message); }
        catch (InvalidOperationException ex) { await SendErrorAsync(context, 409, ex.Message); }
    }

    private async Task DeleteGroupAsync(HttpListenerContext context, User admin)
    {
        var id = QueryValue(context.Request, "id");
        if (id == null) { await SendErrorAsync(context, 400, "id required"); return; }
        // Looked up before deletion so the event can still name the group.
        var group = _groups.Get(id);
        if (group == null) { await SendErrorAsync(context, 404, "Group not found"); return; }
        try { _groups.Delete(id); }
        catch (InvalidOperationException ex) { await SendErrorAsync(context, 409, ex.Message); return; }

        _users.PublishIdentityEvent("auth.group_changed", admin?.Username, group.Name, "Group deleted", null);
        await SendOkAsync(context, null, "Deleted");
    }

    private async Task AddMemberAsync(HttpListenerContext context, User admin)
    {
        GroupRequest? request;
        try { request = await ReadBodyAsync<GroupRequest>(context); }
        catch (JsonException) { await SendErrorAsync(context, 400, "Invalid JSON"); return; }
        if (request == null || string.IsNullOrWhiteSpace(request.Id) || string.IsNullOrWhiteSpace(request.Username))
        { await SendErrorAsync(context, 400, "id and username are required"); return; }

        // The user must exist, and the stored username, not the request's spelling, is added to
        // the group.
        var user = _users.GetUser(request.Username.Trim());
        if (user is null) { await SendErrorAsync(context, 404, "User not found"); return; }

        var group = _groups.Get(request.Id);
        if (group == null) { await SendErrorAsync(context, 404, "Group not found"); return; }

        try
        {
            // False means the user is already a member, which answers 409.
            if (!_groups.AddMember(group.Id, user.Username, "admin"))
            { await SendErrorAsync(context, 409, "The user is already a member of this group"); return; }
        }
        catch (ArgumentException ex) { await SendErrorAsync(context, 400, ex.Message); return; }
        catch (InvalidOperationException ex) { await SendErrorAsync(context, 409, ex.Message); return; }

        _users.PublishIdentityEvent("auth.group_changed", admin?.Username, group.Name, "Member added", new Dictionary<string, object?> { ["member"] = user.Username });
        // The group is read again so the response shows the new member list.
        await SendOkAsync(context, GroupView(_groups.Get(group.Id)!), "Added");
    }

    private async Task RemoveMemberAsync(HttpListenerContext context, User admin)
    {
        var id = QueryValue(context.Request, "id");
        var username = QueryValue(context.Request, "username");
        if (id == null || username == null) { await SendErrorAsync(context, 400, "id and username required"); return; }

        // Fetched before removal so the event can still name the group. A missing group and a
        // missing membership both answer 404.
        var group = _groups.Get(id);
        try
        {
            if (group == null || !_groups.RemoveMember(id, username))
            { await SendErrorAsync(context, 404, "Membership not found"); return; }
        }
        catch (InvalidOperationException ex) { await SendErrorAsync(context, 409, ex.Message); return; }

        _users.PublishIdentityEvent("auth.group_changed", admin?.Username, group.Name, "Member removed", new Dictionary<string, object?> { ["member"] = username });
        await SendOkAsync(context, GroupView(_groups.Get(id)!), "Removed");
    }

    private async Task ListGroupPermissionsAsync(HttpListenerContext context)
    {
        // Without an id this lists the rules of every group.
        var list = _rbac.GetGroupPermissions(QueryValue(context.Request, "id"));
        await SendOkAsync(context, list.Select(RuleView).ToList());
    }

    private async Task SetGroupPermissionAsync(HttpListenerContext context, User admin)
    {
        GroupRequest? request;
        try { request = await ReadBodyAsync<GroupRequest>(context); }
        catch (JsonException) { await SendErrorAsync(context, 400, "Invalid JSON"); return; }
        // Only GroupId is required. A missing path is filled with the root "/" below.
        if (request == null || string.IsNullOrWhiteSpace(request.GroupId))
        { await SendErrorAsync(context, 400, "groupId and path are required"); return; }

        try
        {
            // Allow and Deny default to 0. The service throws ArgumentException for values it
            // refuses, answered with 400.
            var rule = _rbac.SetGroupPermission(new SetGroupPathPermissionRequest
            {
                GroupId = request.GroupId,
                Path = request.Path ?? "/",
                Allow = (FilePermission)(request.Allow ?? 0),
                Deny = (FilePermission)(request.Deny ?? 0),
            });
            // The group lookup may come back empty, and the event then carries a null name.
            var group = _groups.Get(rule.GroupId);
            _users.PublishIdentityEvent("auth.group_changed", admin?.Username, group?.Name, "Group path rule set", new Dictionary<string, object?>
            {
                ["path"] = rule.Path,
                ["allow"] = (int)rule.Allow,
                ["deny"] = (int)rule.Deny,
            });
            await SendOkAsync(context, RuleView(rule), "Saved");
        }
        catch (ArgumentException ex) { await SendErrorAsync(context, 400, ex.Message); }
    }

    private async Task DeleteGroupPermissionAsync(HttpListenerContext context, User admin)
    {
        var id = QueryValue(context.Request, "id");
        if (id == null) { await SendErrorAsync(context, 400, "id required"); return; }

        // Found first so the event can report the rule's path and group after deletion. An unknown
        // id and a failed delete both answer 404.
        var existing = _rbac.GetGroupPermissions(null).FirstOrDefault(r => r.Id == id);
        if (existing == null || !_rbac.DeleteGroupPermission(id))
        {
            await SendErrorAsync(context, 404, "Rule not found");
            return;
        }

        _users.PublishIdentityEvent("auth.group_changed", admin?.Username, _groups.Get(existing.GroupId)?.Name,
            "Group path rule removed", new Dictionary<string, object?> { ["path"] = existing.Path });
        await SendOkAsync(context, null, "Removed");
    }
}
