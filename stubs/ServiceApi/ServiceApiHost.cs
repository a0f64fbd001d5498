// Stands in for the tunnel service's API and the certificate authorities it fronts, on loopback:
//  - service API: /get-wildcard-domains (whose roots' wildcard certificates it installs on the edge),
//    /domainsslverification/CreateCertificateAsync (ZeroSSL order with a new key), /tunnelauth/verify
//    and /tunnelauth/login (tunnel SSO);
//  - ZeroSSL REST: /certificates/{id}, /certificates/{id}/challenges (HTTP file validation against
//    the edge's HTTP port), /certificates/{id}/download/return;
//  - ACME (RFC 8555) HTTP-01 under /acme/ with ES256 JWS checks and nonces.
// Domain validation fetches http://127.0.0.1:{ValidationPort}/... with the domain as Host header.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace ServiceApiStandIn;

public sealed class ServiceApiHost : IAsyncDisposable
{
    private sealed class ZeroSslOrder
    {
        public required string Id;
        public required List<string> Domains;
        public required CertificateRequest Request;
        public required string FileName;
        public required string[] FileContent;
        public string Status = "draft";
        public string? CertificatePem;
    }

    private sealed class AcmeOrder
    {
        public required string Id;
        public required string Account;
        public required List<string> Domains;
        public required Dictionary<string, (string Domain, string Token, string Status)> Authorizations;
        public string Status = "pending";
        public string? CertificatePem;
    }

    private readonly WebApplication _app;
    private readonly LocalCa _ca = new();
    private readonly HttpClient _validator = new() { Timeout = TimeSpan.FromSeconds(10) };
    private readonly ConcurrentDictionary<string, ZeroSslOrder> _zeroSsl = new();
    private readonly ConcurrentDictionary<string, ECDsa> _accounts = new();
    private readonly ConcurrentDictionary<string, AcmeOrder> _acmeOrders = new();
    private readonly ConcurrentDictionary<string, byte> _nonces = new();
    private readonly ConcurrentDictionary<string, string> _tunnelTokens = new();
    private string Base => "http://127.0.0.1:" + Port;
    /// <summary>The platform's wildcard roots; tunnel.example is the edge's fallback root.</summary>
    private static readonly string[] WildcardRoots = ["tunnel-service.example", "tunnel.example"];

    public int Port { get; }
    public int ValidationPort { get; set; }
    public string AccessKey { get; set; } = "stand-in-access-key";
    public string ApiToken { get; set; } = "stand-in-api-token";
    public string RootPem => _ca.RootPem;

    public ServiceApiHost(int port, int validationPort)
    {
        Port = port;
        ValidationPort = validationPort;
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls(Base);
        _app = builder.Build();
        Map(_app);
    }

    public Task StartAsync() => _app.StartAsync();
    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();
    public async ValueTask DisposeAsync() => await _app.DisposeAsync();

