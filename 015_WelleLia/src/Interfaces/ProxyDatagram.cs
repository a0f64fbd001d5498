/*
 * Packs and unpacks UDP relay datagrams laid out as an address-type byte (0x01 IPv4, 0x04 IPv6),
 * the raw address, a big-endian port and then the payload. SOCKS5 packets add three leading zero
 * bytes before that layout, and Shadowsocks packets add none.
 */
using System.Buffers.Binary;
using System.Net;

namespace WelleLia.Interfaces;

public readonly record struct ProxyDatagram(IPEndPoint RemoteEndPoint, ReadOnlyMemory<byte> Payload)
{
    public byte[] ToSocks5Packet() => Encode(prefix: 3);

    public byte[] ToShadowsocksPacket() => Encode(prefix: 0);

    private byte[] Encode(int prefix)
    {
        byte[] address = RemoteEndPoint.Address.GetAddressBytes();
        // An IPv4 SOCKS5 packet with a 10-byte payload is 3 + 1 + 4 + 2 + 10 = 20 bytes.
        byte[] packet = new byte[prefix + 3 + address.Length + Payload.Length];
        packet[prefix] = address.Length is 4 ? (byte)0x01 : (byte)0x04;
        address.CopyTo(packet, prefix + 1);
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(prefix + 1 + address.Length), checked((ushort)RemoteEndPoint.Port));
        Payload.CopyTo(packet.AsMemory(prefix + 3 + address.Length));
        return packet;
    }

    public static ProxyDatagram FromSocks5Packet(ReadOnlyMemory<byte> packet)
    {
        ReadOnlySpan<byte> span = packet.Span;
        // Only the three-zero-byte prefix is accepted, so a fragmented datagram with a non-zero
        // third byte is rejected.
        if (span.Length < 4 || span[0] != 0 || span[1] != 0 || span[2] != 0)
            throw new InvalidDataException("Invalid egress datagram header.");

        int addressLength = span[3] switch { 0x01 => 4, 0x04 => 16, _ => throw new InvalidDataException("Invalid egress address family.") };
        // The payload starts after 4 header bytes, the address and 2 port bytes: offset 10 for
        // IPv4, 22 for IPv6.
        int payloadOffset = 6 + addressLength;
        if (span.Length < payloadOffset)
            throw new InvalidDataException("Truncated egress datagram.");

        return new ProxyDatagram(
            new IPEndPoint(new IPAddress(span.Slice(4, addressLength)), BinaryPrimitives.ReadUInt16BigEndian(span.Slice(4 + addressLength, 2))),
            packet[payloadOffset..]);
    }
}
