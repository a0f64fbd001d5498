using System.Collections.Concurrent;
using System.Net.Security;
using System.Net.Sockets;
using System.Text.Json;
using Nerdbank.Streams;
using Jalvolor.ProtocolV3;
using Jalvolor.TunnelPools.Transport;

namespace WelleLia.Services.TunnelPools;

/// <summary>
/// The pool runtime commands of one control session: StartPoolBackendV1 builds a PoolBackendAdapter
/// and runs its agent (joins the pool relay with its grant, reports health, serves the flows the relay
/// offers, with the adaptive data transport); StopPoolBackendV1 takes it down; SetPoolIngressV1 records
/// the ingress route the pool announced for the backend.
/// </summary>
internal sealed class RuntimeBackendSession : IAsyncDisposable
{
    private readonly Guid sessionId;
    private readonly CancellationToken token;
    private readonly AdaptiveTransportClient transport = new();
    private readonly ConcurrentDictionary<Guid, Backend> backends = new();
    private readonly ConcurrentDictionary<Guid, PoolHttpRoute> ingress = new();

    public RuntimeBackendSession(Guid sessionId, CancellationToken token)
    {
        this.sessionId = sessionId;
        this.token = token;
    }

    public async Task<TunnelBackendStatus> ExecuteAsync(string process, byte[] body)
    {
        switch (process)
        {
            case PoolRuntimeProtocol.StartBackendCommand:
            {
                var command = Read<StartPoolBackend>(body);
                if (command.Identity.SessionId != sessionId) throw new TunnelBackendException("session", "The backend belongs to another session.");
                if (backends.TryRemove(command.Identity.BackendId, out var previous)) await previous.DisposeAsync().ConfigureAwait(false);
                var adapter = await PoolBackendAdapter.CreateAsync(command, token).ConfigureAwait(false);
                var registration = transport.Register(command, adapter.TransportNetworkPolicy, adapter.ConnectRelayAsync, adapter.HandleAsync, token);
                var stop = CancellationTokenSource.CreateLinkedTokenSource(token);
                var backend = new Backend(command.Identity, adapter, registration, stop);
                backends[command.Identity.BackendId] = backend;
                _ = RunAgentAsync(command, adapter, registration, stop.Token);
                return await StatusAsync(backend, "Running").ConfigureAwait(false);
            }
            case PoolRuntimeProtocol.StopBackendCommand:
            {
                var command = Read<TunnelBackendCommand>(body);
                if (backends.TryRemove(command.Identity.BackendId, out var backend)) await backend.DisposeAsync().ConfigureAwait(false);
                return new TunnelBackendStatus { Identity = command.Identity, State = "Stopped", DataPlaneReady = false, ObservedUtc = DateTime.UtcNow };
            }
            case PoolRuntimeProtocol.SetIngressCommand:
            {
                var command = Read<SetPoolIngress>(body);
                ingress[command.Identity.BackendId] = command.Route;
                return backends.TryGetValue(command.Identity.BackendId, out var backend)
                    ? await StatusAsync(backend, "Running").ConfigureAwait(false)
                    : new TunnelBackendStatus { Identity = command.Identity, State = "Unknown", ObservedUtc = DateTime.UtcNow };
            }
            default:
                throw new TunnelBackendException("command", "Unknown pool runtime command.");
        }
    }

    private async Task<TunnelBackendStatus> StatusAsync(Backend backend, string state)
    {
        using var probe = CancellationTokenSource.CreateLinkedTokenSource(token);
        probe.CancelAfter(TimeSpan.FromSeconds(5));
        bool ready;
        string? error = null;
        try { ready = await backend.Adapter.ReadyAsync(probe.Token).ConfigureAwait(false); }
        catch (Exception ex) { ready = false; error = ex.Message; }
        return new TunnelBackendStatus { Identity = backend.Identity, State = state, DataPlaneReady = ready, ObservedUtc = DateTime.UtcNow, ProbeError = error };
    }

