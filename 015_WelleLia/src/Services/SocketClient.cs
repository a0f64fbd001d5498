using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Jalvolor.ProtocolV3;
using WelleLia.Diagnostics;
using WelleLia.Enums;
using WelleLia.Interfaces;
using WelleLia.Models;
using WelleLia.Networking;
using WelleLia.StaticContent;

namespace WelleLia.Services
{
    /// <summary>
    /// The control connection to the service: V3 frames over TCP (TLS unless the server address
    /// says tcp://). The client says hello with its token, the server's hello carries its
    /// capabilities, then the server sends Command frames (acked, run by CommandCheckService; backend
    /// commands answered with a Result) and the client sends ClientEvent frames. Reconnects until stopped.
    /// </summary>
    /// <remarks>
    /// The server comes from JALVOLOR_SOCKET_SERVER ("tcp://host:port" or "tls://host:port"), else
    /// from the service's server list at $JALVOLOR_WEB_URL/commonapi/getsocketservers (TLS, port 443).
    /// </remarks>
    public sealed partial class SocketClient : ISocketClient
    {
        public const string ServerEnvironmentVariable = "JALVOLOR_SOCKET_SERVER";
        internal static readonly string[] Capabilities = [V3ClientEvent.Capability, V3ClientEvent.IpHistoryCapability, "tunnel-backend-prepare-v1", "tunnel-pool-data-v1"];

        private static SocketClient current;
        private readonly SemaphoreSlim writeGate = new(1, 1);
        /// <summary>Commands run one at a time in the order the server sent them.</summary>
        private readonly System.Threading.Channels.Channel<(ServerCommand Command, long CorrelationId)> commands =
            System.Threading.Channels.Channel.CreateUnbounded<(ServerCommand, long)>(new() { SingleReader = true });
        private CancellationTokenSource lifetime;
        private Stream stream;
        private string authToken;
        private long nextCorrelation;

        internal static SocketClient Current => Volatile.Read(ref current);

        /// <summary>The reason the server's hello refused the token; null once a hello accepts it.</summary>
        public static string Refusal { get; private set; }

        /// <summary>Host, port and TLS of the server the connection is on, for the terminal rendezvous.</summary>
        internal (string host, int port, bool tls) Server { get; private set; }

        public bool Start(string authToken)
        {
            if (string.IsNullOrWhiteSpace(authToken)) return false;
            Current?.StopForRecovery(); // one connection per process: a restart replaces the running one
            this.authToken = authToken;
            Refusal = null; // nothing is known of this token until the server's hello
            StaticValues.authTokenStatic = authToken;
            TelemetryService.Enable();
            lifetime?.Cancel();
            lifetime = new CancellationTokenSource();
            Volatile.Write(ref current, this);
            var token = lifetime.Token;
            _ = Task.Run(() => RunAsync(token));
            _ = Task.Run(() => RunCommandsAsync(token));
            return true;
        }

        public void Stop()
        {
            StopForRecovery();
            Current?.StopForRecovery(); // the running connection, when this client is not the one that started it
            JalvolorClient.ConnectionStatus = ConnectionStatus.NotStarted;
        }

        /// <summary>Drops the connection without touching the client's state, for a restart.</summary>
        public void StopForRecovery()
        {
            try { lifetime?.Cancel(); } catch { }
            try { stream?.Dispose(); } catch { }
            Interlocked.CompareExchange(ref current, null, this);
            EndBackendSession();
        }

        public void SendToServer(MetaData metaData)
        {
            var clientEvent = new V3ClientEvent
            {
                CommandId = metaData.Id,
                Process = metaData.Process,
                Body = Encoding.UTF8.GetBytes(metaData.Data ?? string.Empty),
            };
            _ = WriteAsync(V3FrameCodec.Encode(V3FrameType.ClientEvent, clientEvent, Interlocked.Increment(ref nextCorrelation)));
        }

