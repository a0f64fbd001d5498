using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.DevTunnels.Ssh;
using Microsoft.DevTunnels.Ssh.Messages;
using WelleLia.Terminal;

namespace WelleLia.Tests;

/// <summary>SFTP through the helper process, env requests, direct-tcpip forwarding and metrics reports of the device terminal.</summary>
[Collection("client")]
public class TerminalMoreTests(ClientSession session)
{
    /// <summary>
    /// The test assembly doubles as the program the spawner starts again: like the console's Main, its start
    /// hands a "--jalvolor-terminal-helper" command line to DeviceTerminalHelper.TryRun.
    /// </summary>
    [ModuleInitializer]
    internal static void RunHelper()
    {
        if (DeviceTerminalHelper.TryRun(Environment.GetCommandLineArgs()[1..], out int code)) Environment.Exit(code);
    }

    [Fact(Timeout = 60000)]
    public async Task Sftp_through_the_helper_lists_and_uploads_as_the_account()
    {
        // The helper runs when the session's account is not the agent's: that needs root and an account whose
        // home is "/", so the transfer can stay in a temporary folder.
        if (OperatingSystem.IsWindows() || Environment.UserName != "root") return;
        var account = File.ReadLines("/etc/passwd").Select(l => l.Split(':')).FirstOrDefault(f => f.Length >= 7 && f[2] != "0" && f[5] == "/");
        if (account is null) return;
        var folder = Directory.CreateTempSubdirectory("jalvolor-sftp").FullName;
        File.SetUnixFileMode(folder, (UnixFileMode)0x1FF); // rwx for all: the account writes here
        File.WriteAllText(Path.Combine(folder, "seen.txt"), "x");
        var entry = System.Reflection.Assembly.GetEntryAssembly();
        // In a test run the entry assembly is the test host; the spawner restarts this assembly instead.
        System.Reflection.Assembly.SetEntryAssembly(typeof(TerminalMoreTests).Assembly);
        try
        {
            await WithSessionAsync(account[0], async (ssh, token) =>
            {
                var channel = await ssh.OpenChannelAsync(token);
                Assert.True(await channel.RequestAsync(new CommandRequestMessage { RequestType = "subsystem", Command = "sftp", WantReply = true }, token));
                using var stream = new SshStream(channel);
                Assert.Equal(2, (await SftpAsync(stream, 1, 3, [], token))[0]); // INIT, version 3 in the id's place
                var file = await SftpAsync(stream, 3, 1, [.. Str(folder + "/up.txt"), 0, 0, 0, 26, 0, 0, 0, 0], token); // WRITE|CREAT|TRUNC
                Assert.Equal(102, file[0]);
                var handle = file[5..];
                Assert.Equal(0u, Status(await SftpAsync(stream, 6, 2, [.. handle, 0, 0, 0, 0, 0, 0, 0, 0, .. Str("uploaded")], token)));
                Assert.Equal(0u, Status(await SftpAsync(stream, 4, 3, handle, token)));
                var directory = await SftpAsync(stream, 11, 4, Str(folder), token);
                Assert.Equal(102, directory[0]);
                var names = await SftpAsync(stream, 12, 5, directory[5..], token);
                Assert.Equal(104, names[0]);
                Assert.Contains("seen.txt", Encoding.UTF8.GetString(names));
                Assert.Contains("up.txt", Encoding.UTF8.GetString(names));
            });
            Assert.Equal("uploaded", File.ReadAllText(Path.Combine(folder, "up.txt")));
            // Written by the helper after it switched to the account, not by the agent.
            using var owner = Process.Start(new ProcessStartInfo("stat", ["-c", "%u", Path.Combine(folder, "up.txt")]) { RedirectStandardOutput = true })!;
            Assert.Equal(account[2], owner.StandardOutput.ReadToEnd().Trim());
        }
        finally
        {
            System.Reflection.Assembly.SetEntryAssembly(entry);
            Directory.Delete(folder, true);
        }
    }

