using System.Net;
using Stubs.OidcProvider;

namespace FileServerLib.Tests.Services;

/// <summary>Single sign-on against the loopback provider stand-in in stubs/OidcProvider.</summary>
[Collection("svc")]
public class OidcTests
{
    private readonly SvcServer _s;
    public OidcTests(SvcServer s) => _s = s;

    [Fact]
    public async Task OidcLoginProvisionsAndSignsIn()
    {
        using var idp = new OidcProvider(Core.CoreServer.FreePort()) { Subject = "sub-42", Email = "olivia@example.test", PreferredUsername = "olivia" };
        var put = new HttpRequestMessage(HttpMethod.Put, "/api/identity/oidc")
        {
            Content = SvcServer.Json(new
            {
                enabled = true, issuer = idp.Issuer, clientId = idp.ClientId, clientSecret = idp.ClientSecret,
                redirectUri = _s.BaseUrl + "/auth/oidc/callback", autoProvision = true, provisionPermissions = 3
            })
        };
        await SvcServer.ReadJson(await _s.Admin.SendAsync(put));

        using var browser = _s.Client();
        using var idpBrowser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        var start = await browser.GetAsync("/auth/oidc/login");
        Assert.Equal(HttpStatusCode.Redirect, start.StatusCode);
        var toIdp = start.Headers.Location!;
        Assert.StartsWith(idp.Issuer + "/authorize", toIdp.ToString());
        var back = (await idpBrowser.GetAsync(toIdp)).Headers.Location!;
        var callback = await browser.GetAsync(back.PathAndQuery);
        Assert.DoesNotContain("error", callback.Headers.Location?.ToString() ?? "");

        var me = (await SvcServer.ReadJson(await browser.GetAsync("/api/quota/me")))["data"]!;
        Assert.Equal("olivia", me["username"]!.GetValue<string>());
    }
}
