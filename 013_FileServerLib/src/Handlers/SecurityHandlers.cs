/*
 * Serves the JSON endpoints for an account's own security settings and for the administrator's
 * identity overview. Each handler takes an HttpListenerContext and the already-resolved caller.
 * Every handler follows the same order: check the HTTP method, check the caller (a real account or
 * an administrator), read a bounded JSON body, then act through UserManager and answer with an
 * ApiResponse marked no-store. Sensitive changes pass through StepUpAsync, which consults the
 * shared LoginThrottle before and after UserManager verifies the password and second factor. Once
 * AttachEvents has subscribed to a ServerEventHub, events whose type starts with "auth." are
 * trimmed and kept in a 200-entry in-memory ring, which the overview endpoint returns newest
 * first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using FileServerLib.Http;
using FileServerLib.Models;
using FileServerLib.Services;

namespace FileServerLib.Handlers;

/// <summary>
/// HTTP endpoints behind the browser's Security page and the admin's Identity dashboard: who am I, my
/// two-factor setup, recovery codes, app passwords, my sessions, and — for administrators — every
/// account's security posture and a recent-activity ring.
/// </summary>
public sealed class SecurityHandlers
{
    /// <summary>Largest request body these endpoints read.</summary>
    private const int MaxBodyBytes = 16384;

    /// <summary>Failed step-ups an account may make before the throttle blocks it.</summary>
    private const int UserFreeAttempts = 5;

    /// <summary>Failed step-ups a client address may make before the throttle blocks it.</summary>
    private const int IpFreeAttempts = 20;

    /// <summary>
    /// Holds all account, session, two-factor and app-password state; the handlers read and change
    /// accounts only through it.
    /// </summary>
    private readonly UserManager _users;
    /// <summary>
    /// Read for the title used as the authenticator issuer, and for the auth, anonymous and
    /// Require2FA switches that the overview reports and checks.
    /// </summary>
    private readonly FileServerConfig _config;
    /// <summary>
    /// The hub currently subscribed to; it stays null until AttachEvents runs, and until then the
    /// ring stays empty.
    /// </summary>
    private ServerEventHub? _hub;

    /// <summary>
    /// Raised with one text line after each completed sensitive change; the lines carry names
    /// through UserManager.SafeName plus the client address, and no password, code or token.
    /// </summary>
    public event EventHandler<string>? LogMessage;

    public SecurityHandlers(UserManager users, FileServerConfig config)
    {
        _users = users;
        _config = config;
    }

    /// <summary>
    /// Because of the null-conditional invoke, a log line is simply dropped when nothing
    /// subscribes.
    /// </summary>
    private void Log(string message) => LogMessage?.Invoke(this, message);

    /// <summary>
    /// A security event with the request that caused it, kept in a bounded ring so the Identity
    /// dashboard can show what is happening without a database. The ring is memory only: it is never
    /// written to disk and disappears on restart, which is what an "activity" view should do. Nothing
    /// here stores a password, a code or a token — only metadata.
    /// </summary>
    private sealed record IdentityEvent(
        string Type,
        string? Actor,
        string? Subject,
        string? Detail,
        DateTime AtUtc,
        string? Ip,
        string? Source,
        string? Method,
        string? DeviceOs,
        string? DeviceType,
        string? App,
        int? Count);

    /// <summary>How many identity events the dashboard keeps and shows. Small so it never grows.</summary>
    private const int EventRingSize = 200;

    /// <summary>
    /// Guards _ring, which OnPublished writes and HandleOverviewAsync copies.
    /// </summary>
    private readonly object _ringLock = new();
    /// <summary>
    /// Oldest event at the head; OnPublished trims it back to EventRingSize after each enqueue.
    /// </summary>
    private readonly Queue<IdentityEvent> _ring = new();

    /// <summary>
    /// Start recording security events.
    /// </summary>
    public void AttachEvents(ServerEventHub hub)
    {
        // Attaching the same hub twice returns early, so OnPublished is never subscribed twice to
        // one hub and events are not stored twice.
        if (ReferenceEquals(_hub, hub))
        {
            return;
        }

        // Switching to a different hub unsubscribes from the old one first, so only the latest hub
        // feeds the ring.
        if (_hub is not null)
        {
            _hub.Published -= OnPublished;
        }

        _hub = hub;
        hub.Published += OnPublished;
    }

    /// <summary>
    /// Turns one published server event into an IdentityEvent. Free text has control characters
    /// removed and is capped before it enters the ring: 64 characters for actor and subject, 200
    /// for detail and 80 for each Data value.
    /// </summary>
    private void OnPublished(ServerEvent evt)
    {
        // The ring holds identity events only.
        if (!evt.Type.StartsWith("auth.", StringComparison.Ordinal))
        {
            return;
        }

        // The count is kept only if its invariant-culture text parses with NumberStyles.None,
        // which accepts bare digits. "12" gives 12, while "-3", "+3" or " 5" leave Count null; the
        // event is still stored either way.
        int? count = null;
        if (evt.Data is not null && evt.Data.TryGetValue("count", out var rawCount) && rawCount is not null &&
            int.TryParse(Convert.ToString(rawCount, CultureInfo.InvariantCulture), NumberStyles.None,
                CultureInfo.InvariantCulture, out var parsedCount))
        {
            count = parsedCount;
        }

        // Each Data-derived field is looked up by its own key through IpOf; a key the event does
        // not carry leaves that field null.
        var identity = new IdentityEvent(
            evt.Type,
            Clean(evt.Actor, 64),
            Clean(evt.Subject, 64),
            Clean(evt.Detail, 200),
            evt.AtUtc,
            IpOf("ip"),
            IpOf("source"),
            IpOf("method"),
            IpOf("deviceOs"),
            IpOf("deviceType"),
            IpOf("app"),
            count);

        // Enqueue and trim happen under one lock, so a reader never sees more than EventRingSize
        // entries. With 200 stored, the 201st event pushes out the oldest.
        lock (_ringLock)
        {
            _ring.Enqueue(identity);
            while (_ring.Count > EventRingSize)
            {
                _ring.Dequeue();
            }
        }

        // Reads any Data key, not only the address, as invariant-culture text capped at 80
        // characters by Clean. A missing key or a null value gives null.
        string? IpOf(string key)
        {
            return evt.Data is not null && evt.Data.TryGetValue(key, out var value) && value is not null
                ? Clean(Convert.ToString(value, CultureInfo.InvariantCulture), 80)
                : null;
        }
    }

    /// <summary>
    /// Removes control characters first and then keeps at most max of what remains. With max 64, a
    /// 70-character value containing one newline keeps its first 64 printable characters. Null,
    /// empty or all-control input gives null, so the ring holds no empty strings.
    /// </summary>
    private static string? Clean(string? value, int max)
    {
        if (string.IsNullOrEmpty(value))
        {
            return null;
        }

        // Filtering before Take means the cap counts printable characters only.
        var filtered = new string(value.Where(c => !char.IsControl(c)).Take(max).ToArray());
        return filtered.Length == 0 ? null : filtered;
    }

    /// <summary>
    /// Sets the status and headers before writing the JSON, since HttpListener sends the headers
    /// once the body starts.
    /// </summary>
    private static async Task SendAsync(HttpListenerContext ctx, object body, int status = 200)
    {
        ctx.Response.StatusCode = status;
        // Nothing here is cacheable, and a shared browser cache must not keep someone's recovery codes.
        ctx.Response.Headers["Cache-Control"] = "no-store";
        await HttpHelpers.SendJsonAsync(ctx.Response, body);
    }

    private static Task OkAsync(HttpListenerContext ctx, object? data, string? message = null) =>
        SendAsync(ctx, ApiResponse<object>.Ok(data, message));

    private static Task FailAsync(HttpListenerContext ctx, int status, string message) =>
        SendAsync(ctx, ApiResponse.Error(message), status);

    /// <summary>
    /// On a mismatch answers 405 with an Allow header naming the one accepted method; the
    /// comparison ignores case.
    /// </summary>
    private static async Task<bool> RequireMethodAsync(HttpListenerContext ctx, string method)
    {
        if (string.Equals(ctx.Request.HttpMethod, method, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        ctx.Response.Headers["Allow"] = method;
        await FailAsync(ctx, 405, "Method not allowed");
        return false;
    }

    /// <summary>
    /// These endpoints are about a real account. With authentication off the caller may be anonymous;
    /// a "me" page would then be about nobody, so refuse with a message the browser app can show.
    /// </summary>
    private static async Task<User?> RequireAccountAsync(HttpListenerContext ctx, User? user)
    {
        // The name check ignores case, so "Anonymous" is refused with 401 too.
        if (user is null || string.Equals(user.Username, "anonymous", StringComparison.OrdinalIgnoreCase))
        {
            await FailAsync(ctx, 401, "Sign in with a user account to use this");
            return null;
        }

        return user;
    }

    /// <summary>
    /// Needs a non-null user holding the Admin permission; anything else, including a null caller,
    /// gets 403.
    /// </summary>
    private static async Task<bool> RequireAdminAsync(HttpListenerContext ctx, User? user)
    {
        if (user is not null && user.HasPermission(FilePermission.Admin))
        {
            return true;
        }

        await FailAsync(ctx, 403, "Admin permission required");
        return false;
    }

    /// <summary>
    /// Returns an empty dictionary when there is no body, so callers treat absent fields as null
    /// rather than as an error. Returns null only after a 400 has already been sent, and every
    /// caller stops on null. Keys are copied into a case-insensitive dictionary, so "Password" and
    /// "password" both reach GetString; if both appear, the later one wins. A body of JSON null
    /// yields the empty dictionary, and JSON that is not an object raises JsonException and gets
    /// 400.
    /// </summary>
    private static async Task<Dictionary<string, JsonElement>?> ReadBodyAsync(HttpListenerContext ctx)
    {
        var result = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
        if (!ctx.Request.HasEntityBody)
        {
            return result;
        }

        try
        {
            // The stream is limited to MaxBodyBytes and disposed when the try block ends.
            using var body = HttpHelpers.OpenBoundedBody(ctx.Request, MaxBodyBytes);
            var parsed = await JsonSerializer.DeserializeAsync<Dictionary<string, JsonElement>>(body);
            if (parsed is not null)
            {
                foreach (var pair in parsed)
                {
                    result[pair.Key] = pair.Value;
                }
            }
        }
        catch (JsonException)
        {
            await FailAsync(ctx, 400, "Invalid request body");
            return null;
        }

        return result;
    }

    /// <summary>
    /// Only a JSON string counts: {"code":123456} yields null, so a numeric code is treated as
    /// missing.
    /// </summary>
    private static string? GetString(Dictionary<string, JsonElement> body, string name) =>
        body.TryGetValue(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>
    /// Only the JSON literal true counts; the string "true", the number 1 and an absent key all
    /// give false.
    /// </summary>
    private static bool GetBool(Dictionary<string, JsonElement> body, string name) =>
        body.TryGetValue(name, out var value) && value.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Sensitive changes need more than a session token: the password again, and — where the account
    /// has one — a current second factor. Returns false after sending the failure, and also if the
    /// account is locked by repeated mistakes.
    /// </summary>
    private async Task<bool> StepUpAsync(HttpListenerContext ctx, User user,
        Dictionary<string, JsonElement> body, bool requireSecondFactor, bool allowRecoveryCode)
    {
        // Two throttle keys are used, one for the account and one for the client address, so
        // failures are limited per account and per source.
        var ip = ClientIp.Get(ctx.Request);
        var userKey = LoginThrottle.UserKey(user.Username);
        var ipKey = LoginThrottle.IpKey(ip);

        // Checked before any verification, so a blocked key gets 429 with Retry-After without the
        // password being tested at all.
        if (LoginThrottle.Shared.IsBlocked(new[] { userKey, ipKey }, out var retrySeconds))
        {
            ctx.Response.Headers["Retry-After"] = retrySeconds.ToString(CultureInfo.InvariantCulture);
            await FailAsync(ctx, 429, $"Too many failed attempts. Please try again in {retrySeconds} seconds.");
            return false;
        }

        // The password, code and recovery-code fields are passed exactly as found; a missing field
        // is null, and UserManager decides what that means for the flags given.
        var result = _users.VerifyStepUp(
            user.Username,
            GetString(body, "password"),
            GetString(body, "code"),
            GetString(body, "recoveryCode"),
            requireSecondFactor,
            allowRecoveryCode,
            out var lockRemaining,
            out _);

        switch (result)
        {
            case StepUpResult.Ok:
                // Success clears the account's throttle key only; the address key keeps its
                // earlier failures.
                LoginThrottle.Shared.RecordSuccess(userKey);
                return true;
            case StepUpResult.WrongPassword:
                // A wrong password counts against the account key (blocked after 5) and the
                // address key (blocked after 20).
                LoginThrottle.Shared.RecordFailure(userKey, UserFreeAttempts);
                LoginThrottle.Shared.RecordFailure(ipKey, IpFreeAttempts);
                // A step-up is still a login attempt against the account, so the lockout the account has
                // earned by failing this way applies here too.
                _users.ReportFailedLogin(user.Username, ip, "web", "step_up");
                await FailAsync(ctx, 400, "Current password is incorrect");
                return false;
            case StepUpResult.WrongCode:
                // A wrong code counts only against the address key. UserManager is still told of a
                // failed login, with the reason totp.
                LoginThrottle.Shared.RecordFailure(ipKey, IpFreeAttempts);
                _users.ReportFailedLogin(user.Username, ip, "web", "totp");
                await FailAsync(ctx, 400, "Invalid verification code");
                return false;
            case StepUpResult.Locked:
                // Math.Max keeps Retry-After at one second or more, so a lock with 0 seconds left
                // still tells the client to wait.
                ctx.Response.Headers["Retry-After"] = Math.Max(1, lockRemaining).ToString(CultureInfo.InvariantCulture);
                await FailAsync(ctx, 429, $"Too many failed attempts. Please try again in {Math.Max(1, lockRemaining)} seconds.");
                return false;
            default:
                // Any result not listed above gets 401.
                await FailAsync(ctx, 401, "Not authenticated");
                return false;
        }
    }

    /// <summary>GET /api/security/status — the signed-in account's own security state.</summary>
    public async Task HandleStatusAsync(HttpListenerContext ctx, User? currentUser)
    {
        // Read only. The reply mixes per-account fields from the User object with counts and
        // policy taken from UserManager.
        if (!await RequireMethodAsync(ctx, "GET"))
        {
            return;
        }

        var user = await RequireAccountAsync(ctx, currentUser);
        if (user is null)
        {
            return;
        }

        // mustSetUp2fa is true only when the server requires 2FA, the account lacks it, and the
        // current session token is not one UserManager reports as strong; if any of these fails,
        // it is false.
        await OkAsync(ctx, new
        {
            username = user.Username,
            isAdmin = user.HasPermission(FilePermission.Admin),
            totpEnabled = user.TwoFactorEnabled,
            recoveryCodesRemaining = _users.GetRecoveryCodesRemaining(user.Username),
            appPasswordCount = _users.GetAppPasswordCount(user.Username),
            require2fa = _users.RequireTwoFactor,
            // True when 2FA is required but this account does not have it yet: the browser app uses
            // this to send the account to its setup screen instead of letting it work un-protected.
            mustSetUp2fa = _users.RequireTwoFactor && !user.TwoFactorEnabled &&
                !_users.IsStrongSession(HttpHelpers.GetSessionToken(ctx.Request)),
            mustChangePassword = user.MustChangePassword
        });
    }

    /// <summary>POST /api/security/totp/setup — begin enrolment; nothing is secret-gated yet.</summary>
    public async Task HandleTwoFactorSetupAsync(HttpListenerContext ctx, User? currentUser)
    {
        if (!await RequireMethodAsync(ctx, "POST"))
        {
            return;
        }

        var user = await RequireAccountAsync(ctx, currentUser);
        if (user is null)
        {
            return;
        }

        // Fails when UserManager refuses or hands back no setup. Its error text is shown when
        // present, with a generic fallback.
        if (!_users.TryBeginTotpSetup(user.Username, _config.Title, out var setup, out var error) || setup is null)
        {
            await FailAsync(ctx, 400, error ?? "Could not start the setup");
            return;
        }

        // Algorithm, digits and period are fixed values sent for the browser to display. The
        // issuer falls back to "File Server" when the title is blank, while TryBeginTotpSetup
        // receives the title as configured. expiresInSeconds is clamped at 0 and truncated, so
        // 299.7 seconds left becomes 299.
        await OkAsync(ctx, new
        {
            secret = setup.Secret,
            otpAuthUri = setup.OtpAuthUri,
            issuer = string.IsNullOrWhiteSpace(_config.Title) ? "File Server" : _config.Title,
            account = user.Username,
            algorithm = "SHA1",
            digits = 6,
            period = 30,
            expiresInSeconds = (int)Math.Max(0, (setup.ExpiresAtUtc - DateTime.UtcNow).TotalSeconds)
        });
    }

    /// <summary>POST /api/security/totp/enable — confirm a code from the new secret; returns the recovery codes once.</summary>
    public async Task HandleTwoFactorEnableAsync(HttpListenerContext ctx, User? currentUser)
    {
        if (!await RequireMethodAsync(ctx, "POST"))
        {
            return;
        }

        var user = await RequireAccountAsync(ctx, currentUser);
        if (user is null)
        {
            return;
        }

        var body = await ReadBodyAsync(ctx);
        if (body is null)
        {
            return;
        }

        // A blank or non-string code is refused here, without calling TryEnableTotp.
        var code = GetString(body, "code");
        if (string.IsNullOrWhiteSpace(code))
        {
            await FailAsync(ctx, 400, "Enter the 6-digit code from your authenticator app");
            return;
        }

        // On success the recovery codes appear in this reply only; nothing here stores or logs
        // them.
        if (!_users.TryEnableTotp(user.Username, code, out var codes, out var error) || codes is null)
        {
            await FailAsync(ctx, 400, error ?? "Could not enable two-factor authentication");
            return;
        }

        Log($"[Auth] two-factor enabled user={UserManager.SafeName(user.Username)} ip={ClientIp.Get(ctx.Request)}");
        // recoveryCodesRemaining equals the number of codes just issued.
        await OkAsync(ctx, new { recoveryCodes = codes, recoveryCodesRemaining = codes.Count },
            "Two-factor authentication is on. Save your recovery codes now; they are not shown again.");
    }

    /// <summary>POST /api/security/totp/disable — needs the password and a current code or a recovery code.</summary>
    public async Task HandleTwoFactorDisableAsync(HttpListenerContext ctx, User? currentUser)
    {
        if (!await RequireMethodAsync(ctx, "POST"))
        {
            return;
        }

        var user = await RequireAccountAsync(ctx, currentUser);
        if (user is null)
        {
            return;
        }

        // The body is read before the account checks, so a malformed body gets 400 ahead of any
        // other refusal.
        var body = await ReadBodyAsync(ctx);
        if (body is null)
        {
            return;
        }

        // These refusals come before StepUpAsync, so asking to turn off 2FA that is already off,
        // or that policy requires, uses up no throttle attempt.
        if (!user.TwoFactorEnabled)
        {
            await FailAsync(ctx, 400, "Two-factor authentication is not enabled");
            return;
        }

        if (_users.RequireTwoFactor)
        {
            await FailAsync(ctx, 400, "Two-factor authentication is required on this server and cannot be turned off.");
            return;
        }

        // Needs the password plus either a current code or a recovery code.
        if (!await StepUpAsync(ctx, user, body, requireSecondFactor: true, allowRecoveryCode: true))
        {
            return;
        }

        // Reached only after step-up has passed.
        _users.DisableTotp(user.Username);
        Log($"[Auth] two-factor disabled user={UserManager.SafeName(user.Username)} ip={ClientIp.Get(ctx.Request)}");
        await OkAsync(ctx, new { totpEnabled = false }, "Two-factor authentication is off");
    }

    /// <summary>POST /api/security/totp/recovery-codes — new codes, minted while two-factor is already on.</summary>
    public async Task HandleRecoveryCodesAsync(HttpListenerContext ctx, User? currentUser)
    {
        if (!await RequireMethodAsync(ctx, "POST"))
        {
            return;
        }

        var user = await RequireAccountAsync(ctx, currentUser);
        if (user is null)
        {
            return;
        }

        var body = await ReadBodyAsync(ctx);
        if (body is null)
        {
            return;
        }

        if (!user.TwoFactorEnabled)
        {
            await FailAsync(ctx, 400, "Two-factor authentication is not enabled");
            return;
        }

        // Unlike disabling, a recovery code is not accepted here, so a new set can only be made
        // with the password and a current authenticator code.
        if (!await StepUpAsync(ctx, user, body, requireSecondFactor: true, allowRecoveryCode: false))
        {
            return;
        }

        var codes = _users.RegenerateRecoveryCodes(user.Username);
        // A null result from RegenerateRecoveryCodes gets the same answer as the earlier check.
        if (codes is null)
        {
            await FailAsync(ctx, 400, "Two-factor authentication is not enabled");
            return;
        }

        Log($"[Auth] recovery codes regenerated user={UserManager.SafeName(user.Username)} ip={ClientIp.Get(ctx.Request)}");
        await OkAsync(ctx, new { recoveryCodes = codes, recoveryCodesRemaining = codes.Count },
            "New recovery codes created. The old ones no longer work.");
    }

    /// <summary>GET /api/security/app-passwords</summary>
    public async Task HandleAppPasswordsListAsync(HttpListenerContext ctx, User? currentUser)
    {
        if (!await RequireMethodAsync(ctx, "GET"))
        {
            return;
        }

        var user = await RequireAccountAsync(ctx, currentUser);
        if (user is null)
        {
            return;
        }

        // Only metadata is listed; neither a hash nor a plaintext leaves the server.
        var items = _users.GetAppPasswords(user.Username).Select(a => new
        {
            id = a.Id,
            name = a.Name,
            createdAt = a.CreatedAt,
            lastUsedAt = a.LastUsedAt,
            lastUsedAddress = a.LastUsedAddress
        }).ToList();

        // limit gives the browser the per-account cap, so it can show when no more app passwords
        // can be made.
        await OkAsync(ctx, new { appPasswords = items, limit = UserManager.MaxAppPasswordsPerUser, totpEnabled = user.TwoFactorEnabled });
    }

    /// <summary>POST /api/security/app-passwords — the plaintext comes back once; only its hash is kept.</summary>
    public async Task HandleAppPasswordCreateAsync(HttpListenerContext ctx, User? currentUser)
    {
        if (!await RequireMethodAsync(ctx, "POST"))
        {
            return;
        }

        var user = await RequireAccountAsync(ctx, currentUser);
        if (user is null)
        {
            return;
        }

        var body = await ReadBodyAsync(ctx);
        if (body is null)
        {
            return;
        }

        // Password only; no second factor is demanded to create an app password.
        if (!await StepUpAsync(ctx, user, body, requireSecondFactor: false, allowRecoveryCode: false))
        {
            return;
        }

        // The body's password is passed again here, as an empty string when missing, after step-up
        // has already checked it. A false result, a null plaintext or a null record all get the
        // same 400.
        if (!_users.TryCreateAppPassword(user.Username, GetString(body, "name"), GetString(body, "password") ?? string.Empty,
            out var plaintext, out var created, out var error) || plaintext is null || created is null)
        {
            await FailAsync(ctx, 400, error ?? "Could not create the app password");
            return;
        }

        Log($"[Auth] app password created user={UserManager.SafeName(user.Username)} ip={ClientIp.Get(ctx.Request)}");
        await OkAsync(ctx, new
        {
            id = created.Id,
            name = created.Name,
            createdAt = created.CreatedAt,
            appPassword = plaintext
        }, "Copy this password now. It is not shown again.");
    }

    /// <summary>POST /api/security/app-passwords/revoke</summary>
    public async Task HandleAppPasswordRevokeAsync(HttpListenerContext ctx, User? currentUser)
    {
        if (!await RequireMethodAsync(ctx, "POST"))
        {
            return;
        }

        var user = await RequireAccountAsync(ctx, currentUser);
        if (user is null)
        {
            return;
        }

        var body = await ReadBodyAsync(ctx);
        if (body is null)
        {
            return;
        }

        var id = GetString(body, "id");
        // A blank id and an id that fails to revoke both get 404, so the reply does not say which
        // case happened.
        if (string.IsNullOrWhiteSpace(id) || !_users.RevokeAppPassword(user.Username, id, null))
        {
            await FailAsync(ctx, 404, "App password not found");
            return;
        }

        Log($"[Auth] app password revoked user={UserManager.SafeName(user.Username)} ip={ClientIp.Get(ctx.Request)}");
        await OkAsync(ctx, new { revoked = true }, "App password revoked");
    }

    /// <summary>GET /api/security/sessions[?username=] — your own sessions, or any account's for an admin.</summary>
    public async Task HandleSessionsListAsync(HttpListenerContext ctx, User? currentUser)
    {
        if (!await RequireMethodAsync(ctx, "GET"))
        {
            return;
        }

        var user = await RequireAccountAsync(ctx, currentUser);
        if (user is null)
        {
            return;
        }

        // Returns null only after sending 403 or 404.
        var username = await ResolveTargetAsync(ctx, user, ctx.Request.QueryString["username"]);
        if (username is null)
        {
            return;
        }

        // The caller's handle, derived from its token, marks which listed session is the one
        // making this request.
        var current = HttpHelpers.GetSessionToken(ctx.Request);
        var currentHandle = string.IsNullOrEmpty(current) ? null : UserManager.GetSessionHandle(current);

        // An app-password session shows the password's name, so "which device is this?" is answerable.
        var appPasswordNames = _users.GetAppPasswords(username)
            .ToDictionary(a => a.Id, a => a.Name, StringComparer.OrdinalIgnoreCase);

        var isSelf = string.Equals(username, user.Username, StringComparison.OrdinalIgnoreCase);
        // current is true only when listing one's own sessions, since an admin's token cannot
        // appear in another account's list.
        var sessions = _users.GetSessions(username).Select(s =>
        {
            // Older rows have no handle; derive one so every entry can be revoked the same way.
            var id = s.Id ?? UserManager.GetSessionHandle(s.Token);
            string? appName = null;
            // When the app password has since been revoked, TryGetValue leaves appName null.
            if (s.AppPasswordId is not null)
            {
                appPasswordNames.TryGetValue(s.AppPasswordId, out appName);
            }
            // lastUsedAt falls back to createdAt for a session not used since it was made.
            return new
            {
                id = id,
                current = isSelf && currentHandle is not null && string.Equals(id, currentHandle, StringComparison.Ordinal),
                deviceOs = s.DeviceOS,
                deviceType = s.DeviceType,
                appVersion = s.AppVersion,
                clientAddress = s.ClientAddress,
                createdAt = s.CreatedAt,
                lastUsedAt = s.LastUsedAt ?? s.CreatedAt,
                expiresAt = s.ExpiresAt,
                authMethod = s.AuthMethod,
                appPassword = appName
            };
        }).ToList();

        await OkAsync(ctx, new { username, sessions });
    }

    /// <summary>
    /// POST /api/security/sessions/revoke — one session by id, or every session of the account other
    /// than the one acting.
    /// </summary>
    public async Task HandleSessionsRevokeAsync(HttpListenerContext ctx, User? currentUser)
    {
        if (!await RequireMethodAsync(ctx, "POST"))
        {
            return;
        }

        var user = await RequireAccountAsync(ctx, currentUser);
        if (user is null)
        {
            return;
        }

        var body = await ReadBodyAsync(ctx);
        if (body is null)
        {
            return;
        }

        var username = await ResolveTargetAsync(ctx, user, GetString(body, "username"));
        if (username is null)
        {
            return;
        }

        // self ignores case, matching the comparison in ResolveTargetAsync.
        var self = string.Equals(username, user.Username, StringComparison.OrdinalIgnoreCase);
        var callerToken = HttpHelpers.GetSessionToken(ctx.Request);
        var callerHandle = string.IsNullOrEmpty(callerToken) ? null : UserManager.GetSessionHandle(callerToken);

        var endedCurrent = false;
        int count;

        // An id takes precedence; the others and all flags are read only when no id is given.
        var sessionId = GetString(body, "id");
        if (!string.IsNullOrEmpty(sessionId))
        {
            // The third argument passes the acting user. A false result gets 404.
            if (!_users.RevokeSessionById(username, sessionId, user.Username))
            {
                await FailAsync(ctx, 404, "Session not found");
                return;
            }

            count = 1;
            // The caller ended its own session only when acting on its own account and the id
            // matches its handle, compared ignoring case.
            endedCurrent = self && callerHandle is not null &&
                string.Equals(sessionId, callerHandle, StringComparison.OrdinalIgnoreCase);
        }
        else if (GetBool(body, "others") || GetBool(body, "all"))
        {
            // "Others" keeps the caller, so the session making the request is never the one ended by
            // mistake. For someone else's account there is nothing to keep.
            var keepCurrent = self && GetBool(body, "others");
            // Worked cases: on one's own account, others keeps the caller's token, so endedCurrent
            // stays false; all passes null and ends the caller too when anything was revoked. An
            // admin acting on another account ends every session with either flag and never ends
            // its own. If both flags are set on one's own account, others wins.
            count = _users.RevokeAllSessions(username, keepCurrent ? callerToken : null, user.Username,
                self ? "signed out other devices" : "revoked by an administrator");
            endedCurrent = self && !keepCurrent && count > 0;
        }
        else
        {
            await FailAsync(ctx, 400, "Say which session to end: id, others or all");
            return;
        }

        // Only set on one's own account, so an admin revoking someone else's sessions keeps its
        // cookie.
        if (endedCurrent)
        {
            // The browser that asked is one of the sessions that just ended; clear its cookie so it
            // does not immediately bounce off "Session expired" with a stale token.
            HttpHelpers.ClearSessionCookie(ctx);
        }

        // Logged with the count and both names, for the id case and the bulk case alike.
        Log($"[Auth] sessions revoked target={UserManager.SafeName(username)} count={count} by={UserManager.SafeName(user.Username)} ip={ClientIp.Get(ctx.Request)}");
        await OkAsync(ctx, new { revoked = count, endedCurrent = endedCurrent });
    }

    /// <summary>Resolve whose sessions are asked about: your own by default, anyone's for an admin.</summary>
    private async Task<string?> ResolveTargetAsync(HttpListenerContext ctx, User user, string? requested)
    {
        // A blank name, or one's own in any case, needs no permission and returns the stored
        // spelling of one's own name.
        if (string.IsNullOrWhiteSpace(requested) ||
            string.Equals(requested, user.Username, StringComparison.OrdinalIgnoreCase))
        {
            return user.Username;
        }

        if (!user.HasPermission(FilePermission.Admin))
        {
            await FailAsync(ctx, 403, "Admin permission required");
            return null;
        }

        // Returns the stored username, so later calls use its exact spelling rather than the
        // casing requested.
        var target = _users.GetUser(requested);
        if (target is null)
        {
            await FailAsync(ctx, 404, "User not found");
            return null;
        }

        return target.Username;
    }

    /// <summary>GET /api/security/overview — the per-user security table for administrators.</summary>
    public async Task HandleOverviewAsync(HttpListenerContext ctx, User? currentUser)
    {
        if (!await RequireMethodAsync(ctx, "GET"))
        {
            return;
        }

        if (!await RequireAdminAsync(ctx, currentUser))
        {
            return;
        }

        // One timestamp for the whole reply, so every age check and the returned now agree.
        var now = DateTime.UtcNow;
        var users = _users.GetSecuritySummaries();

        // Warnings are derived, not stored: they are the conditions an administrator should act on,
        // phrased so a non-technical owner can read them. Nothing is written to file.
        var warnings = new List<object>();
        // Each warning lists at most 50 names; a null list becomes an empty one, so the browser
        // always gets an array.
        void Warn(string id, string severity, string title, string detail, IEnumerable<string>? users = null) =>
            warnings.Add(new { id, severity, title, detail, users = (users != null ? users.Take(50).ToList() : null) ?? new List<string>() });

        // Authentication off and anonymous access give at most one critical warning between them;
        // anonymous access is only checked while authentication is on.
        if (!_config.EnableAuth)
        {
            Warn("auth-off", "critical", "Authentication is turned off",
                "Every visitor is treated as an administrator. Turn authentication on before exposing this server.");
        }
        else if (_config.AllowAnonymous)
        {
            Warn("anonymous", "critical", "Anonymous access is allowed",
                "Visitors without a session are treated as administrators. Turn off anonymous access to require a sign-in.");
        }

        // Only active accounts with the Admin flag and no two-factor; disabled administrators are
        // left out.
        var adminsWithout2fa = users
            .Where(s => s.IsActive && s.Permissions.HasFlag(FilePermission.Admin) && !s.TwoFactorEnabled)
            .Select(s => s.Username)
            .ToList();
        // With Require2FA on and authentication off, the info note is given instead of the admin
        // warning. With both on, no warning about administrators is given.
        if (_config.Require2FA && !_config.EnableAuth)
        {
            Warn("require2fa-inactive", "info", "Require 2FA has no effect",
                "Two-factor authentication can only be required while authentication is turned on.");
        }
        else if (!_config.Require2FA && adminsWithout2fa.Count > 0)
        {
            Warn("admin-no-2fa", "warning", "Administrators without two-factor authentication",
                "These administrator accounts can sign in with a password alone. Ask them to enable two-factor authentication, or turn on Require2FA.",
                adminsWithout2fa);
        }

        // Includes disabled accounts, unlike the never-signed-in list.
        var mustChange = users.Where(s => s.MustChangePassword).Select(s => s.Username).ToList();
        if (mustChange.Count > 0)
        {
            Warn("must-change-password", "warning", "Accounts still on their initial password",
                "These accounts have not yet changed the password they were given.", mustChange);
        }

        // Only active accounts with no recorded login are listed.
        var neverSignedIn = users.Where(s => s.IsActive && s.LastLoginAt is null).Select(s => s.Username).ToList();
        if (neverSignedIn.Count > 0)
        {
            Warn("never-signed-in", "info", "Accounts that never signed in",
                "Unused accounts are a risk if their initial password is guessable. Remove them or ask the owner to sign in.",
                neverSignedIn);
        }

        // A session that has stayed signed in for months is usually a forgotten phone or tablet.
        var withOldSessions = users.Where(s => s.OldestSessionCreatedAt is { } created && now - created > OldSessionAge)
            .Select(s => s.Username)
            .ToList();
        // Example: an oldest session created 91 days before now is listed, but one exactly 90 days
        // old is not, because the check is strictly greater. Accounts with no session have no
        // OldestSessionCreatedAt and are skipped.
        if (withOldSessions.Count > 0)
        {
            Warn("old-sessions", "warning", "Sessions older than 90 days",
                "These accounts have devices that have stayed signed in for more than 90 days. End the sessions you do not recognise.",
                withOldSessions);
        }

        // Asks UserManager for each account's remaining lock time during this request, instead of
        // taking it from the summaries.
        var locked = users
            .Select(s => (s.Username, seconds: _users.GetLockSeconds(s.Username)))
            .Where(x => x.seconds > 0)
            .ToList();
        if (locked.Count > 0)
        {
            Warn("locked", "warning", "Accounts currently locked",
                "Repeated wrong passwords or codes locked these accounts for a while. If it is not their owner, someone is guessing.",
                locked.Select(x => x.Username));
        }

        // Case-insensitive, so each summary row finds its seconds whatever the casing; accounts
        // that are not locked fall back to 0.
        var lockedSeconds = locked.ToDictionary(x => x.Username, x => x.seconds, StringComparer.OrdinalIgnoreCase);

        // One row per summary, in the order GetSecuritySummaries returned them.
        var summaries = users.Select(s => new
        {
            username = s.Username,
            permissions = s.Permissions.ToString(),
            isAdmin = s.Permissions.HasFlag(FilePermission.Admin),
            active = s.IsActive,
            totpEnabled = s.TwoFactorEnabled,
            recoveryCodesRemaining = s.RecoveryCodesRemaining,
            appPasswordCount = s.AppPasswordCount,
            mustChangePassword = s.MustChangePassword,
            createdAt = s.CreatedAt,
            lastLoginAt = s.LastLoginAt,
            sessionCount = s.SessionCount,
            lockedSeconds = lockedSeconds.TryGetValue(s.Username, out var l) ? l : 0
        }).ToList();

        // The newest activity, newest first. Memory only: restarting the server empties it.
        List<IdentityEvent> recent;
        // The lock is held only for the copy; the reverse happens on the copy, so publishers wait
        // no longer than the copy takes.
        lock (_ringLock)
        {
            recent = _ring.ToList();
        }
        // The queue holds the oldest event first; reversing puts the newest first.
        recent.Reverse();

        // missing2fa lists every account without two-factor, active or not, unlike the admin
        // warning above.
        await OkAsync(ctx, new
        {
            now,
            config = new { enableAuth = _config.EnableAuth, allowAnonymous = _config.AllowAnonymous, require2fa = _config.Require2FA },
            warnings,
            users = summaries,
            missing2fa = users.Where(s => !s.TwoFactorEnabled).Select(s => s.Username).ToList(),
            events = recent.Select(e => new
            {
                type = e.Type,
                actor = e.Actor,
                subject = e.Subject,
                detail = e.Detail,
                atUtc = e.AtUtc,
                ip = e.Ip,
                source = e.Source,
                method = e.Method,
                deviceOs = e.DeviceOs,
                deviceType = e.DeviceType,
                app = e.App,
                count = e.Count
            }).ToList()
        });
    }

    /// <summary>
    /// POST /api/security/user-action — what an administrator can do to one account: turn it off or on,
    /// end its sessions, reset its two-factor setup (it needs two-factor on to lose it), revoke its app
    /// passwords, or clear a lockout. Never changes the account's password.
    /// </summary>
    public async Task HandleUserActionAsync(HttpListenerContext ctx, User? currentUser)
    {
        if (!await RequireMethodAsync(ctx, "POST"))
        {
            return;
        }

        if (!await RequireAdminAsync(ctx, currentUser))
        {
            return;
        }

        // RequireAdminAsync returns true only for a non-null user, so currentUser is not null
        // here.
        var admin = currentUser!;

        var body = await ReadBodyAsync(ctx);
        if (body is null)
        {
            return;
        }

        var username = GetString(body, "username");
        // Trimmed and lowered, so " Disable " selects disable; the normalized text is what gets
        // logged and returned.
        var action = (GetString(body, "action") ?? string.Empty).Trim().ToLowerInvariant();

        // A missing name and an unknown name both get 404.
        var user = string.IsNullOrWhiteSpace(username) ? null : _users.GetUser(username);
        if (user is null)
        {
            await FailAsync(ctx, 404, "User not found");
            return;
        }

        // Compares with exact case, unlike the case-insensitive self checks in the session
        // handlers.
        var self = string.Equals(user.Username, admin.Username, StringComparison.Ordinal);

        string message;
        switch (action)
        {
            case "disable":
                if (self)
                {
                    await FailAsync(ctx, 400, "You cannot disable your own account");
                    return;
                }

                // Refuses only when the target is an active admin and no other active admin
                // exists, so the server keeps at least one working administrator. Disabling an
                // admin that is already inactive is allowed.
                if (user.IsActive && user.Permissions.HasFlag(FilePermission.Admin) &&
                    !_users.HasOtherActiveAdmin(user.Username))
                {
                    await FailAsync(ctx, 400, "This is the last active administrator");
                    return;
                }

                _users.SetUserActive(user.Username, false, admin.Username);
                message = "Account disabled and signed out everywhere";
                break;

            case "enable":
                // No checks: any account can be enabled, including the caller's own.
                _users.SetUserActive(user.Username, true, admin.Username);
                message = "Account enabled";
                break;

            case "revoke-sessions":
            {
                // When an admin clears their own sessions, the session making this request is
                // kept.
                var keep = self ? HttpHelpers.GetSessionToken(ctx.Request) : null;
                var count = _users.RevokeAllSessions(user.Username, keep, admin.Username, "revoked by an administrator");
                // Example: a count of 1 gives "1 session ended", and a count of 0 gives "0
                // sessions ended".
                message = count == 1 ? "1 session ended" : $"{count} sessions ended";
                break;
            }

            case "reset-2fa":
                // One's own 2FA goes through HandleTwoFactorDisableAsync, which demands step-up;
                // this path asks for none.
                if (self)
                {
                    await FailAsync(ctx, 400, "Use \"Turn off\" on your own Security page; it asks for your password and a code");
                    return;
                }

                // False when the account has no two-factor to reset.
                if (!_users.AdminResetTwoFactor(user.Username, admin.Username))
                {
                    await FailAsync(ctx, 400, "Two-factor authentication is not enabled for this account");
                    return;
                }

                message = "Two-factor authentication reset and the account signed out everywhere";
                break;

            case "revoke-app-passwords":
            {
                var count = _users.RevokeAllAppPasswords(user.Username, admin.Username);
                message = count == 1 ? "1 app password revoked" : $"{count} app passwords revoked";
                break;
            }

            case "unlock":
                // Calls UserManager.ClearLock only; this handler does not clear the LoginThrottle
                // keys that StepUpAsync uses.
                _users.ClearLock(user.Username);
                message = "Lock cleared";
                break;

            // Any other action, including an empty one, gets 400 before anything is logged.
            default:
                await FailAsync(ctx, 400, "Unknown action");
                return;
        }

        // Reached only when a case completed; every refusal above returns before logging.
        Log($"[Auth] admin action={action} target={UserManager.SafeName(user.Username)} by={UserManager.SafeName(admin.Username)} ip={ClientIp.Get(ctx.Request)}");
        await OkAsync(ctx, new { username = user.Username, action }, message);
    }

    /// <summary>Accounts whose oldest session is past this age are worth an administrator's attention.</summary>
    private static readonly TimeSpan OldSessionAge = TimeSpan.FromDays(90);
}
