using System.Net;

namespace aldalix.messenger.tuntap.client
{
    /// <summary>
    /// How the userspace exit node reaches the destinations of its peers' flows.
    /// </summary>
    public interface IExitNetwork
    {
        Task<IExitStream> ConnectAsync(IPEndPoint remote, CancellationToken token);
        IExitDatagram OpenDatagram(IPEndPoint remote);
        /// <summary>The Echo Reply payload, or null when no reply came.</summary>
        Task<byte[]?> PingAsync(IPAddress remote, byte[] data, int timeoutMilliseconds, CancellationToken token);
    }

    /// <summary>One TCP connection to a destination.</summary>
    public interface IExitStream : IDisposable
    {
        ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken token);
        ValueTask WriteAsync(ReadOnlyMemory<byte> data, CancellationToken token);
        void ShutdownSend();
        void Abort();
    }

    /// <summary>One UDP association with a destination.</summary>
    public interface IExitDatagram : IDisposable
    {
        ValueTask SendAsync(ReadOnlyMemory<byte> data, CancellationToken token);
        ValueTask<int> ReceiveAsync(Memory<byte> buffer, CancellationToken token);
    }
}