    [Fact(Timeout = 60000)]
    public async Task Exec_through_the_helper_runs_the_command_as_the_account()
    {
        // As for sftp, the helper needs root; the account here needs a shell.
        if (OperatingSystem.IsWindows() || Environment.UserName != "root") return;
        var account = File.ReadLines("/etc/passwd").Select(l => l.Split(':')).FirstOrDefault(f => f.Length >= 7 && f[2] != "0" && f[6].EndsWith("sh"));
        if (account is null) return;
        var entry = System.Reflection.Assembly.GetEntryAssembly();
        System.Reflection.Assembly.SetEntryAssembly(typeof(TerminalMoreTests).Assembly);
        try
        {
            await WithSessionAsync(account[0], async (ssh, token) =>
            {
                var channel = await ssh.OpenChannelAsync(token);
                var output = new StringBuilder();
                var closed = new TaskCompletionSource<uint?>();
                channel.DataReceived += (_, data) => { lock (output) output.Append(Encoding.UTF8.GetString(data.ToArray())); channel.AdjustWindow((uint)data.Count); };
                channel.Closed += (_, e) => closed.TrySetResult(e.ExitStatus);
                Assert.True(await channel.RequestAsync(new CommandRequestMessage { RequestType = "exec", Command = "echo $((6*7))x", WantReply = true }, token));
                Assert.Equal(0u, await closed.Task.WaitAsync(token));
                Assert.Contains("42x", output.ToString());
            });
        }
        finally
        {
            System.Reflection.Assembly.SetEntryAssembly(entry);
        }
    }

    [Fact(Timeout = 60000)]
    public Task Env_requests_reach_a_pty_command_and_loader_variables_are_refused() => WithSessionAsync(Environment.UserName, async (ssh, token) =>
    {
        var channel = await ssh.OpenChannelAsync(token);
        var output = new StringBuilder();
        var closed = new TaskCompletionSource<uint?>();
        channel.DataReceived += (_, data) => { lock (output) output.Append(Encoding.UTF8.GetString(data.ToArray())); channel.AdjustWindow((uint)data.Count); };
        channel.Closed += (_, e) => closed.TrySetResult(e.ExitStatus);
        Assert.True(await channel.RequestAsync(new TerminalRequestMessage { RequestType = "pty-req", Term = "xterm", Columns = 100, Rows = 30, WantReply = true }, token));
        Assert.True(await channel.RequestAsync(new EnvironmentRequestMessage { Name = "LC_MORE", Value = "x1", WantReply = true }, token));
        Assert.False(await channel.RequestAsync(new EnvironmentRequestMessage { Name = "LD_PRELOAD", Value = "none.so", WantReply = true }, token));
        Assert.True(await channel.RequestAsync(new CommandRequestMessage { RequestType = "exec", Command = "stty size; echo \"[$LC_MORE:$LD_PRELOAD]\"", WantReply = true }, token));
        Assert.Equal(0u, await closed.Task.WaitAsync(token));
        Assert.Contains("30 100", output.ToString());
        Assert.Contains("[x1:]", output.ToString());
    });

    [Fact(Timeout = 60000)]
    public Task Direct_tcpip_forwards_to_a_loopback_service_and_refuses_a_closed_port() => WithSessionAsync(Environment.UserName, async (ssh, token) =>
    {
        var channel = await ssh.OpenChannelAsync(new DirectTcpipOpenMessage { Host = "127.0.0.1", Port = (uint)session.Echo, OriginatorAddress = "127.0.0.1" }, null, token);
        using (var stream = new SshStream(channel))
        {
            await stream.WriteAsync("forwarded"u8.ToArray(), token);
            var echoed = new byte[9];
            await stream.ReadExactlyAsync(echoed, token);
            Assert.Equal("forwarded", Encoding.UTF8.GetString(echoed));
        }
        var closedPort = new TcpListener(IPAddress.Loopback, 0);
        closedPort.Start();
        var port = ((IPEndPoint)closedPort.LocalEndpoint).Port;
        closedPort.Stop();
        await Assert.ThrowsAsync<SshChannelException>(() => ssh.OpenChannelAsync(new DirectTcpipOpenMessage { Host = "127.0.0.1", Port = (uint)port }, null, token));
    });

