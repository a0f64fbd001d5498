using System.Net;
using System.Net.Http.Headers;
using System.Text;

namespace FileServerLib.Tests.Core;

[Collection("core")]
public class FileTests
{
    private readonly CoreServer _s;
    private HttpClient A => _s.Admin;

    public FileTests(CoreServer server) => _s = server;

    private async Task<List<string>> ListAsync(string folder)
    {
        var json = await CoreServer.ReadJson(await A.GetAsync("/api/list?path=" + CoreServer.Q(folder)));
        return json["data"]!.AsArray().Select(i => i!["name"]!.GetValue<string>()).ToList();
    }

    [Fact]
    public async Task UploadListAndDownloadWithRange()
    {
        await CoreServer.ReadJson(await A.PostAsync("/api/createfolder?path=/&name=up", null));
        await _s.UploadAsync("/up", ("hello.txt", "0123456789"), ("b.txt", "bee"));
        Assert.Equal(new[] { "b.txt", "hello.txt" }, (await ListAsync("/up")).OrderBy(n => n));

        var whole = await A.GetAsync("/api/download?path=" + CoreServer.Q("/up/hello.txt"));
        Assert.Equal("0123456789", await whole.Content.ReadAsStringAsync());
        Assert.Contains("attachment", whole.Content.Headers.ContentDisposition!.DispositionType);

        var request = new HttpRequestMessage(HttpMethod.Get, "/api/download?path=" + CoreServer.Q("/up/hello.txt"));
        request.Headers.Range = new RangeHeaderValue(2, 5);
        var part = await A.SendAsync(request);
        Assert.Equal(HttpStatusCode.PartialContent, part.StatusCode);
        Assert.Equal("2345", await part.Content.ReadAsStringAsync());
        Assert.Equal(10, part.Content.Headers.ContentRange!.Length);
    }

    [Fact]
    public async Task CreateRenameCopyCutPasteAndDelete()
    {
        await CoreServer.ReadJson(await A.PostAsync("/api/createfolder?path=/&name=ops", null));
        await CoreServer.ReadJson(await A.PostAsync("/api/createfolder?path=/ops&name=dest", null));
        Assert.Equal(HttpStatusCode.Conflict, (await A.PostAsync("/api/createfolder?path=/ops&name=dest", null)).StatusCode);
        await _s.UploadAsync("/ops", ("a.txt", "alpha"));

        await CoreServer.ReadJson(await A.PostAsync("/api/rename?path=" + CoreServer.Q("/ops/a.txt") + "&newName=b.txt", null));
        Assert.Contains("b.txt", await ListAsync("/ops"));

        await CoreServer.ReadJson(await A.PostAsync("/api/copy?path=" + CoreServer.Q("/ops/b.txt"), null));
        await CoreServer.ReadJson(await A.PostAsync("/api/paste?path=" + CoreServer.Q("/ops/dest"), null));
        Assert.Contains("b.txt", await ListAsync("/ops"));
        Assert.Contains("b.txt", await ListAsync("/ops/dest"));

        await CoreServer.ReadJson(await A.PostAsync("/api/delete?path=" + CoreServer.Q("/ops/dest/b.txt"), null));
        await CoreServer.ReadJson(await A.PostAsync("/api/cut?path=" + CoreServer.Q("/ops/b.txt"), null));
        await CoreServer.ReadJson(await A.PostAsync("/api/paste?path=" + CoreServer.Q("/ops/dest"), null));
        Assert.DoesNotContain("b.txt", await ListAsync("/ops"));
        Assert.Equal("alpha", await A.GetStringAsync("/api/download?path=" + CoreServer.Q("/ops/dest/b.txt")));

        await CoreServer.ReadJson(await A.PostAsync("/api/delete?path=" + CoreServer.Q("/ops/dest"), null));
        Assert.DoesNotContain("dest", await ListAsync("/ops"));
    }

