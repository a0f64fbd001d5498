/*
 * Implements the identity and registration endpoints of a Bitwarden-compatible server on top of
 * the account and token services. Prelogin reports the KDF settings a client needs before it
 * hashes its master password. The token endpoint dispatches on grant_type to one of two grants.
 * The password grant checks the master password and, when enabled, a TOTP or recovery code. The
 * refresh grant checks a validated token's scope and subject. Both grants end in
 * WriteTokenResponseAsync, which issues a fresh token pair. Registration comes in a legacy
 * one-step form and a two-step form (verification e-mail, then finish). Their differing payloads
 * are mapped to one BwRegisterRequest and validated by RegisterCoreAsync.
 */
using System.Net;
using System.Text.Json.Nodes;
using FileServerLib.Bitwarden.Models;
using FileServerLib.Bitwarden.Services;

namespace FileServerLib.Bitwarden.Handlers;

internal sealed class BwIdentityHandlers
{
    private readonly BitwardenAccountService _accounts;
    private readonly BitwardenTokenService _tokens;
    /// <summary>
    /// Lifetime given to every issued access token, also reported to clients as expires_in in whole
    /// seconds.
    /// </summary>
    private readonly TimeSpan _accessTokenLifetime;
    /// <summary>
    /// Invoked on each registration request rather than read once, so its answer can differ from
    /// one request to the next.
    /// </summary>
    private readonly Func<bool> _allowOpenRegistration;
    /// <summary>
    /// Given an e-mail, tells whether a file server user with that name exists; it is consulted
    /// only when open registration is off.
    /// </summary>
    private readonly Func<string, bool> _fileServerUserExists;
    // Decides registration for an e-mail that matches a file server user: returns false to refuse.
    // Null accepts any user-matching e-mail.
    private readonly Func<HttpListenerContext, string, bool>? _registrationAuthorizer;

    public BwIdentityHandlers(
        BitwardenAccountService accounts,
        BitwardenTokenService tokens,
        TimeSpan accessTokenLifetime,
        Func<bool> allowOpenRegistration,
        Func<string, bool> fileServerUserExists,
        Func<HttpListenerContext, string, bool>? registrationAuthorizer = null)
    {
        _accounts = accounts;
        _tokens = tokens;
        _accessTokenLifetime = accessTokenLifetime;
        _allowOpenRegistration = allowOpenRegistration;
        _fileServerUserExists = fileServerUserExists;
        _registrationAuthorizer = registrationAuthorizer;
    }

    public async Task HandlePreloginAsync(HttpListenerContext ctx)
    {
        var request = await BwHttp.ReadJsonBodyAsync<BwPreloginRequest>(ctx);
        // A null body yields a null e-mail, which is passed straight to GetByEmail.
        var account = _accounts.GetByEmail(request?.Email);

        // Unknown or missing e-mails still get a normal answer built from defaults: kdf 0, 600000
        // iterations, and null memory and parallelism.
        var response = new Dictionary<string, object?>
        {
            ["kdf"] = account?.KdfType ?? 0,
            ["kdfIterations"] = account?.KdfIterations ?? 600000,
            ["kdfMemory"] = account?.KdfMemory,
            ["kdfParallelism"] = account?.KdfParallelism
        };
        await BwHttp.WriteDictAsync(ctx, response);
    }

    public async Task HandleTokenAsync(HttpListenerContext ctx)
    {
        var form = await BwHttp.ReadFormAsync(ctx);
        // grant_type is matched ignoring case; a missing value falls through to the unsupported
        // error, with empty quotes in the message.
        var grantType = form.GetValueOrDefault("grant_type");

        if (string.Equals(grantType, "refresh_token", StringComparison.OrdinalIgnoreCase))
        {
            await HandleRefreshGrantAsync(ctx, form);
            return;
        }

        if (string.Equals(grantType, "password", StringComparison.OrdinalIgnoreCase))
        {
            await HandlePasswordGrantAsync(ctx, form);
            return;
        }

        await BwHttp.WriteIdentityErrorAsync(ctx, "unsupported_grant_type", $"Grant type '{grantType}' is not supported.");
    }

