// Stand-in for an OpenID Connect identity provider (the admin-configured SSO issuer of the file
// server's OIDC login): discovery, JWKS, an authorization endpoint that signs in one fixed person at
// once, and a token endpoint that checks the client secret and PKCE and returns an RS256 ID token.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Stubs.OidcProvider;

public sealed class OidcProvider : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly RSA _key = RSA.Create(2048);
    private readonly ConcurrentDictionary<string, (string ClientId, string RedirectUri, string? Nonce, string Challenge)> _codes = new();
    private readonly CancellationTokenSource _stop = new();
    private const string Kid = "stub-key-1";

    public string Issuer { get; }
    public string ClientId { get; init; } = "file-server";
    public string ClientSecret { get; init; } = "stub-secret";
    /// <summary>Who the authorization endpoint signs in.</summary>
    public string Subject { get; set; } = "user-1";
    public string Email { get; set; } = "user1@example.test";
    public string PreferredUsername { get; set; } = "user1";

    public OidcProvider(int port)
    {
        Issuer = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(Issuer + "/");
        _listener.Start();
        _ = Task.Run(LoopAsync);
    }

    private static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private async Task LoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; }
            try { await HandleAsync(ctx); }
            catch { ctx.Response.StatusCode = 500; }
            finally { try { ctx.Response.Close(); } catch { } }
        }
    }

    private static async Task JsonAsync(HttpListenerResponse res, object body, int status = 200)
    {
        res.StatusCode = status;
        res.ContentType = "application/json";
        var bytes = JsonSerializer.SerializeToUtf8Bytes(body);
        await res.OutputStream.WriteAsync(bytes);
    }

    private async Task HandleAsync(HttpListenerContext ctx)
    {
        var path = ctx.Request.Url!.AbsolutePath;
        switch (path)
        {
            case "/.well-known/openid-configuration":
                await JsonAsync(ctx.Response, new Dictionary<string, object>
                {
                    ["issuer"] = Issuer,
                    ["authorization_endpoint"] = Issuer + "/authorize",
                    ["token_endpoint"] = Issuer + "/token",
                    ["jwks_uri"] = Issuer + "/jwks",
                    ["response_types_supported"] = new[] { "code" },
                    ["code_challenge_methods_supported"] = new[] { "S256" },
                    ["id_token_signing_alg_values_supported"] = new[] { "RS256" },
                    ["token_endpoint_auth_methods_supported"] = new[] { "client_secret_basic", "client_secret_post" },
                });
                return;
            case "/jwks":
                var p = _key.ExportParameters(false);
                await JsonAsync(ctx.Response, new { keys = new[] { new { kty = "RSA", kid = Kid, use = "sig", alg = "RS256", n = B64(p.Modulus!), e = B64(p.Exponent!) } } });
                return;
            case "/authorize":
            {
                var q = ctx.Request.QueryString;
                if (q["client_id"] != ClientId || q["response_type"] != "code" || q["code_challenge_method"] != "S256" || string.IsNullOrEmpty(q["redirect_uri"]))
                {
                    ctx.Response.StatusCode = 400;
                    return;
                }
                var code = B64(RandomNumberGenerator.GetBytes(24));
                _codes[code] = (ClientId, q["redirect_uri"]!, q["nonce"], q["code_challenge"] ?? "");
                ctx.Response.StatusCode = 302;
                ctx.Response.Headers["Location"] = q["redirect_uri"] + "?code=" + Uri.EscapeDataString(code) + "&state=" + Uri.EscapeDataString(q["state"] ?? "");
                return;
            }
            case "/token":
            {
                var form = System.Web.HttpUtility.ParseQueryString(await new StreamReader(ctx.Request.InputStream).ReadToEndAsync());
                var (id, secret) = (form["client_id"], form["client_secret"]);
                var auth = ctx.Request.Headers["Authorization"];
                if (auth != null && auth.StartsWith("Basic ", StringComparison.Ordinal))
                {
                    var pair = Encoding.UTF8.GetString(Convert.FromBase64String(auth[6..])).Split(':', 2);
                    (id, secret) = (Uri.UnescapeDataString(pair[0]), Uri.UnescapeDataString(pair[1]));
                }
                if (id != ClientId || secret != ClientSecret)
                {
                    await JsonAsync(ctx.Response, new { error = "invalid_client" }, 401);
                    return;
                }
                if (form["grant_type"] != "authorization_code" || !_codes.TryRemove(form["code"] ?? "", out var grant)
                    || grant.RedirectUri != form["redirect_uri"]
                    || B64(SHA256.HashData(Encoding.ASCII.GetBytes(form["code_verifier"] ?? ""))) != grant.Challenge)
                {
                    await JsonAsync(ctx.Response, new { error = "invalid_grant" }, 400);
                    return;
                }
                var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                var header = B64(JsonSerializer.SerializeToUtf8Bytes(new { alg = "RS256", kid = Kid, typ = "JWT" }));
                var payload = B64(JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object?>
                {
                    ["iss"] = Issuer, ["aud"] = ClientId, ["sub"] = Subject, ["email"] = Email, ["email_verified"] = true,
                    ["preferred_username"] = PreferredUsername, ["nonce"] = grant.Nonce, ["iat"] = now, ["exp"] = now + 300,
                }));
                var signature = _key.SignData(Encoding.ASCII.GetBytes(header + "." + payload), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                await JsonAsync(ctx.Response, new { access_token = B64(RandomNumberGenerator.GetBytes(16)), token_type = "Bearer", expires_in = 300, id_token = $"{header}.{payload}.{B64(signature)}" });
                return;
            }
            default:
                ctx.Response.StatusCode = 404;
                return;
        }
    }

    public void Dispose()
    {
        _stop.Cancel();
        try { _listener.Stop(); } catch { }
        _key.Dispose();
    }
}
