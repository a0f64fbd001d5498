using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using WelleLia.Models.Devices;
using WelleLia.Services.StickRequest;

namespace WelleLia.Tests;

/// <summary>
/// Stick requests (IP rotation on USB modems and routers) sent by the server: scripted steps against
/// the router's web UI and AT commands over the modem's serial port. The KCP acceptors (V4/V6) are
/// in AcceptorTests through the stand-in's KcpRelay.
/// </summary>
[Collection("client")]
public class StickKcpTests(ClientSession session)
{
    // The router's web UI: an HttpListener on a free loopback port.
    private static (HttpListener Listener, string Prefix) StartRouter()
    {
        HttpListener listener = null!;
        string prefix = "";
        for (int attempt = 0; attempt < 20 && prefix == ""; attempt++)
        {
            var port = Random.Shared.Next(20000, 60000);
            listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            try { listener.Start(); prefix = $"http://127.0.0.1:{port}"; }
            catch (HttpListenerException) { listener.Close(); }
        }
        return (listener, prefix);
    }

    [Fact(Timeout = 60000)]
    public async Task StickRequest_runs_the_http_steps_against_the_router_page()
    {
        var (listener, prefix) = StartRouter();
        var seen = new List<(string Path, string? Token, string Body)>();
        var md5Password = Convert.ToHexString(MD5.HashData("secret"u8)).ToLowerInvariant();
        // A router that accepts only an md5-hashed password and wants its session token in a header.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); } catch { return; }
                using var reader = new StreamReader(context.Request.InputStream);
                var body = await reader.ReadToEndAsync();
                lock (seen) seen.Add((context.Request.Url!.AbsolutePath, context.Request.Headers["X-Token"], body));
                var answer = context.Request.Url.AbsolutePath == "/api/login"
                    ? body.Contains(md5Password) ? "{\"result\":\"ok\",\"token\":\"abc123\"}" : "{\"result\":\"fail\"}"
                    : "{\"result\":\"ok\"}";
                await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(answer));
                context.Response.Close();
            }
        });
        try
        {
            var device = new UserUsbDevice { Id = Guid.NewGuid(), WebUrl = prefix, WebUserName = "admin", WebPassword = "secret" };
            var steps = new List<UsbDeviceHttpStep>
            {
                new() { Id = Guid.NewGuid(), Order = 1, IsLoginStep = true, Method = "POST", Url = "/api/login", MaxRetries = 1,
                    Body = "{\"user\":\"_username_jalvolor_\",\"pass\":\"_password_jalvolor_\"}",
                    StoreResponseValuesJsonPaths = "{\"tok\":\"token\"}", ExpectedJsonPath = "result", ExpectedIsJsonPath = true, ExpectedValue = "ok" },
                new() { Id = Guid.NewGuid(), Order = 2, Method = "POST", Url = "/api/dial", MaxRetries = 1,
                    Body = "{\"action\":\"reconnect\",\"sig\":\"$md5(_tok_)\"}", UseGlobalTokens = "{\"X-Token\":\"tok\"}" },
            };
            await session.Server.SendCommandAsync("StickRequest", JsonConvert.SerializeObject((device, steps)));
            await Loopback.WaitAsync(() => { lock (seen) return seen.Any(s => s.Path == "/api/dial"); }, TimeSpan.FromSeconds(20));
            lock (seen)
            {
                // The login probe tries base64 first, then md5, which the router accepts.
                Assert.Equal(["/api/login", "/api/login", "/api/dial"], seen.Select(s => s.Path));
                Assert.Contains(Convert.ToBase64String("secret"u8), seen[0].Body);
                Assert.Contains(md5Password, seen[1].Body);
                Assert.Equal("abc123", seen[2].Token);
                Assert.Contains(Convert.ToHexString(MD5.HashData("abc123"u8)).ToLowerInvariant(), seen[2].Body);
            }
        }
        finally
        {
            listener.Close();
        }
    }

    [Fact(Timeout = 60000)]
    public async Task StickRequest_goes_on_when_the_expected_value_is_missing()
    {
        var (listener, prefix) = StartRouter();
        var seen = new List<string>();
        // A router whose status answer lacks the field the step expects.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); } catch { return; }
                lock (seen) seen.Add(context.Request.Url!.AbsolutePath);
                await context.Response.OutputStream.WriteAsync("{\"result\":\"ok\"}"u8.ToArray());
                context.Response.Close();
            }
        });
        try
        {
            var device = new UserUsbDevice { Id = Guid.NewGuid(), WebUrl = prefix, WebUserName = "admin", WebPassword = "secret" };
            var steps = new List<UsbDeviceHttpStep>
            {
                new() { Id = Guid.NewGuid(), Order = 1, Method = "GET", Url = "/api/state", MaxRetries = 1,
                    ExpectedJsonPath = "state", ExpectedIsJsonPath = true, ExpectedValue = "up" },
                new() { Id = Guid.NewGuid(), Order = 2, Method = "POST", Url = "/api/dial", MaxRetries = 1 },
            };
            // No go-to-login value is set, so the missing field fails the step and the next one runs.
            await new GenericHttpStepExecutor().ExecuteStepsAsync(device, steps).WaitAsync(TimeSpan.FromSeconds(20));
            lock (seen) Assert.Equal(["/api/state", "/api/dial"], seen);
        }
        finally
        {
            listener.Close();
        }
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int openpty(out int master, out int slave, IntPtr name, IntPtr termp, IntPtr winp);

    [DllImport("libc", SetLastError = true)]
    private static extern int close(int fd);

    [Fact(Timeout = 60000)]
    public async Task StickRequest_sends_the_at_commands_to_the_modem_port()
    {
        Assert.Equal(0, openpty(out int master, out int slave, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero));
        var portName = File.ResolveLinkTarget($"/proc/self/fd/{slave}", false)!.FullName;
        var lines = new List<string>();
        // The modem: answers each command line; the first AT+CFUN=0 fails once.
        var modem = new Thread(() =>
        {
            using var stream = new FileStream(new Microsoft.Win32.SafeHandles.SafeFileHandle(master, true), FileAccess.ReadWrite, 1);
            var line = new StringBuilder();
            var buffer = new byte[256];
            try
            {
                while (true)
                {
                    int read = stream.Read(buffer);
                    if (read <= 0) return;
                    foreach (var c in Encoding.ASCII.GetString(buffer, 0, read))
                    {
                        if (c is not ('\r' or '\n')) { line.Append(c); continue; }
                        if (line.Length == 0) continue;
                        var command = line.ToString();
                        line.Clear();
                        int count;
                        lock (lines) { lines.Add(command); count = lines.Count; }
                        var reply = command switch
                        {
                            "AT+CFUN=0" when count == 1 => "\r\nERROR\r\n",
                            "AT+CGPADDR=1" => "\r\n+CGPADDR: 1,\"10.64.3.7\"\r\n\r\nOK\r\n",
                            _ => "\r\nOK\r\n",
                        };
                        stream.Write(Encoding.ASCII.GetBytes(reply));
                        stream.Flush();
                    }
                }
            }
            catch (IOException) { }
        }) { IsBackground = true };
        modem.Start();
        try
        {
            var device = new UserUsbDevice { Id = Guid.NewGuid(), ComPort = portName, BaudRate = 115200 };
            var steps = new List<UsbDeviceHttpStep>
            {
                new() { Order = 1, ExecutorType = "at-command", AtCommand = "AT+CFUN=0", AtExpectedResponse = "OK", MaxRetries = 2, RetryDelayMs = 100 },
                new() { Order = 2, AtCommand = "AT+CGPADDR=1", StoreResponseValuesRegexPatterns = "{\"ip\":\"CGPADDR: 1,\\\"([0-9.]+)\\\"\"}" },
                new() { Order = 3, AtCommand = "AT+QPING=1,\"_ip_\"" },
            };
            await session.Server.SendCommandAsync("StickRequest", JsonConvert.SerializeObject((device, steps)));
            await Loopback.WaitAsync(() => { lock (lines) return lines.Count >= 4; }, TimeSpan.FromSeconds(20));
            lock (lines) Assert.Equal(["AT+CFUN=0", "AT+CFUN=0", "AT+CGPADDR=1", "AT+QPING=1,\"10.64.3.7\""], lines);
        }
        finally
        {
            // Once the client has closed the port too, the modem's read ends with EIO.
            close(slave);
        }
    }
}
