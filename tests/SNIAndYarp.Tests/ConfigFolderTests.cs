using System.Net;
using EdgeHost;

namespace SNIAndYarp.Tests;

[Collection("edge")]
public sealed class ConfigFolderTests(EdgeFixture edge)
{
    [Fact]
    public async Task ConfigFile_RoutesItsSite_AndRemovingItTakesTheSiteBack()
    {
        var dir = Directory.CreateTempSubdirectory("tunnels-").FullName;
        using var folder = new ConfigFolder(dir);
        var file = Path.Combine(dir, "site.json");
        await File.WriteAllTextAsync(file, $$"""
            {"Id": "folder-1", "UserRelayGuidId": "{{Guid.NewGuid()}}", "Domains": ["folder.edge.test"],
             "Destination": "http://127.0.0.1:{{edge.BackendPort}}", "WAFConfig": "{\"WafThreatIntelEnabled\":false}"}
            """);

        Assert.StartsWith("backend /page", await Until(HttpStatusCode.OK));
        File.Delete(file);
        await Until(HttpStatusCode.NotFound);
    }

    private async Task<string> Until(HttpStatusCode status)
    {
        using var http = new HttpClient();
        for (var i = 0; ; i++)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, $"http://127.0.0.1:{edge.HttpPort}/page");
            request.Headers.Host = "folder.edge.test";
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
