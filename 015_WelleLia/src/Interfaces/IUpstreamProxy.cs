using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace WelleLia.Interfaces;

/// <summary>
/// One upstream-proxy session.
/// </summary>
public interface IUpstreamProxy : System.IAsyncDisposable
{
    /// <summary>
    /// CONNECTs to the original client destination. Exactly one of <paramref name="destIp"/> /
    /// <paramref name="destDomain"/> is set.
    /// </summary>
    Task<NetworkStream> ConnectAsync(IPAddress destIp, string destDomain, ushort destPort, CancellationToken ct);

    /// <summary>
    /// Opens the UDP bridge: returns the bridge endpoint and the control connection
    /// that keeps the association alive.
    /// </summary>
    Task<(IPEndPoint, IDisposable)> CreateUdpAssociateAsync(CancellationToken ct);
}
