/*
 * Routes requests from Bitwarden-compatible clients to per-area handler objects, and answers a few
 * unsupported areas with fixed empty responses. The constructor creates one account, vault, send
 * and token service over a ".bitwarden_vault" folder under the configured root. It passes these
 * same instances to every handler, so all handlers see the same stored state. A host calls
 * CanHandle to claim a path and then HandleAsync, which matches path prefixes in a fixed order and
 * delegates. After a POST, PUT or DELETE on ciphers, folders or sends, the caller's account is
 * resolved again and a vault-sync message is pushed through the notification hub, which also
 * serves negotiate calls and WebSocket connections.
 */
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using FileServerLib.Bitwarden.Handlers;
using FileServerLib.Bitwarden.Models;
using FileServerLib.Bitwarden.Services;
using FileServerLib.Models;

namespace FileServerLib.Bitwarden;

/// <summary>
/// Mounts the Bitwarden-compatible API onto the shared HTTP listener.
/// </summary>
public sealed class BitwardenModule
{
    /// <summary>
    /// Carries diagnostic text from this class, from the cipher handlers and from hub connections;
    /// with no subscriber, messages are dropped.
    /// </summary>
    public event EventHandler<string>? LogMessage;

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
    /// Read on every notification request rather than copied at construction, so changing the
    /// config flag later enables or disables the hub without rebuilding the module.
    /// </summary>
    private readonly Func<bool> _notificationsHubEnabled;
    /// <summary>
    /// Kept alongside _tokens so this class can authenticate requests itself for the organizations
    /// list, the hub and vault-sync publishing.
    /// </summary>
    private readonly BitwardenAccountService _accounts;
    private readonly BitwardenTokenService _tokens;

    public BitwardenModule(FileServerConfig config, Func<string, bool>? fileServerUserExists,
                           Func<HttpListenerContext, string, bool>? registrationAuthorizer = null)
    {
        // This lambda and the ones below capture the config object, so registration permission and
        // the public URL are read at call time; the signing key and token lifetime, by contrast,
        // are fixed once here.
        _notificationsHubEnabled = () => config.BitwardenNotificationsHubEnabled;

        string syncRoot = Path.Combine(config.RootDirectory, ".bitwarden_vault");
        // Creates the folder if it is absent; every service below is rooted here, so it must exist
        // before they are built.
        Directory.CreateDirectory(syncRoot);

        BitwardenAccountService accounts = new(syncRoot);
        BitwardenVaultService vault = new(syncRoot);
        BitwardenSendService sends = new(syncRoot);
        // Computed once per module instance; see ResolveSigningKey for the fallback order.
        string signingKey = ResolveSigningKey(config);
        BitwardenTokenService tokens = new(signingKey, "FileServerLib");
        // Clamped to at least one hour: a configured 0 or -5 gives 1 hour, while 24 gives 24
        // hours.
        TimeSpan tokenLifetime = TimeSpan.FromHours(Math.Max(1, config.BitwardenAccessTokenHours));

        _identity = new BwIdentityHandlers(accounts, tokens, tokenLifetime, () => config.BitwardenAllowRegistration, fileServerUserExists, registrationAuthorizer);
        _accountsHandlers = new BwAccountsHandlers(accounts, tokens, vault, sends: sends);
        _sync = new BwSyncHandlers(accounts, tokens, vault, sends, () => config.BitwardenPublicUrl);
        _ciphers = new BwCiphersHandlers(accounts, tokens, vault, () => config.BitwardenPublicUrl);
        // Re-raises cipher handler messages as this module's own LogMessage, with the module as
        // sender.
        _ciphers.LogMessage += (_, msg) => LogMessage?.Invoke(this, msg);
        _folders = new BwFoldersHandlers(accounts, tokens, vault);
        _twoFactor = new BwTwoFactorHandlers(accounts, tokens);
        _sends = new BwSendsHandlers(accounts, tokens, sends, () => config.BitwardenPublicUrl);
        _misc = new BwMiscHandlers(accounts, tokens);
        _hub = new BwNotificationsHub();
        _accounts = accounts;
        _tokens = tokens;
    }