    [Fact(Timeout = 60000)]
    public async Task Metrics_reports_reach_the_control_server_while_the_terminal_is_enabled()
    {
        var directory = Environment.GetEnvironmentVariable("JALVOLOR_TERMINAL_DIR")!;
        int before = session.Server.Events.Count(e => e.Process == "DeviceMetrics");
        new DeviceTerminalConfig { DeviceId = "device-1", TicketSecret = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)), RunAsUser = Environment.UserName }.Save(directory);
        try
        {
            // One report per 30 s interval of the publisher, which JalvolorClient started with the session.
            await Loopback.WaitAsync(() => session.Server.Events.Count(e => e.Process == "DeviceMetrics") > before, TimeSpan.FromSeconds(40));
            var report = JsonNode.Parse(session.Server.Events.Last(e => e.Process == "DeviceMetrics").Body)!;
            Assert.True(report["UptimeSeconds"]!.GetValue<long>() > 0);
            if (OperatingSystem.IsLinux()) Assert.True(report["MemoryTotalBytes"]!.GetValue<long>() >= report["MemoryUsedBytes"]!.GetValue<long>());
        }
        finally
        {
            File.Delete(Path.Combine(directory, "terminal.json"));
        }
    }

    /// <summary>Pairs the device and a viewer through the rendezvous node, as TerminalTests does, for the given account.</summary>
    private async Task WithSessionAsync(string runAs, Func<SshClientSession, CancellationToken, Task> work)
    {
        if (OperatingSystem.IsWindows()) return;
        var directory = Environment.GetEnvironmentVariable("JALVOLOR_TERMINAL_DIR")!;
        var secret = RandomNumberGenerator.GetBytes(32);
        new DeviceTerminalConfig { DeviceId = "device-1", TicketSecret = Convert.ToBase64String(secret), RunAsUser = runAs }.Save(directory);
        string hostKey;
        using (var identity = DeviceTerminalIdentity.LoadOrCreate(directory)) hostKey = Convert.ToBase64String(identity.HostKeyBlob);
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(40));
        try
        {
            var sessionId = Guid.NewGuid().ToString("N");
            string Sign(string text) => Convert.ToBase64String(HMACSHA256.HashData(secret, Encoding.UTF8.GetBytes(text)));
            await session.Server.SendCommandAsync("OpenTerminal", JsonSerializer.Serialize(new { K = Array.Empty<string>(), S = sessionId, M = Sign("open:" + sessionId + ":") }));
            using var ssh = await DeviceRemoteSession.ConnectAsync(new DeviceConnectSession
            {
                Node = "127.0.0.1", Port = session.Server.Port, SessionId = sessionId, HostKeyBlob = hostKey, Ticket = Sign("ticket:" + sessionId),
            }, cts.Token);
            await work(ssh, cts.Token);
        }
        finally
        {
            File.Delete(Path.Combine(directory, "terminal.json"));
        }
    }

    /// <summary>Sends one SFTP v3 packet (type, id, body) and reads the reply packet.</summary>
    private static async Task<byte[]> SftpAsync(Stream stream, byte type, uint id, byte[] body, CancellationToken token)
    {
        var packet = new byte[9 + body.Length];
        BinaryPrimitives.WriteUInt32BigEndian(packet, (uint)(5 + body.Length));
        packet[4] = type;
        BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(5), id);
        body.CopyTo(packet, 9);
        await stream.WriteAsync(packet, token);
        var length = new byte[4];
        await stream.ReadExactlyAsync(length, token);
        var reply = new byte[BinaryPrimitives.ReadUInt32BigEndian(length)];
        await stream.ReadExactlyAsync(reply, token);
        return reply;
    }

    private static uint Status(byte[] reply) => reply[0] == 101 ? BinaryPrimitives.ReadUInt32BigEndian(reply.AsSpan(5)) : uint.MaxValue;

    private static byte[] Str(string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        var result = new byte[4 + bytes.Length];
        BinaryPrimitives.WriteUInt32BigEndian(result, (uint)bytes.Length);
        bytes.CopyTo(result, 4);
        return result;
    }
}
