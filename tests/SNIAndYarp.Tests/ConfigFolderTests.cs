using System.Net;
using EdgeHost;

namespace SNIAndYarp.Tests;

[Collection("edge")]
public sealed class ConfigFolderTests(EdgeFixture edge)
{
    [Fact]
    public async Task ConfigFile_RoutesItsSites_RewritingOrRemovingItTakesThemBack()
    {
        var dir = Directory.CreateTempSubdirectory("tunnels-").FullName;
        using var folder = new ConfigFolder(dir);
        var file = Path.Combine(dir, "site.json");
        string Site(int n) => $$"""
            {"Id": "folder-{{n}}", "UserRelayGuidId": "{{Guid.NewGuid()}}", "Domains": ["folder{{n}}.edge.test"],
             "Destination": "http://127.0.0.1:{{edge.BackendPort}}", "WAFConfig": "{\"WafThreatIntelEnabled\":false}"}
            """;
        await File.WriteAllTextAsync(file, $"[{Site(1)}, {Site(2)}]");
        Assert.StartsWith("backend /page", await Until(HttpStatusCode.OK, "folder1.edge.test"));
        await Until(HttpStatusCode.OK, "folder2.edge.test");

        await File.WriteAllTextAsync(file, Site(1));
        await Until(HttpStatusCode.NotFound, "folder2.edge.test");
        await Until(HttpStatusCode.OK, "folder1.edge.test");

        File.Delete(file);
        await Until(HttpStatusCode.NotFound, "folder1.edge.test");
    }

    private async Task<string> Until(HttpStatusCode status, string host)
    {
        using var http = new HttpClient();
        for (var i = 0; ; i++)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, $"http://127.0.0.1:{edge.HttpPort}/page");
            request.Headers.Host = host;
            var response = await http.SendAsync(request);
            if (response.StatusCode == status || i == 50)
            {
                Assert.Equal(status, response.StatusCode);
                return await response.Content.ReadAsStringAsync();
            }
            await Task.Delay(100);
        }
    }
}
