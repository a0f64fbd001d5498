using WelleLia.Models;

namespace WelleLia.Services.TunnelPools;

/// <summary>
/// The network a pool backend of one connect generation works in. Entering it marks the current
/// async flow, so lookups such as TunnelDns know the flow belongs to a pool backend.
/// </summary>
internal sealed class PoolNetworkScope : IDisposable
{
    private static readonly AsyncLocal<PoolNetworkScope?> current = new();
    private bool disposed;

    public PoolNetworkScope(Guid generation, ClientRelayPort clientRelayPort)
    {
        Generation = generation;
        ClientRelayPort = clientRelayPort;
    }

    public static PoolNetworkScope? Current => current.Value is { disposed: false } scope ? scope : null;

    public Guid Generation { get; }

    public ClientRelayPort ClientRelayPort { get; }

    /// <summary>Makes this scope current until the returned handle is disposed.</summary>
    public IDisposable Enter()
    {
        var previous = current.Value;
        current.Value = this;
        return new Exit(() => current.Value = previous);
    }

    public void Dispose() => disposed = true;

    private sealed class Exit(Action leave) : IDisposable
    {
        private int done;
        public void Dispose() { if (Interlocked.Exchange(ref done, 1) == 0) leave(); }
    }
}