    /// <summary>
    /// Installs the platform's wildcard certificate for each root, signed by the local CA, in the edge's
    /// certificate folder as cert.pem_&lt;root&gt;.pem (as the service provisions its nodes); the edge
    /// presents the one of its fallback root to names that have no certificate yet.
    /// </summary>
    public void InstallPlatformCertificates(string certCacheDirectory)
    {
        Directory.CreateDirectory(certCacheDirectory);
        foreach (var root in WildcardRoots)
        {
            using var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=*." + root, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            File.WriteAllText(Path.Combine(certCacheDirectory, "cert.pem_" + root + ".pem"),
                _ca.IssuePem(request, [root, "*." + root]) + _ca.RootPem + key.ExportPkcs8PrivateKeyPem());
        }
    }

    /// <summary>Lets the token sign a visitor in to the tunnel (as the service's login would).</summary>
    public void AllowTunnelToken(Guid tunnelId, string token) => _tunnelTokens[token] = tunnelId.ToString();

    private void Map(WebApplication app)
    {
        app.MapGet("/get-wildcard-domains", () => Results.Json(WildcardRoots));

        app.MapGet("/tunnelauth/verify", (string tunnelId, string token) =>
            Results.Json(new { allowed = _tunnelTokens.TryGetValue(token, out var t) && t == tunnelId, reason = "stand-in" }));
        app.MapGet("/tunnelauth/login", () => Results.Content("<html><body>Sign in</body></html>", "text/html"));

        app.MapGet("/domainsslverification/CreateCertificateAsync", (HttpRequest request) =>
        {
            if (request.Query["token"] != ApiToken) return Results.StatusCode(401);
            var domains = request.Query["domains"].Where(d => !string.IsNullOrEmpty(d)).Select(d => d!).ToList();
            if (domains.Count == 0) return Results.BadRequest();
            var key = RSA.Create(2048);
            var order = new ZeroSslOrder
            {
                Id = Guid.NewGuid().ToString("N"),
                Domains = domains,
                Request = new CertificateRequest("CN=" + domains[0], key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1),
                FileName = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)) + ".txt",
                FileContent = [Convert.ToHexString(RandomNumberGenerator.GetBytes(32)), "comodoca.com", Guid.NewGuid().ToString("N")]
            };
            _zeroSsl[order.Id] = order;
            return Results.Json(new JsonObject
            {
                ["Item1"] = order.Id,
                ["Item2"] = string.Join("\n", order.FileContent),
                ["Item3"] = order.FileName,
                ["Item4"] = key.ExportPkcs8PrivateKeyPem()
            });
        });

        app.MapGet("/certificates/{id}", (string id, HttpRequest request) =>
        {
            if (request.Query["access_key"] != AccessKey) return ZeroSslError("invalid_access_key");
            if (!_zeroSsl.TryGetValue(id, out var order)) return ZeroSslError("certificate_not_found");
            var methods = new JsonObject();
            foreach (var domain in order.Domains)
                methods[domain] = new JsonObject
                {
                    ["file_validation_url_http"] = $"http://{domain}/.well-known/pki-validation/{order.FileName}",
                    ["file_validation_content"] = new JsonArray(order.FileContent.Select(l => (JsonNode)l!).ToArray())
                };
            return Results.Json(new JsonObject
            {
                ["id"] = order.Id,
                ["status"] = order.Status,
                ["common_name"] = order.Domains[0],
                ["additional_domains"] = string.Join(",", order.Domains.Skip(1)),
                ["validation_type"] = order.Status == "draft" ? null : "HTTP_CSR_HASH",
                ["validation"] = new JsonObject { ["other_methods"] = methods }
            });
        });

        app.MapPost("/certificates/{id}/challenges", async (string id, HttpRequest request) =>
        {
            if (request.Query["access_key"] != AccessKey) return ZeroSslError("invalid_access_key");
            if (!_zeroSsl.TryGetValue(id, out var order)) return ZeroSslError("certificate_not_found");
            order.Status = "pending_validation";
            foreach (var domain in order.Domains)
            {
                var served = await FetchAsync(domain, "/.well-known/pki-validation/" + order.FileName);
                if (served?.Replace("\r", "").Trim() != string.Join("\n", order.FileContent))
                {
                    order.Status = "cancelled";
                    return ZeroSslError("domain_control_validation_failed");
                }
            }
            order.CertificatePem = _ca.IssuePem(order.Request, order.Domains);
            order.Status = "issued";
            return Results.Json(new { success = true });
        });

        app.MapGet("/certificates/{id}/download/return", (string id, HttpRequest request) =>
        {
            if (request.Query["access_key"] != AccessKey) return ZeroSslError("invalid_access_key");
            if (!_zeroSsl.TryGetValue(id, out var order) || order.CertificatePem == null) return ZeroSslError("certificate_not_issued");
            return Results.Json(new JsonObject { ["certificate.crt"] = order.CertificatePem, ["ca_bundle.crt"] = _ca.RootPem });
        });

        app.MapGet("/acme/directory", () => Results.Json(new
        {
            newNonce = Base + "/acme/new-nonce",
            newAccount = Base + "/acme/new-account",
            newOrder = Base + "/acme/new-order"
        }));
        app.MapMethods("/acme/new-nonce", ["HEAD", "GET"], (HttpContext context) =>
        {
            context.Response.Headers["Replay-Nonce"] = NewNonce();
            return Results.Ok();
        });
        app.MapPost("/acme/{*rest}", AcmeAsync);
    }

    private static IResult ZeroSslError(string type) =>
        Results.Json(new { success = false, error = new { code = 0, type } });

    private async Task<string?> FetchAsync(string domain, string path)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, $"http://127.0.0.1:{ValidationPort}{path}");
            request.Headers.Host = domain;
            using var response = await _validator.SendAsync(request);
            return response.IsSuccessStatusCode ? await response.Content.ReadAsStringAsync() : null;
        }
        catch (HttpRequestException)
        {
            return null;
        }
    }

    private string NewNonce()
    {
        var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        _nonces[nonce] = 0;
        return nonce;
    }

    private async Task<IResult> AcmeAsync(HttpContext context, string rest)
    {
        context.Response.Headers["Replay-Nonce"] = NewNonce();
        var jws = JsonNode.Parse(await new StreamReader(context.Request.Body).ReadToEndAsync())!;
        var protectedPart = jws["protected"]!.GetValue<string>();
        var payloadPart = jws["payload"]!.GetValue<string>();
        var header = JsonNode.Parse(FromBase64Url(protectedPart))!;
        if (!_nonces.TryRemove(header["nonce"]?.GetValue<string>() ?? "", out _))
            return AcmeError("badNonce", 400);
        if (header["url"]?.GetValue<string>() != Base + "/acme/" + rest)
            return AcmeError("unauthorized", 401);

        ECDsa? key;
        string account;
        if (header["jwk"] is JsonNode jwk)
        {
            key = ECDsa.Create(new ECParameters
            {
                Curve = ECCurve.NamedCurves.nistP256,
                Q = new ECPoint { X = FromBase64Url(jwk["x"]!.GetValue<string>()), Y = FromBase64Url(jwk["y"]!.GetValue<string>()) }
            });
            account = Base + "/acme/account/" + Thumbprint(key);
        }
        else
        {
            account = header["kid"]?.GetValue<string>() ?? "";
            _accounts.TryGetValue(account, out key);
        }
        if (key == null || !key.VerifyData(Encoding.ASCII.GetBytes(protectedPart + "." + payloadPart),
                FromBase64Url(jws["signature"]!.GetValue<string>()), HashAlgorithmName.SHA256))
            return AcmeError("unauthorized", 401);
        var payload = payloadPart.Length == 0 ? null : JsonNode.Parse(FromBase64Url(payloadPart));
        var parts = rest.Split('/');

        switch (parts[0])
        {
            case "new-account":
                _accounts[account] = key;
                context.Response.Headers.Location = account;
                return Results.Json(new { status = "valid" }, statusCode: 201);
            case "new-order":
            {
                var domains = payload!["identifiers"]!.AsArray().Select(i => i!["value"]!.GetValue<string>()).ToList();
                var order = new AcmeOrder
                {
                    Id = Guid.NewGuid().ToString("N"),
                    Account = account,
                    Domains = domains,
                    Authorizations = domains.ToDictionary(_ => Guid.NewGuid().ToString("N"), d => (d, Convert.ToHexString(RandomNumberGenerator.GetBytes(16)), "pending"))
                };
                _acmeOrders[order.Id] = order;
                context.Response.Headers.Location = Base + "/acme/order/" + order.Id;
                return Results.Json(OrderJson(order), statusCode: 201);
            }
            case "authz" or "chall":
            {
                var order = _acmeOrders.Values.FirstOrDefault(o => o.Account == account && o.Authorizations.ContainsKey(parts[1]));
                if (order == null) return AcmeError("malformed", 404);
                var (domain, token, status) = order.Authorizations[parts[1]];
                if (parts[0] == "chall" && status == "pending")
                {
                    var served = await FetchAsync(domain, "/.well-known/acme-challenge/" + token);
                    status = served?.Trim() == token + "." + Thumbprint(key) ? "valid" : "invalid";
                    order.Authorizations[parts[1]] = (domain, token, status);
                    if (order.Authorizations.Values.All(a => a.Status == "valid")) order.Status = "ready";
                    else if (status == "invalid") order.Status = "invalid";
                }
                var challenge = new JsonObject { ["type"] = "http-01", ["url"] = Base + "/acme/chall/" + parts[1], ["token"] = token, ["status"] = status };
                return parts[0] == "chall"
                    ? Results.Json(challenge)
                    : Results.Json(new JsonObject { ["status"] = status, ["identifier"] = new JsonObject { ["type"] = "dns", ["value"] = domain }, ["challenges"] = new JsonArray(challenge) });
            }
            case "order" or "cert":
            {
                if (!_acmeOrders.TryGetValue(parts[1], out var order) || order.Account != account) return AcmeError("malformed", 404);
                if (parts[0] == "cert")
                    return order.CertificatePem == null ? AcmeError("malformed", 404) : Results.Text(order.CertificatePem + _ca.RootPem, "application/pem-certificate-chain");
                if (parts.Length == 3 && parts[2] == "finalize")
                {
                    if (order.Status != "ready") return AcmeError("orderNotReady", 403);
                    var csr = CertificateRequest.LoadSigningRequest(FromBase64Url(payload!["csr"]!.GetValue<string>()), HashAlgorithmName.SHA256,
                        CertificateRequestLoadOptions.SkipSignatureValidation);
                    order.CertificatePem = _ca.IssuePem(csr, order.Domains);
                    order.Status = "valid";
                }
                return Results.Json(OrderJson(order));
            }
        }
        return AcmeError("malformed", 404);
    }

    private JsonObject OrderJson(AcmeOrder order)
    {
        var json = new JsonObject
        {
            ["status"] = order.Status,
            ["identifiers"] = new JsonArray(order.Domains.Select(d => (JsonNode)new JsonObject { ["type"] = "dns", ["value"] = d }).ToArray()),
            ["authorizations"] = new JsonArray(order.Authorizations.Keys.Select(a => (JsonNode)(Base + "/acme/authz/" + a)).ToArray()),
            ["finalize"] = Base + "/acme/order/" + order.Id + "/finalize"
        };
        if (order.CertificatePem != null) json["certificate"] = Base + "/acme/cert/" + order.Id;
        return json;
    }

    private static IResult AcmeError(string type, int status) =>
        Results.Json(new { type = "urn:ietf:params:acme:error:" + type }, statusCode: status, contentType: "application/problem+json");

    private static string Thumbprint(ECDsa key)
    {
        var q = key.ExportParameters(false).Q;
        var canonical = $"{{\"crv\":\"P-256\",\"kty\":\"EC\",\"x\":\"{ToBase64Url(q.X!)}\",\"y\":\"{ToBase64Url(q.Y!)}\"}}";
        return ToBase64Url(SHA256.HashData(Encoding.UTF8.GetBytes(canonical)));
    }

    private static string ToBase64Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] FromBase64Url(string text)
    {
        var s = text.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }
}
