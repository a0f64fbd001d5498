// Stand-in for the linker.tun library's LinkerTunDeviceAdapter (a tun/Wintun device adapter that no
// package registry serves). It is no kernel device: it keeps the address, MTU and routes it was given
// and carries packets in memory, so the VPN code above it runs unchanged. Packets the host would send
// into the tunnel are handed in with Inject; packets the VPN writes to the host come out of Delivered.
using System.Net;
using System.Threading.Channels;

namespace linker.tun;

public sealed class LinkerTunDeviceAdapter : IDisposable
{
    Channel<byte[]> fromHost = Channel.CreateUnbounded<byte[]>();
    Channel<byte[]> toHost = Channel.CreateUnbounded<byte[]>();
    readonly List<string> routes = [];

    public string Name { get; private set; } = string.Empty;
    public IPAddress Address { get; private set; } = IPAddress.Any;
    public byte PrefixLength { get; private set; }
    public int Mtu { get; private set; }
    public bool Running { get; private set; }

    public IReadOnlyList<string> Routes
    {
        get { lock (routes) return [.. routes]; }
    }

    /// <summary>Brings the device up with its address; false with a reason when it cannot.</summary>
    public bool Setup(string name, IPAddress address, byte prefixLength, int mtu, out string error)
    {
        error = string.Empty;
        if (string.IsNullOrWhiteSpace(name) || address.Equals(IPAddress.Any) || prefixLength > 32)
        {
            error = "invalid device settings";
            return false;
        }
        if (!Running)
        {
            fromHost = Channel.CreateUnbounded<byte[]>();
            toHost = Channel.CreateUnbounded<byte[]>();
        }
        (Name, Address, PrefixLength, Mtu, Running) = (name, address, prefixLength, mtu, true);
        return true;
    }

    public void Shutdown()
    {
        Running = false;
        lock (routes) routes.Clear();
        fromHost.Writer.TryComplete();
        toHost.Writer.TryComplete();
    }

    public void AddRoute(string cidr)
    {
        lock (routes) if (!routes.Contains(cidr)) routes.Add(cidr);
    }

    public void DelRoute(string cidr)
    {
        lock (routes) routes.Remove(cidr);
    }

    /// <summary>The next packet the host sent into the tunnel; null once the device is down.</summary>
    public async ValueTask<byte[]?> ReadAsync(CancellationToken token)
    {
        try
        {
            return await fromHost.Reader.ReadAsync(token).ConfigureAwait(false);
        }
        catch (ChannelClosedException)
        {
            return null;
        }
    }

    /// <summary>Hands a packet to the host; false when the device is down.</summary>
    public bool Write(ReadOnlyMemory<byte> packet) => Running && toHost.Writer.TryWrite(packet.ToArray());

    /// <summary>What the host would send into the tunnel.</summary>
    public bool Inject(byte[] packet) => Running && fromHost.Writer.TryWrite(packet);

    /// <summary>What the tunnel handed to the host.</summary>
    public ChannelReader<byte[]> Delivered => toHost.Reader;

    public void Dispose() => Shutdown();
}