    /// <summary>Keeps the backend joined to its pool relay until it is stopped; rejoins after a failure.</summary>
    private static async Task RunAgentAsync(StartPoolBackend command, PoolBackendAdapter adapter, AdaptiveTransportClient.Registration? registration, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                await JoinAsync(command, adapter, registration, token).ConfigureAwait(false);
            }
            catch (Exception ex) when (!token.IsCancellationRequested)
            {
                WelleLia.Diagnostics.AppLog.WarningThrottled(nameof(RuntimeBackendSession), "join:" + command.Identity.BackendId, TimeSpan.FromMinutes(1), "Pool relay connection failed: " + ex.Message);
            }
            catch (Exception) { return; }
            try { await Task.Delay(TimeSpan.FromSeconds(2), token).ConfigureAwait(false); } catch (OperationCanceledException) { return; }
        }
    }

    /// <summary>
    /// One relay connection: TLS pinned to the pool's certificate, the grant, then a multiplexer with a
    /// "health" channel for heartbeats and one offered channel per flow.
    /// </summary>
    private static async Task JoinAsync(StartPoolBackend command, PoolBackendAdapter adapter, AdaptiveTransportClient.Registration? registration, CancellationToken token)
    {
        var socket = MySocket.GetSocket();
        try
        {
            using var connect = CancellationTokenSource.CreateLinkedTokenSource(token);
            connect.CancelAfter(TimeSpan.FromSeconds(15));
            await adapter.ConnectRelayAsync(socket, command.RelayHost, command.RelayPort, connect.Token).ConfigureAwait(false);
        }
        catch
        {
            socket.Dispose();
            throw;
        }
        await using var network = new NetworkStream(socket, true);
        await using var tls = new SslStream(network, false, (_, certificate, _, _) =>
            certificate is not null && string.Equals(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(certificate.GetRawCertData())), command.CertificateSha256, StringComparison.OrdinalIgnoreCase));
        await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = command.RelayHost }, token).ConfigureAwait(false);
        var grant = registration is null ? command.Connect : command.Connect with { Adaptive = registration.Binding };
        await PoolWire.WriteJsonAsync(tls, grant, token).ConfigureAwait(false);
        if (!await PoolWire.ReadJsonAsync<bool>(tls, token).ConfigureAwait(false)) throw new UnauthorizedAccessException("The pool relay refused the backend grant.");
        await using var mux = await MultiplexingStream.CreateAsync(tls, new MultiplexingStream.Options { ProtocolMajorVersion = 3 }, token).ConfigureAwait(false);
        mux.ChannelOffered += (_, offer) => _ = Task.Run(async () =>
        {
            var channel = MuxAccept.Offered(mux, offer);
            if (channel is null) return;
            await using var stream = new PoolChannelStream(channel);
            try
            {
                if (offer.Name == "adaptive-data-v1") { await PoolWire.WriteJsonAsync(stream, true, token).ConfigureAwait(false); registration?.Negotiate(); }
                else if (offer.Name == "adaptive-demand-v1") { registration?.Demand(); await PoolWire.WriteJsonAsync(stream, true, token).ConfigureAwait(false); }
                else
                {
                    var request = await PoolWire.ReadJsonAsync<PoolStreamRequest>(stream, token).ConfigureAwait(false);
                    await adapter.HandleAsync(request, stream, token).ConfigureAwait(false);
                }
            }
            catch (Exception) { }
        });
        await using var health = new PoolChannelStream(await mux.OfferChannelAsync("health", token).ConfigureAwait(false));
        for (long sequence = 1; !token.IsCancellationRequested && !mux.Completion.IsCompleted; sequence++)
        {
            bool ready;
            using (var probe = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                probe.CancelAfter(TimeSpan.FromSeconds(5));
                try { ready = await adapter.ReadyAsync(probe.Token).ConfigureAwait(false); } catch (Exception) when (!token.IsCancellationRequested) { ready = false; }
            }
            await PoolWire.WriteJsonAsync(health, new PoolHeartbeat(sequence, ready, adapter.HttpPort), token).ConfigureAwait(false);
            await Task.WhenAny(Task.Delay(TimeSpan.FromSeconds(5), token), mux.Completion).ConfigureAwait(false);
        }
    }

    private static T Read<T>(byte[] body)
        => JsonSerializer.Deserialize<T>(body, PoolRuntimeProtocol.Json) ?? throw new TunnelBackendException("body", "The command body is empty.");

    public async ValueTask DisposeAsync()
    {
        foreach (var id in backends.Keys.ToList())
            if (backends.TryRemove(id, out var backend)) await backend.DisposeAsync().ConfigureAwait(false);
        await transport.DisposeAsync().ConfigureAwait(false);
    }

    private sealed record Backend(TunnelBackendIdentity Identity, PoolBackendAdapter Adapter, IDisposable? Registration, CancellationTokenSource Agent) : IAsyncDisposable
    {
        public async ValueTask DisposeAsync()
        {
            Agent.Cancel();
            Agent.Dispose();
            Registration?.Dispose();
            await Adapter.DisposeAsync().ConfigureAwait(false);
        }
    }
}
