using System.Net;
using System.Text;

namespace FileServerLib.Tests.Core;

[Collection("core")]
public class S3Tests
{
    private readonly CoreServer _s;

    public S3Tests(CoreServer server) => _s = server;

    [Fact]
    public async Task SignedRequestsWithAnAccessKeyPutListGetAndDeleteObjects()
    {
        await CoreServer.ReadJson(await _s.Admin.PostAsync("/api/createfolder?path=/&name=s3data", null));
        var key = await CoreServer.ReadJson(await _s.Admin.PostAsync("/api/s3/keys", CoreServer.Json(new { label = "test", buckets = new[] { new { name = "files", path = "/s3data" } } })));
        var id = key["data"]!["id"]!.GetValue<string>();
        var secret = key["data"]!["secret"]!.GetValue<string>();

        using var s3 = new FileServerLib.Services.S3CompatibleClient(id, secret, _s.BaseUrl + "/s3", "us-east-1", forcePathStyle: true, handler: null);
        await s3.PutObjectAsync("files", "dir/hello.txt", new MemoryStream(Encoding.UTF8.GetBytes("over s3")), CancellationToken.None);
        Assert.Equal("over s3", await _s.Admin.GetStringAsync("/api/download?path=" + CoreServer.Q("/s3data/dir/hello.txt")));

        var page = await s3.ListObjectsV2Async("files", "dir/", null, null, CancellationToken.None);
        Assert.Contains("dir/hello.txt", System.Text.Json.JsonSerializer.Serialize(page));
        using (var get = await s3.GetObjectAsync("files", "dir/hello.txt", CancellationToken.None))
            Assert.Equal("over s3", await get.Content.ReadAsStringAsync());

        await s3.DeleteObjectAsync("files", "dir/hello.txt", CancellationToken.None);
        Assert.Null(await s3.HeadObjectAsync("files", "dir/hello.txt", CancellationToken.None));

        using var forged = new FileServerLib.Services.S3CompatibleClient(id, "not-the-secret", _s.BaseUrl + "/s3", "us-east-1", forcePathStyle: true, handler: null);
        await Assert.ThrowsAnyAsync<Exception>(() => forged.PutObjectAsync("files", "x.txt", new MemoryStream(new byte[] { 1 }), CancellationToken.None));
    }
}