    /// <summary>Returns true if this module should handle the request path.</summary>
    public bool CanHandle(string path, string method)
    {
        // Matches ignore case, so "/API/Sync" is claimed too; "/api/plans", "/api/sync" and
        // "/api/config" must match exactly, while the others accept any suffix such as
        // "/api/ciphers/abc".
        if (path.StartsWith("/identity/", StringComparison.OrdinalIgnoreCase)) return true;
        if (path.StartsWith("/api/accounts", StringComparison.OrdinalIgnoreCase)) return true;
        if (path.StartsWith("/api/ciphers", StringComparison.OrdinalIgnoreCase)) return true;
        if (path.StartsWith("/api/folders", StringComparison.OrdinalIgnoreCase)) return true;
        if (path.StartsWith("/api/two-factor", StringComparison.OrdinalIgnoreCase)) return true;
        if (path.StartsWith("/api/sends", StringComparison.OrdinalIgnoreCase)) return true;
        // Emergency access, breach checks and plans have no branch of their own in HandleAsync;
        // they reach the misc handlers and get a 404 if those decline.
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

    public async Task HandleAsync(HttpListenerContext ctx)
    {
        // A missing URL is treated as "/", which no prefix in this method matches.
        string path = ctx.Request.Url?.AbsolutePath ?? "/";
        // Upper-cased so the comparisons against "POST", "GET" and others in the dispatchers and
        // in PublishIfMutatingAsync also work for lower-case methods.
        string method = ctx.Request.HttpMethod.ToUpperInvariant();
        // Any exception from a handler or the hub is logged and turned into a 500 API error, so it
        // does not propagate to the caller of HandleAsync.
        try
        {
            // Identity
            if (path.StartsWith("/identity/", StringComparison.OrdinalIgnoreCase))
            {
                await DispatchIdentityAsync(ctx, path, method);
                return;
            }

            // Account management
            if (path.StartsWith("/api/accounts", StringComparison.OrdinalIgnoreCase))
            {
                await DispatchAccountsAsync(ctx, path, method);
                return;
            }

            // Sync root
            if (path.Equals("/api/sync", StringComparison.OrdinalIgnoreCase))
            {
                LogMessage?.Invoke(this, $"[Bitwarden] sync BEGIN {method} {path}");
                // Times only the sync handler; the elapsed value goes into the DONE log line.
                System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
                await _sync.HandleSyncAsync(ctx);
                LogMessage?.Invoke(this, $"[Bitwarden] sync DONE {method} {path} elapsedMs={sw.ElapsedMilliseconds}");
                return;
            }

            if (path.Equals("/api/config", StringComparison.OrdinalIgnoreCase))
            {
                await _sync.HandleConfigAsync(ctx);
                return;
            }

            // Ciphers
            if (path.StartsWith("/api/ciphers", StringComparison.OrdinalIgnoreCase))
            {
                // Any cipher path containing "/attachment" gets BEGIN, HANDLER-DONE and
                // PUBLISH-DONE log lines, with the content type and length logged up front.
                bool isAttachment = path.Contains("/attachment", StringComparison.OrdinalIgnoreCase);
                if (isAttachment) LogMessage?.Invoke(this, $"[Bitwarden] attach BEGIN {method} {path} ct={ctx.Request.ContentType} len={ctx.Request.ContentLength64}");
                await _ciphers.HandleAsync(ctx, path, method);
                if (isAttachment) LogMessage?.Invoke(this, $"[Bitwarden] attach HANDLER-DONE {method} {path}");
                // Runs after the handler returns and publishes whatever status the handler wrote,
                // provided the method mutates and the bearer token resolves.
                await PublishIfMutatingAsync(ctx, method);
                if (isAttachment) LogMessage?.Invoke(this, $"[Bitwarden] attach PUBLISH-DONE {method} {path}");
                return;
            }

            // Folders
            if (path.StartsWith("/api/folders", StringComparison.OrdinalIgnoreCase))
            {
                await _folders.HandleAsync(ctx, path, method);
                await PublishIfMutatingAsync(ctx, method);
                return;
            }

            // Two-factor
            if (path.StartsWith("/api/two-factor", StringComparison.OrdinalIgnoreCase))
            {
                // Two-factor changes are not followed by a vault-sync push, unlike changes to
                // ciphers, folders and sends.
                await _twoFactor.HandleAsync(ctx, path, method);
                return;
            }

            // Sends
            if (path.StartsWith("/api/sends", StringComparison.OrdinalIgnoreCase))
            {
                await _sends.HandleAsync(ctx, path, method);
                await PublishIfMutatingAsync(ctx, method);
                return;
            }

            // Misc (hibp / emergency access / plans / etc.)
            if (await _misc.TryHandleAsync(ctx, path, method)) return;

            // Stubs for client surfaces that are not implemented.
            if (path.StartsWith("/api/devices", StringComparison.OrdinalIgnoreCase))
            {
                // Device calls get an empty 200 for any method and any sub-path, but only after
                // the misc handlers have had the first chance at them.
                await BwHttp.WriteEmptyAsync(ctx, 200);
                return;
            }

            if (path.StartsWith("/api/settings/domains", StringComparison.OrdinalIgnoreCase))
            {
                // Domain settings come from BwObjects.Domains, whatever the method.
                await BwHttp.WriteNodeAsync(ctx, BwObjects.Domains(), 200);
                return;
            }

            if (path.StartsWith("/api/organizations", StringComparison.OrdinalIgnoreCase)
                || path.StartsWith("/api/collections", StringComparison.OrdinalIgnoreCase))
            {
                // Organizations and collections are answered with an empty list in the same shape
                // the organizations branch of DispatchAccountsAsync uses, with a null continuation
                // token.
                JsonObject empty = new()
                {
                    ["data"] = new JsonArray(),
                    ["continuationToken"] = null,
                    ["object"] = "list",
                };
                await BwHttp.WriteNodeAsync(ctx, empty, 200);
                return;
            }

            // SignalR Hub: /notifications/hub/negotiate (POST) and /notifications/hub (WS).
            if (path.StartsWith("/notifications/hub", StringComparison.OrdinalIgnoreCase))
            {
                // Reached only after the misc handlers decline the path.
                await HandleNotificationsAsync(ctx, path, method);
                return;
            }

            // Any path that no branch above took ends here, including paths that CanHandle would
            // reject.
            await BwHttp.WriteApiErrorAsync(ctx, "Unknown Bitwarden endpoint.", 404);
        }
        catch (Exception ex)
        {
            // Only the exception message is logged, not the stack trace.
            LogMessage?.Invoke(this, $"[Bitwarden] {method} {path} failed: {ex.Message}");
            try { await BwHttp.WriteApiErrorAsync(ctx, "An unexpected error occurred.", 500); }
            catch { /* response may already be closed */ }
        }
    }

    private async Task DispatchIdentityAsync(HttpListenerContext ctx, string path, string method)
    {
        // Every identity route requires POST, so a GET to a known path gets the same 404 as an
        // unknown path; prelogin uses Contains, so extra trailing segments still match.
        if (path.EndsWith("/connect/token", StringComparison.OrdinalIgnoreCase) && method == "POST")
        {
            await _identity.HandleTokenAsync(ctx);
            return;
        }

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

        // "/accounts/register/finish" and the verification-email path do not end with
        // "/accounts/register", so this check takes only the bare registration path.
        if (path.EndsWith("/accounts/register", StringComparison.OrdinalIgnoreCase) && method == "POST")
        {
            await _identity.HandleRegisterAsync(ctx);
            return;
        }

        await BwHttp.WriteIdentityErrorAsync(ctx, "invalid_request", "Unknown identity endpoint.", 404);
    }

    private async Task DispatchAccountsAsync(HttpListenerContext ctx, string path, string method)
    {
        // Prelogin and register are also accepted under /identity/, and both routes go to the same
        // identity handlers.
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

        if (path.EndsWith("/accounts/profile", StringComparison.OrdinalIgnoreCase))
        {
            // Other methods on the profile path fall through the remaining checks and end at the
            // 404.
            if (method == "GET" || method == "PUT" || method == "POST")
            {
                await _accountsHandlers.HandleProfileAsync(ctx);
                return;
            }
        }

        // Unlike the neighbouring routes, keys are passed on for every method. "/accounts/keys"
        // does not end with "/accounts/key", so this route and key rotation never overlap.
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

        // Key rotation (change encryption key).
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

        // && binds tighter than ||, so this matches either a POST to /accounts/delete or a DELETE
        // to /accounts itself, and both go to one handler.
        if (path.EndsWith("/accounts/delete", StringComparison.OrdinalIgnoreCase) && method == "POST"
            || path.EndsWith("/accounts", StringComparison.OrdinalIgnoreCase) && method == "DELETE")
        {
            await _accountsHandlers.HandleDeleteAsync(ctx);
            return;
        }

        if (path.EndsWith("/accounts/organizations", StringComparison.OrdinalIgnoreCase))
        {
            // No organization support: authenticated callers get an empty list.
            BwAccount? account = BwAuth.Resolve(ctx, _tokens, _accounts);
            // The bearer token must resolve to an account; otherwise an empty 401 is sent.
            if (account is null)
            {
                await BwHttp.WriteEmptyAsync(ctx, 401);
                return;
            }
            JsonObject empty = new()
            {
                ["data"] = new JsonArray(),
                ["continuationToken"] = null,
                ["object"] = "list",
            };
            await BwHttp.WriteNodeAsync(ctx, empty, 200);
            return;
        }

        await BwHttp.WriteApiErrorAsync(ctx, "Unknown account endpoint.", 404);
    }

    private async Task HandleNotificationsAsync(HttpListenerContext ctx, string path, string method)
    {
        // When config disables the hub, every notifications path, negotiate included, answers with
        // an empty 404.
        if (!_notificationsHubEnabled())
        {
            await BwHttp.WriteEmptyAsync(ctx, 404);
            return;
        }

        if (path.EndsWith("/negotiate", StringComparison.OrdinalIgnoreCase))
        {
            // Negotiate authenticates with the Authorization header, while the WebSocket request
            // below uses a query-string token.
            BwAccount? account = BwAuth.Resolve(ctx, _tokens, _accounts);
            if (account is null)
            {
                await BwHttp.WriteEmptyAsync(ctx, 401);
                return;
            }
            // A fresh id is made per call and reused as the connection token; the response offers
            // only WebSockets, in text and binary formats.
            string connectionId = Guid.NewGuid().ToString("N");
            JsonObject negotiate = new()
            {
                ["connectionId"] = connectionId,
                ["connectionToken"] = connectionId,
                ["negotiateVersion"] = 1,
                ["availableTransports"] = new JsonArray
                {
                    new JsonObject { ["transport"] = "WebSockets", ["transferFormats"] = new JsonArray { "Text", "Binary" } },
                },
            };
            await BwHttp.WriteNodeAsync(ctx, negotiate, 200);
            return;
        }

        // WebSocket upgrade: /notifications/hub?access_token=<jwt>
        if (ctx.Request.IsWebSocketRequest)
        {
            // ResolveToken applies the same checks as header auth, including rejecting
            // refresh-scoped tokens.
            string? token = ctx.Request.QueryString["access_token"];
            BwAccount? account = BwAuth.ResolveToken(token, _tokens, _accounts);
            if (account is null)
            {
                // Status is set and the response closed before any upgrade, so the client gets a
                // plain 401.
                ctx.Response.StatusCode = 401;
                ctx.Response.Close();
                return;
            }
            LogMessage?.Invoke(this, $"[Bitwarden] hub WS-ACCEPT-BEGIN userId={account.Id}");
            System.Net.WebSockets.HttpListenerWebSocketContext wsCtx = await ctx.AcceptWebSocketAsync(null);
            LogMessage?.Invoke(this, $"[Bitwarden] hub WS-ACCEPTED userId={account.Id}");
            // Awaited until the connection ends, with no cancellation, so this HandleAsync call
            // stays pending for the life of the socket.
            await _hub.RunConnectionAsync(wsCtx.WebSocket, account.Id, CancellationToken.None, msg => LogMessage?.Invoke(this, msg));
            LogMessage?.Invoke(this, $"[Bitwarden] hub WS-CONNECTION-ENDED userId={account.Id}");
            return;
        }

        // Requests to the hub path that are neither negotiate nor WebSocket get an empty 404.
        await BwHttp.WriteEmptyAsync(ctx, 404);
    }

    private async Task PublishIfMutatingAsync(HttpListenerContext ctx, string method)
    {
        // GET and other non-mutating methods never trigger a push.
        if (!(method == "POST" || method == "PUT" || method == "DELETE")) return;
        BwAccount? account = BwAuth.Resolve(ctx, _tokens, _accounts);
        // Requests without a resolvable bearer token skip the push silently.
        if (account is not null) await _hub.PublishVaultSyncAsync(account.Id);
    }

    private static string ResolveSigningKey(FileServerConfig config)
    {
        // Tried in this order: the explicit key if it is not blank, then the pepper with a "bw-"
        // prefix, then two 32-hex-digit GUIDs joined into 64 random characters. That random
        // fallback differs for each module instance.
        if (!string.IsNullOrWhiteSpace(config.BitwardenJwtSigningKey)) return config.BitwardenJwtSigningKey!;
        if (!string.IsNullOrWhiteSpace(config.MobileBackupEncryptionPepper)) return "bw-" + config.MobileBackupEncryptionPepper;
        return Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
    }
}
