using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ControlServer;
using Microsoft.DevTunnels.Ssh;
using Microsoft.DevTunnels.Ssh.Messages;
using WelleLia.Terminal;

namespace WelleLia.Tests;

/// <summary>The device terminal answers an SSH session that a viewer opens through the rendezvous node.</summary>
[Collection("client")]
public class TerminalTests(ClientSession session)
{
    [Fact(Timeout = 60000)]
    public Task Exec_through_the_rendezvous_returns_output_and_exit_status() => RunAsync(async (channel, output, closed, token) =>
    {
        Assert.True(await channel.RequestAsync(new CommandRequestMessage { RequestType = "exec", Command = "echo from-device; exit 3", WantReply = true }, token));
        Assert.Equal(3u, await closed.WaitAsync(token));
        Assert.Contains("from-device", output.ToString());
    });

    [Fact(Timeout = 60000)]
    public Task Shell_with_a_pty_runs_typed_commands_and_takes_window_changes() => RunAsync(async (channel, output, closed, token) =>
    {
        Assert.True(await channel.RequestAsync(new TerminalRequestMessage { RequestType = "pty-req", Term = "xterm", Columns = 80, Rows = 24, WantReply = true }, token));
        Assert.True(await channel.RequestAsync(new ChannelRequestMessage { RequestType = "shell", WantReply = true }, token));
        Assert.True(await channel.RequestAsync(new WindowChangeRequestMessage { Columns = 132, Rows = 40, WantReply = true }, token));
        await channel.SendAsync(Microsoft.DevTunnels.Ssh.Buffer.From(Encoding.UTF8.GetBytes("stty size; echo $((6*7))x; exit 5\n")), token);
        Assert.Equal(5u, await closed.WaitAsync(token));
        Assert.Contains("40 132", output.ToString());
        Assert.Contains("42x", output.ToString());
    });

    private async Task RunAsync(Func<SshChannel, StringBuilder, Task<uint?>, CancellationToken, Task> work)
    {
        if (OperatingSystem.IsWindows()) return;
        var directory = Environment.GetEnvironmentVariable("JALVOLOR_TERMINAL_DIR")!;
        var secret = RandomNumberGenerator.GetBytes(32);
        new DeviceTerminalConfig { DeviceId = "device-1", TicketSecret = Convert.ToBase64String(secret), RunAsUser = Environment.UserName }.Save(directory);
        string hostKey;
        using (var identity = DeviceTerminalIdentity.LoadOrCreate(directory)) hostKey = Convert.ToBase64String(identity.HostKeyBlob);

        var server = session.Server;
        int paired = server.PairedTerminals;
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(40));
        try
        {
            // The service signs the open command and the viewer's ticket with the device's secret.
            var sessionId = Guid.NewGuid().ToString("N");
            string Sign(string text) => Convert.ToBase64String(HMACSHA256.HashData(secret, Encoding.UTF8.GetBytes(text)));
            await server.SendCommandAsync("OpenTerminal", JsonSerializer.Serialize(new { K = Array.Empty<string>(), S = sessionId, M = Sign("open:" + sessionId + ":") }));

            using var session = await DeviceRemoteSession.ConnectAsync(new DeviceConnectSession
            {
                Node = "127.0.0.1", Port = server.Port, SessionId = sessionId, HostKeyBlob = hostKey, Ticket = Sign("ticket:" + sessionId),
            }, cts.Token);
            var channel = await session.OpenChannelAsync(cts.Token);
            var output = new StringBuilder();
            var closed = new TaskCompletionSource<uint?>();
            channel.DataReceived += (_, data) => { lock (output) output.Append(Encoding.UTF8.GetString(data.ToArray())); channel.AdjustWindow((uint)data.Count); };
            channel.Closed += (_, e) => closed.TrySetResult(e.ExitStatus);
            await work(channel, output, closed.Task, cts.Token);
            Assert.Equal(paired + 1, server.PairedTerminals);
        }
        finally
        {
            File.Delete(Path.Combine(directory, "terminal.json"));
        }
    }
}
