using System.Net;
using WelleLia.Interfaces;

namespace WelleLia.Services.TunnelPools;

/// <summary>
/// The egress a pool backend's helpers use (the mobile host's WiFi-split egress): passes
/// connections and datagrams on while no flow of the backend is ending, and lets each datagram
/// flow hold a binding that is released when the flow stops.
/// </summary>
internal sealed class PoolProxyEgress(IProxyEgress inner) : IProxyEgress, IDisposable
{
    private readonly CancellationTokenSource lifetime = new();
    private int flows;

    public Task<Stream> ConnectAsync(string host, int port, CancellationToken cancellationToken)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token, cancellationToken);
        return inner.ConnectAsync(host, port, linked.Token);
    }

    public Task<IProxyUdpSession> OpenUdpAsync(string host, int port, CancellationToken cancellationToken)
        => inner.OpenUdpAsync(host, port, cancellationToken);

    public Task SendUdpAsync(string host, int port, ReadOnlyMemory<byte> payload, IPEndPoint client,
        Func<ProxyDatagram, IPEndPoint, CancellationToken, ValueTask> reply, CancellationToken cancellationToken)
        => inner.SendUdpAsync(host, port, payload, client, reply, cancellationToken);

    /// <summary>Counts one datagram flow until the returned binding is disposed or the flow's token ends.</summary>
    public IAsyncDisposable BeginFlow(CancellationToken flowToken)
    {
        Interlocked.Increment(ref flows);
        return new Flow(this, flowToken);
    }

    public void Dispose()
    {
        lifetime.Cancel();
        (inner as IDisposable)?.Dispose();
        lifetime.Dispose();
    }

    private sealed class Flow : IAsyncDisposable
    {
        private readonly PoolProxyEgress owner;
        private readonly CancellationTokenRegistration registration;
        private int done;

        public Flow(PoolProxyEgress owner, CancellationToken token)
        {
            this.owner = owner;
            registration = token.Register(End);
        }

        private void End()
        {
            if (Interlocked.Exchange(ref done, 1) == 0) Interlocked.Decrement(ref owner.flows);
        }

        public ValueTask DisposeAsync()
        {
            End();
            return registration.DisposeAsync();
        }
    }
}
