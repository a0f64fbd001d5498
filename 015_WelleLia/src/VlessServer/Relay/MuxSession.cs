using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using WelleLia.Interfaces;

namespace VlessServer.Relay;

/// <summary>One Mux.Cool sub-connection: its target and the socket or egress carrying it.</summary>
public sealed class MuxSession(ushort sessionId, string address, ushort port, bool isUdp) : IDisposable
{
    private readonly CancellationTokenSource closed = new();

    public ushort SessionId { get; } = sessionId;
    public string Address { get; } = address;
    public ushort Port { get; } = port;
    public bool IsUdp { get; } = isUdp;
    public TcpClient? TcpClient { get; set; }
    public UdpClient? UdpClient { get; set; }
    public Stream? TargetStream { get; set; }
    public IPEndPoint? RemoteEndPoint { get; set; }
    public IUpstreamProxy? UpstreamProxy { get; set; }
    public ConcurrentDictionary<string, IProxyUdpSession> EgressUdp { get; } = new();

    /// <summary>Cancelled when the session ends.</summary>
    public CancellationToken Closed => closed.Token;

    public void Dispose()
    {
        try { closed.Cancel(); } catch (ObjectDisposedException) { }
        try { TargetStream?.Dispose(); } catch { }
        try { TcpClient?.Dispose(); } catch { }
        try { UdpClient?.Dispose(); } catch { }
        foreach (var udp in EgressUdp.Values) _ = udp.DisposeAsync();
        EgressUdp.Clear();
        if (UpstreamProxy is { } upstream) _ = upstream.DisposeAsync();
    }
}
