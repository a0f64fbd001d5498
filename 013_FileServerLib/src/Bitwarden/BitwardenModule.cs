/*
 * Serves a Bitwarden-compatible HTTP API out of the file server. BitwardenModule builds every
 * vault, send, token and account service over one hidden vault directory, and wires them into
 * per-area handlers. HandleAsync maps each absolute request path to a handler or a fixed stub
 * reply, and turns thrown exceptions into JSON error responses. After a cipher, folder or send
 * request with POST, PUT or DELETE, it pushes a sync event through the notifications hub, which
 * also holds the WebSocket connections. BwAuth turns a bearer token into an account, BwHttp writes
 * and reads JSON and form bodies, and BwIds holds id and constant-time string checks.
 */
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using FileServerLib.Bitwarden.Handlers;
using FileServerLib.Bitwarden.Models;
using FileServerLib.Bitwarden.Services;
using FileServerLib.Http;
using FileServerLib.Models;

namespace FileServerLib.Bitwarden;

/// <summary>
/// Bitwarden-compatible API served by the file server. Vault data lives in
/// a hidden directory under the shared-folder root.
/// </summary>
public sealed class BitwardenModule
{
    /// <summary>Receives diagnostic lines for network/sync troubleshooting.</summary>
    public event EventHandler<string>? LogMessage;

    /// <summary>
    /// Handlers for each API area, built once in the constructor and shared by every request this
    /// module handles.
    /// </summary>
    private readonly BwIdentityHandlers _identity;
    private readonly BwAccountsHandlers _accountsHandlers;
    private readonly BwSyncHandlers _sync;
    private readonly BwCiphersHandlers _ciphers;
    private readonly BwFoldersHandlers _folders;
    private readonly BwTwoFactorHandlers _twoFactor;
    private readonly BwSendsHandlers _sends;
    private readonly BwMiscHandlers _misc;
    private readonly BwNotificationsHub _hub;
    /// <summary>
    /// Kept as fields so this class can resolve the caller itself for the organizations stub, hub
    /// negotiation, WebSocket accept and post-mutation publishing.
    /// </summary>
    private readonly BitwardenAccountService _accounts;
    private readonly BitwardenTokenService _tokens;
    /// <summary>
    /// Read on every notifications request rather than once, so a change to the config flag takes
    /// effect without rebuilding the module.
    /// </summary>
    private readonly Func<bool> _notificationsHubEnabled;

    /// <summary>
    /// The two optional callbacks are handed only to the identity handlers; the rest of the module
    /// never calls them.
    /// </summary>
    public BitwardenModule(FileServerConfig config,
                           Func<string, bool>? fileServerUserExists,
                           Func<HttpListenerContext, string, bool>? registrationAuthorizer = null)
    {
        // The lambdas here and below capture config itself, so later changes to its registration,
        // public-URL and hub properties are seen on the next call.
        _notificationsHubEnabled = () => config.BitwardenNotificationsHubEnabled;
        string vaultDir = Path.Combine(config.RootDirectory, ".bitwarden_vault");
        // Creates the vault directory if it is absent and does nothing if it exists; the services
        // below all use this same directory.
        Directory.CreateDirectory(vaultDir);
        _accounts = new BitwardenAccountService(vaultDir);
        BitwardenVaultService vault = new(vaultDir);
        BitwardenSendService sends = new(vaultDir);
        _tokens = new BitwardenTokenService(ResolveSigningKey(config), "FileServerLib");
        // Hours below 1 are raised to 1: a configured 0 or -5 gives a one-hour access token, and
        // 24 gives 24 hours.
        TimeSpan accessTokenTtl = TimeSpan.FromHours(Math.Max(1, config.BitwardenAccessTokenHours));
        // One refresh-token store is shared by the identity and account handlers, both of which
        // receive this instance.
        BwRefreshTokenStore refreshTokens = new(vaultDir);
        _identity = new BwIdentityHandlers(_accounts, _tokens, accessTokenTtl,
            () => config.BitwardenAllowRegistration, fileServerUserExists, refreshTokens,
            registrationAuthorizer);
        _accountsHandlers = new BwAccountsHandlers(_accounts, _tokens, vault, refreshTokens, sends);
        _sync = new BwSyncHandlers(_accounts, _tokens, vault, sends, () => config.BitwardenPublicUrl);
        _ciphers = new BwCiphersHandlers(_accounts, _tokens, vault, () => config.BitwardenPublicUrl);
        // Cipher handler log lines are re-raised through this module's LogMessage with the module
        // as sender, so one subscriber sees both.
        _ciphers.LogMessage += (_, msg) => LogMessage?.Invoke(this, msg);
        _folders = new BwFoldersHandlers(_accounts, _tokens, vault);
        _twoFactor = new BwTwoFactorHandlers(_accounts, _tokens);
        _sends = new BwSendsHandlers(_accounts, _tokens, sends, () => config.BitwardenPublicUrl);
        _misc = new BwMiscHandlers(_accounts, _tokens);
        // A single hub instance, so an event published after a mutation reaches connections
        // accepted by HandleNotificationsAsync.
        _hub = new BwNotificationsHub();
    }

