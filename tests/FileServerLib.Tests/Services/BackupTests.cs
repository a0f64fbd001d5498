using System.Text.Json.Nodes;

namespace FileServerLib.Tests.Services;

[Collection("svc")]
public class BackupTests
{
    private readonly SvcServer _s;
    public BackupTests(SvcServer s) => _s = s;

    private Task<JsonNode> WaitForJob(string jobId) => WaitForJob(_s, jobId);

    /// <summary>
    /// Backs a file up to a remote provider of the given type (account "bk" on 127.0.0.1:port, its
    /// folder <paramref name="dir"/>), then deletes the file and restores it from the snapshot.
    /// </summary>
    internal static async Task RoundTripThroughRemote(SvcServer own, string type, int port, string dir, string file, string content, Func<Task>? afterBackup = null)
    {
        own.Put(file, content);
        var provider = (await own.PostJson("/api/backup/providers/upsert", new
        {
            name = type.ToLowerInvariant(),
            type,
            isEnabled = true,
            settings = new Dictionary<string, string> { ["host"] = "127.0.0.1", ["port"] = port.ToString(), ["username"] = "bk", ["remotePathPrefix"] = "bk" },
            secureSettings = new Dictionary<string, string> { ["password"] = "bk-pass" }
        }))["data"]!;
        var id = provider["id"]!.GetValue<string>();
        var job = (await own.PostJson("/api/backup/run", new { providerId = id }))["data"]!;
        var done = await WaitForJob(own, job["jobId"]!.GetValue<string>());
        Assert.Equal("completed", done["status"]!.GetValue<string>(), ignoreCase: true);
        Assert.True(File.Exists(Path.Combine(dir, "bk", "backup-index.json")));
        if (afterBackup != null) await afterBackup();

        var snapshotId = (await own.Get("/api/backup/snapshots?providerId=" + id))["data"]!.AsArray()[0]!["snapshotId"]!.GetValue<string>();
        var local = Path.Combine(own.Root, file.TrimStart('/'));
        File.Delete(local);
        var restore = (await own.PostJson("/api/backup/restore", new { providerId = id, snapshotId }))["data"]!;
        Assert.Equal("completed", (await WaitForJob(own, restore["jobId"]!.GetValue<string>()))["status"]!.GetValue<string>(), ignoreCase: true);
        Assert.Equal(content, File.ReadAllText(local));
    }

    internal static async Task<JsonNode> WaitForJob(SvcServer s, string jobId)
        => await SvcServer.Until(async () => (await s.Get("/api/backup/jobs/get?id=" + jobId))["data"]!,
            j => j["status"]!.GetValue<string>().ToLowerInvariant() is "completed" or "failed" or "cancelled", 90);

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

    [Fact]
    public async Task SnapshotsListFromAnIndexHeldAsABareArray()
    {
        var target = Directory.CreateTempSubdirectory("fs-bk-").FullName;
        try
        {
            _s.Put("/arr/list.txt", "listed");
            var provider = (await _s.PostJson("/api/backup/providers/upsert", new
            {
                name = "array",
                type = "LocalFolder",
                isEnabled = true,
                settings = new Dictionary<string, string> { ["path"] = target }
            }))["data"]!;
            var id = provider["id"]!.GetValue<string>();
            var job = (await _s.PostJson("/api/backup/run", new { providerId = id }))["data"]!;
            Assert.Equal("completed", (await WaitForJob(job["jobId"]!.GetValue<string>()))["status"]!.GetValue<string>(), ignoreCase: true);

            // The index's top-level value is the snapshot list itself.
            var index = Directory.EnumerateFiles(target, "backup-index.json", SearchOption.AllDirectories).Single();
            File.WriteAllText(index, JsonNode.Parse(File.ReadAllText(index))!["snapshots"]!.ToJsonString());
            Assert.Single((await _s.Get("/api/backup/snapshots?providerId=" + id))["data"]!.AsArray());
        }
        finally
        {
            try { Directory.Delete(target, true); } catch { }
        }
    }
}

/// <summary>
/// Backups to loopback FTP and SFTP servers. Each runs on a fresh server of its own, outside the shared collection, so
/// their per-operation connections do not hold up the other tests.
/// </summary>
public class FtpBackupTests
{
    [Fact]
    public async Task FtpBackupToALoopbackServer()
    {
        // Debian's python3-pyftpdlib serves a temp folder with one virtual user.
        if (!File.Exists("/usr/lib/python3/dist-packages/pyftpdlib/__init__.py")) return;
        using var own = new SvcServer();
        var dir = Directory.CreateTempSubdirectory("fs-ftp-").FullName;
        var port = Core.CoreServer.FreePort();
        using var ftpd = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("/usr/bin/python3",
            $"-m pyftpdlib -i 127.0.0.1 -p {port} -u bk -P bk-pass -d {dir} -w") { RedirectStandardError = true, RedirectStandardOutput = true })!;
        try
        {
            await SvcServer.Until(async () => { try { using var c = new System.Net.Sockets.TcpClient(); await c.ConnectAsync("127.0.0.1", port); return true; } catch { return false; } }, ok => ok, 15);
            await BackupTests.RoundTripThroughRemote(own, "FTP", port, dir, "/ftpsrc/plan.txt", "over the control channel");
        }
        finally
        {
            try { ftpd.Kill(); } catch { }
            try { Directory.Delete(dir, true); } catch { }
        }
    }
}

public class SftpBackupTests
{
    [Fact]
    public async Task SftpBackupToALoopbackServer()
    {
        // The SSH/SFTP server stand-in of stubs/SFTPServer, with one account whose home is a temp folder. Every
        // SFTP operation opens its own connection, so this runs on a fresh server with a small tree.
        using var own = new SvcServer();
        var dir = Directory.CreateTempSubdirectory("fs-sftp-").FullName;
        var port = Core.CoreServer.FreePort();
        var accounts = new SFTPServer.Services.UserManager();
        accounts.AddOrUpdateUser(new SFTPServer.Services.UserAccount("bk", "bk-pass", dir)
        {
            CanUpload = true, CanDownload = true, CanDelete = true, CanCreateDirectory = true, CanOverwrite = true
        });
        var sftpd = new SFTPServer.Services.SftpServer(new SFTPServer.Services.SftpServerConfiguration { Port = port, RootDirectory = dir }, accounts);
        using var stop = new CancellationTokenSource();
        _ = Task.Run(() => sftpd.Start(stop.Token));
        try
        {
            await BackupTests.RoundTripThroughRemote(own, "SFTP", port, dir, "/sftpsrc/keys.txt", "through the ssh channel", async () =>
            {
                // The host key seen on first use is pinned on the provider.
                var listed = (await own.Get("/api/backup/providers/list")).ToJsonString();
                Assert.Contains("SHA256:", listed);
            });
        }
        finally
        {
            stop.Cancel();
            sftpd.Stop();
            try { Directory.Delete(dir, true); } catch { }
        }
    }
}
