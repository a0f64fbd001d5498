using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace FileServerLib.Tests.Services;

/// <summary>Registers and signs in with a software authenticator: an ES256 key, "none" attestation, CBOR by hand.</summary>
[Collection("svc")]
public class PasskeyTests
{
    private readonly SvcServer _s;
    public PasskeyTests(SvcServer s) => _s = s;

    private static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] CborBytes(byte[] b) =>
        b.Length < 24 ? [(byte)(0x40 | b.Length), .. b] : b.Length < 256 ? [0x58, (byte)b.Length, .. b] : [0x59, (byte)(b.Length >> 8), (byte)b.Length, .. b];

    private static byte[] CborText(string s) => [(byte)(0x60 | s.Length), .. Encoding.UTF8.GetBytes(s)];

    private static JsonNode Options(JsonNode reply) => (reply["options"] ?? reply["data"]!["options"])!;

    private HttpRequestMessage Post(string url, object body)
    {
        var req = new HttpRequestMessage(HttpMethod.Post, url) { Content = SvcServer.Json(body) };
        req.Headers.Add("Origin", _s.BaseUrl);
        return req;
    }

    private string ClientData(string type, string challenge)
        => $"{{\"type\":\"{type}\",\"challenge\":\"{challenge}\",\"origin\":\"{_s.BaseUrl}\",\"crossOrigin\":false}}";

    [Fact]
    public async Task SoftwareAuthenticatorRegistersAndSignsIn()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var p = key.ExportParameters(false);
        var credId = RandomNumberGenerator.GetBytes(16);
        var rpHash = SHA256.HashData("127.0.0.1"u8.ToArray());

        var reg = Options(await SvcServer.ReadJson(await _s.Admin.SendAsync(Post("/api/passkeys/register/options", new { password = SvcServer.AdminPassword }))));
        byte[] cose = [0xA5, 0x01, 0x02, 0x03, 0x26, 0x20, 0x01, 0x21, .. CborBytes(p.Q.X!), 0x22, .. CborBytes(p.Q.Y!)];
        byte[] authData = [.. rpHash, 0x45, 0, 0, 0, 0, .. new byte[16], 0, (byte)credId.Length, .. credId, .. cose];
        byte[] attestation = [0xA3, .. CborText("fmt"), .. CborText("none"), .. CborText("attStmt"), 0xA0, .. CborText("authData"), .. CborBytes(authData)];
        var clientData = Encoding.UTF8.GetBytes(ClientData("webauthn.create", reg["challenge"]!.GetValue<string>()));
        await SvcServer.ReadJson(await _s.Admin.SendAsync(Post("/api/passkeys/register/verify", new
        {
            name = "soft key",
            credential = new { id = B64(credId), rawId = B64(credId), type = "public-key", response = new { clientDataJSON = B64(clientData), attestationObject = B64(attestation) } }
        })));
        Assert.Contains("soft key", (await _s.Get("/api/passkeys")).ToJsonString());

        async Task<HttpResponseMessage> SignIn(HttpClient client, uint counter)
        {
            var login = Options(await SvcServer.ReadJson(await client.SendAsync(Post("/api/login/passkey/options", new { username = SvcServer.AdminName }))));
            var cd = Encoding.UTF8.GetBytes(ClientData("webauthn.get", login["challenge"]!.GetValue<string>()));
            byte[] ad = [.. rpHash, 0x05, (byte)(counter >> 24), (byte)(counter >> 16), (byte)(counter >> 8), (byte)counter];
            var sig = key.SignData([.. ad, .. SHA256.HashData(cd)], HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
            return await client.SendAsync(Post("/api/login/passkey/verify", new
            {
                credential = new { id = B64(credId), rawId = B64(credId), type = "public-key", response = new { clientDataJSON = B64(cd), authenticatorData = B64(ad), signature = B64(sig) } }
            }));
        }

        using var fresh = _s.Client();
        Assert.Equal(HttpStatusCode.Unauthorized, (await fresh.GetAsync("/api/quota/me")).StatusCode);
        await SvcServer.ReadJson(await SignIn(fresh, 1));
        await SvcServer.ReadJson(await fresh.GetAsync("/api/quota/me"));

        // A counter that does not move forward reads as a cloned authenticator and is refused.
        using var replay = _s.Client();
        Assert.False((await SignIn(replay, 1)).IsSuccessStatusCode);
    }
}
