/*
 * Adapts one pooled tunnel backend to incoming pool streams, using one of three modes chosen by
 * protocol number: an in-process HTTP, SOCKS5 or Shadowsocks helper; a managed server started on a
 * reserved loopback port; or a plain TCP/UDP forward to a configured host. CreateAsync validates
 * the command, builds the adapter, applies the optional WiFi Split egress and starts the chosen
 * mode. After that, ReadyAsync reports health and HandleAsync serves each stream, either by
 * handing it to a helper or by dialing localHost:localPort and copying bytes both ways. Every
 * entry point runs inside the network scope. DisposeAsync cancels the shared lifetime token, then
 * tears down the helpers, the managed server, the egress and the scope.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using WelleLia.Interfaces;
using WelleLia.Models;
using WelleLia.Models.FileServer;
using WelleLia.Tunnels.Helpers;
using Jalvolor.ProtocolV3;
using Jalvolor.TunnelPools;
using Jalvolor.TunnelPools.Transport;
using Newtonsoft.Json;
using WebDAVSharp.Server;
using WebDAVSharp.Server.Configuration;
using WebDAVSharp.Server.Stores.DiskStore;

namespace WelleLia.Services.TunnelPools;

internal sealed class PoolBackendAdapter : IAsyncDisposable
{
    /// <summary>
    /// Protocol numbers 1 through 25 inclusive pass the CreateAsync check.
    /// </summary>
    internal static readonly int[] SupportedProtocols = Enumerable.Range(1, 25).ToArray();
    /// <summary>
    /// Static, so across all adapters at most 8 readiness probes (DNS lookups or TCP connects) run
    /// at once.
    /// </summary>
    private static readonly SemaphoreSlim ProbeBudget = new(8, 8);
    private readonly StartPoolBackend command; private readonly ClientRelayPort config;
    private readonly CancellationTokenSource lifetime; private readonly CancellationToken token;
    private HttpProxyHelper? http; private Socks5Helper? socks; private ShadowSocksHelper? shadowsocks;
    private string localHost; private int localPort; private bool localTls;
    private int disposed;
    private IProxyEgress? egress;
    private readonly PoolNetworkScope network;
    private Task? managedRun;
    private Action? stopManaged;
    private object? managedService;
    private int reservedPort;
    /// <summary>
    /// Non-zero only when a managed server is running, it is not SFTP, and the protocol is not 19
    /// or 21 (the Reality variants).
    /// </summary>
    internal int HttpPort => managedService is not null && config.IsSFTP != true && command.ProtocolType is not 19 and not 21 ? localPort : 0;
    internal Task ConnectRelayAsync(Socket socket, string host, int port, CancellationToken ct) => WifiSplitRouting.ConnectServerAsync(socket, host, port, config, ct, true);

    /// <summary>
    /// Reports "wifi" only when a WiFi connect delegate is installed and this configuration
    /// supports split routing.
    /// </summary>
    internal string TransportNetworkPolicy => WifiSplitRouting.ConnectWifiAsync != null && WifiSplitRouting.Supports(config) ? "wifi" : "default";

    private PoolBackendAdapter(StartPoolBackend command, ClientRelayPort config, CancellationToken ct)
    { this.command = command; this.config = config; network = new(command.Connect.Generation, config); lifetime = CancellationTokenSource.CreateLinkedTokenSource(ct); token = lifetime.Token; localHost = command.Backend.LocalHost ?? "127.0.0.1"; localPort = command.Backend.LocalPort ?? 0; localTls = config.IsSslStream == true; }

    internal static async Task<PoolBackendAdapter> CreateAsync(StartPoolBackend command, CancellationToken ct)
    {
        // Validation runs before anything is allocated, so a rejected command leaves nothing to
        // dispose.
        if (!SupportedProtocols.Contains(command.ProtocolType)) throw new InvalidOperationException("Unsupported backend protocol.");
        var config = System.Text.Json.JsonSerializer.Deserialize<ClientRelayPort>(command.Configuration, PoolRuntimeProtocol.Json) ?? throw new InvalidDataException("A tunnel configuration is required.");
        // The deserialized configuration must name the same tunnel as the command identity and
        // carry a relay id.
        if (config.UserDomainGuidId != command.Identity.TunnelId || string.IsNullOrWhiteSpace(config.UserRelayId)) throw new InvalidDataException("Tunnel configuration does not match the backend identity.");
        var profile = ProtocolProfile.FromLegacyProtocol(command.ProtocolType, config.IsSFTP == true);
        if (command.Backend.TargetKind != profile.TargetKind) throw new InvalidDataException("Wrong backend target kind.");
        // Only local-service targets need a parseable host and a port from 1 to 65535.
        if (profile.TargetKind == BackendTargetKind.LocalService && (Uri.CheckHostName(command.Backend.LocalHost) == UriHostNameType.Unknown || command.Backend.LocalPort is not (>= 1 and <= 65535))) throw new InvalidDataException("Invalid backend address.");
        var adapter = new PoolBackendAdapter(command, config, ct);
        // The flag is set before any helper or server receives the config, so they all see it.
        config.IsPoolBackend = true;
        // For 13 (HTTP) and 14 (SOCKS) basic authentication is turned off. The matching "connect"
        // path in HandleAsync replays an already-built request into the helper.
        if (command.ProtocolType is 13 or 14) config.BasicAuthentication = false;
        try
        {
            using var _ = adapter.network.Enter();
            // On a mobile host with WiFi Split on, all helpers share this egress. If the host has
            // not installed the factory delegate, creation fails.
            if (config.IsWifiSplitOn && WifiSplitRouting.IsMobileHost) adapter.egress = new PoolProxyEgress((WifiSplitRouting.CreatePoolEgress ?? throw new InvalidOperationException("Update the mobile host to enable WiFi Split backends.")).Invoke(config, adapter.token));
            switch (command.ProtocolType)
            {
                case 6 or 11 or 13: adapter.http = new HttpProxyHelper(config, adapter.token, egress: adapter.egress); break;
                case 7 or 12 or 14: adapter.socks = new Socks5Helper(config, 0, adapter.token, egress: adapter.egress, stateful: true); break;
                case 16 or 17: adapter.shadowsocks = new ShadowSocksHelper(config, tunId: 0, ct: adapter.token, egress: adapter.egress, stateful: true); break;
                // These protocols run a full server on a loopback port, and later streams are
                // forwarded to it over TCP.
                case 5 or 18 or 19 or 20 or 21 or 24 or 25: await adapter.StartManagedAsync().ConfigureAwait(false); break;
            }
            return adapter;
        }
        catch
        {
            // Any failure, including one from a partly started managed server, releases what was
            // built and then rethrows the original exception.
            await adapter.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    internal async Task<bool> ReadyAsync(CancellationToken ct)
    {
        using var _ = network.Enter();
        if (token.IsCancellationRequested) return false;
        // For in-process helpers, readiness only requires obtaining a socket, which is released at
        // once. No remote endpoint is contacted.
        if (http is not null || socks is not null || shadowsocks is not null)
        {
            using var local = MySocket.GetSocket();
            return true;
        }
        // A managed server whose start task has faulted is reported as not ready without using the
        // probe budget.
        if (managedRun?.IsFaulted == true) return false;
        await ProbeBudget.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Protocols 2 and 8 are datagram-only (HandleAsync rejects "tcp" for them), so
            // readiness means the host still resolves to at least one address.
            if (command.ProtocolType is 2 or 8)
            {
                var addresses = await Dns.GetHostAddressesAsync(localHost, ct).ConfigureAwait(false);
                return addresses.Length > 0;
            }
            // Local services are probed through MySocket, other targets with a plain TcpClient. A
            // refused connect surfaces as an exception rather than false.
            using var probe = command.Backend.TargetKind == BackendTargetKind.LocalService ? MySocket.GetTcpClient() : new TcpClient();
            await probe.ConnectAsync(localHost, localPort, ct).ConfigureAwait(false);
            return true;
        }
        finally { ProbeBudget.Release(); }
    }

    internal async Task HandleAsync(PoolStreamRequest request, Stream stream, CancellationToken ct)
    {
        using var _ = network.Enter();
        if (!IPAddress.TryParse(request.SourceAddress, out var ip) || request.SourcePort is < 0 or > 65535) throw new InvalidDataException("Invalid source endpoint.");
        if (ip.IsIPv4MappedToIPv6) { ip = ip.MapToIPv4(); request = request with { SourceAddress = ip.ToString() }; }
        // Cancelled when either the caller or the adapter lifetime ends.
        using var flow = CancellationTokenSource.CreateLinkedTokenSource(ct, token);
        if (request.Kind == "connect" && command.ProtocolType is 13 or 14)
        {
            if (command.ProtocolType == 13)
            {
                // The HTTP request line and headers arrive separately, capped at 8192 characters,
                // and are replayed ahead of the stream so the helper parses them as if read from
                // the wire.
                if (string.IsNullOrEmpty(request.FirstRequest) || request.FirstRequest.Length > 8192) throw new InvalidDataException("Invalid proxy request.");
                using var prefixed = new PrefixedDuplexStream(stream, Encoding.UTF8.GetBytes(request.FirstRequest));
                await http!.HandleTCPRequestAsync(request.SourceAddress, prefixed, flow.Token).ConfigureAwait(false);
                return;
            }
            var destination = Encoding.ASCII.GetBytes(request.DestinationHost ?? "");
            if (destination.Length is < 1 or > 253 || request.DestinationPort is < 0 or > 65535 || request.ProxyCommand is not (1 or 3)) throw new InvalidDataException("Invalid SOCKS request.");
            // Builds a SOCKS5 greeting (version 5, one method, no auth) followed by a request with
            // a domain address. For host "example.com" and port 443 this gives length byte 11,
            // then the name, then 0x01 0xBB.
            List<byte> connect = [5, 1, 0, 5, (byte)request.ProxyCommand, 0, 3, (byte)destination.Length];
            connect.AddRange(destination); connect.Add((byte)(request.DestinationPort >> 8)); connect.Add((byte)request.DestinationPort);
            using var socksPrefixed = new PrefixedDuplexStream(stream, connect.ToArray(), 2);
            await socks!.Start(request.SourceAddress, socksPrefixed, flow.Token).ConfigureAwait(false);
            return;
        }
        if (request.Kind == "udp")
        {
            // Helper backends relay each datagram through their own UDP handling, keyed by the
            // client endpoint.
            if (socks is not null || shadowsocks is not null) { await ProxyDatagramsAsync(stream, new IPEndPoint(ip, request.SourcePort), flow.Token).ConfigureAwait(false); return; }
            // Raw datagram protocols forward packets directly to localHost:localPort.
            if (command.ProtocolType is 2 or 4 or 8 or 10) { await LocalDatagramsAsync(stream, flow.Token).ConfigureAwait(false); return; }
            throw new InvalidDataException("This backend has no datagram transport.");
        }
        // From here on only "tcp" is accepted, and never for the datagram-only protocols 2 and 8.
        if (request.Kind != "tcp" || command.ProtocolType is 2 or 8) throw new InvalidDataException("Invalid backend stream kind.");
        if (http is not null) { await http.HandleTCPRequestAsync(request.SourceAddress, stream, flow.Token).ConfigureAwait(false); return; }
        if (socks is not null) { await socks.Start(request.SourceAddress, stream, flow.Token).ConfigureAwait(false); return; }
        if (shadowsocks is not null) { await shadowsocks.StartAsync(request.SourceAddress, stream, flow.Token).ConfigureAwait(false); return; }
        using var startup = CancellationTokenSource.CreateLinkedTokenSource(flow.Token);
        // The 10-second limit covers the connect, the PROXY header and the TLS handshake. The copy
        // afterwards uses only flow.Token and has no time limit.
        startup.CancelAfter(TimeSpan.FromSeconds(10));
        using var socket = command.Backend.TargetKind != BackendTargetKind.LocalService ? new TcpClient { NoDelay = true } : MySocket.GetTcpClient();
        await socket.ConnectAsync(localHost, localPort, startup.Token).ConfigureAwait(false);
        await using var local = socket.GetStream();
        // The PROXY header goes out in clear before any TLS handshake, and only toward local
        // services.
        if (config.IsProxyProtocolHeaderOn == true && command.Backend.TargetKind == BackendTargetKind.LocalService)
            await local.WriteAsync(Encoding.ASCII.GetBytes(ProxyHeader(ip, request.SourcePort, (IPEndPoint)socket.Client.RemoteEndPoint!)), startup.Token).ConfigureAwait(false);
        if (localTls)
        {
            // The inner stream stays open here because its own using disposes it.
            await using var tls = new SslStream(local, leaveInnerStreamOpen: true);
            await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = localHost }, startup.Token).ConfigureAwait(false);
            // Certificate validation uses the SslStream defaults with localHost as the expected
            // name.
            await PoolWire.CopyDuplexAsync(stream, tls, flow.Token).ConfigureAwait(false);
        }
        else await PoolWire.CopyDuplexAsync(stream, local, flow.Token).ConfigureAwait(false);
    }

    private async Task LocalDatagramsAsync(Stream stream, CancellationToken ct)
    {
        var addresses = await Dns.GetHostAddressesAsync(localHost, ct).ConfigureAwait(false);
        // Prefers an IPv4 address. If resolution returns nothing, First throws.
        var remote = addresses.FirstOrDefault(x => x.AddressFamily == AddressFamily.InterNetwork) ?? addresses.First();
        using var udp = MySocket.GetUdpClient(null, remote.AddressFamily);
        udp.Connect(remote, localPort);
        using var flow = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // 65507 is the largest UDP payload over IPv4, so larger framed packets are refused by the
        // reader.
        async Task Send() { while (true) { var data = await PoolWire.ReadPacketAsync(stream, 65507, flow.Token).ConfigureAwait(false); await udp.SendAsync(data, flow.Token).ConfigureAwait(false); } }
        // The receive buffer is rented from the shared pool and returned even when the loop ends
        // by cancellation.
        async Task Receive() { var buffer = ArrayPool<byte>.Shared.Rent(65535); try { while (true) { var n = await udp.Client.ReceiveAsync(buffer, SocketFlags.None, flow.Token).ConfigureAwait(false); await PoolWire.WritePacketAsync(stream, buffer.AsMemory(0, n), flow.Token).ConfigureAwait(false); } } finally { ArrayPool<byte>.Shared.Return(buffer); } }
        var send = Send(); var receive = Receive();
        // Whichever loop ends first cancels the other. Both are then awaited so the buffer is
        // returned and the socket is not disposed under a running receive.
        try { await Task.WhenAny(send, receive).ConfigureAwait(false); }
        finally { flow.Cancel(); try { await Task.WhenAll(send, receive).ConfigureAwait(false); } catch (Exception) when (flow.IsCancellationRequested) { } }
    }

    private async Task ProxyDatagramsAsync(Stream stream, IPEndPoint source, CancellationToken ct)
    {
        // The request id is unique per flow, and the helper uses it to track this flow's state
        // until StopPoolFlowAsync. The semaphore serializes reply writes because helper replies
        // can arrive concurrently.
        var writes = new SemaphoreSlim(1, 1); var requestId = ":pool:" + Guid.NewGuid().ToString("N"); using var flow = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var flowToken = flow.Token;
        // Null when there is no PoolProxyEgress. Otherwise the binding lasts for this flow only.
        await using var binding = (egress as PoolProxyEgress)?.BeginFlow(flowToken);
        // Ignores the token the helper passes and uses the flow token, so replies stop when the
        // flow ends.
        async ValueTask Send(ReadOnlyMemory<byte> payload, CancellationToken ignored) { await writes.WaitAsync(flowToken).ConfigureAwait(false); try { await PoolWire.WritePacketAsync(stream, payload, flowToken).ConfigureAwait(false); } finally { writes.Release(); } }
        try
        {
            // The loop only ends through an exception, such as stream end or cancellation, which
            // then runs the cleanup below.
            while (true) { var payload = await PoolWire.ReadPacketAsync(stream, 65507, flow.Token).ConfigureAwait(false); if (socks is not null) await socks.HandlePoolDatagramAsync(payload, source, requestId, Send, flow.Token).ConfigureAwait(false); else await shadowsocks!.HandlePoolDatagramAsync(payload, source, requestId, Send, flow.Token).ConfigureAwait(false); }
        }
        finally
        {
            // Cancels first so in-flight replies stop before the helper drops the flow state.
            flow.Cancel();
            if (socks is not null) await socks.StopPoolFlowAsync(requestId).ConfigureAwait(false);
            if (shadowsocks is not null) await shadowsocks.StopPoolFlowAsync(requestId).ConfigureAwait(false);
        }
    }

    private static string ProxyHeader(IPAddress source, int port, IPEndPoint destination)
    {
        if (source.IsIPv4MappedToIPv6) source = source.MapToIPv4();
        var target = destination.Address.IsIPv4MappedToIPv6 ? destination.Address.MapToIPv4() : destination.Address;
        // A loopback target in the other family is swapped to match the source, so an IPv4 source
        // to ::1 becomes 127.0.0.1.
        if (IPAddress.IsLoopback(target) && source.AddressFamily != target.AddressFamily) target = source.AddressFamily == AddressFamily.InterNetwork ? IPAddress.Loopback : IPAddress.IPv6Loopback;
        // A family mismatch or source port 0 yields "PROXY UNKNOWN".
        return source.AddressFamily == target.AddressFamily && port != 0 ? $"PROXY {(source.AddressFamily == AddressFamily.InterNetwork ? "TCP4" : "TCP6")} {source} {target} {port} {destination.Port}\r\n" : "PROXY UNKNOWN\r\n";
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first call proceeds. Later or concurrent calls return immediately.
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        // Cancelling first stops running HandleAsync flows and the managed run before their
        // resources are torn down.
        lifetime.Cancel();
        if (socks is not null) await socks.DisposeAsync().ConfigureAwait(false);
        if (shadowsocks is not null) await shadowsocks.DisposeAsync().ConfigureAwait(false);
        await StopManagedAsync().ConfigureAwait(false);
        (egress as IDisposable)?.Dispose();
        network.Dispose();
        lifetime.Dispose();
    }

    private async Task StartManagedAsync()
    {
        // The reserved port is kept in reservedPort so StopManagedAsync can release it even when
        // startup fails partway.
        reservedPort = localPort = await RelayClientServer.FindFreeTcpPort("127.0.0.1", default).ConfigureAwait(false);
        localHost = "127.0.0.1"; localTls = false;
        // The shared config is updated so the servers built below read the loopback address and
        // reserved port from it.
        config.Port = localPort;
        config.LocalIp = localHost;
        if (command.ProtocolType is 18 or 19 or 20 or 21)
        {
            var builder = new VlessServer.VlessServerBuilder().UseInterface(localHost).UsePort(localPort).ClientRelayPort(config).AddUser(config.BasicAuthenticationPassword).EnableTcp().EnableUdp().WithVerboseLogging(false);
            if (egress is not null) builder.WithProxyEgress(egress);
            // The Reality variants disable plain WebSocket and use the private key, server name,
            // name:443 and the single short id from VlessInfo.
            if (command.ProtocolType is 19 or 21) builder.EnablePlainWs(false).WithReality(config.VlessInfo!.PrivateKey, config.VlessInfo.ServerName, $"{config.VlessInfo.ServerName}:443", localPort, [config.VlessInfo.ShortId!]);
            var instance = builder.Build(); managedService = instance; stopManaged = instance.Stop; managedRun = instance.StartAsync(token);
        }
        else if (command.ProtocolType is 24 or 25)
        {
            // Each relay gets its own data directory under the current working directory.
            var dataPath = Path.Combine(Directory.GetCurrentDirectory(), "mcp-data-" + config.UserRelayId);
            var mcp = McpNet.Gateway.Standalone.McpGatewayBuilder.Create().WithMode(McpNet.Gateway.Auth.GatewayMode.Hosted).WithPrefix($"http://127.0.0.1:{localPort}/").WithDataDirectory(dataPath).WithAdminToken(config.GatewayAdminToken).Build();
            managedService = mcp; managedRun = mcp.StartAsync(token);
        }
        else
        {
            // Every file-service variant needs both the user-permission snapshot and a root path.
            if (string.IsNullOrWhiteSpace(command.ManagedServiceSettingsJson)) throw new InvalidDataException("File service permissions must be included in the backend snapshot.");
            var root = config.Path;
            if (string.IsNullOrWhiteSpace(root)) throw new InvalidDataException("A file service path is required.");
            if (config.IsSFTP == true)
            {
                var users = new SFTPServer.Services.UserManager();
                var settings = JsonConvert.DeserializeObject<WebDAVServer.Models.SettingFileServer>(command.ManagedServiceSettingsJson) ?? throw new InvalidDataException("Missing file service permissions.");
                // Each configured user maps to an enabled SFTP account, and write access also
                // grants directory creation.
                foreach (var user in settings.UserRoleFileServer)
                    users.AddOrUpdateUser(new SFTPServer.Services.UserAccount(user.Key, user.Value.Password, root)
                    {
                        IsEnabled = true,
                        CanUpload = user.Value.CanWriteAccess,
                        CanDownload = user.Value.CanReadAccess,
                        CanDelete = user.Value.CanDeleteAccess,
                        CanCreateDirectory = user.Value.CanWriteAccess
                    });
                var server = new SFTPServer.Services.SftpServer(new SFTPServer.Services.SftpServerConfiguration
                {
                    ListenAddress = localHost,
                    Port = localPort,
                    EnableLogging = false,
                    MaxConnections = 1000,
                    RootDirectory = root,
                    ServerBanner = "SSH-2.0-Jalvolor_SFTP"
                }, users);
                managedService = server;
                stopManaged = server.Stop;
                // Registered under the tunnel id. StopManagedAsync removes the entry only if it
                // still points to this server.
                RelayClientServer.sFTPUserManager[config.UserDomainGuidId] = (users, root, server);
                // Start runs on the thread pool so CreateAsync does not block on it.
                managedRun = Task.Run(() => server.Start(token), token);
            }
            else if (config.IsWebDav == true)
            {
                var webDav = new WebDavServer(new WebDavDiskStore(root), token, new WebDavServerOptions
                {
                    HostAddress = localHost,
                    MaxConcurrentRequests = 200,
                    RequestTimeout = TimeSpan.FromMinutes(10),
                    EnablePathTraversalProtection = true,
                    EnableRateLimiting = true,
                    MaxRequestsPerMinutePerIp = 1000,
                    Cors = new CorsOptions { Enabled = true, AllowedOrigins = "*", AllowCredentials = true },
                    Compression = new CompressionOptions { Enabled = true, Level = 5, MinimumSize = 1024 }
                });
                managedService = webDav;
                stopManaged = webDav.Stop;
                // Permissions are applied before Start so the first request already sees them.
                webDav.UpdateSettingFileServer(JsonConvert.DeserializeObject<WebDAVServer.Models.SettingFileServer>(command.ManagedServiceSettingsJson)!);
                webDav.Start(localPort);
                RelayClientServer.webDavServers[config.UserDomainGuidId] = webDav;
            }
            else
            {
                // Derived by concatenating the relay id with the tunnel id.
                var mobileBackupPepper = config.UserRelayId + config.UserDomainGuidId;
                var server = new FileServerLib.FileServer(new FileServerLib.Models.FileServerConfig
                {
                    Port = localPort,
                    Host = localHost,
                    RootDirectory = root,
                    Title = "File Server",
                    Theme = "dark",
                    AllowAnonymous = false,
                    EnableAuth = true,
                    BitwardenPublicUrl = $"https://{config.ServerDomain}",
                    UseProductionAssets = true,
                    MobileBackupEncryptionEnabled = true,
                    MobileBackupEncryptionPepper = mobileBackupPepper,
                    BackupMasterKey = config.UserRelayId,
                    BackupDataEncryptionKey = config.UserDomainGuidId.ToString(),
                    CdnBaseUrl = "https://cdn.jalvolor.com/fileserver/v3"
                });
                managedService = server;
                stopManaged = server.Stop;
                var settings = JsonConvert.DeserializeObject<WebDAVServer.Models.SettingFileServer>(command.ManagedServiceSettingsJson)!;
                var commands = new CommandService();
                // Users that already exist keep their current permissions.
                foreach (var user in settings.UserRoleFileServer)
                    server.UserManager.AddUserIfNotExists(user.Key, user.Value.Password, commands.BuildPermissionFromEveryoneFlags(user.Value.CanReadAccess, user.Value.CanWriteAccess, user.Value.CanDeleteAccess, user.Value.CanShareAccess, user.Value.IsAdmin));
                RelayClientServer.fileServers[config.UserDomainGuidId] = server;
                managedRun = Task.Run(server.Start, token);
            }
            // Reading the exception of a faulted start keeps it from being reported as unobserved.
            // ReadyAsync then reports the fault.
            if (managedRun is not null) _ = managedRun.ContinueWith(t => t.Exception, CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }
    }

    private async Task StopManagedAsync()
    {
        try
        {
            // Stop is invoked before unregistering and disposing so the server stops accepting new
            // work first.
            stopManaged?.Invoke();
            // Removes the entry only when it still maps to this adapter's server, leaving a newer
            // server under the same tunnel id registered.
            RelayClientServer.webDavServers.TryRemove(new(config.UserDomainGuidId, managedService as WebDavServer));
            RelayClientServer.fileServers.TryRemove(new(config.UserDomainGuidId, managedService as FileServerLib.FileServer));
            if (managedService is SFTPServer.Services.SftpServer && RelayClientServer.sFTPUserManager.TryGetValue(config.UserDomainGuidId, out var sftp) && sftp.Server == managedService) RelayClientServer.sFTPUserManager.TryRemove(config.UserDomainGuidId, out _);
            if (managedService is IAsyncDisposable asyncDisposable) await asyncDisposable.DisposeAsync().ConfigureAwait(false);
            else if (managedService is IDisposable disposable) disposable.Dispose();
            // Waits at most five seconds for the run to finish and ignores its outcome.
            if (managedRun is not null) try { await managedRun.WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false); } catch { }
        }
        finally
        {
            // Runs even when stopping throws, so the port returns to the pool once.
            if (reservedPort != 0) RelayClientServer.ReleasePort(reservedPort);
        }
    }
}
