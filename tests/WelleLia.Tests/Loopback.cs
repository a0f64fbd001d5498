using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using ControlServer;
using WelleLia.Enums;
using WelleLia.StaticContent;

// Collections run side by side: "client" (the shared session), "restart" (its own client process) and the standalone classes.
[assembly: CollectionBehavior(DisableTestParallelization = false)]

namespace WelleLia.Tests;

/// <summary>Loopback services and the client session the tests run against.</summary>
internal static class Loopback
{
    [ModuleInitializer]
    internal static void Setup()
    {
        Environment.SetEnvironmentVariable("JALVOLOR_HTTP_TRANSPORT_MODE", "raw");
        Environment.SetEnvironmentVariable("JALVOLOR_TERMINAL_DIR", Directory.CreateTempSubdirectory("jalvolor-terminal").FullName);
        var log = Environment.GetEnvironmentVariable("WELLELIA_TEST_LOG");
        if (!string.IsNullOrEmpty(log)) Console.SetError(new StreamWriter(log) { AutoFlush = true });
    }

    /// <summary>A TCP echo service; returns its port.</summary>
    public static int StartEcho(CancellationToken token)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        token.Register(listener.Stop);
        _ = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                var client = await listener.AcceptTcpClientAsync(token);
                _ = Task.Run(async () =>
                {
                    using (client)
                    {
                        try { await client.GetStream().CopyToAsync(client.GetStream(), token); } catch { }
                    }
                });
            }
        });
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>Starts the client against the stand-in and waits for the login.</summary>
    public static async Task<JalvolorClient> StartClientAsync(ControlServer.ControlServer server, string token)
    {
        Environment.SetEnvironmentVariable("JALVOLOR_SOCKET_SERVER", $"tcp://127.0.0.1:{server.Port}");
        var client = new JalvolorClient();
        client.StartJalvolor(token);
        await WaitAsync(() => JalvolorClient.ConnectionStatus == ConnectionStatus.Connected, TimeSpan.FromSeconds(10));
        return client;
    }

    public static async Task WaitAsync(Func<bool> condition, TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("Condition not met in time.");
            await Task.Delay(100);
        }
    }

    /// <summary>Connects to the tunnel's public port, sends text and reads the same amount back.</summary>
    public static async Task<string> RoundTripAsync(int port, string text, TimeSpan timeout)
    {
        using var cts = new CancellationTokenSource(timeout);
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, port, cts.Token);
        var stream = client.GetStream();
        var bytes = System.Text.Encoding.UTF8.GetBytes(text);
        await stream.WriteAsync(bytes, cts.Token);
        var buffer = new byte[bytes.Length];
        await stream.ReadExactlyAsync(buffer, cts.Token);
        return System.Text.Encoding.UTF8.GetString(buffer);
    }
}