    /// <summary>Whether a request path belongs to this module. Paths are absolute.</summary>
    public bool CanHandle(string path, string method)
    {
        // Only the path is checked; the method is ignored here and checked later by the
        // dispatchers. Prefix matches such as "/api/ciphers" also accept "/api/ciphersX".
        if (path.StartsWith("/identity/", StringComparison.OrdinalIgnoreCase)) return true;
        if (path.StartsWith("/api/accounts", StringComparison.OrdinalIgnoreCase)) return true;
        if (path.StartsWith("/api/ciphers", StringComparison.OrdinalIgnoreCase)) return true;
        if (path.StartsWith("/api/folders", StringComparison.OrdinalIgnoreCase)) return true;
        if (path.StartsWith("/api/two-factor", StringComparison.OrdinalIgnoreCase)) return true;
        if (path.StartsWith("/api/sends", StringComparison.OrdinalIgnoreCase)) return true;
        if (path.StartsWith("/api/emergency-access", StringComparison.OrdinalIgnoreCase)) return true;
        if (path.StartsWith("/api/hibp/breach", StringComparison.OrdinalIgnoreCase)) return true;
        if (path.Equals("/api/plans", StringComparison.OrdinalIgnoreCase)) return true;
        if (path.StartsWith("/api/devices", StringComparison.OrdinalIgnoreCase)) return true;
        if (path.StartsWith("/api/settings/domains", StringComparison.OrdinalIgnoreCase)) return true;
        if (path.StartsWith("/api/organizations", StringComparison.OrdinalIgnoreCase)) return true;
        if (path.StartsWith("/api/collections", StringComparison.OrdinalIgnoreCase)) return true;
        if (path.StartsWith("/notifications/hub", StringComparison.OrdinalIgnoreCase)) return true;
        if (path.Equals("/api/sync", StringComparison.OrdinalIgnoreCase)) return true;
        if (path.Equals("/api/config", StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>Handles one request routed to this module.</summary>
    public async Task HandleAsync(HttpListenerContext ctx)
    {
        // A request with no URL is treated as the root path, which matches no branch and ends in
        // the 404 below.
        string path = ctx.Request.Url?.AbsolutePath ?? "/";
        // Upper-cased once so every later comparison can use exact strings like "POST".
        string method = ctx.Request.HttpMethod.ToUpperInvariant();

        try
        {
            // Order matters: "/api/accounts/organizations" is caught by the accounts branch and
            // never reaches the general organizations stub further down.
            if (path.StartsWith("/identity/", StringComparison.OrdinalIgnoreCase))
            {
                await DispatchIdentityAsync(ctx, path, method);
                return;
            }

            if (path.StartsWith("/api/accounts", StringComparison.OrdinalIgnoreCase))
            {
                await DispatchAccountsAsync(ctx, path, method);
                return;
            }

            if (path.StartsWith("/api/ciphers", StringComparison.OrdinalIgnoreCase))
            {
                // Any cipher path containing "/attachment" gets BEGIN, HANDLER-DONE and
                // PUBLISH-DONE log lines. If the handler throws, only BEGIN is logged and the
                // catch below logs the failure.
                bool isAttachment = path.Contains("/attachment", StringComparison.OrdinalIgnoreCase);
                if (isAttachment)
                    LogMessage?.Invoke(this, $"[Bitwarden] attach BEGIN {method} {path} " +
                        $"ct={ctx.Request.ContentType} len={ctx.Request.ContentLength64}");
                await _ciphers.HandleAsync(ctx, path, method);
                if (isAttachment) LogMessage?.Invoke(this, "[Bitwarden] attach HANDLER-DONE " + method + " " + path);
                // Runs after the handler has already written and closed the response, so the sync
                // push never delays or changes the reply. A handler that throws skips it.
                await PublishIfMutatingAsync(ctx, method);
                if (isAttachment) LogMessage?.Invoke(this, "[Bitwarden] attach PUBLISH-DONE " + method + " " + path);
                return;
            }

            if (path.StartsWith("/api/folders", StringComparison.OrdinalIgnoreCase))
            {
                await _folders.HandleAsync(ctx, path, method);
                await PublishIfMutatingAsync(ctx, method);
                return;
            }

            // Two-factor requests are not followed by a sync push, unlike ciphers, folders and
            // sends.
            if (path.StartsWith("/api/two-factor", StringComparison.OrdinalIgnoreCase))
            {
                await _twoFactor.HandleAsync(ctx, path, method);
                return;
            }

            if (path.StartsWith("/api/sends", StringComparison.OrdinalIgnoreCase))
            {
                await _sends.HandleAsync(ctx, path, method);
                await PublishIfMutatingAsync(ctx, method);
                return;
            }

            // Exact match only, so "/api/sync/x" is not handled here and falls through to the
            // later branches and finally the 404.
            if (path.Equals("/api/sync", StringComparison.OrdinalIgnoreCase))
            {
                LogMessage?.Invoke(this, "[Bitwarden] sync BEGIN " + method + " " + path);
                // Times only the sync handler; the elapsed milliseconds go into the DONE log line.
                Stopwatch sw = Stopwatch.StartNew();
                await _sync.HandleSyncAsync(ctx);
                LogMessage?.Invoke(this, $"[Bitwarden] sync DONE {method} {path} elapsedMs={sw.ElapsedMilliseconds}");
                return;
            }

            if (path.Equals("/api/config", StringComparison.OrdinalIgnoreCase))
            {
                await _sync.HandleConfigAsync(ctx);
                return;
            }

            // Tried before the devices, domains, organizations and hub branches. When it returns
            // true it has already produced the response and nothing below runs.
            if (await _misc.TryHandleAsync(ctx, path, method))
                return;

            if (path.StartsWith("/api/devices", StringComparison.OrdinalIgnoreCase))
            {
                // Any method on any devices path gets a 200 with an empty body.
                await BwHttp.WriteEmptyAsync(ctx);
                return;
            }

            if (path.StartsWith("/api/settings/domains", StringComparison.OrdinalIgnoreCase))
            {
                await BwHttp.WriteNodeAsync(ctx, BwObjects.Domains());
                return;
            }

            if (path.StartsWith("/api/organizations", StringComparison.OrdinalIgnoreCase)
                || path.StartsWith("/api/collections", StringComparison.OrdinalIgnoreCase))
            {
                // Organizations and collections always come back as an empty Bitwarden list
                // object, whatever the method.
                await BwHttp.WriteNodeAsync(ctx, new JsonObject
                {
                    ["data"] = new JsonArray(),
                    ["continuationToken"] = null,
                    ["object"] = "list"
                });
                return;
            }

            if (path.StartsWith("/notifications/hub", StringComparison.OrdinalIgnoreCase))
            {
                await HandleNotificationsAsync(ctx, path, method);
                return;
            }

            await BwHttp.WriteApiErrorAsync(ctx, "Unknown Bitwarden endpoint.", 404);
        }
        catch (RequestRejectedException ex)
        {
            // The status code comes from the exception. A second failure while writing the error,
            // for example on an already closed response, is swallowed so the request task still
            // completes.
            try { await BwHttp.WriteApiErrorAsync(ctx, ex.Message, ex.StatusCode); } catch { }
        }
        catch (Exception ex)
        {
            // Only the exception type name is logged, plus the message when it is an
            // InvalidDataException; the client receives a generic 500 message either way.
            LogMessage?.Invoke(this, $"[Bitwarden] {method} {path} failed: {ex.GetType().Name}"
                + (ex is InvalidDataException ? ": " + ex.Message : string.Empty));
            try { await BwHttp.WriteApiErrorAsync(ctx, "An unexpected error occurred.", 500); }
            catch { }
        }
    }

    /// <summary>
    /// Every identity route accepts only POST. A GET to a known path, like an unknown path, gets a
    /// 404 in identity error format rather than API error format.
    /// </summary>
    private async Task DispatchIdentityAsync(HttpListenerContext ctx, string path, string method)
    {
        if (path.EndsWith("/connect/token", StringComparison.OrdinalIgnoreCase) && method == "POST")
        {
            await _identity.HandleTokenAsync(ctx);
            return;
        }

        // Contains rather than EndsWith, so prelogin also matches when the segment is followed by
        // more path.
        if (path.Contains("/accounts/prelogin", StringComparison.OrdinalIgnoreCase) && method == "POST")
        {
            await _identity.HandlePreloginAsync(ctx);
            return;
        }

        if (path.EndsWith("/accounts/register/send-verification-email", StringComparison.OrdinalIgnoreCase) && method == "POST")
        {
            await _identity.HandleSendVerificationEmailAsync(ctx);
            return;
        }

        if (path.EndsWith("/accounts/register/finish", StringComparison.OrdinalIgnoreCase) && method == "POST")
        {
            await _identity.HandleRegisterFinishAsync(ctx);
            return;
        }

        // EndsWith keeps this distinct from the longer register paths above:
        // "/accounts/register/finish" does not end with "/accounts/register".
        if (path.EndsWith("/accounts/register", StringComparison.OrdinalIgnoreCase) && method == "POST")
        {
            await _identity.HandleRegisterAsync(ctx);
            return;
        }

        await BwHttp.WriteIdentityErrorAsync(ctx, "invalid_request", "Unknown identity endpoint.", 404);
    }

    /// <summary>
    /// Prelogin and register are also reachable under /api/accounts and go to the same identity
    /// handlers as the /identity routes.
    /// </summary>
    private async Task DispatchAccountsAsync(HttpListenerContext ctx, string path, string method)
    {
        if (path.Contains("/accounts/prelogin", StringComparison.OrdinalIgnoreCase) && method == "POST")
        {
            await _identity.HandlePreloginAsync(ctx);
            return;
        }
        if (path.EndsWith("/accounts/register", StringComparison.OrdinalIgnoreCase) && method == "POST")
        {
            await _identity.HandleRegisterAsync(ctx);
            return;
        }
        if (path.EndsWith("/accounts/profile", StringComparison.OrdinalIgnoreCase) && (method == "GET" || method == "PUT" || method == "POST"))
        {
            await _accountsHandlers.HandleProfileAsync(ctx);
            return;
        }
        // Keys is dispatched for any method; the handler is left to choose what each method does.
        if (path.EndsWith("/accounts/keys", StringComparison.OrdinalIgnoreCase))
        {
            await _accountsHandlers.HandleKeysAsync(ctx);
            return;
        }
        if (path.EndsWith("/accounts/revision-date", StringComparison.OrdinalIgnoreCase) && method == "GET")
        {
            await _accountsHandlers.HandleRevisionDateAsync(ctx);
            return;
        }
        if (path.EndsWith("/accounts/password", StringComparison.OrdinalIgnoreCase) && method == "POST")
        {
            await _accountsHandlers.HandlePasswordAsync(ctx);
            return;
        }
        if (path.EndsWith("/accounts/kdf", StringComparison.OrdinalIgnoreCase) && method == "POST")
        {
            await _accountsHandlers.HandleKdfAsync(ctx);
            return;
        }
        // "/accounts/key" does not match "/accounts/keys", which was taken above, so the two never
        // collide.
        if (path.EndsWith("/accounts/key", StringComparison.OrdinalIgnoreCase) && method == "POST")
        {
            await _accountsHandlers.HandleKeyRotateAsync(ctx);
            return;
        }
        if (path.EndsWith("/accounts/verify-password", StringComparison.OrdinalIgnoreCase) && method == "POST")
        {
            await _accountsHandlers.HandleVerifyPasswordAsync(ctx);
            return;
        }
        // Deletion is reached by POST to "/accounts/delete" or by DELETE on the bare
        // "/api/accounts" path.
        if ((path.EndsWith("/accounts/delete", StringComparison.OrdinalIgnoreCase) && method == "POST")
            || (path.EndsWith("/accounts", StringComparison.OrdinalIgnoreCase) && method == "DELETE"))
        {
            await _accountsHandlers.HandleDeleteAsync(ctx);
            return;
        }
        if (path.EndsWith("/accounts/organizations", StringComparison.OrdinalIgnoreCase))
        {
            // Unlike the general organizations stub, this path requires a valid access token and
            // answers 401 with an empty body without one.
            if (BwAuth.Resolve(ctx, _tokens, _accounts) == null)
            {
                await BwHttp.WriteEmptyAsync(ctx, 401);
                return;
            }
            await BwHttp.WriteNodeAsync(ctx, new JsonObject
            {
                ["data"] = new JsonArray(),
                ["continuationToken"] = null,
                ["object"] = "list"
            });
            return;
        }

        await BwHttp.WriteApiErrorAsync(ctx, "Unknown account endpoint.", 404);
    }

    private async Task HandleNotificationsAsync(HttpListenerContext ctx, string path, string method)
    {
        // With the hub disabled in config, every hub path answers 404, including negotiate.
        if (!_notificationsHubEnabled())
        {
            await BwHttp.WriteEmptyAsync(ctx, 404);
            return;
        }

        if (path.EndsWith("/negotiate", StringComparison.OrdinalIgnoreCase))
        {
            if (BwAuth.Resolve(ctx, _tokens, _accounts) == null)
            {
                await BwHttp.WriteEmptyAsync(ctx, 401);
                return;
            }
            // A fresh random id per negotiation, sent as both connectionId and connectionToken.
            // Only the WebSockets transport is offered, with text and binary formats.
            string connectionId = Guid.NewGuid().ToString("N");
            await BwHttp.WriteNodeAsync(ctx, new JsonObject
            {
                ["connectionId"] = connectionId,
                ["connectionToken"] = connectionId,
                ["negotiateVersion"] = 1,
                ["availableTransports"] = new JsonArray
                {
                    new JsonObject { ["transport"] = "WebSockets", ["transferFormats"] = new JsonArray("Text", "Binary") }
                }
            });
            return;
        }

        // The token for the socket comes from the access_token query parameter rather than the
        // Authorization header, and goes through the same validation as a bearer token.
        if (ctx.Request.IsWebSocketRequest)
        {
            string? token = ctx.Request.QueryString["access_token"];
            BwAccount? account = BwAuth.ResolveToken(token, _tokens, _accounts);
            if (account == null)
            {
                // Rejected before the upgrade: a bare 401 with the response closed and no body.
                ctx.Response.StatusCode = 401;
                ctx.Response.Close();
                return;
            }
            LogMessage?.Invoke(this, "[Bitwarden] hub WS-ACCEPT-BEGIN userId=" + account.Id);
            // No subprotocol is requested. The upgrade completes here, and the rest of the
            // exchange uses the WebSocket object.
            System.Net.WebSockets.HttpListenerWebSocketContext webSocket = await ctx.AcceptWebSocketAsync(null);
            LogMessage?.Invoke(this, "[Bitwarden] hub WS-ACCEPTED userId=" + account.Id);
            // Awaits for the whole life of the connection with no cancellation, so this request
            // task stays open until the hub's loop returns.
            await _hub.RunConnectionAsync(webSocket.WebSocket, account.Id, CancellationToken.None,
                msg => LogMessage?.Invoke(this, msg));
            LogMessage?.Invoke(this, "[Bitwarden] hub WS-CONNECTION-ENDED userId=" + account.Id);
            return;
        }

        // A hub path that is neither negotiate nor a WebSocket upgrade, such as a plain GET, gets
        // 404.
        await BwHttp.WriteEmptyAsync(ctx, 404);
    }

    /// <summary>Pushes a sync event to the caller's hub connection after a mutation.</summary>
    private async Task PublishIfMutatingAsync(HttpListenerContext ctx, string method)
    {
        // GET and other read methods never publish. The caller is resolved again from the bearer
        // header, so a request without a valid token publishes nothing.
        if (method != "POST" && method != "PUT" && method != "DELETE") return;
        BwAccount? account = BwAuth.Resolve(ctx, _tokens, _accounts);
        if (account != null) await _hub.PublishVaultSyncAsync(account.Id);
    }

    /// <summary>
    /// JWT signing key: the configured one, else derived from the backup
    /// pepper, else a random key for this run.
    /// </summary>
    private static string ResolveSigningKey(FileServerConfig config)
    {
        // Whitespace-only values count as unset. Both configured branches are stable across runs
        // because they come only from config.
        if (!string.IsNullOrWhiteSpace(config.BitwardenJwtSigningKey))
            return config.BitwardenJwtSigningKey;
        if (!string.IsNullOrWhiteSpace(config.MobileBackupEncryptionPepper))
            return "bw-" + config.MobileBackupEncryptionPepper;
        // Two GUIDs in "N" form give 64 hex characters. A new value is made on each construction,
        // so it differs from run to run.
        return Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
    }
}

/// <summary>
/// Shared by the module and the handlers to turn a token into an account, returning null for every
/// rejection instead of throwing.
/// </summary>
internal static class BwAuth
{
    public static BwAccount? Resolve(System.Net.HttpListenerContext ctx, BitwardenTokenService tokens, BitwardenAccountService accounts)
    {
        // GetBearer returns null for a missing or non-Bearer header, and that null goes into
        // Validate like any other token.
        string? token = BwHttp.GetBearer(ctx.Request);
        return ResolveToken(token, tokens, accounts);
    }

    public static BwAccount? ResolveToken(string? token, BitwardenTokenService tokens, BitwardenAccountService accounts)
    {
        // Signature and expiry checks live in the token service; any claims it rejects end the
        // lookup here.
        JsonObject? claims = tokens.Validate(token);
        if (claims == null) return null;

        string? sub;
        try
        {
            // A sub claim that is present but not a JSON string throws in GetValue and is treated
            // as an invalid token.
            sub = claims["sub"]?.GetValue<string>();
        }
        catch
        {
            return null;
        }

        // A refresh token is never an access token, even one that verified.
        JsonNode? scope = claims["scope"];
        // Only a string scope equal to "refresh" is rejected. A missing scope, or a scope of
        // another JSON kind, passes this check.
        if (scope != null && scope.GetValueKind() == System.Text.Json.JsonValueKind.String
            && scope.GetValue<string>() == "refresh")
        {
            return null;
        }

        // The account must still exist. A token for a deleted account verifies but resolves to
        // null.
        BwAccount? account = accounts.GetById(sub);
        if (account == null) return null;

        // Valid signature but revoked by a key rotation: kick it out.
        if (!StampMatches(claims, account)) return null;

        return account;
    }

    /// <summary>
    /// The token carries the account's security stamp as `sstamp`; a
    /// mismatch after rotation invalidates every previously issued token.
    /// Tokens without the claim predate the scheme and are accepted.
    /// </summary>
    internal static bool StampMatches(JsonObject claims, BwAccount account)
    {
        // An absent claim passes. A claim that is not a string throws in GetValue and fails, and a
        // null SecurityStamp makes FixedEquals return false.
        JsonNode? stampNode = claims["sstamp"];
        if (stampNode == null) return true;
        try
        {
            return BwIds.FixedEquals(stampNode.GetValue<string>(), account.SecurityStamp);
        }
        catch
        {
            return false;
        }
    }
}

/// <summary>
/// Response writers and body readers for the handlers. Each writer sets status and length, writes
/// and closes the response, so only one writer can answer a given request.
/// </summary>
internal static class BwHttp
{
    /// <summary>camelCase, as Bitwarden clients expect.</summary>
    internal static readonly System.Text.Json.JsonSerializerOptions ApiJson = new()
    {
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// For objects whose wire names are given verbatim by their keys or
    /// property names.
    /// </summary>
    internal static readonly System.Text.Json.JsonSerializerOptions VerbatimJson = new();

    /// <summary>Case-insensitive deserialization of request bodies.</summary>
    private static readonly System.Text.Json.JsonSerializerOptions ReadJson = new()
    {
        PropertyNameCaseInsensitive = true
    };

    public static async Task WriteJsonAsync(HttpListenerContext ctx, object data, int status = 200)
    {
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        // Serialized by runtime type, so properties of a derived type passed as object are
        // included, with camelCase names.
        byte[] bytes = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(data, data.GetType(), ApiJson);
        ctx.Response.ContentLength64 = bytes.Length;
        await ctx.Response.OutputStream.WriteAsync(bytes);
        ctx.Response.Close();
    }

    public static async Task WriteNodeAsync(HttpListenerContext ctx, JsonNode node, int status = 200)
    {
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        // Nodes are written exactly as built, so their keys keep their given casing and ApiJson
        // plays no part.
        byte[] bytes = Encoding.UTF8.GetBytes(node.ToJsonString());
        ctx.Response.ContentLength64 = bytes.Length;
        await ctx.Response.OutputStream.WriteAsync(bytes);
        ctx.Response.Close();
    }

    public static async Task WriteDictAsync(HttpListenerContext ctx, IDictionary<string, object?> data, int status = 200)
    {
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        // Default options, so keys such as "ErrorModel" and "error_description" go out exactly as
        // written.
        byte[] bytes = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(data, VerbatimJson);
        ctx.Response.ContentLength64 = bytes.Length;
        await ctx.Response.OutputStream.WriteAsync(bytes);
        ctx.Response.Close();
    }

    /// <summary>
    /// No content type and no body. Status defaults to 200, and callers pass 401 or 404 where
    /// needed.
    /// </summary>
    public static async Task WriteEmptyAsync(HttpListenerContext ctx, int status = 200)
    {
        ctx.Response.StatusCode = status;
        ctx.Response.ContentLength64 = 0;
        ctx.Response.Close();
    }

    /// <summary>429 with Retry-After, as an identity error or an API error.</summary>
    public static Task WriteThrottledAsync(HttpListenerContext ctx, int retryAfterSeconds, bool identity = false)
    {
        // Set before the body writer closes the response. Values below 1 become 1: a wait of 0 or
        // -3 sends "Retry-After: 1".
        ctx.Response.Headers["Retry-After"] = Math.Max(1, retryAfterSeconds).ToString();
        return identity
            ? WriteIdentityErrorAsync(ctx, "invalid_grant", "Too many attempts. Try again later.", 429)
            : WriteApiErrorAsync(ctx, "Too many attempts. Try again later.", 429);
    }

    /// <summary>Bitwarden identity error — clients read ErrorModel.Message.</summary>
    public static Task WriteIdentityErrorAsync(HttpListenerContext ctx, string error, string description,
        int status = 400)
    {
        // Carries both the OAuth-style error and error_description pair and a nested ErrorModel
        // with the same description as its Message.
        Dictionary<string, object?> payload = new()
        {
            ["error"] = error,
            ["error_description"] = description,
            ["ErrorModel"] = new Dictionary<string, object?>
            {
                ["Message"] = description,
                ["Object"] = "error"
            }
        };
        return WriteDictAsync(ctx, payload, status);
    }

    public static Task WriteApiErrorAsync(HttpListenerContext ctx, string message, int status = 400)
    {
        // The message is repeated as a single validation error under an empty-string key.
        Dictionary<string, object?> payload = new()
        {
            ["message"] = message,
            ["validationErrors"] = new Dictionary<string, string[]> { [""] = new[] { message } },
            ["object"] = "error"
        };
        return WriteDictAsync(ctx, payload, status);
    }

    /// <summary>
    /// Reads the JSON body into T. default on failure — except when the body
    /// breaks the size limit, which throws RequestRejectedException.
    /// </summary>
    public static async Task<T?> ReadJsonBodyAsync<T>(HttpListenerContext ctx, long? maxBytes = null)
    {
        try
        {
            // A size violation surfaces as RequestRejectedException, which is rethrown below.
            // Every other failure, including an empty body or malformed JSON, yields default: null
            // for reference types, zero for value types.
            Stream body = FileServerLib.Http.HttpHelpers.OpenBoundedBody(ctx.Request, maxBytes);
            return await System.Text.Json.JsonSerializer.DeserializeAsync<T>(body, ReadJson);
        }
        catch (FileServerLib.Http.RequestRejectedException)
        {
            throw; // oversized body: propagate instead of masking it as empty
        }
        catch
        {
            return default;
        }
    }

    /// <summary>Parses the body as a JSON object — null on failure.</summary>
    public static async Task<JsonObject?> ReadJsonObjectAsync(HttpListenerContext ctx, long? maxBytes = null)
    {
        try
        {
            // Both the stream and the reader are disposed here when the method returns.
            await using Stream body = FileServerLib.Http.HttpHelpers.OpenBoundedBody(ctx.Request, maxBytes);
            using StreamReader reader = new(body, Encoding.UTF8);
            string text = await reader.ReadToEndAsync();
            if (string.IsNullOrWhiteSpace(text)) return null;
            // Valid JSON that is not an object, such as an array or the number 5, also yields null
            // through the as cast.
            return System.Text.Json.Nodes.JsonNode.Parse(text) as JsonObject;
        }
        catch (FileServerLib.Http.RequestRejectedException)
        {
            throw;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Reads an application/x-www-form-urlencoded body (the token grant),
    /// capped at AnonymousBodyLimit unless another limit is given.
    /// </summary>
    public static async Task<Dictionary<string, string>> ReadFormAsync(HttpListenerContext ctx,
        long? maxBytes = null)
    {
        // Keys are case-insensitive, and a repeated key keeps its last value. No exception is
        // caught here, so an oversized body propagates to the caller.
        Dictionary<string, string> result = new(StringComparer.OrdinalIgnoreCase);
        await using Stream bodyStream = FileServerLib.Http.HttpHelpers.OpenBoundedBody(ctx.Request,
            maxBytes ?? AnonymousBodyLimit);
        using StreamReader reader = new(bodyStream, ctx.Request.ContentEncoding ?? Encoding.UTF8);
        string text = await reader.ReadToEndAsync();
        if (string.IsNullOrWhiteSpace(text)) return result;

        foreach (string pair in text.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            int idx = pair.IndexOf('=');
            if (idx < 0)
            {
                // A pair without '=' becomes a key with an empty value, unescaped without turning
                // '+' into a space.
                result[Uri.UnescapeDataString(pair)] = string.Empty;
                continue;
            }
            // '+' becomes a space before unescaping, so a literal plus survives only as %2B:
            // "a+b%2Bc" decodes to "a b+c". Splitting at the first '=' keeps later '=' in the
            // value.
            string key = Uri.UnescapeDataString(pair[..idx].Replace('+', ' '));
            string value = Uri.UnescapeDataString(pair[(idx + 1)..].Replace('+', ' '));
            result[key] = value;
        }
        return result;
    }

    /// <summary>Default size cap for form bodies.</summary>
    public const long AnonymousBodyLimit = 256 * 1024;

    /// <summary>
    /// The scheme is matched without regard to case and the rest is trimmed: "bearer  abc " yields
    /// "abc". A non-Bearer header such as Basic yields null.
    /// </summary>
    public static string? GetBearer(HttpListenerRequest request)
    {
        string? auth = request.Headers["Authorization"];
        if (string.IsNullOrWhiteSpace(auth)) return null;
        if (!auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
        return auth["Bearer ".Length..].Trim();
    }
}

internal static class BwIds
{
    /// <summary>Accepts only short ids of letters, digits, '-' and '_'.</summary>
    public static bool IsSafe(string? id)
    {
        // Null, empty and anything over 64 characters fail. The ranges are ASCII only, so accented
        // letters, '/', '.' and spaces all fail too: "a_b-9" passes and "a/b" does not.
        if (string.IsNullOrEmpty(id) || id.Length > 64) return false;
        foreach (char c in id)
        {
            bool ok = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z')
                      || (c >= '0' && c <= '9') || c == '-' || c == '_';
            if (!ok) return false;
        }
        return true;
    }

    /// <summary>
    /// Constant-time equality for UTF-8 secrets and hashes.
    /// </summary>
    public static bool FixedEquals(string? a, string? b, bool ignoreCase = false)
    {
        // Either side null gives false, even when both are null.
        if (a == null || b == null) return false;
        if (ignoreCase)
        {
            // With ignoreCase both are lower-cased with invariant rules before encoding, so "ABC"
            // equals "abc".
            a = a.ToLowerInvariant();
            b = b.ToLowerInvariant();
        }
        byte[] ba = Encoding.UTF8.GetBytes(a);
        byte[] bb = Encoding.UTF8.GetBytes(b);
        // Different UTF-8 byte lengths return false here; equal lengths are compared by
        // FixedTimeEquals, whose time does not depend on where the bytes differ.
        return ba.Length == bb.Length
               && System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(ba, bb);
    }
}
