// Stand-in for the tunnel service's control server: accepts the client's login over V3 frames,
// answers GetDomain with the user, the tunnel count and a StartRelay for each tunnel, and records
// the client's events. Listens on loopback only.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Jalvolor.ProtocolV3;

namespace ControlServer;

public sealed class ControlServerOptions
{
    /// <summary>The token the client must log in with; null accepts any.</summary>
    public string? Token { get; set; }
    public string UserName { get; set; } = "stand-in-user";
    public List<RelayTunnelOptions> Tunnels { get; set; } = new();
    /// <summary>Whether GetDomain is answered with TunnelCount (tests of the restart path turn it off).</summary>
    public bool SendTunnelCount { get; set; } = true;
    public string[] Capabilities { get; set; } = ["client-events-v1", "tunnel-backend-prepare-v1", "tunnel-pool-data-v1"];
}

public sealed class ControlServer : IAsyncDisposable
{
    private readonly ControlServerOptions options;
    private readonly TcpListener listener = new(IPAddress.Loopback, 0);
    private readonly CancellationTokenSource lifetime = new();
    private readonly ConcurrentDictionary<Session, byte> sessions = new();
    private readonly List<RelayTunnel> relays = new();

    public ControlServer(ControlServerOptions options) => this.options = options;

    public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

    /// <summary>Every client event received, in order: (process, JSON body).</summary>
    public ConcurrentQueue<(string Process, string Body)> Events { get; } = new();

    /// <summary>Backend command results (process, result JSON).</summary>
    public ConcurrentQueue<(string Process, string Result)> Results { get; } = new();

    public int Logins;

    /// <summary>The backend session id the client announced in its hello.</summary>
    public Guid BackendSessionId { get; private set; }

    private readonly ConcurrentDictionary<Guid, TaskCompletionSource<JsonNode>> pendingResults = new();
    public IReadOnlyList<RelayTunnel> Relays => relays;

    public void Start()
    {
        foreach (var tunnel in options.Tunnels)
        {
            var relay = new RelayTunnel(tunnel);
            relay.Start();
            relays.Add(relay);
        }
        listener.Start();
        _ = AcceptLoopAsync();
    }

