using System.Text.Json.Nodes;

namespace FileServerLib.Tests.Services;

[Collection("svc")]
public class BackupTests
{
    private readonly SvcServer _s;
    public BackupTests(SvcServer s) => _s = s;

    private async Task<JsonNode> WaitForJob(string jobId)
        => await SvcServer.Until(async () => (await _s.Get("/api/backup/jobs/get?id=" + jobId))["data"]!,
            j => j["status"]!.GetValue<string>().ToLowerInvariant() is "completed" or "failed" or "cancelled");

    [Fact]
    public async Task LocalFolderBackupRestoresAndVerifies()
    {
        var target = Directory.CreateTempSubdirectory("fs-bk-").FullName;
        try
        {
            _s.Put("/docs/report.txt", "quarterly numbers");
            _s.Put("/docs/deep/photo.bin", Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray());
            var provider = (await _s.PostJson("/api/backup/providers/upsert", new
            {
                name = "local",
                type = "LocalFolder",
                isEnabled = true,
                settings = new Dictionary<string, string> { ["path"] = target }
            }))["data"]!;
            var id = provider["id"]!.GetValue<string>();
            Assert.True((await _s.PostJson("/api/backup/providers/test?id=" + id, new { }))["success"]!.GetValue<bool>());

            var job = (await _s.PostJson("/api/backup/run", new { providerId = id }))["data"]!;
            var done = await WaitForJob(job["jobId"]!.GetValue<string>());
            Assert.Equal("completed", done["status"]!.GetValue<string>(), ignoreCase: true);
            // Objects on the target are encrypted: the plain text appears nowhere.
            Assert.DoesNotContain(Directory.EnumerateFiles(target, "*", SearchOption.AllDirectories),
                f => File.ReadAllText(f).Contains("quarterly numbers"));

            var snapshots = (await _s.Get("/api/backup/snapshots?providerId=" + id))["data"]!.AsArray();
            var snapshotId = snapshots[0]!["snapshotId"]!.GetValue<string>();
            Assert.True(snapshots[0]!["fileCount"]!.GetValue<int>() >= 2);

            File.Delete(Path.Combine(_s.Root, "docs", "report.txt"));
            var restore = (await _s.PostJson("/api/backup/restore", new { providerId = id, snapshotId, overwriteExistingFiles = false }))["data"]!;
            Assert.Equal("completed", (await WaitForJob(restore["jobId"]!.GetValue<string>()))["status"]!.GetValue<string>(), ignoreCase: true);
            Assert.Equal("quarterly numbers", File.ReadAllText(Path.Combine(_s.Root, "docs", "report.txt")));

            await _s.PostJson("/api/backup/verify", new { providerId = id, percent = 100 });
            var result = await SvcServer.Until(async () => await _s.Get("/api/backup/verify/results"),
                r => r.ToJsonString().Contains("\"Passed\"") || r.ToJsonString().Contains("\"Failed\""));
            Assert.Contains("\"Passed\"", result.ToJsonString());

            // A damaged object is caught by the verification.
            var obj = Directory.EnumerateFiles(target, "*.bin", SearchOption.AllDirectories).First();
            var bytes = File.ReadAllBytes(obj);
            bytes[^40] ^= 0xFF;
            File.WriteAllBytes(obj, bytes);
            await _s.PostJson("/api/backup/verify", new { providerId = id, percent = 100 });
            var second = await SvcServer.Until(async () => await _s.Get("/api/backup/verify/results"),
                r => r.ToJsonString().Contains("decrypt_failed"));
            Assert.Contains("decrypt_failed", second.ToJsonString());
        }
        finally
        {
            try { Directory.Delete(target, true); } catch { }
        }
    }

    [Fact]
    public async Task S3BackupToTheServersOwnS3Endpoint()
    {
        Directory.CreateDirectory(Path.Combine(_s.Root, "s3vault"));
        _s.Put("/s3src/memo.txt", "sent through sigv4");
        var key = (await _s.PostJson("/api/s3/keys", new { label = "backup", buckets = new[] { new { name = "vault", path = "/s3vault" } } }))["data"]!;
        var provider = (await _s.PostJson("/api/backup/providers/upsert", new
        {
            name = "s3",
            type = "S3Compatible",
            isEnabled = true,
            settings = new Dictionary<string, string>
            {
                ["bucket"] = "vault", ["endpoint"] = _s.BaseUrl + "/s3", ["region"] = key["region"]!.GetValue<string>(),
                ["accessKey"] = key["id"]!.GetValue<string>(), ["remotePathPrefix"] = "fs"
            },
            secureSettings = new Dictionary<string, string> { ["secretKey"] = key["secret"]!.GetValue<string>() }
        }))["data"]!;
        var id = provider["id"]!.GetValue<string>();
        var job = (await _s.PostJson("/api/backup/run", new { providerId = id }))["data"]!;
        var done = await WaitForJob(job["jobId"]!.GetValue<string>());
        Assert.Equal("completed", done["status"]!.GetValue<string>(), ignoreCase: true);
        Assert.True(File.Exists(Path.Combine(_s.Root, "s3vault", "fs", "backup-index.json")));

        var snapshotId = (await _s.Get("/api/backup/snapshots?providerId=" + id))["data"]!.AsArray()[0]!["snapshotId"]!.GetValue<string>();
        File.Delete(Path.Combine(_s.Root, "s3src", "memo.txt"));
        var restore = (await _s.PostJson("/api/backup/restore", new { providerId = id, snapshotId }))["data"]!;
        Assert.Equal("completed", (await WaitForJob(restore["jobId"]!.GetValue<string>()))["status"]!.GetValue<string>(), ignoreCase: true);
        Assert.Equal("sent through sigv4", File.ReadAllText(Path.Combine(_s.Root, "s3src", "memo.txt")));
    }
}
