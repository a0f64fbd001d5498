using SNIAndYarp.Services;

namespace SNIAndYarp.Tests;

[Collection("edge")]
public sealed class CertificateTests(EdgeFixture edge)
{
    private static async Task<T> Eventually<T>(Func<T?> probe, int seconds = 30) where T : class
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < deadline)
        {
            if (probe() is { } value) return value;
            await Task.Delay(200);
        }
        throw new TimeoutException(string.Join("\n", ProxyMonitor.GetRecentLogs(60).Select(l => l.Level + " " + l.Message)));
    }

    [Fact]
    public async Task ZeroSslOrder_IsIssuedByStandIn_Served_Listed_Renewed_AndDeleted()
    {
        await EdgeFixture.AddTunnel(new { Id = "cert", UserRelayGuidId = Guid.NewGuid(), Domains = new[] { "cert.edge.test" }, DomainId = 77L, Destination = $"http://127.0.0.1:{edge.BackendPort}" });
        await ZeroSslService.CreateCertificateAsync(["cert.edge.test"], 77);

        var issued = await Eventually(() => CertificateService.GetCertificate("cert.edge.test"));
        Assert.Equal("CN=Local Test CA", issued.Issuer);
        var (_, served) = await edge.ConnectTls("cert.edge.test");
        Assert.Equal(issued.Thumbprint, served!.Thumbprint);

        var item = CertificateInventoryService.GetInventory(forceRefresh: true).Single(i => i.Domain == "cert.edge.test");
        Assert.Equal(("ok", 77L, true), (item.Status, item.DomainId, item.CanRenew));

        Assert.True(CertificateInventoryService.Renew("cert.edge.test").ok);
        await Eventually(() => CertificateService.GetCertificate("cert.edge.test") is { } c && c.Thumbprint != issued.Thumbprint ? c : null);

        Assert.True(CertificateInventoryService.Delete("cert.edge.test").ok);
        Assert.False(File.Exists(Path.Combine(edge.Dir, "certcache", "zerossl_cert.edge.test.pem")));
        Assert.DoesNotContain(CertificateInventoryService.GetInventory(forceRefresh: true), i => i.Domain == "cert.edge.test" && i.FileExists);
    }

    [Fact]
    public async Task AcmeFallback_IssuesCertificate_WhenZeroSslRefusesTheOrder()
    {
        edge.Api.AccessKey = "rotated-key";
        try
        {
            await ZeroSslService.CreateCertificateAsync(["acme.edge.test"], 78);
        }
        finally
        {
            edge.Api.AccessKey = "stand-in-access-key";
        }

        var issued = CertificateService.GetCertificate("acme.edge.test");
        Assert.True(issued != null, string.Join("\n", ProxyMonitor.GetRecentLogs(60).Select(l => l.Level + " " + l.Message)));
        Assert.Equal("CN=Local Test CA", issued.Issuer);
        Assert.Null(ZeroSslService.GetAttempt(78));  // a successful attempt is forgotten
    }
}