    private async Task AcceptLoopAsync()
    {
        while (!lifetime.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(lifetime.Token); }
            catch { return; }
            _ = Task.Run(() => RouteAsync(client));
        }
    }

    /// <summary>
    /// The same port is the control endpoint (V3 frames) and the terminal rendezvous node: a
    /// connection starting with 'D' (device) or 'C' (viewer) and a session id line is paired with
    /// the other side of that session.
    /// </summary>
    private async Task RouteAsync(TcpClient client)
    {
        var stream = client.GetStream();
        var first = new byte[1];
        try
        {
            if (await stream.ReadAsync(first, lifetime.Token) == 0) { client.Dispose(); return; }
        }
        catch { client.Dispose(); return; }
        if (first[0] is (byte)'C' or (byte)'D')
        {
            await RendezvousAsync((char)first[0], client);
            return;
        }
        var session = new Session(this, client);
        sessions[session] = 0;
        await session.RunAsync(lifetime.Token, first).ContinueWith(_ => sessions.TryRemove(session, out byte _));
    }

    private readonly ConcurrentDictionary<string, TaskCompletionSource<TcpClient>> waitingDevices = new();

    /// <summary>Rendezvous sessions paired so far.</summary>
    public int PairedTerminals;

    private async Task RendezvousAsync(char role, TcpClient client)
    {
        var stream = client.GetStream();
        var line = new StringBuilder();
        var one = new byte[1];
        try
        {
            while (await stream.ReadAsync(one, lifetime.Token) == 1 && one[0] != '\n' && line.Length < 200) line.Append((char)one[0]);
        }
        catch { client.Dispose(); return; }
        var slot = waitingDevices.GetOrAdd(line.ToString(), _ => new TaskCompletionSource<TcpClient>(TaskCreationOptions.RunContinuationsAsynchronously));
        if (role == 'D') { slot.TrySetResult(client); return; }
        try
        {
            using var wait = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            wait.CancelAfter(TimeSpan.FromSeconds(20));
            using var device = await slot.Task.WaitAsync(wait.Token);
            waitingDevices.TryRemove(line.ToString(), out _);
            Interlocked.Increment(ref PairedTerminals);
            using (client)
            {
                var a = stream.CopyToAsync(device.GetStream(), lifetime.Token);
                var b = device.GetStream().CopyToAsync(stream, lifetime.Token);
                await Task.WhenAny(a, b);
            }
        }
        catch { client.Dispose(); }
    }

    /// <summary>Sends a command to every logged-in client (a backend command's Result carries <paramref name="commandId"/>).</summary>
    public async Task SendCommandAsync(string process, string json, Guid? commandId = null)
    {
        foreach (var session in sessions.Keys.Where(s => s.LoggedIn))
            await session.SendCommandAsync(process, json, commandId);
    }

    /// <summary>Sends a command that the client answers with a Result frame, and returns that result.</summary>
    public async Task<JsonNode> SendBackendCommandAsync(string process, object body, TimeSpan timeout)
    {
        var id = Guid.NewGuid();
        var answer = pendingResults[id] = new TaskCompletionSource<JsonNode>(TaskCreationOptions.RunContinuationsAsynchronously);
        var json = JsonSerializer.Serialize(body, V3Protocol.JsonOptions);
        foreach (var session in sessions.Keys.Where(s => s.LoggedIn))
            await session.SendCommandAsync(process, json, id);
        try { return await answer.Task.WaitAsync(timeout); }
        finally { pendingResults.TryRemove(id, out _); }
    }

    /// <summary>Drops every client connection (the client reconnects on its own).</summary>
    public void DropClients()
    {
        foreach (var session in sessions.Keys) session.Dispose();
    }

    public async ValueTask DisposeAsync()
    {
        lifetime.Cancel();
        listener.Stop();
        foreach (var session in sessions.Keys) session.Dispose();
        foreach (var relay in relays) await relay.DisposeAsync();
    }

    private sealed class Session(ControlServer server, TcpClient client) : IDisposable
    {
        private readonly NetworkStream stream = client.GetStream();
        private readonly SemaphoreSlim writeGate = new(1, 1);
        private long correlation;
        public bool LoggedIn { get; private set; }

        public async Task RunAsync(CancellationToken token, byte[] first)
        {
            using var parser = new V3FrameParser();
            parser.Append(first);
            var buffer = new byte[16384];
            try
            {
                while (!token.IsCancellationRequested)
                {
                    int read = await stream.ReadAsync(buffer, token);
                    if (read == 0) return;
                    parser.Append(buffer.AsSpan(0, read));
                    while (parser.TryRead(out var frame)) await HandleAsync(frame);
                }
            }
            catch { }
            finally { Dispose(); }
        }

        private async Task HandleAsync(V3Frame frame)
        {
            switch (frame.Type)
            {
                case V3FrameType.ClientHello:
                    var hello = JsonNode.Parse(frame.Payload)!;
                    var token = hello["token"]?.GetValue<string>();
                    if (Guid.TryParse(hello["backend_session_id"]?.ToString(), out var backendSession)) server.BackendSessionId = backendSession;
                    LoggedIn = server.options.Token is null || server.options.Token == token;
                    await WriteAsync(V3FrameCodec.Encode(V3FrameType.ServerHello, new
                    {
                        accepted = LoggedIn,
                        error = LoggedIn ? null : "Unknown token.",
                        capabilities = server.options.Capabilities,
                    }));
                    if (LoggedIn) Interlocked.Increment(ref server.Logins); else Dispose();
                    break;
                case V3FrameType.Ping:
                    await WriteAsync(V3FrameCodec.Encode(V3FrameType.Pong, ReadOnlySpan<byte>.Empty, frame.CorrelationId));
                    break;
                case V3FrameType.ClientEvent:
                    var clientEvent = JsonSerializer.Deserialize<V3ClientEvent>(frame.Payload, V3Protocol.JsonOptions)!;
                    var body = Encoding.UTF8.GetString(clientEvent.Body);
                    server.Events.Enqueue((clientEvent.Process, body));
                    if (clientEvent.Process == "GetDomain") await AnswerGetDomainAsync();
                    break;
                case V3FrameType.Result:
                    var result = JsonNode.Parse(frame.Payload)!;
                    server.Results.Enqueue((result["command_id"]?.ToString() ?? "", Encoding.UTF8.GetString(frame.Payload)));
                    if (Guid.TryParse(result["command_id"]?.ToString(), out var commandId) && server.pendingResults.TryGetValue(commandId, out var pending))
                        pending.TrySetResult(result);
                    break;
            }
        }

        private async Task AnswerGetDomainAsync()
        {
            await SendCommandAsync("UserInfo", JsonSerializer.Serialize(new { AuthTokenName = server.options.UserName }));
            if (server.options.SendTunnelCount)
                await SendCommandAsync("TunnelCount", JsonSerializer.Serialize(server.relays.Select(r => r.Options.TunnelId)));
            foreach (var relay in server.relays)
                await SendCommandAsync("StartRelay", JsonSerializer.Serialize(relay.ClientRelayPort()));
        }

        public Task SendCommandAsync(string process, string json, Guid? commandId = null)
            => WriteAsync(V3FrameCodec.Encode(V3FrameType.Command, new
            {
                command_id = commandId ?? Guid.NewGuid(),
                process,
                body = Encoding.UTF8.GetBytes(json),
                date = DateTime.Now,
            }, Interlocked.Increment(ref correlation)));

        private async Task WriteAsync(byte[] frame)
        {
            await writeGate.WaitAsync();
            try { await stream.WriteAsync(frame); }
            finally { writeGate.Release(); }
        }

        public void Dispose()
        {
            try { client.Dispose(); } catch { }
        }
    }
}