    private async Task HandlePasswordGrantAsync(HttpListenerContext ctx, Dictionary<string, string?> form)
    {
        var username = form.GetValueOrDefault("username");
        var password = form.GetValueOrDefault("password");
        // A client that sends no deviceIdentifier gets a fresh GUID, so each such login is tied to
        // a new device id in the issued tokens.
        var deviceId = form.GetValueOrDefault("deviceIdentifier") ?? Guid.NewGuid().ToString();

        var account = _accounts.GetByEmail(username);
        // An unknown user and a wrong password get the same invalid_grant message.
        if (account is null || !_accounts.VerifyMasterPassword(account, password))
        {
            await BwHttp.WriteIdentityErrorAsync(ctx, "invalid_grant", "Username or password is incorrect. Try again.");
            return;
        }

        // Two-factor gate: if this user has TOTP enabled, require a valid TOTP code
        // (or a one-time recovery code) before issuing tokens.
        if (account.TotpEnabled)
        {
            var twoFactorCode = form.GetValueOrDefault("twoFactorToken");
            var twoFactorProvider = form.GetValueOrDefault("twoFactorProvider");

            // A first attempt without a code gets the two-factor challenge rather than an error.
            if (string.IsNullOrWhiteSpace(twoFactorCode))
            {
                await WriteTwoFactorRequiredAsync(ctx);
                return;
            }

            // A code counts as a recovery attempt when the client names provider "1". It also
            // counts when, with spaces removed, it equals the stored recovery code ignoring case.
            // For example, "abcd efgh" matches a stored "ABCDEFGH".
            var isRecovery = twoFactorProvider == "1" ||
                             (!string.IsNullOrWhiteSpace(account.TwoFactorRecoveryCode) &&
                              string.Equals(twoFactorCode.Replace(" ", ""), account.TwoFactorRecoveryCode, StringComparison.OrdinalIgnoreCase));

            if (isRecovery)
            {
                // The comparison is repeated because provider "1" alone marks a recovery attempt
                // even when the code does not match.
                if (!string.Equals(twoFactorCode.Replace(" ", ""), account.TwoFactorRecoveryCode, StringComparison.OrdinalIgnoreCase))
                {
                    await BwHttp.WriteIdentityErrorAsync(ctx, "invalid_grant", "Recovery code is invalid.");
                    return;
                }
                // A correct recovery code turns two-factor off for the account before any tokens
                // are issued.
                _accounts.DisableTwoFactor(account);
            }
            else if (!BwTotp.Verify(account.TotpSecret, twoFactorCode))
            {
                // A wrong TOTP code repeats the challenge with a message instead of a plain
                // invalid_grant, so the client can prompt for the code again.
                await WriteTwoFactorRequiredAsync(ctx, "Two-step token is invalid. Try again.");
                return;
            }
        }

        // Reached only with a valid password and, when TOTP is enabled, an accepted code.
        await WriteTokenResponseAsync(ctx, account, deviceId);
    }

    /// <summary>
    /// Returns the Bitwarden identity response signalling that a two-step code is required.
    /// Bitwarden clients recognise the TwoFactorProviders payload and re-submit with a code.
    /// </summary>
    private static Task WriteTwoFactorRequiredAsync(HttpListenerContext ctx, string? message = null)
    {
        // Always answers with status 400 and TOTP (provider "0") as the only offered provider. The
        // given message, or the default text, goes into both error_description and
        // ErrorModel.Message.
        var response = new Dictionary<string, object?>
        {
            ["error"] = "invalid_grant",
            ["error_description"] = message ?? "Two factor required.",
            ["TwoFactorProviders"] = new[] { "0" },
            ["TwoFactorProviders2"] = new Dictionary<string, object?>
            {
                ["0"] = new Dictionary<string, object?>()
            },
            ["MasterPasswordPolicy"] = null,
            ["ErrorModel"] = new Dictionary<string, object?>
            {
                ["Message"] = message ?? "Two factor required.",
                ["Object"] = "error"
            }
        };
        return BwHttp.WriteDictAsync(ctx, response, 400);
    }