    [Fact]
    public async Task PathsOutsideTheRootAndServerDataAreRefused()
    {
        Assert.Equal(HttpStatusCode.BadRequest, (await A.GetAsync("/api/download?path=" + CoreServer.Q("/../../etc/passwd"))).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await A.GetAsync("/api/list?path=" + CoreServer.Q("/.fsdata"))).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await A.PostAsync("/api/createfolder?path=/&name=" + CoreServer.Q("a/b"), null)).StatusCode);
    }

    [Fact]
    public async Task SearchStatsAndActivity()
    {
        await CoreServer.ReadJson(await A.PostAsync("/api/createfolder?path=/&name=find", null));
        await _s.UploadAsync("/find", ("needle-report.txt", "12345"), ("hay.txt", "x"));

        var found = await CoreServer.ReadJson(await A.GetAsync("/api/fs/search?q=needle&path=/find"));
        Assert.Equal("needle-report.txt", Assert.Single(found["data"]!.AsArray())!["name"]!.GetValue<string>());

        var stats = await CoreServer.ReadJson(await A.GetAsync("/api/stats?path=/find"));
        Assert.Equal(2, stats["data"]!["fileCount"]!.GetValue<int>());
        Assert.Equal(6, stats["data"]!["totalSize"]!.GetValue<long>());

        var recent = await CoreServer.ReadJson(await A.GetAsync("/api/activity/recent?limit=100"));
        Assert.Contains(recent["data"]!.AsArray(), a => a!["path"]!.GetValue<string>() == "/find/needle-report.txt" && a["action"]!.GetValue<string>() == "upload");
        var csv = await A.GetStringAsync("/api/activity/export");
        Assert.StartsWith("timestamp,user,action,path,detail", csv);
        var summary = await CoreServer.ReadJson(await A.GetAsync("/api/activity/summary"));
        Assert.True(summary["data"]!["byAction"]!["upload"]!.GetValue<int>() >= 2);
    }

    [Fact]
    public async Task SaveContentKeepsVersionsAndDiffs()
    {
        var path = CoreServer.Q("/notes.md");
        await CoreServer.ReadJson(await A.PostAsync("/api/file/save?path=" + path, CoreServer.Json(new { content = "line one\n" })));
        await CoreServer.ReadJson(await A.PostAsync("/api/file/save?path=" + path, CoreServer.Json(new { content = "line one\nline two\n" })));

        var content = await CoreServer.ReadJson(await A.GetAsync("/api/file/content?path=" + path));
        Assert.Equal("line one\nline two\n", content["data"]!["content"]!.GetValue<string>());

        var versions = await CoreServer.ReadJson(await A.GetAsync("/api/versions?path=" + path));
        var id = Assert.Single(versions["data"]!.AsArray())!["id"]!.GetValue<string>();
        var old = await CoreServer.ReadJson(await A.GetAsync($"/api/version?path={path}&id={id}"));
        Assert.Equal("line one\n", old["data"]!["content"]!.GetValue<string>());

        var diff = await CoreServer.ReadJson(await A.GetAsync("/api/diff/current?path=" + path + "&versionId=" + id));
        Assert.Equal(1, diff["data"]!["stats"]!["additions"]!.GetValue<int>());
    }

    [Fact]
    public void VersionsAreReadBackAfterARestart()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var config = new FileServerLib.Models.FileServerConfig { RootDirectory = dir };
        using (var before = new FileServerLib.Services.VersionService(config)) before.SaveVersion("/kept.txt", "one");
        using var after = new FileServerLib.Services.VersionService(config);
        Assert.Single(after.GetVersions("/kept.txt"));
        Directory.Delete(dir, true);
    }

    [Fact]
    public async Task DeletedFilesGoToTheRecycleBinAndCanBeRestored()
    {
        await _s.UploadAsync("/", ("recycled.txt", "keep me"));
        await CoreServer.ReadJson(await A.PostAsync("/api/delete?path=" + CoreServer.Q("/recycled.txt"), null));
        Assert.DoesNotContain("recycled.txt", await ListAsync("/"));

        var stored = Path.GetFileName(Directory.GetFileSystemEntries(Path.Combine(_s.Root, ".recycle")).Single(f => f.EndsWith("recycled.txt")));
        var page = await A.GetStringAsync("/api/recycle");
        Assert.Contains("recycled.txt", page);
        await CoreServer.ReadJson(await A.PostAsync("/api/recycle/restore", CoreServer.Json(new { fileName = stored })));
        Assert.Equal("keep me", await A.GetStringAsync("/api/download?path=" + CoreServer.Q("/recycled.txt")));
    }

    [Fact]
    public async Task CutFolderPastesOntoAnotherDisk()
    {
        // A span disk on tmpfs, so the folder crosses devices.
        if (!Directory.Exists("/dev/shm")) return;
        var span = Path.Combine("/dev/shm", "fs-span-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(span, "far"));
        Directory.CreateDirectory(Path.Combine(_s.Root, "near", "moved"));
        File.WriteAllText(Path.Combine(_s.Root, "near", "moved", "a.txt"), "across");
        await CoreServer.ReadJson(await A.PostAsync("/api/storage/disks", CoreServer.Json(new { path = span })));
        try
        {
            await CoreServer.ReadJson(await A.PostAsync("/api/cut?path=" + CoreServer.Q("/near/moved"), null));
            await CoreServer.ReadJson(await A.PostAsync("/api/paste?path=" + CoreServer.Q("/far"), null));
            Assert.Equal("across", File.ReadAllText(Path.Combine(span, "far", "moved", "a.txt")));
            Assert.False(Directory.Exists(Path.Combine(_s.Root, "near", "moved")));
        }
        finally
        {
            await A.SendAsync(new HttpRequestMessage(HttpMethod.Delete, "/api/storage/disks") { Content = CoreServer.Json(new { path = span }) });
            try { Directory.Delete(span, true); } catch { }
        }
    }

    [Fact]
    public async Task DiffWithOnlyANewIdComparesWithTheVersionBeforeIt()
    {
        var path = CoreServer.Q("/diffs.md");
        foreach (var text in new[] { "a\n", "a\nb\n", "a\nb\nc\n", "a\nb\nc\nd\n" })
            await CoreServer.ReadJson(await A.PostAsync("/api/file/save?path=" + path, CoreServer.Json(new { content = text })));
        var versions = (await CoreServer.ReadJson(await A.GetAsync("/api/versions?path=" + path)))["data"]!.AsArray();
        var diff = await CoreServer.ReadJson(await A.GetAsync($"/api/diff?path={path}&newId={versions[1]!["id"]!.GetValue<string>()}"));
        Assert.Equal(1, diff["data"]!["stats"]!["additions"]!.GetValue<int>());
    }
}
