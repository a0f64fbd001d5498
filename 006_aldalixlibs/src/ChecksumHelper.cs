using System.Buffers.Binary;

namespace aldalix.libs;

/// <summary>
/// Fills the checksums of an IPv4 packet: the header's, and the TCP, UDP or ICMP one of its payload.
/// </summary>
public static class ChecksumHelper
{
    public static void Checksum(byte[] packet, bool ipHeader, bool payload)
    {
        if (packet.Length < 20 || packet[0] >> 4 != 4) return;
        int headerLength = (packet[0] & 0x0F) * 4;
        int totalLength = Math.Min(BinaryPrimitives.ReadUInt16BigEndian(packet.AsSpan(2)), packet.Length);
        if (headerLength < 20 || totalLength < headerLength) return;

        if (ipHeader)
        {
            packet[10] = 0;
            packet[11] = 0;
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(10), Finish(Sum(packet.AsSpan(0, headerLength), 0)));
        }

        if (!payload) return;
        var body = packet.AsSpan(headerLength, totalLength - headerLength);
        byte protocol = packet[9];
        int offset = protocol switch { 6 => 16, 17 => 6, 1 => 2, _ => -1 };
        if (offset < 0 || body.Length < offset + 2) return;
        body[offset] = 0;
        body[offset + 1] = 0;

        uint sum = 0;
        if (protocol != 1)
        {
            // TCP and UDP also cover the pseudo header: addresses, protocol and length.
            sum = Sum(packet.AsSpan(12, 8), sum);
            sum += protocol;
            sum += (uint)body.Length;
        }

        ushort value = Finish(Sum(body, sum));
        // For UDP a computed zero is sent as all ones; zero means "no checksum".
        if (protocol == 17 && value == 0) value = 0xFFFF;
        BinaryPrimitives.WriteUInt16BigEndian(body[offset..], value);
    }

    private static uint Sum(ReadOnlySpan<byte> data, uint sum)
    {
        int i = 0;
        for (; i + 1 < data.Length; i += 2)
            sum += BinaryPrimitives.ReadUInt16BigEndian(data[i..]);
        if (i < data.Length)
            sum += (uint)(data[i] << 8);
        return sum;
    }

    private static ushort Finish(uint sum)
    {
        while (sum >> 16 != 0)
            sum = (sum & 0xFFFF) + (sum >> 16);
        return (ushort)~sum;
    }
}