    private async Task HandleRefreshGrantAsync(HttpListenerContext ctx, Dictionary<string, string?> form)
    {
        var refreshToken = form.GetValueOrDefault("refresh_token");
        // Validate yields null for a token it rejects. A non-null result must also carry the scope
        // "refresh", so a token with any other scope is refused here.
        var claims = _tokens.Validate(refreshToken);
        var scope = claims?["scope"]?.GetValue<string>();
        if (claims is null || scope != "refresh")
        {
            await BwHttp.WriteIdentityErrorAsync(ctx, "invalid_grant", "The refresh token is invalid.");
            return;
        }

        // The account is looked up again by the token's sub claim, so a token whose subject
        // GetById cannot find is refused with the same message.
        var account = _accounts.GetById(claims["sub"]?.GetValue<string>());
        if (account is null)
        {
            await BwHttp.WriteIdentityErrorAsync(ctx, "invalid_grant", "The refresh token is invalid.");
            return;
        }

        // The device id from the refresh token is carried into the new tokens; a new GUID is used
        // only when that claim is absent.
        var deviceId = claims["device"]?.GetValue<string>() ?? Guid.NewGuid().ToString();
        await WriteTokenResponseAsync(ctx, account, deviceId);
    }

    private async Task WriteTokenResponseAsync(HttpListenerContext ctx, BwAccount account, string deviceId)
    {
        // Each call issues both a new access token and a new refresh token; no earlier token is
        // touched here.
        var accessToken = _tokens.IssueAccessToken(account, deviceId, _accessTokenLifetime);
        var refreshToken = _tokens.IssueRefreshToken(account, deviceId);

        var response = new Dictionary<string, object?>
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

        await BwHttp.WriteDictAsync(ctx, response);
    }

    /// <summary>
    /// Returns the account key pair for the token response, or null when the stored
    /// keys are not a valid key pair.
    /// </summary>
    private static Dictionary<string, object?>? BuildAccountKeys(BwAccount account)
    {
        // Without a valid pair, AccountKeys is written as null rather than left out of the
        // response.
        if (!BwObjects.IsValidAccountKeyPair(account.PublicKey, account.PrivateKey))
            return null;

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
        var request = await BwHttp.ReadJsonBodyAsync<BwRegisterRequest>(ctx);
        var account = await RegisterCoreAsync(ctx, request);
        // RegisterCoreAsync has already written an error response when it returns null, so nothing
        // more may be written here.
        if (account is null)
            return;

        // The create endpoint only acknowledges registration with captchaBypassToken.
        await BwHttp.WriteDictAsync(ctx, new Dictionary<string, object?>
        {
            ["captchaBypassToken"] = "",
            ["object"] = "register"
        });
    }

