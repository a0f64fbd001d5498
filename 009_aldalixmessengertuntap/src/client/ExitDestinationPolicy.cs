/*
 * Decides whether an IPv4 destination may be reached through the exit. The uint overload tests
 * octets against the refused ranges, and the IPAddress overload converts to that uint form first
 * and refuses anything that is not IPv4.
 */
using System.Buffers.Binary;
using System.Net.Sockets;

namespace aldalix.messenger.tuntap.client;

// IsInternet allows public IPv4 destinations only; private, shared, loopback, link-local,
// documentation, benchmark, multicast and reserved ranges are refused.
public static class ExitDestinationPolicy
{
    public static bool IsInternet(uint address)
    {
        int first = (int)(address >> 24);
        int second = (int)(address >> 16) & 0xFF;
        int third = (int)(address >> 8) & 0xFF;
        // first >= 224 covers multicast and every address above it.
        if (first == 0 || first == 10 || first == 127 || first >= 224)
            return false;
        if (first == 100 && second >= 64 && second <= 127)
            return false;
        if (first == 169 && second == 254)
            return false;
        if (first == 172 && second >= 16 && second <= 31)
            return false;
        if (first == 192 && second == 168)
            return false;
        if (first == 192 && second == 0 && (third == 0 || third == 2))
            return false;
        if (first == 192 && second == 88 && third == 99)
            return false;
        if (first == 198 && (second == 18 || second == 19))
            return false;
        if (first == 198 && second == 51 && third == 100)
            return false;
        if (first == 203 && second == 0 && third == 113)
            return false;
        return true;
    }

    public static bool IsInternet(System.Net.IPAddress address)
    {
        if (address.AddressFamily != AddressFamily.InterNetwork)
            return false;
        // TryWriteBytes writes the four octets in network order, which matches the big-endian read
        // below.
        Span<byte> bytes = stackalloc byte[4];
        address.TryWriteBytes(bytes, out _);
        return IsInternet(BinaryPrimitives.ReadUInt32BigEndian(bytes));
    }
}
