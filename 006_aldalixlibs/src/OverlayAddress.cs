using System.Net;
using System.Net.Sockets;

namespace aldalix.libs;

/// <summary>
/// The overlay's IPv6 side: each IPv4 overlay address has one IPv6 address, the last 32 bits of
/// a private /96 network (<see cref="Network"/>).
/// </summary>
public static class OverlayAddress
{
    /// <summary>The /96 that the overlay's IPv4 addresses are mapped into (a unique local prefix).</summary>
    public static readonly IPAddress Network = IPAddress.Parse("fd61:6c64:6c78::");

    private static readonly byte[] prefix = Network.GetAddressBytes()[..12];

    /// <summary>The overlay IPv6 address of an IPv4 overlay address; null for no address.</summary>
    public static IPAddress? ToIPv6(IPAddress? ip)
    {
        if (ip is null) return null;
        if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
        if (ip.AddressFamily != AddressFamily.InterNetwork || ip.Equals(IPAddress.Any)) return null;
        var bytes = new byte[16];
        prefix.CopyTo(bytes, 0);
        ip.TryWriteBytes(bytes.AsSpan(12), out _);
        return new IPAddress(bytes);
    }

    /// <summary>Whether a 16-byte address lies in the overlay /96.</summary>
    public static bool IsOverlay(ReadOnlySpan<byte> address)
        => address.Length == 16 && address[..12].SequenceEqual(prefix);

    /// <summary>
    /// Whether a 16-byte address can only mean something on this side: unspecified, loopback,
    /// IPv4-mapped, link-local, unique local (fc00::/7) or multicast.
    /// </summary>
    public static bool IsLocalOnly(ReadOnlySpan<byte> address)
    {
        if (address.Length != 16) return true;
        if (address[..15].IndexOfAnyExcept((byte)0) < 0) return true; // :: and ::1
        if (address[..10].IndexOfAnyExcept((byte)0) < 0 && address[10] == 0xFF && address[11] == 0xFF) return true;
        if (address[0] == 0xFE && (address[1] & 0xC0) == 0x80) return true;
        if ((address[0] & 0xFE) == 0xFC) return true;
        return address[0] == 0xFF;
    }
}
