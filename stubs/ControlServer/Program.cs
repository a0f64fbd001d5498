// Stand-in for the tunnel service's control and relay server, run as a process on loopback.
// Usage: ControlServer [--token T] [--user NAME] [--no-count] [--tunnel PROTOCOL:MODEL:LOCALPORT]...
//                      [--command PROCESS=FILE.json]... [--pool FILE.json]...
// Prints the control port (point the client at it with JALVOLOR_SOCKET_SERVER=tcp://127.0.0.1:PORT)
// and each tunnel's public port, then logs the client's events until stopped. After the first login it
// sends each --command (PROCESS with FILE's content as its body) and, for each --pool, starts the backend
// FILE describes ({"Protocol": N, "Configuration": {tunnel settings}, "Settings": {file server users}})
// in a pool of 008's relay broker and prints the pool's public port. A line typed on the console is a
// command too: "PROCESS @FILE.json", "PROCESS BODY" or "PROCESS" alone ("StopPoolBackendV1" alone stops
// the --pool backends, as stopping the stand-in does). Backend results are printed as they come back.
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ControlServer;
using Jalvolor.ProtocolV3;
using Jalvolor.TunnelPools;

var options = new ControlServerOptions();
var commands = new List<string>();
var poolFiles = new List<string>();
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
        case "--command": commands.Add(args[++i]); break;
        case "--pool": poolFiles.Add(args[++i]); break;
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
var sent = new ConcurrentDictionary<string, string>();
_ = Task.Run(async () =>
{
    while (true)
    {
        while (server.Events.TryDequeue(out var e)) Console.WriteLine($"event {e.Process}: {e.Body}");
        while (server.Results.TryDequeue(out var r))
        {
            var result = JsonNode.Parse(r.Result)!;
            var body = result["body"] is { } encoded ? Encoding.UTF8.GetString(Convert.FromBase64String(encoded.GetValue<string>())) : result["error"]?.ToString();
            Console.WriteLine($"result {(sent.TryGetValue(r.Process, out var process) ? process : r.Process)}: {(V3ResultStatus)result["status"]!.GetValue<int>()} {body}");
        }
        await Task.Delay(500);
    }
});

var pools = new List<Pool>();
// A command line: the process name, then nothing, a body, or @ and the file holding the body.
async Task SendAsync(string line)
{
    var split = line.Trim().Split(' ', 2);
    var body = split.Length > 1 ? split[1].Trim() : "";
    try
    {
        if (body.StartsWith('@')) body = File.ReadAllText(body[1..]);
        if (split[0] == "StopPoolBackendV1" && body.Length == 0)
        {
            foreach (var pool in pools)
                await SendAsync("StopPoolBackendV1 " + JsonSerializer.Serialize(new TunnelBackendCommand { ContractVersion = 1, Identity = pool.Identity }, V3Protocol.JsonOptions));
            return;
        }
        var id = Guid.NewGuid();
        sent[id.ToString()] = split[0];
        await server.SendCommandAsync(split[0], body, id);
        Console.WriteLine($"sent {split[0]}");
    }
    catch (Exception ex) { Console.WriteLine($"{split[0]} not sent: {ex.Message}"); }
}

_ = Task.Run(async () =>
{
    while (server.Logins == 0) await Task.Delay(200);
    foreach (var command in commands) await SendAsync(command.Split('=', 2) is [var process, var file] ? $"{process} @{file}" : command);
    foreach (var poolFile in poolFiles)
    {
        try
        {
            var described = JsonNode.Parse(File.ReadAllText(poolFile))!;
            int protocol = described["Protocol"]!.GetValue<int>();
            var configuration = described["Configuration"]!.AsObject();
            var kind = ProtocolProfile.FromLegacyProtocol(protocol, configuration["IsSFTP"]?.GetValue<bool>() == true).TargetKind;
            var pool = new Pool(server.BackendSessionId, protocol, kind, configuration["Port"]?.GetValue<int>() ?? 0);
            configuration["UserDomainGuidId"] = pool.Identity.TunnelId;
            configuration["UserRelayId"] ??= "pool-" + pool.Identity.TunnelId;
            var start = pool.Start(protocol, configuration, described["Settings"]?.ToJsonString());
            pools.Add(pool);
            Console.WriteLine($"pool {pool.Identity.TunnelId} protocol {protocol}: visitors at 127.0.0.1:{pool.ServeVisitors()}");
            await SendAsync("StartPoolBackendV1 " + JsonSerializer.Serialize(start, V3Protocol.JsonOptions));
        }
        catch (Exception ex) { Console.WriteLine($"pool {poolFile} not started: {ex.Message}"); }
    }
    while (Console.ReadLine() is { } line)
        if (line.Trim().Length > 0) await SendAsync(line);
});
await stop.Task;
if (pools.Count > 0)
{
    await SendAsync("StopPoolBackendV1");
    await Task.Delay(1000);
    foreach (var pool in pools) await pool.DisposeAsync();
}
