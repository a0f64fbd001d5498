using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Newtonsoft.Json.Linq;
using SNIAndYarp.Helpers;

namespace SNIAndYarp.Services;

/// <summary>
/// ACME (RFC 8555) HTTP-01 client used as the fallback issuer. Each host gets its own order: the
/// key authorization is published in ZeroSslService._verifyValues, which the :80 pipeline serves
/// under /.well-known/acme-challenge/, and the issued chain plus a new key is installed like a
/// ZeroSSL certificate. The directory comes from StaticValues.AcmeDirectoryUrl; the account key
/// lives for the process.
/// </summary>
public static class LetsEncryptService
{
    private static readonly HttpClient Http = new() { Timeout = CertificateHttp.RequestTimeout };
    private static readonly ECDsa AccountKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private static string? _accountUrl;
    private static string? _nonce;

    public static async Task<bool> TryCreateSingleHostCertificateAsync(List<string> domains, long domainId, CancellationToken ct)
    {
        await Gate.WaitAsync(ct);
        try
        {
            var directory = await GetJsonAsync(StaticValues.AcmeDirectoryUrl, "ACME directory", ct);
            foreach (var host in domains)
            {
                var pem = await IssueAsync(directory, host, ct);
                ZeroSslService.InstallCertificate(pem, [host], domainId);
                AppLogger.LogInformation("ACME sertifikası yüklendi: " + host);
            }
            return true;
        }
        catch (CertificateProviderException ex)
        {
            AppLogger.LogWarning("ACME HTTP-01 hatası: " + ex.Message);
            return false;
        }
        finally
        {
            Gate.Release();
        }
    }

