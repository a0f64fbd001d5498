/*
 * Implements the identity endpoints: prelogin KDF lookup, the token endpoint with password and
 * refresh_token grants, and two registration routes. A password login passes the shared
 * LoginThrottle, verifies the master hash, and applies the TOTP or recovery-code step if enabled.
 * It then starts a refresh-token family and writes access and refresh tokens together with the
 * account's key material. A refresh call validates the presented token, checks the account stamp,
 * and either rotates it within its family or consumes a legacy token and starts a new family. Both
 * registration routes feed RegisterCoreAsync, which shares one per-IP throttle budget and answers
 * every refusal with the same message.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Web;
using FileServerLib.Bitwarden.Models;
using FileServerLib.Bitwarden.Services;
using FileServerLib.Services;
using FileServerLib.Http;
using System.Net;

namespace FileServerLib.Bitwarden.Handlers;

internal sealed class BwIdentityHandlers
{
    // Failure-based throttle: 5 free password attempts per user, 20 per client IP, 30 registration attempts per
    // client IP.
    private const int UserFreeAttempts = 5;
    private const int IpFreeAttempts = 20;
    private const int RegistrationFreeAttempts = 30;

    // Deliberately one generic message for every registration refusal (disabled, existing account, competing duplicate,
    // etc): a distinct refusal would let anyone probe which addresses already own a vault.
    private const string GenericRegistrationError = "Registration not allowed or user already exists.";

    private readonly BitwardenAccountService _accounts;
    private readonly BitwardenTokenService _tokens;
    private readonly BwRefreshTokenStore _refresh;
    /// <summary>
    /// Used both as the access-token lifetime and, truncated to whole seconds, as expires_in.
    /// </summary>
    private readonly TimeSpan _accessTokenLifetime;
    /// <summary>
    /// Called on every registration, so the current setting is read each time instead of being
    /// fixed at construction.
    /// </summary>
    private readonly Func<bool> _allowOpenRegistration;
    /// <summary>
    /// Receives the trimmed e-mail from RegisterCoreAsync.
    /// </summary>
    private readonly Func<string, bool> _fileServerUserExists;
    // Decides registration for an e-mail that matches a FileServer user: callback returns false to refuse.
    // Null ⇒ any user-matching account is accepted.
    private readonly Func<HttpListenerContext, string, bool>? _registrationAuthorizer;

    /// <summary>
    /// The registration authorizer is optional. Without it, RegistrationAllowed treats any e-mail
    /// matching a FileServer user as authorized.
    /// </summary>
    public BwIdentityHandlers(BitwardenAccountService accounts, BitwardenTokenService tokens,
                              TimeSpan accessTokenLifetime, Func<bool> allowOpenRegistration,
                              Func<string, bool> fileServerUserExists, BwRefreshTokenStore refresh,
                              Func<HttpListenerContext, string, bool>? registrationAuthorizer = null)
    {
        _accounts = accounts;
        _tokens = tokens;
        _refresh = refresh;
        _accessTokenLifetime = accessTokenLifetime;
        _allowOpenRegistration = allowOpenRegistration;
        _fileServerUserExists = fileServerUserExists;
        _registrationAuthorizer = registrationAuthorizer;
    }

    public async Task HandlePreloginAsync(HttpListenerContext ctx)
    {
        var req = await BwHttp.ReadJsonBodyAsync<BwPreloginRequest>(ctx, 262144);
        // A missing body or e-mail leaves Email null, and that null is passed to GetPreloginKdf as
        // is. The returned tuple is written back field for field.
        var (kdf, iter, mem, par) = _accounts.GetPreloginKdf(req?.Email);
        await BwHttp.WriteDictAsync(ctx, new Dictionary<string, object?>
        {
            ["kdf"] = kdf, ["kdfIterations"] = iter, ["kdfMemory"] = mem, ["kdfParallelism"] = par
        });
    }

    public async Task HandleTokenAsync(HttpListenerContext ctx)
    {
        var form = await BwHttp.ReadFormAsync(ctx);
        // A missing grant_type is null and ends with unsupported_grant_type. Grant names are
        // matched case-insensitively, so "PASSWORD" works.
        var grant = form.GetValueOrDefault("grant_type");

        // OAuth2 refresh_token grant (RFC 6749 §6). Each accepted refresh token is spent once: the response carries a
        // successor, and a re-sent spent one kills the family.
        if (string.Equals(grant, "refresh_token", StringComparison.OrdinalIgnoreCase))
        {
            await HandleRefreshGrantAsync(ctx, form);
            return;
        }

        if (!string.Equals(grant, "password", StringComparison.OrdinalIgnoreCase))
        {
            await BwHttp.WriteIdentityErrorAsync(ctx, "unsupported_grant_type", "Grant type is not supported.");
            return;
        }

        await HandlePasswordGrantAsync(ctx, form);
    }

    private async Task HandlePasswordGrantAsync(HttpListenerContext ctx, Dictionary<string, string> form)
    {
        string? email = form.GetValueOrDefault("username");
        string? masterHash = form.GetValueOrDefault("password");
        // Normalized once here and then used for both the refresh family and the issued tokens.
        string deviceId = NormalizeDeviceId(form.GetValueOrDefault("deviceIdentifier"));

        var throttle = LoginThrottle.Shared;
        string userKey = LoginThrottle.UserKey(email);
        string ipKey = LoginThrottle.IpKey(ClientIp.Get(ctx.Request));
        // Both keys are checked before any hash work. If either the user or the client IP is
        // blocked, the request is refused with retryAfter and no password is examined.
        if (throttle.IsBlocked([userKey, ipKey], out var retryAfter))
        {
            await BwHttp.WriteThrottledAsync(ctx, retryAfter, identity: true);
            return;
        }

        var account = _accounts.GetByEmail(email);
        bool ok;
        if (account == null)
        {
            // An unknown e-mail still calls BurnPasswordCheckTime with the submitted hash. After
            // that it takes exactly the same path as a wrong password.
            _accounts.BurnPasswordCheckTime(masterHash);
            ok = false;
        }
        else
        {
            ok = _accounts.VerifyMasterPassword(account, masterHash);
        }
        // The null check also lets the compiler treat account as non-null below; when it is null,
        // ok is already false.
        if (!ok || account == null)
        {
            // The unknown-account and wrong-password cases share one message and both count
            // against the throttle.
            RecordFailure(throttle, userKey, ipKey);
            await BwHttp.WriteIdentityErrorAsync(ctx, "invalid_grant", "Username or password is incorrect. Try again.");
            return;
        }

        // Second factor (RFC 6238 TOTP) when enabled. The recovery code is accepted as twoFactorProvider=1 (or by
        // itself) and disables 2FA — the lockout escape hatch.
        if (account.TotpEnabled)
        {
            string? twoFactorToken = form.GetValueOrDefault("twoFactorToken");
            string? provider = form.GetValueOrDefault("twoFactorProvider");
            // A missing code is the normal first round of a two-step login. It gets the
            // second-factor response without being counted as a failure.
            if (string.IsNullOrWhiteSpace(twoFactorToken))
            {
                await WriteTwoFactorRequiredAsync(ctx);
                return;
            }

            // Only the recovery comparison uses this space-stripped copy; TryVerify below receives
            // the token as sent.
            string submitted = twoFactorToken.Replace(" ", "");
            var recovery = account.TwoFactorRecoveryCode;
            // A blank stored recovery code can never match, so accounts without one cannot take
            // the recovery path by code.
            bool recoveryCodeGiven = !string.IsNullOrWhiteSpace(recovery) && BwIds.FixedEquals(submitted, recovery, true);
            // Either signal selects recovery. Provider "0" together with the correct recovery code
            // still recovers, while provider "1" with a wrong code is a counted failure.
            bool recoveryRequested = string.Equals(provider, "1", StringComparison.Ordinal) || recoveryCodeGiven;
            if (recoveryRequested)
            {
                if (!recoveryCodeGiven)
                {
                    RecordFailure(throttle, userKey, ipKey);
                    await BwHttp.WriteIdentityErrorAsync(ctx, "invalid_grant", "Recovery code is invalid.");
                    return;
                }
                // Login continues after 2FA is disabled, so this same response carries the tokens.
                _accounts.DisableTwoFactor(account);
            }
            else if (!BwTotp.TryVerify(account.TotpSecret, twoFactorToken, out var verifiedStep)
                     || !_accounts.TryConsumeTotpStep(account, verifiedStep))
            {
                RecordFailure(throttle, userKey, ipKey);
                await WriteTwoFactorRequiredAsync(ctx, "Two-step token is invalid. Try again.");
                return;
            }
        }

        // Only the user key is passed to RecordSuccess, so the IP key keeps its recorded failures.
        throttle.RecordSuccess(userKey);
        // Each password login opens a new family. The store supplies the family id, the first
        // token id and the issue time embedded in the refresh token.
        var (familyId, refreshJti, refreshIssuedAt) = _refresh.StartFamily(account.Id, deviceId);
        await WriteTokenResponseAsync(ctx, account, deviceId, refreshJti, familyId, refreshIssuedAt);
    }

    // Every password-grant rejection (unknown account, wrong hash, bad TOTP/recovery code) counts against both the
    // account and the client IP.
    private static void RecordFailure(LoginThrottle throttle, string userKey, string ipKey)
    {
        // Each key is recorded against its own free-attempt count: 5 for the user, 20 for the IP.
        throttle.RecordFailure(userKey, UserFreeAttempts);
        throttle.RecordFailure(ipKey, IpFreeAttempts);
    }

    // 400 invalid_grant with the second-factor fields; `message` carries the reason when a code attempt was rejected.
    private static Task WriteTwoFactorRequiredAsync(HttpListenerContext ctx, string? message = null)
        => BwHttp.WriteDictAsync(ctx, new Dictionary<string, object?>
        {
            ["error"] = "invalid_grant",
            ["error_description"] = message ?? "Two factor required.",
            ["TwoFactorProviders"] = new[] { "0" },
            ["TwoFactorProviders2"] = new Dictionary<string, object?> { ["0"] = new Dictionary<string, object?>() },
            ["MasterPasswordPolicy"] = null,
            ["ErrorModel"] = new Dictionary<string, object?> { ["Message"] = message ?? "Two factor required.", ["Object"] = "error" }
        }, 400);

    // RFC 6749 §6 refresh_token grant. Only tokens carrying the refresh scope are accepted;
    // malformed/expired/wrong-stamp tokens and unknown accounts all get the same invalid_grant.
    private async Task HandleRefreshGrantAsync(HttpListenerContext ctx, Dictionary<string, string> form)
    {
        string? presented = form.GetValueOrDefault("refresh_token");
        // A null or unparseable token yields null claims and falls into the rejection below.
        var claims = _tokens.Validate(presented);
        // GetValue throws when "scope" is not a string. The catch leaves scope null, so such
        // tokens, and tokens whose scope is not "refresh" (an access token, for example), are
        // rejected.
        string? scope = null; try { scope = claims?["scope"]?.GetValue<string>(); } catch { }
        if (claims == null || scope != "refresh")
        {
            await BwHttp.WriteIdentityErrorAsync(ctx, "invalid_grant", "The refresh token is invalid.");
            return;
        }

        string? sub, jti, fam, device;
        try
        {
            // Missing claims become null. A claim of the wrong JSON type throws and ends in the
            // catch with the same invalid_grant.
            sub = claims["sub"]?.GetValue<string>(); jti = claims["jti"]?.GetValue<string>();
            fam = claims["fam"]?.GetValue<string>(); device = claims["device"]?.GetValue<string>();
        }
        catch { await BwHttp.WriteIdentityErrorAsync(ctx, "invalid_grant", "The refresh token is invalid."); return; }

        var account = _accounts.GetById(sub);
        if (account == null || !BwAuth.StampMatches(claims, account))
        {
            // The account is gone or its password changed — kill any live family.
            if (fam != null) _refresh.RevokeFamily(fam);
            await BwHttp.WriteIdentityErrorAsync(ctx, "invalid_grant", "The refresh token is invalid.");
            return;
        }

        // The device claim is normalized again, so a token without a usable device claim yields a
        // fresh random id.
        string deviceId = NormalizeDeviceId(device);
        string refreshJti, familyId; DateTimeOffset refreshIssuedAt;
        // Rotation needs both jti and fam; a token carrying only one of them takes the legacy
        // path.
        if (!string.IsNullOrEmpty(jti) && !string.IsNullOrEmpty(fam))
        {
            // Family-tracked refresh token: single-use rotation. A presented-but-spent token trips reuse detection
            // inside TryRotate and kills the whole chain.
            var result = _refresh.TryRotate(fam, jti, account.Id,
                                            out refreshJti, out refreshIssuedAt);
            // Every non-Ok rotation result gets the same generic error, so the response never
            // reveals whether reuse was detected.
            if (result != BwRefreshTokenStore.RotateResult.Ok)
            {
                await BwHttp.WriteIdentityErrorAsync(ctx, "invalid_grant", "The refresh token is invalid.");
                return;
            }
            // The family id is kept, so the new refresh token continues the same chain.
            familyId = fam;
        }
        else
        {
            // Refresh token issued before family tracking: it is consumed once and the response carries a fresh
            // family-tracked refresh token.
            long exp;
            // A missing or non-numeric exp becomes 0 before it is handed to TryConsumeLegacy.
            try { exp = claims["exp"]?.GetValue<long>() ?? 0; } catch { exp = 0; }
            if (!_refresh.TryConsumeLegacy(presented!, exp))
            {
                await BwHttp.WriteIdentityErrorAsync(ctx, "invalid_grant", "The refresh token is invalid.");
                return;
            }
            (familyId, refreshJti, refreshIssuedAt) = _refresh.StartFamily(account.Id, deviceId);
        }

        // Both grant paths end here with a new access token and the refresh token that was just
        // rotated in or started.
        await WriteTokenResponseAsync(ctx, account, deviceId, refreshJti, familyId, refreshIssuedAt);
    }

    private async Task WriteTokenResponseAsync(HttpListenerContext ctx, BwAccount account, string deviceId,
                                               string refreshJti, string familyId, DateTimeOffset refreshIssuedAt)
    {
        // The refresh token is built from the store-supplied jti, family and issue time, which
        // ties it to the rotation state.
        string accessToken = _tokens.IssueAccessToken(account, deviceId, _accessTokenLifetime);
        string refreshToken = _tokens.IssueRefreshToken(account, deviceId, refreshJti, familyId, refreshIssuedAt);

        // expires_in truncates the lifetime: 3600.9 s would be written as 3600. The unlock salt is
        // the e-mail trimmed and lower-cased, or "" when Email is null.
        var body = new Dictionary<string, object?>
        {
            ["access_token"] = accessToken,
            ["expires_in"] = (int)_accessTokenLifetime.TotalSeconds,
            ["token_type"] = "Bearer",
            ["refresh_token"] = refreshToken,
            ["scope"] = "api offline_access",
            ["Key"] = account.Key,
            ["PrivateKey"] = account.PrivateKey,
            ["Kdf"] = account.KdfType,
            ["KdfIterations"] = account.KdfIterations,
            ["KdfMemory"] = account.KdfMemory,
            ["KdfParallelism"] = account.KdfParallelism,
            ["ResetMasterPassword"] = false,
            ["ForcePasswordReset"] = false,
            ["MasterPasswordPolicy"] = null,
            ["AccountKeys"] = BuildAccountKeys(account),
            ["UserDecryptionOptions"] = new Dictionary<string, object?>
            {
                ["HasMasterPassword"] = true,
                ["MasterPasswordUnlock"] = new Dictionary<string, object?>
                {
                    ["Kdf"] = new Dictionary<string, object?>
                    {
                        ["KdfType"] = account.KdfType,
                        ["Iterations"] = account.KdfIterations,
                        ["Memory"] = account.KdfMemory,
                        ["Parallelism"] = account.KdfParallelism
                    },
                    ["MasterKeyEncryptedUserKey"] = account.Key,
                    ["Salt"] = (account.Email ?? string.Empty).Trim().ToLowerInvariant()
                },
                ["Object"] = "userDecryptionOptions"
            }
        };

        // The token response must not be stored by clients or intermediaries, so both headers
        // forbid caching.
        ctx.Response.Headers["Cache-Control"] = "no-store";
        ctx.Response.Headers["Pragma"] = "no-cache";
        await BwHttp.WriteDictAsync(ctx, body);
    }

    private static Dictionary<string, object?>? BuildAccountKeys(BwAccount account)
    {
        // Only a validated key pair is advertised.
        if (!BwObjects.IsValidAccountKeyPair(account.PublicKey, account.PrivateKey)) return null;
        return new Dictionary<string, object?>
        {
            ["publicKeyEncryptionKeyPair"] = new Dictionary<string, object?>
            {
                ["publicKey"] = account.PublicKey,
                ["wrappedPrivateKey"] = account.PrivateKey
            }
        };
    }

    public async Task HandleRegisterAsync(HttpListenerContext ctx)
    {
        var req = await BwHttp.ReadJsonBodyAsync<BwRegisterRequest>(ctx, 262144);
        // RegisterCoreAsync writes its own error or throttle response whenever it returns null, so
        // the caller only needs to stop.
        var account = await RegisterCoreAsync(ctx, req);
        if (account == null) return;

        await BwHttp.WriteDictAsync(ctx, new Dictionary<string, object?>
        {
            ["captchaBypassToken"] = "",
            ["object"] = "register"
        });
    }

    // First half of the two-step signup: answers with a verification token, the base64 of the normalized e-mail.
    // No mail is sent.
    public async Task HandleSendVerificationEmailAsync(HttpListenerContext ctx)
    {
        // This route shares the per-IP registration budget with RegisterCoreAsync, so one two-step
        // signup uses two attempts.
        if (RegistrationThrottled(ctx, out var retryAfter))
        {
            await BwHttp.WriteThrottledAsync(ctx, retryAfter, identity: false);
            return;
        }
        // Every request is counted, successful or not, because the counter is a plain attempt
        // budget.
        NoteRegistrationAttempt(ctx);

        var body = await BwHttp.ReadJsonObjectAsync(ctx, 262144);
        // Only a non-string "email" is caught here; it turns into the "Email is required" error
        // below.
        string? email; try { email = body?["email"]?.GetValue<string>(); } catch (InvalidOperationException) { email = null; }
        if (string.IsNullOrWhiteSpace(email))
        {
            await BwHttp.WriteApiErrorAsync(ctx, "Email is required.");
            return;
        }

        string token = Convert.ToBase64String(Encoding.UTF8.GetBytes(email.Trim().ToLowerInvariant()));
        // The token is written as a bare JSON string.
        ctx.Response.StatusCode = 200;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        // Serializing the string wraps the token in JSON quotes, so the body is a valid JSON
        // string literal.
        byte[] tokenBytes = Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(token));
        ctx.Response.ContentLength64 = tokenBytes.Length;
        await ctx.Response.OutputStream.WriteAsync(tokenBytes);
        // The response is closed here directly instead of going through a BwHttp writer.
        ctx.Response.Close();
    }

    // Second half: the signup payload arrives as JSON under two nested objects
    // (masterPasswordAuthentication/masterPasswordUnlock), with flat fields as fallback; the verification token is
    // ignored. Flattened into the same request shape and run through the same core.
    public async Task HandleRegisterFinishAsync(HttpListenerContext ctx)
    {
        var body = await BwHttp.ReadJsonObjectAsync(ctx, 262144);
        // A missing or non-object body is refused before it reaches RegisterCoreAsync, so it never
        // counts against the registration budget.
        if (body == null)
        {
            await BwHttp.WriteApiErrorAsync(ctx, "Invalid registration payload.");
            return;
        }

        BwRegisterRequest req;
        try
        {
            var auth = body["masterPasswordAuthentication"] as JsonObject;
            var unlock = body["masterPasswordUnlock"] as JsonObject;
            // The KDF object is searched in unlock, then in auth, then at top level. A top-level
            // "kdf" that is a number is not an object, so the Kdf field below falls back to
            // reading it as an int.
            var kdf = unlock?["kdf"] as JsonObject ?? auth?["kdf"] as JsonObject ?? body["kdf"] as JsonObject;

            // Each field prefers the nested form, then the flat names in order. For Key that means
            // masterKeyWrappedUserKey, then userSymmetricKey, then key; for the key pair,
            // userAsymmetricKeys comes before keys.
            req = new BwRegisterRequest
            {
                Email = body["email"]?.GetValue<string>(),
                Name = body["name"]?.GetValue<string>(),
                MasterPasswordHash = auth?["masterPasswordAuthenticationHash"]?.GetValue<string>() ?? body["masterPasswordHash"]?.GetValue<string>(),
                MasterPasswordHint = body["masterPasswordHint"]?.GetValue<string>(),
                Key = unlock?["masterKeyWrappedUserKey"]?.GetValue<string>() ?? body["userSymmetricKey"]?.GetValue<string>() ?? body["key"]?.GetValue<string>(),
                Kdf = kdf?["kdfType"]?.GetValue<int?>() ?? body["kdf"]?.GetValue<int?>(),
                KdfIterations = kdf?["iterations"]?.GetValue<int?>() ?? body["kdfIterations"]?.GetValue<int?>(),
                KdfMemory = kdf?["memory"]?.GetValue<int?>() ?? body["kdfMemory"]?.GetValue<int?>(),
                KdfParallelism = kdf?["parallelism"]?.GetValue<int?>() ?? body["kdfParallelism"]?.GetValue<int?>(),
                Keys = body["userAsymmetricKeys"] is JsonObject pair
                    ? new BwKeyPair { PublicKey = pair["publicKey"]?.GetValue<string>(), EncryptedPrivateKey = pair["encryptedPrivateKey"]?.GetValue<string>() }
                    : body["keys"] is JsonObject legacyPair
                        ? new BwKeyPair { PublicKey = legacyPair["publicKey"]?.GetValue<string>(), EncryptedPrivateKey = legacyPair["encryptedPrivateKey"]?.GetValue<string>() }
                        : null
            };
        }
        catch (Exception ex) when (ex is InvalidOperationException or FormatException)
        {
            // Values of the wrong JSON type raise one of the two caught exception types while the
            // request is built. They are answered without touching the throttle.
            await BwHttp.WriteApiErrorAsync(ctx, "Invalid registration payload.");
            return;
        }

        // Throttling, required fields, policy and uniqueness are all enforced in the shared core.
        var account = await RegisterCoreAsync(ctx, req);
        if (account == null) return;

        await BwHttp.WriteDictAsync(ctx, new Dictionary<string, object?>
        {
            ["captchaBypassToken"] = "",
            ["object"] = "register"
        });
    }

    // Registration gets its own attempt budget per client IP, separate from the login password counters.
    private static string RegistrationKey(HttpListenerContext ctx) => "bwreg:" + ClientIp.Get(ctx.Request);

    /// <summary>
    /// Uses the shared throttle under the "bwreg:" key, so registration never blocks password
    /// logins and logins never use up registration attempts.
    /// </summary>
    private static bool RegistrationThrottled(HttpListenerContext ctx, out int retryAfter)
        => LoginThrottle.Shared.IsBlocked(RegistrationKey(ctx), out retryAfter);

    /// <summary>
    /// Recorded as a failure on every attempt against the 30-attempt registration allowance.
    /// </summary>
    private static void NoteRegistrationAttempt(HttpListenerContext ctx)
        => LoginThrottle.Shared.RecordFailure(RegistrationKey(ctx), RegistrationFreeAttempts);

    // Open registration admits anyone; otherwise the e-mail must match a FileServer user and the authorizer, if set,
    // must let this request in.
    private bool RegistrationAllowed(HttpListenerContext ctx, string email)
    {
        // Open registration short-circuits the rest, so neither the user check nor the authorizer
        // runs.
        if (_allowOpenRegistration()) return true;
        if (!_fileServerUserExists(email)) return false;
        // With no authorizer set, a matching FileServer user is enough.
        return _registrationAuthorizer?.Invoke(ctx, email) ?? true;
    }

    private async Task<BwAccount?> RegisterCoreAsync(HttpListenerContext ctx, BwRegisterRequest? req)
    {
        // The throttle check sits in the shared core, so both registration routes draw on the same
        // budget.
        if (RegistrationThrottled(ctx, out var retryAfter))
        {
            await BwHttp.WriteThrottledAsync(ctx, retryAfter, identity: false);
            return null;
        }
        NoteRegistrationAttempt(ctx);

        // Whitespace-only values count as missing.
        if (req == null || string.IsNullOrWhiteSpace(req.Email)
            || string.IsNullOrWhiteSpace(req.MasterPasswordHash) || string.IsNullOrWhiteSpace(req.Key))
        {
            await BwHttp.WriteApiErrorAsync(ctx, "Email, master password and key are required.");
            return null;
        }

        // The trimmed e-mail is used for the policy and existence checks. Register receives req
        // unchanged, so it sees the untrimmed Email.
        string email = req.Email.Trim();
        // The very same generic refusal covers disabled registration, an existing account and a failed insert:
        // the response never reveals which addresses own a vault.
        if (!RegistrationAllowed(ctx, email) || _accounts.Exists(email)
            || _accounts.Register(req) is not { } account)
        {
            // Thanks to short-circuiting, Register runs only when the policy allows the e-mail and
            // Exists finds no account for it. A null from Register lands here too.
            await BwHttp.WriteApiErrorAsync(ctx, GenericRegistrationError);
            return null;
        }
        // The caller writes the success body; nothing has been written to the response yet on this
        // path.
        return account;
    }

    // Device identifiers arrive from the client; anything that isn't a safe identifier is replaced by a fresh one.
    private static string NormalizeDeviceId(string? raw)
        => BwIds.IsSafe(raw) ? raw! : Guid.NewGuid().ToString();
}
