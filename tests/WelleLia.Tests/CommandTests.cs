using System.Net;
using System.Text;
using Newtonsoft.Json;
using WelleLia.StaticContent;

namespace WelleLia.Tests;

/// <summary>Commands the server sends that reach out from the client: GetMyIp and ReplayRequest.</summary>
[Collection("client")]
public class CommandTests(ClientSession session)
{
    private static (HttpListener listener, string prefix) StartHttp()
    {
        for (int attempt = 0; ; attempt++)
        {
            var port = Random.Shared.Next(20000, 60000);
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            try { listener.Start(); return (listener, $"http://127.0.0.1:{port}"); }
            catch (HttpListenerException) when (attempt < 20) { listener.Close(); }
        }
    }

    [Fact(Timeout = 60000)]
    public async Task GetMyIp_reports_the_public_address_to_the_server()
    {
        var (listener, prefix) = StartHttp();
        var previous = Environment.GetEnvironmentVariable("JALVOLOR_WEB_URL");
        Environment.SetEnvironmentVariable("JALVOLOR_WEB_URL", prefix);
        try
        {
            _ = Task.Run(async () =>
            {
                var context = await listener.GetContextAsync();
                var body = context.Request.Url!.AbsolutePath == "/serverip" ? "203.0.113.9" : "";
                await context.Response.OutputStream.WriteAsync(Encoding.ASCII.GetBytes(body));
                context.Response.Close();
            });
            await session.Server.SendCommandAsync("GetMyIp", "");
            await Loopback.WaitAsync(() => session.Server.Events.Any(e => e.Process == "InsertProxyIpHistory" && e.Body.Contains("203.0.113.9")), TimeSpan.FromSeconds(20));
            Assert.Equal("203.0.113.9", StaticValues.ipAddress);
        }
        finally
        {
            Environment.SetEnvironmentVariable("JALVOLOR_WEB_URL", previous);
            listener.Close();
        }
    }

    [Fact(Timeout = 60000)]
    public async Task ReplayRequest_sends_the_modified_request_again()
    {
        var (listener, prefix) = StartHttp();
        try
        {
            var received = Task.Run(async () =>
            {
                var context = await listener.GetContextAsync();
                using var reader = new StreamReader(context.Request.InputStream);
                var seen = (context.Request.HttpMethod, context.Request.Url!.AbsolutePath, context.Request.Headers["X-Test"], context.Request.ContentType, await reader.ReadToEndAsync());
                context.Response.Close();
                return seen;
            });
            await session.Server.SendCommandAsync("ReplayRequest", JsonConvert.SerializeObject(new
            {
                Url = prefix + "/replay/",
                Method = "POST",
                Headers = new Dictionary<string, string> { ["X-Test"] = "yes", ["Content-Type"] = "text/plain; charset=utf-8" },
                Body = Encoding.UTF8.GetBytes("payload"),
                IsModifiedRequest = true,
            }));
            var (method, path, header, contentType, body) = await received.WaitAsync(TimeSpan.FromSeconds(20));
            Assert.Equal(("POST", "/replay/", "yes", "payload"), (method, path, header, body));
            Assert.StartsWith("text/plain", contentType);
        }
        finally
        {
            listener.Close();
        }
    }

    [Fact(Timeout = 60000)]
    public async Task UpdateSettingFileServer_changes_the_users_of_a_running_file_service()
    {
        var tunnelId = Guid.NewGuid();
        var home = Directory.CreateTempSubdirectory("jalvolor-sftp").FullName;
        var users = new SFTPServer.Services.UserManager();
        var sftp = new SFTPServer.Services.SftpServer(new SFTPServer.Services.SftpServerConfiguration { RootDirectory = home }, users);
        WelleLia.Services.RelayClientServer.sFTPUserManager[tunnelId] = (users, home, sftp);
        try
        {
            var settings = new { UserRoleFileServer = new Dictionary<string, object> { ["bob"] = new { Password = "pw", CanReadAccess = true, CanWriteAccess = false } } };
            await session.Server.SendCommandAsync("UpdateSettingFileServer", JsonConvert.SerializeObject((JsonConvert.SerializeObject(settings), tunnelId)));
            await Loopback.WaitAsync(() => users.Authenticate("bob", "pw") is not null, TimeSpan.FromSeconds(10));
            var bob = users.Authenticate("bob", "pw")!;
            Assert.True(bob.CanDownload);
            Assert.False(bob.CanUpload);
            Assert.Equal(home, bob.HomeDirectory);
        }
        finally
        {
            WelleLia.Services.RelayClientServer.sFTPUserManager.TryRemove(tunnelId, out _);
        }
    }
}
