using System.Collections.Concurrent;
using System.Text.Json;
using Jalvolor.ProtocolV3;
using Jalvolor.TunnelPools.Transport;

namespace WelleLia.Services.TunnelPools;

/// <summary>
/// The pool runtime commands of one control session: StartPoolBackendV1 builds a PoolBackendAdapter
/// and registers it with the adaptive transport, so pool streams reach it; StopPoolBackendV1 takes
/// it down; SetPoolIngressV1 records the ingress route the pool announced for the backend.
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
                var backend = new Backend(command.Identity, adapter, registration);
                backends[command.Identity.BackendId] = backend;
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

    private static T Read<T>(byte[] body)
        => JsonSerializer.Deserialize<T>(body, PoolRuntimeProtocol.Json) ?? throw new TunnelBackendException("body", "The command body is empty.");

    public async ValueTask DisposeAsync()
    {
        foreach (var id in backends.Keys.ToList())
            if (backends.TryRemove(id, out var backend)) await backend.DisposeAsync().ConfigureAwait(false);
        await transport.DisposeAsync().ConfigureAwait(false);
    }

    private sealed record Backend(TunnelBackendIdentity Identity, PoolBackendAdapter Adapter, IDisposable? Registration) : IAsyncDisposable
    {
        public async ValueTask DisposeAsync()
        {
            Registration?.Dispose();
            await Adapter.DisposeAsync().ConfigureAwait(false);
        }
    }
}