    /// <summary>
    /// New Bitwarden registration step 1. Returns a token derived from the email address.
    /// </summary>
    public async Task HandleSendVerificationEmailAsync(HttpListenerContext ctx)
    {
        // Only the "email" field is read; the rest of the body is ignored.
        var body = await BwHttp.ReadJsonObjectAsync(ctx);
        var email = body?["email"]?.GetValue<string>();
        if (string.IsNullOrWhiteSpace(email))
        {
            await BwHttp.WriteApiErrorAsync(ctx, "Email is required.");
            return;
        }

        // When open registration is off, only e-mails that match a file server user may proceed;
        // the registration authorizer is not consulted at this step.
        if (!_allowOpenRegistration() && !_fileServerUserExists(email))
        {
            await BwHttp.WriteApiErrorAsync(ctx, "Registration is restricted to existing server users.");
            return;
        }

        var token = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(email.Trim().ToLowerInvariant()));
        // The response is written by hand as a JSON string literal, quotes included. Its length is
        // set before the body is written, and the response is closed afterwards.
        ctx.Response.StatusCode = 200;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        var bytes = System.Text.Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(token));
        ctx.Response.ContentLength64 = bytes.Length;
        await ctx.Response.OutputStream.WriteAsync(bytes.AsMemory(0, bytes.Length));
        ctx.Response.Close();
    }

    /// <summary>
    /// New Bitwarden registration step 2 (account/register/finish) carrying keypair
    /// and kdf/unlock shapes different from legacy /api/accounts/register.
    /// </summary>
    public async Task HandleRegisterFinishAsync(HttpListenerContext ctx)
    {
        var body = await BwHttp.ReadJsonObjectAsync(ctx);
        // A null body is rejected before any field is read.
        if (body is null)
        {
            await BwHttp.WriteApiErrorAsync(ctx, "Invalid registration payload.");
            return;
        }

        // The finish payload comes in more than one shape, so each field has a fallback chain. KDF
        // settings are read from masterPasswordUnlock.kdf, then masterPasswordAuthentication.kdf,
        // then a top-level kdf object. Each value then falls back to flat fields such as
        // kdfIterations. For example, masterPasswordUnlock.kdf of {kdfType: 0, iterations: 600000}
        // yields Kdf 0 and KdfIterations 600000.
        var authentication = body["masterPasswordAuthentication"] as JsonObject;
        var unlock = body["masterPasswordUnlock"] as JsonObject;
        var kdf = unlock?["kdf"] as JsonObject
                  ?? authentication?["kdf"] as JsonObject
                  ?? body["kdf"] as JsonObject;
        // The key pair comes from userAsymmetricKeys, then keys; with neither present, Keys stays
        // null.
        var keyPair = body["userAsymmetricKeys"] as JsonObject
                      ?? body["keys"] as JsonObject;

        // The password hash prefers masterPasswordAuthentication.masterPasswordAuthenticationHash
        // over masterPasswordHash. The key prefers masterPasswordUnlock.masterKeyWrappedUserKey,
        // then userSymmetricKey, then key.
        var request = new BwRegisterRequest
        {
            Email = body["email"]?.GetValue<string>(),
            Name = body["name"]?.GetValue<string>(),
            MasterPasswordHash = authentication?["masterPasswordAuthenticationHash"]?.GetValue<string>()
                                 ?? body["masterPasswordHash"]?.GetValue<string>(),
            MasterPasswordHint = body["masterPasswordHint"]?.GetValue<string>(),
            Key = unlock?["masterKeyWrappedUserKey"]?.GetValue<string>()
                  ?? body["userSymmetricKey"]?.GetValue<string>()
                  ?? body["key"]?.GetValue<string>(),
            Kdf = kdf?["kdfType"]?.GetValue<int?>() ?? body["kdf"]?.GetValue<int?>(),
            KdfIterations = kdf?["iterations"]?.GetValue<int?>() ?? body["kdfIterations"]?.GetValue<int?>(),
            KdfMemory = kdf?["memory"]?.GetValue<int?>() ?? body["kdfMemory"]?.GetValue<int?>(),
            KdfParallelism = kdf?["parallelism"]?.GetValue<int?>() ?? body["kdfParallelism"]?.GetValue<int?>(),
            Keys = keyPair is null
                ? null
                : new BwKeyPair
                {
                    PublicKey = keyPair["publicKey"]?.GetValue<string>(),
                    EncryptedPrivateKey = keyPair["encryptedPrivateKey"]?.GetValue<string>()
                }
        };

        var account = await RegisterCoreAsync(ctx, request);
        if (account is null) return;

        // Answers with the same acknowledgement body as the legacy register endpoint.
        await BwHttp.WriteDictAsync(ctx, new Dictionary<string, object?>
        {
            ["captchaBypassToken"] = "",
            ["object"] = "register"
        });
    }

    /// <summary>
    /// Shared registration validation used by /register and /register/finish.
    /// </summary>
    private async Task<BwAccount?> RegisterCoreAsync(HttpListenerContext ctx, BwRegisterRequest? request)
    {
        // Checks run in a fixed order: required fields, the registration restriction, duplicates,
        // then creation. Each failure writes its own API error and returns null. Only a non-null
        // result leaves the response unwritten for the caller.
        if (request is null || string.IsNullOrWhiteSpace(request.Email) ||
            string.IsNullOrWhiteSpace(request.MasterPasswordHash) ||
            string.IsNullOrWhiteSpace(request.Key))
        {
            await BwHttp.WriteApiErrorAsync(ctx, "Email, master password and key are required.");
            return null;
        }

        // The same restriction as the verification step is checked again, so calling finish
        // directly cannot skip it; the authorizer, if set, must also let this request in.
        if (!_allowOpenRegistration() && (!_fileServerUserExists(request.Email)
                                          || _registrationAuthorizer?.Invoke(ctx, request.Email) == false))
        {
            await BwHttp.WriteApiErrorAsync(ctx, "Registration is restricted to existing server users.");
            return null;
        }

        // The duplicate check comes after the restriction, so a restricted e-mail gets the
        // restriction message even if an account already exists.
        if (_accounts.Exists(request.Email))
        {
            await BwHttp.WriteApiErrorAsync(ctx, "Registration not allowed or user already exists.");
            return null;
        }

        // Register can still return null, which is reported as a generic failure.
        var account = _accounts.Register(request);
        if (account is null)
        {
            await BwHttp.WriteApiErrorAsync(ctx, "Unable to create account.");
            return null;
        }

        return account;
    }
}
