using System.Net;
using System.Text;
using FileServerLib.Models;
using SkiaSharp;

namespace FileServerLib.Tests.Services;

[Collection("svc")]
public class SafetyTests
{
    private readonly SvcServer _s;
    public SafetyTests(SvcServer s) => _s = s;

    [Fact]
    public async Task DedupeFindsCopiesAndSimilarImages()
    {
        var payload = Encoding.UTF8.GetBytes(new string('d', 4096));
        _s.Put("/dup/one.txt", payload);
        _s.Put("/dup/sub/two.txt", payload);
        _s.Put("/dup/other.txt", Encoding.UTF8.GetBytes(new string('e', 4096)));
        var scan = (await _s.Get("/api/dedupe/scan?path=/dup&minSizeKB=0")).ToJsonString();
        Assert.Contains("one.txt", scan);
        Assert.Contains("two.txt", scan);
        Assert.DoesNotContain("other.txt", scan);

        var png = IndexAndPreviewTests.Png(SKColors.SkyBlue, 256, gradient: true);
        _s.Put("/dup/img/a.png", png);
        using (var bmp = SKBitmap.Decode(png))
        using (var jpg = bmp.Encode(SKEncodedImageFormat.Jpeg, 70))
            _s.Put("/dup/img/b.jpg", jpg.ToArray());
        _s.Put("/dup/img/c.png", IndexAndPreviewTests.Png(SKColors.SkyBlue, 256));
        var similar = (await _s.Get("/api/dedupe/similar-images?path=/dup/img&minSizeKB=0")).ToJsonString();
        Assert.Contains("a.png", similar);
        Assert.Contains("b.jpg", similar);
        Assert.DoesNotContain("c.png", similar);
    }

    [Fact]
    public async Task ScrubReportsSilentCorruption()
    {
        var full = _s.Put("/scrub/keep.txt", "stable content 123");
        // Files changed in the last minutes are left to settle before they get a baseline hash.
        var stamp = DateTime.UtcNow.AddHours(-1);
        File.SetLastWriteTimeUtc(full, stamp);
        await _s.PostJson("/api/safety/scrub/settings", new { buildBaseline = true });
        async Task RunScrub()
        {
            var before = DateTime.UtcNow;
            await SvcServer.Until(async () => (await _s.Get("/api/safety/scrub/status"))["data"]!["state"]!.GetValue<string>(), s => s == "idle");
            await _s.PostJson("/api/safety/scrub/start", new { });
            await SvcServer.Until(async () => (await _s.Get("/api/safety/scrub/status"))["data"]!,
                s => s["state"]!.GetValue<string>() == "idle" && s["lastRun"] is { } r && r["finishedUtc"]!.GetValue<DateTime>() >= before, 60);
        }
        await RunScrub();
        await SvcServer.Until(async () => (await _s.Get("/api/dedupe/status"))["data"]!["catalogSize"]!.GetValue<int>(), n => n > 0);
        File.WriteAllText(full, "stable content 456");
        File.SetLastWriteTimeUtc(full, stamp);
        await RunScrub();
        Assert.Contains("/scrub/keep.txt", (await _s.Get("/api/safety/scrub/results")).ToJsonString());
    }

    [Fact]
    public async Task RansomwareGuardBlocksABurstOfEncryptedWrites()
    {
        await SvcServer.ReadJson(await _s.Admin.PostAsync("/api/fs/users", SvcServer.Json(new
        {
            username = "mallory", password = "Mallory-pass-1",
            permissions = (int)(FilePermission.View | FilePermission.Upload | FilePermission.Delete)
        })));
        await SvcServer.ReadJson(await _s.Admin.PutAsync("/api/safety/ransomware/config", SvcServer.Json(new
        {
            enabled = true, action = (int)RansomwareAction.BlockUserWrites, massChangeThreshold = 10, windowSeconds = 60
        })));
        try
        {
            using var m = _s.Client();
            await SvcServer.ReadJson(await m.PostAsync("/api/login", SvcServer.Json(new { username = "mallory", password = "Mallory-pass-1" })));
            await SvcServer.ReadJson(await m.PostAsync("/api/user/change-password", SvcServer.Json(new { currentPassword = "Mallory-pass-1", newPassword = "Mallory-pass-2" })));
            Directory.CreateDirectory(Path.Combine(_s.Root, "victim"));
            // Encrypted-looking content written in a burst: many files of random bytes.
            for (int i = 0; i < 14; i++)
            {
                var burst = new MultipartFormDataContent { { new ByteArrayContent(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16384)), "files", $"f{i}.docx.locked" } };
                await m.PostAsync("/api/upload?path=/victim", burst);
            }
            var status = await SvcServer.Until(async () => (await _s.Get("/api/safety/ransomware/status")).ToJsonString(),
                t => t.Contains("user_locked"));
            Assert.Contains("\"user_locked\"", status);
            var form = new MultipartFormDataContent { { new ByteArrayContent(new byte[10]), "files", "x.txt" } };
            Assert.Equal((HttpStatusCode)423, (await m.PostAsync("/api/upload?path=/victim", form)).StatusCode);
        }
        finally
        {
            await _s.Admin.PutAsync("/api/safety/ransomware/config", SvcServer.Json(new { enabled = false }));
            await _s.Admin.PostAsync("/api/safety/ransomware/unlock", SvcServer.Json(new { all = true }));
        }
    }
}
