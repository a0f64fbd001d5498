using System.Buffers.Binary;
using System.Net;

namespace aldalix.libs;

/// <summary>
/// IPv4 addresses as host-order uint values (192.168.1.2 is 0xC0A80102) and prefix masks.
/// </summary>
public static class NetworkHelper
{
    public static uint ToValue(IPAddress ip)
    {
        if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
        Span<byte> bytes = stackalloc byte[4];
        if (ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork || !ip.TryWriteBytes(bytes, out _)) return 0;
        return BinaryPrimitives.ReadUInt32BigEndian(bytes);
    }

    /// <summary>/24 gives 0xFFFFFF00; /0 gives 0; lengths above 32 count as 32.</summary>
    public static uint ToPrefixValue(byte prefixLength)
        => prefixLength == 0 ? 0 : uint.MaxValue << (32 - Math.Min((int)prefixLength, 32));

    public static uint ToNetworkValue(uint ip, uint prefixValue) => ip & prefixValue;

    public static uint ToNetworkValue(IPAddress ip, byte prefixLength) => ToNetworkValue(ToValue(ip), ToPrefixValue(prefixLength));

    public static IPAddress ToIP(uint value)
    {
        var bytes = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(bytes, value);
        return new IPAddress(bytes);
    }
}
