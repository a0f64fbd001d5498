using System.Net;
using System.Text.Json.Nodes;
using FileServerLib.Bitwarden.Models;
using FileServerLib.Bitwarden.Services;

namespace FileServerLib.Bitwarden.Handlers;

/// <summary>
/// /api/two-factor*: the authenticator-app (TOTP, provider type 0) second factor. The client
/// gets a fresh secret, shows it as a QR code, and sends it back with a first code to enable it.
/// Every call except the list needs the master password hash.
/// </summary>
internal sealed class BwTwoFactorHandlers
{
    private readonly BitwardenAccountService _accounts;
    private readonly BitwardenTokenService _tokens;

    public BwTwoFactorHandlers(BitwardenAccountService accounts, BitwardenTokenService tokens)
        { _accounts = accounts; _tokens = tokens; }

    public async Task HandleAsync(HttpListenerContext ctx, string path, string method)
    {
        var account = BwAuth.Resolve(ctx, _tokens, _accounts);
        if (account is null) { await BwHttp.WriteEmptyAsync(ctx, 401); return; }

        string sub = path.Length > "/api/two-factor".Length ? path["/api/two-factor".Length..].Trim('/').ToLowerInvariant() : "";
        if (sub.Length == 0 && method == "GET")
        {
            var providers = new JsonArray();
            if (account.TotpEnabled)
                providers.Add(new JsonObject { ["enabled"] = true, ["type"] = 0, ["object"] = "twoFactorProvider" });
            await BwHttp.WriteNodeAsync(ctx, new JsonObject { ["data"] = providers, ["continuationToken"] = null, ["object"] = "list" });
            return;
        }

        var root = await BwHttp.ReadJsonObjectAsync(ctx, BwHttp.AnonymousBodyLimit);
        if (!_accounts.VerifyMasterPassword(account, Str(root, "masterPasswordHash")))
        { await BwHttp.WriteApiErrorAsync(ctx, "Invalid master password.", 400); return; }

        if (sub == "get-authenticator" && method == "POST")
        {
            // An enabled authenticator shows its secret; otherwise a new one is offered and only
            // stored once the client confirms it with a code.
            await WriteAuthenticatorAsync(ctx, account.TotpEnabled, account.TotpEnabled ? account.TotpSecret! : BwTotp.GenerateSecret());
            return;
        }

        if (sub == "authenticator" && (method == "PUT" || method == "POST"))
        {
            string? key = Str(root, "key")?.Replace(" ", "").ToUpperInvariant();
            string? token = Str(root, "token");
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(token) || !BwTotp.TryVerify(key, token, out var step))
            { await BwHttp.WriteApiErrorAsync(ctx, "Invalid token.", 400); return; }
            _accounts.EnableTotp(account, key, step);
            await WriteAuthenticatorAsync(ctx, true, key);
            return;
        }

        if (sub == "disable" && (method == "PUT" || method == "POST"))
        {
            _accounts.DisableTwoFactor(account);
            await BwHttp.WriteNodeAsync(ctx, new JsonObject { ["enabled"] = false, ["type"] = 0, ["object"] = "twoFactorProvider" });
            return;
        }

        if (sub == "get-recover" && method == "POST")
        {
            await BwHttp.WriteNodeAsync(ctx, new JsonObject { ["code"] = account.TwoFactorRecoveryCode, ["object"] = "twoFactorRecover" });
            return;
        }

        await BwHttp.WriteApiErrorAsync(ctx, "Unknown two-factor endpoint.", 404);
    }

    private static Task WriteAuthenticatorAsync(HttpListenerContext ctx, bool enabled, string key)
        => BwHttp.WriteNodeAsync(ctx, new JsonObject { ["enabled"] = enabled, ["key"] = key, ["object"] = "twoFactorAuthenticator" });

    private static string? Str(JsonObject? root, string name)
    {
        try { return root?[name]?.GetValue<string>(); }
        catch { return null; }
    }
}
