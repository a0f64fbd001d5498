using System.Diagnostics;
using System.Runtime.CompilerServices;
using ControlServer;

namespace WelleLia.Tests;

/// <summary>
/// The restart when no tunnel count arrives. The client's state is process-wide, so this client runs
/// in a child process (this assembly started with --wellelia-client) beside the shared session.
/// </summary>
[Collection("restart")]
public class RestartTests
{
    [ModuleInitializer]
    internal static void RunClient()
    {
        var args = Environment.GetCommandLineArgs();
        if (args.Length < 3 || args[1] != "--wellelia-client") return;
        new JalvolorClient().StartJalvolor(args[2]);
        Console.In.ReadToEnd(); // until the test closes standard input
        Environment.Exit(0);
    }

    [Fact(Timeout = 75000)]
    public async Task Client_restarts_its_session_when_no_tunnel_count_arrives()
    {
        await using var server = new ControlServer.ControlServer(new ControlServerOptions { Token = "tok2", UserName = "bob", SendTunnelCount = false });
        server.Start();
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, UseShellExecute = false };
        start.ArgumentList.Add(typeof(RestartTests).Assembly.Location);
        start.ArgumentList.Add("--wellelia-client");
        start.ArgumentList.Add("tok2");
        start.Environment["JALVOLOR_SOCKET_SERVER"] = $"tcp://127.0.0.1:{server.Port}";
        using var child = Process.Start(start)!;
        try
        {
            await Loopback.WaitAsync(() => server.Events.Any(e => e.Process == "GetDomain"), TimeSpan.FromSeconds(15));
            var answered = DateTime.UtcNow;
            // Without a count the client waits about a minute, then starts again with a new login.
            await Loopback.WaitAsync(() => server.Logins >= 2, TimeSpan.FromSeconds(66));
            Assert.True(DateTime.UtcNow - answered > TimeSpan.FromSeconds(50));
        }
        finally
        {
            child.StandardInput.Close();
            if (!child.WaitForExit(5000)) child.Kill();
        }
    }
}