        private async Task RunAsync(CancellationToken token)
        {
            var delay = TimeSpan.FromSeconds(1);
            while (!token.IsCancellationRequested)
            {
                try
                {
                    JalvolorClient.ConnectionStatus = ConnectionStatus.Connecting;
                    var server = await ResolveServerAsync(token).ConfigureAwait(false);
                    await RunSessionAsync(server, token).ConfigureAwait(false);
                    delay = TimeSpan.FromSeconds(1);
                }
                catch (GoAwayException goAway)
                {
                    delay = TimeSpan.FromMilliseconds(Math.Max(1000, goAway.RetryAfterMs));
                    AppLog.Warning(nameof(SocketClient), $"Server asked to reconnect later: {goAway.Message}");
                }
                catch (Exception ex) when (!token.IsCancellationRequested)
                {
                    AppLog.WarningThrottled(nameof(SocketClient), "connect", TimeSpan.FromMinutes(1), "Control connection failed: " + ex.Message);
                }
                catch { }
                if (token.IsCancellationRequested) break;
                JalvolorClient.ConnectionStatus = ConnectionStatus.Disconnected;
                StaticValues.lastDisconnectedTime = DateTime.Now;
                try { await NetworkChangeMonitor.DelayAsync(delay, token).ConfigureAwait(false); } catch { }
                delay = TimeSpan.FromSeconds(Math.Min(30, delay.TotalSeconds * 2));
            }
        }

        private static async Task<(string host, int port, bool tls)> ResolveServerAsync(CancellationToken token)
        {
            var configured = Environment.GetEnvironmentVariable(ServerEnvironmentVariable);
            if (!string.IsNullOrWhiteSpace(configured))
            {
                var uri = new Uri(configured.Contains("://") ? configured : "tls://" + configured);
                return (uri.Host, uri.Port, uri.Scheme != "tcp");
            }
            var web = (Environment.GetEnvironmentVariable("JALVOLOR_WEB_URL") ?? "https://tunnel-service.example").TrimEnd('/');
            var requested = HttpTransportDiscoveryParser.RequestUri(web + "/commonapi/getsocketservers");
            using var client = OutboundProxy.CreateHttpClient();
            using var response = await client.GetAsync(requested, token).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            var hosts = HttpTransportDiscoveryParser.Parse(await response.Content.ReadAsStringAsync(token).ConfigureAwait(false),
                requested, response.RequestMessage?.RequestUri);
            if (hosts.Count == 0) throw new InvalidDataException("The service listed no socket server.");
            return (hosts[Random.Shared.Next(hosts.Count)], 443, true);
        }

        private async Task RunSessionAsync((string host, int port, bool tls) server, CancellationToken token)
        {
            var socket = MySocket.GetSocket();
            Stream connection = null;
            try
            {
                await OutboundProxy.ConnectSocketAsync(socket, server.host, server.port, token).ConfigureAwait(false);
                connection = new NetworkStream(socket, true);
                if (server.tls)
                {
                    var tls = new SslStream(connection, false);
                    await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = server.host }, token).ConfigureAwait(false);
                    connection = tls;
                }
                stream = connection;
                Server = server;

                var hello = new ClientHello
                {
                    BackendSessionId = NewBackendSession(),
                    Token = authToken,
                    Version = StaticValues.version,
                    DeviceId = Encoding.ASCII.GetString(StaticValues.deviceId),
                    Capabilities = Capabilities,
                };
                await WriteAsync(V3FrameCodec.Encode(V3FrameType.ClientHello, hello)).ConfigureAwait(false);