    private static async Task<string> IssueAsync(JObject directory, string host, CancellationToken ct)
    {
        var newNonceUrl = directory["newNonce"]!.ToString();
        if (_accountUrl == null)
        {
            var (_, account) = await PostAsync(directory["newAccount"]!.ToString(), newNonceUrl, new JObject { ["termsOfServiceAgreed"] = true }, "ACME account", ct, useJwk: true);
            _accountUrl = account.Headers.Location?.ToString() ?? throw new CertificateProviderException("ACME account: no account URL.");
        }

        var (order, orderResponse) = await PostAsync(directory["newOrder"]!.ToString(), newNonceUrl,
            new JObject { ["identifiers"] = new JArray(new JObject { ["type"] = "dns", ["value"] = host }) }, "ACME order", ct);
        var orderUrl = orderResponse.Headers.Location?.ToString() ?? throw new CertificateProviderException("ACME order: no order URL.");

        var published = new List<string>();
        try
        {
            foreach (var authorizationUrl in order["authorizations"]!.Values<string>())
            {
                var (authorization, _) = await PostAsync(authorizationUrl!, newNonceUrl, null, "ACME authorization", ct);
                if (authorization["status"]?.ToString() == "valid") continue;
                var challenge = authorization["challenges"]?.FirstOrDefault(c => c["type"]?.ToString() == "http-01")
                    ?? throw new CertificateProviderException("ACME authorization has no http-01 challenge.");
                var token = challenge["token"]!.ToString();
                ZeroSslService._verifyValues[token] = token + "." + Thumbprint();
                published.Add(token);
                await PostAsync(challenge["url"]!.ToString(), newNonceUrl, new JObject(), "ACME challenge", ct);
                await PollAsync(authorizationUrl!, newNonceUrl, "valid", "ACME authorization", ct);
            }

            using var certificateKey = RSA.Create(2048);
            var csr = new CertificateRequest("CN=" + host, certificateKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var san = new SubjectAlternativeNameBuilder();
            san.AddDnsName(host);
            csr.CertificateExtensions.Add(san.Build());
            await PostAsync(order["finalize"]!.ToString(), newNonceUrl, new JObject { ["csr"] = Base64Url(csr.CreateSigningRequest()) }, "ACME finalize", ct);
            var finished = await PollAsync(orderUrl, newNonceUrl, "valid", "ACME order", ct);

            var (_, certificate) = await PostAsync(finished["certificate"]!.ToString(), newNonceUrl, null, "ACME certificate", ct, rawBody: true);
            var chain = await certificate.Content.ReadAsStringAsync(ct);
            return chain.Trim() + "\n" + certificateKey.ExportPkcs8PrivateKeyPem();
        }
        finally
        {
            foreach (var token in published) ZeroSslService._verifyValues.TryRemove(token, out _);
        }
    }

    private static async Task<JObject> PollAsync(string url, string newNonceUrl, string wanted, string operation, CancellationToken ct)
    {
        while (true)
        {
            var (resource, _) = await PostAsync(url, newNonceUrl, null, operation, ct);
            var status = resource["status"]?.ToString();
            if (status == wanted) return resource;
            if (status is "invalid" or "revoked" or "deactivated" or "expired")
                throw new CertificateProviderException($"{operation}: status {status}.");
            await Task.Delay(TimeSpan.FromSeconds(1), ct);
        }
    }

    /// <summary>Signed POST (payload null = POST-as-GET). Retries once on badNonce.</summary>
    private static async Task<(JObject Body, HttpResponseMessage Response)> PostAsync(string url, string newNonceUrl, JObject? payload, string operation, CancellationToken ct, bool useJwk = false, bool rawBody = false)
    {
        for (var attempt = 0; ; attempt++)
        {
            _nonce ??= await FetchNonceAsync(newNonceUrl, ct);
            var header = new JObject { ["alg"] = "ES256", ["nonce"] = _nonce, ["url"] = url };
            if (useJwk) header["jwk"] = Jwk(); else header["kid"] = _accountUrl;
            var protectedPart = Base64Url(Encoding.UTF8.GetBytes(header.ToString(Newtonsoft.Json.Formatting.None)));
            var payloadPart = payload == null ? "" : Base64Url(Encoding.UTF8.GetBytes(payload.ToString(Newtonsoft.Json.Formatting.None)));
            var signature = Base64Url(AccountKey.SignData(Encoding.ASCII.GetBytes(protectedPart + "." + payloadPart), HashAlgorithmName.SHA256));
            var jws = new JObject { ["protected"] = protectedPart, ["payload"] = payloadPart, ["signature"] = signature };
            var content = new StringContent(jws.ToString(Newtonsoft.Json.Formatting.None), Encoding.UTF8);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/jose+json");

            HttpResponseMessage response;
            try
            {
                response = await Http.PostAsync(url, content, ct);
            }
            catch (HttpRequestException ex)
            {
                throw new CertificateProviderException($"{operation}: connection failed ({ex.HttpRequestError}).");
            }
            _nonce = response.Headers.TryGetValues("Replay-Nonce", out var nonces) ? nonces.FirstOrDefault() : null;
            var text = rawBody && response.IsSuccessStatusCode ? "{}" : await response.Content.ReadAsStringAsync(ct);
            JObject body;
            try { body = text.Length == 0 ? new JObject() : JObject.Parse(text); }
            catch (Newtonsoft.Json.JsonException) { throw new CertificateProviderException($"{operation}: response is not valid JSON."); }
            if (response.IsSuccessStatusCode) return (body, response);
            if (attempt == 0 && body["type"]?.ToString() == "urn:ietf:params:acme:error:badNonce") continue;
            throw new CertificateProviderException($"{operation}: HTTP {(int)response.StatusCode} ({body["type"]?.ToString() ?? "no error type"}).");
        }
    }

    private static async Task<string> FetchNonceAsync(string newNonceUrl, CancellationToken ct)
    {
        try
        {
            using var response = await Http.SendAsync(new HttpRequestMessage(HttpMethod.Head, newNonceUrl), ct);
            return response.Headers.TryGetValues("Replay-Nonce", out var values) ? values.First() : throw new CertificateProviderException("ACME nonce: none returned.");
        }
        catch (HttpRequestException ex)
        {
            throw new CertificateProviderException($"ACME nonce: connection failed ({ex.HttpRequestError}).");
        }
    }

    private static async Task<JObject> GetJsonAsync(string url, string operation, CancellationToken ct) =>
        await CertificateHttp.JsonAsync(Http, () => new HttpRequestMessage(HttpMethod.Get, url), operation, ct);

    private static JObject Jwk()
    {
        var parameters = AccountKey.ExportParameters(false);
        return new JObject { ["crv"] = "P-256", ["kty"] = "EC", ["x"] = Base64Url(parameters.Q.X!), ["y"] = Base64Url(parameters.Q.Y!) };
    }

    /// <summary>RFC 7638 thumbprint: SHA-256 over the JWK members in lexical order.</summary>
    private static string Thumbprint()
    {
        var jwk = Jwk();
        var canonical = $"{{\"crv\":\"P-256\",\"kty\":\"EC\",\"x\":\"{jwk["x"]}\",\"y\":\"{jwk["y"]}\"}}";
        return Base64Url(SHA256.HashData(Encoding.UTF8.GetBytes(canonical)));
    }

    private static string Base64Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
