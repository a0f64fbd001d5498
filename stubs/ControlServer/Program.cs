// Stand-in for the tunnel service's control and relay server, run as a process on loopback.
// Usage: ControlServer [--token T] [--user NAME] [--no-count] [--tunnel PROTOCOL:MODEL:LOCALPORT]...
// Prints the control port (point the client at it with JALVOLOR_SOCKET_SERVER=tcp://127.0.0.1:PORT)
// and each tunnel's public port, then logs the client's events until stopped.
using ControlServer;

var options = new ControlServerOptions();
for (int i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--no-count": options.SendTunnelCount = false; break;
        case "--token": options.Token = args[++i]; break;
        case "--user": options.UserName = args[++i]; break;
        case "--tunnel":
            var parts = args[++i].Split(':');
            options.Tunnels.Add(new RelayTunnelOptions { ProtocolType = parts[0], TcpModel = parts[1], Port = int.Parse(parts[2]) });
            break;
    }
}

await using var server = new ControlServer.ControlServer(options);
server.Start();
Console.WriteLine($"control: tcp://127.0.0.1:{server.Port}");
_ = Task.Run(async () => { int seen = 0; while (true) { if (server.Logins != seen) Console.WriteLine($"logins: {seen = server.Logins}"); await Task.Delay(500); } });
foreach (var relay in server.Relays)
    Console.WriteLine($"tunnel {relay.Options.TunnelId} {relay.Options.ProtocolType}/{relay.Options.TcpModel}: visitors at 127.0.0.1:{relay.PublicPort} -> local {relay.Options.LocalIp}:{relay.Options.Port}");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
_ = Task.Run(async () =>
{
    while (true)
    {
        while (server.Events.TryDequeue(out var e)) Console.WriteLine($"event {e.Process}: {e.Body}");
        await Task.Delay(500);
    }
});
await stop.Task;