                using var parser = new V3FrameParser();
                var buffer = new byte[16 * 1024];
                using var session = CancellationTokenSource.CreateLinkedTokenSource(token);
                _ = PingLoopAsync(session.Token);
                try
                {
                    while (!token.IsCancellationRequested)
                    {
                        int read = await connection.ReadAsync(buffer, token).ConfigureAwait(false);
                        if (read == 0) return;
                        parser.Append(buffer.AsSpan(0, read));
                        while (parser.TryRead(out var frame))
                            await HandleFrameAsync(frame, token).ConfigureAwait(false);
                    }
                }
                finally
                {
                    session.Cancel();
                }
            }
            finally
            {
                if (connection is null) socket.Dispose(); else connection.Dispose();
                stream = null;
            }
        }

        private async Task PingLoopAsync(CancellationToken token)
        {
            try
            {
                while (!token.IsCancellationRequested)
                {
                    await Task.Delay(TimeSpan.FromSeconds(30), token).ConfigureAwait(false);
                    await WriteAsync(V3FrameCodec.Encode(V3FrameType.Ping, ReadOnlySpan<byte>.Empty, Interlocked.Increment(ref nextCorrelation))).ConfigureAwait(false);
                }
            }
            catch { }
        }

        private async Task HandleFrameAsync(V3Frame frame, CancellationToken token)
        {
            switch (frame.Type)
            {
                case V3FrameType.ServerHello:
                    var hello = frame.Deserialize<ServerHello>();
                    Refusal = hello.Accepted ? null : hello.Error ?? "The server refused the token.";
                    if (!hello.Accepted) throw new UnauthorizedAccessException(Refusal);
                    NegotiateBackend(hello.Capabilities);
                    JalvolorClient.ConnectionStatus = ConnectionStatus.Connected;
                    break;
                case V3FrameType.Ping:
                    await WriteAsync(V3FrameCodec.Encode(V3FrameType.Pong, ReadOnlySpan<byte>.Empty, frame.CorrelationId)).ConfigureAwait(false);
                    break;
                case V3FrameType.GoAway:
                    var goAway = frame.Deserialize<V3GoAway>();
                    throw new GoAwayException(goAway.Message ?? goAway.Code, goAway.RetryAfterMs);
                case V3FrameType.Command:
                    var command = frame.Deserialize<ServerCommand>();
                    await WriteAsync(V3FrameCodec.Encode(V3FrameType.Ack, new { kind = V3AckKind.Received, command_id = command.CommandId }, frame.CorrelationId)).ConfigureAwait(false);
                    commands.Writer.TryWrite((command, frame.CorrelationId));
                    break;
            }
        }

        private async Task RunCommandsAsync(CancellationToken token)
        {
            try
            {
                await foreach (var (command, correlationId) in commands.Reader.ReadAllAsync(token).ConfigureAwait(false))
                {
                    try { RunCommand(command, correlationId); }
                    catch (Exception ex) { AppLog.Error(nameof(SocketClient), ex, $"Command '{command.Process}' failed"); }
                }
            }
            catch (OperationCanceledException) { }
        }

        private void RunCommand(ServerCommand command, long correlationId)
        {
            var body = command.Body ?? Array.Empty<byte>();
            var handled = false;
            RunBackendCommand(command, correlationId, ref handled);
            if (handled) return;
            if (command.Process == "OpenTerminal")
            {
                var server = Server;
                WelleLia.Terminal.DeviceTerminalRuntime.Open(Encoding.UTF8.GetString(body), server.host, server.port, server.tls);
                return;
            }
            CommandCheckService.StartJob(command.Process, Encoding.UTF8.GetString(body), command.Date ?? DateTime.Now);
        }

        private partial Guid NewBackendSession();
        partial void NegotiateBackend(string[] capabilities);
        partial void EndBackendSession();
        partial void RunBackendCommand(ServerCommand command, long correlationId, ref bool handled);

        internal async Task WriteAsync(byte[] frame)
        {
            var target = stream ?? throw new IOException("The control connection is not open.");
            await writeGate.WaitAsync().ConfigureAwait(false);
            try { await target.WriteAsync(frame).ConfigureAwait(false); await target.FlushAsync().ConfigureAwait(false); }
            finally { writeGate.Release(); }
        }

        private sealed class GoAwayException(string message, int retryAfterMs) : Exception(message)
        {
            public int RetryAfterMs { get; } = retryAfterMs;
        }
    }

    /// <summary>The client's hello on the control connection.</summary>
    public sealed class ClientHello
    {
        [JsonPropertyName("token")] public string Token { get; set; }
        [JsonPropertyName("version")] public string Version { get; set; }
        [JsonPropertyName("device_id")] public string DeviceId { get; set; }
        [JsonPropertyName("capabilities")] public string[] Capabilities { get; set; } = [];
        /// <summary>The session id backend commands of this connection must name.</summary>
        [JsonPropertyName("backend_session_id")] public Guid BackendSessionId { get; set; }
    }

    /// <summary>The server's answer to the hello.</summary>
    public sealed class ServerHello
    {
        [JsonPropertyName("accepted")] public bool Accepted { get; set; }
        [JsonPropertyName("error")] public string Error { get; set; }
        [JsonPropertyName("capabilities")] public string[] Capabilities { get; set; } = [];
    }

    /// <summary>One command the server sends: the CommandService method name and its JSON body.</summary>
    public sealed class ServerCommand
    {
        [JsonPropertyName("command_id")] public Guid CommandId { get; set; }
        [JsonPropertyName("process")] public string Process { get; set; } = string.Empty;
        [JsonPropertyName("body")] public byte[] Body { get; set; } = Array.Empty<byte>();
        [JsonPropertyName("date")] public DateTime? Date { get; set; }
    }

    /// <summary>The answer to a backend command.</summary>
    public sealed class CommandResult
    {
        [JsonPropertyName("command_id")] public Guid CommandId { get; set; }
        [JsonPropertyName("status")] public V3ResultStatus Status { get; set; }
        [JsonPropertyName("body")] public byte[] Body { get; set; }
        [JsonPropertyName("error")] public string Error { get; set; }
    }
}
