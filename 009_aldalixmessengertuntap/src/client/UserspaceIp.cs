/*
 * Parses and builds raw packets for the exit. TryParse and TryParseTcp check lengths against the
 * buffer before exposing header fields. ParseSynOptions extracts MSS and window scale. The Build
 * methods fill a payload behind Allocate's fixed 20-byte IPv4 header, then checksum the whole
 * packet. Addresses and ports are host-order integers, read and written big-endian on the wire.
 * Seq compares TCP sequence numbers modulo 2^32.
 */
using System.Buffers.Binary;
using aldalix.libs;

namespace aldalix.messenger.tuntap.client;

// Includes structure (Ipv4, TCP)

internal readonly struct Ipv4Header
{
    /// <summary>
    /// Addresses are host-order values of the big-endian wire bytes; lengths are in bytes.
    /// </summary>
    public uint Source { get; init; }
    public uint Destination { get; init; }
    public byte Protocol { get; init; }
    public int HeaderLength { get; init; }
    public int TotalLength { get; init; }
    public bool IsFragment { get; init; }
}

internal readonly struct TcpHeader
{
    /// <summary>
    /// OptionsOffset and DataOffset are relative to the start of the TCP segment; options always
    /// begin at 20.
    /// </summary>
    public ushort SourcePort { get; init; }
    public ushort DestinationPort { get; init; }
    public uint Sequence { get; init; }
    public uint Acknowledgement { get; init; }
    public byte Flags { get; init; }
    public ushort Window { get; init; }
    public int OptionsOffset { get; init; }
    public int OptionsLength { get; init; }
    public int DataOffset { get; init; }
}

// Sequence number comparisons
internal static class Seq
{
    /// <summary>
    /// The difference is read as a signed 32-bit number, so order survives wraparound.
    /// Lt(0xFFFFFFF0, 0x10) computes 0xFFFFFFE0, which is -32, so it returns true. This holds only
    /// while the two values are less than 2^31 apart.
    /// </summary>
    public static bool Lt(uint a, uint b) => unchecked((int)(a - b)) < 0;
    public static bool Le(uint a, uint b) => unchecked((int)(a - b)) <= 0;
    public static bool Gt(uint a, uint b) => unchecked((int)(a - b)) > 0;
    public static bool Ge(uint a, uint b) => unchecked((int)(a - b)) >= 0;
}

// The UserspaceIp class parses IPv4 and TCP headers and TCP options,
// and builds the answer packets with checksums.
// Every packet read is treated as untrusted.
internal static class UserspaceIp
{
    public const byte Icmp = 1, Tcp = 6, Udp = 17;
    public const byte Fin = 0x01, Syn = 0x02, Rst = 0x04, Psh = 0x08, Ack = 0x10;

    public static bool TryParse(ReadOnlySpan<byte> packet, out Ipv4Header header)
    {
        header = default;
        // The high nibble of byte 0 is the version, and the low nibble is the header length in
        // 32-bit words. 0x45 means version 4 with a 20-byte header.
        if (packet.Length < 20 || packet[0] >> 4 != 4)
            return false;
        int headerLength = (packet[0] & 0x0F) * 4;
        int totalLength = BinaryPrimitives.ReadUInt16BigEndian(packet[2..]);
        // A totalLength beyond the buffer rejects truncated packets; extra trailing bytes are
        // allowed and later ignored.
        if (headerLength < 20 || totalLength < headerLength || totalLength > packet.Length)
            return false;
        ushort fragment = BinaryPrimitives.ReadUInt16BigEndian(packet[6..]);
        header = new Ipv4Header
        {
            Source = BinaryPrimitives.ReadUInt32BigEndian(packet[12..]),
            Destination = BinaryPrimitives.ReadUInt32BigEndian(packet[16..]),
            Protocol = packet[9],
            HeaderLength = headerLength,
            TotalLength = totalLength,
            IsFragment = (fragment & 0x3FFF) != 0
        };
        return true;
    }

    public static bool TryParseTcp(ReadOnlySpan<byte> segment, out TcpHeader header)
    {
        header = default;
        if (segment.Length < 20)
            return false;
        // The data offset is the upper nibble of byte 12 in 32-bit words: 0x80 gives 32 bytes,
        // leaving 12 option bytes.
        int headerLength = (segment[12] >> 4) * 4;
        if (headerLength < 20 || headerLength > segment.Length)
            return false;
        header = new TcpHeader
        {
            SourcePort = BinaryPrimitives.ReadUInt16BigEndian(segment),
            DestinationPort = BinaryPrimitives.ReadUInt16BigEndian(segment[2..]),
            Sequence = BinaryPrimitives.ReadUInt32BigEndian(segment[4..]),
            Acknowledgement = BinaryPrimitives.ReadUInt32BigEndian(segment[8..]),
            Flags = (byte)(segment[13] & 0x3F),
            Window = BinaryPrimitives.ReadUInt16BigEndian(segment[14..]),
            OptionsOffset = 20,
            OptionsLength = headerLength - 20,
            DataOffset = headerLength
        };
        return true;
    }
    // MSS, Windows Scale
    public static void ParseSynOptions(ReadOnlySpan<byte> options, out int mss, out int windowScale)
    {
        // An mss of 0 or a windowScale of -1 means that option was absent.
        mss = 0;
        windowScale = -1;
        int index = 0;
        while (index < options.Length)
        {
            byte kind = options[index];
            if (kind == 0)
                break;
            if (kind == 1)
            {
                index++;
                continue;
            }
            // A malformed or truncated option ends parsing, keeping values found before it. For
            // the bytes 02 04 05 B4, mss becomes 0x05B4, which is 1460.
            if (index + 1 >= options.Length)
                break;
            int length = options[index + 1];
            if (length < 2 || index + length > options.Length)
                break;
            if (kind == 2 && length == 4)
                mss = BinaryPrimitives.ReadUInt16BigEndian(options.Slice(index + 2, 2));
            else if (kind == 3 && length == 3)
                windowScale = Math.Min(options[index + 2], (byte)14);
            index += length;
        }
    }

    /// <summary>
    /// Shared IP identification counter, seeded from the tick count; each packet takes the next
    /// value truncated to 16 bits.
    /// </summary>
    private static int identification = Environment.TickCount;

    private static byte[] Allocate(uint source, uint destination, byte protocol, int payloadLength)
    {
        byte[] packet = new byte[20 + payloadLength];
        // Flags and fragment offset stay zero, and the header checksum is left for ChecksumHelper.
        packet[0] = 0x45;
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)packet.Length);
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(4), (ushort)Interlocked.Increment(ref identification));
        packet[8] = 64; // TTL
        packet[9] = protocol;
        BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(12), source);
        BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(16), destination);
        return packet;
    }
    
    public static byte[] BuildTcp(uint source, uint destination,
        ushort sourcePort, ushort destinationPort, uint sequence, uint acknowledgement, byte flags, ushort window,
        ReadOnlySpan<byte> options, ReadOnlySpan<byte> data)
    {
        // options must be a multiple of 4 bytes because the offset is stored in 32-bit words. For
        // example, 4 option bytes give 24, written as 6 in the upper nibble.
        int headerLength = 20 + options.Length;
        byte[] packet = Allocate(source, destination, Tcp, headerLength + data.Length);
        Span<byte> segment = packet.AsSpan(20);
        BinaryPrimitives.WriteUInt16BigEndian(segment, sourcePort);
        BinaryPrimitives.WriteUInt16BigEndian(segment[2..], destinationPort);
        BinaryPrimitives.WriteUInt32BigEndian(segment[4..], sequence);
        BinaryPrimitives.WriteUInt32BigEndian(segment[8..], acknowledgement);
        segment[12] = (byte)((headerLength / 4) << 4);
        segment[13] = flags;
        BinaryPrimitives.WriteUInt16BigEndian(segment[14..], window);
        options.CopyTo(segment[20..]);
        data.CopyTo(segment[headerLength..]);
        // Runs only after every byte is in place, since the checksums cover them.
        ChecksumHelper.Checksum(packet, true, true);
        return packet;
    }

    public static byte[] BuildUdp(uint source, uint destination,
        ushort sourcePort, ushort destinationPort, ReadOnlySpan<byte> data)
    {
        byte[] packet = Allocate(source, destination, Udp, 8 + data.Length);
        Span<byte> datagram = packet.AsSpan(20);
        BinaryPrimitives.WriteUInt16BigEndian(datagram, sourcePort);
        BinaryPrimitives.WriteUInt16BigEndian(datagram[2..], destinationPort);
        BinaryPrimitives.WriteUInt16BigEndian(datagram[4..], (ushort)(8 + data.Length));
        data.CopyTo(datagram[8..]);
        ChecksumHelper.Checksum(packet, true, true);
        return packet;
    }
    
    public static byte[] BuildIcmpEcho(uint source, uint destination, byte type, ushort identifier, ushort sequence, ReadOnlySpan<byte> data)
    {
        byte[] packet = Allocate(source, destination, Icmp, 8 + data.Length);
        Span<byte> message = packet.AsSpan(20);
        // Code and checksum bytes stay zero until ChecksumHelper runs.
        message[0] = type;
        BinaryPrimitives.WriteUInt16BigEndian(message[4..], identifier);
        BinaryPrimitives.WriteUInt16BigEndian(message[6..], sequence);
        data.CopyTo(message[8..]);
        ChecksumHelper.Checksum(packet, true, true);
        return packet;
    }

    public static System.Net.IPAddress ToAddress(uint value)
    {
        Span<byte> buffer = stackalloc byte[4];
        // Written big-endian, so 0x0A070001 becomes 10.7.0.1.
        BinaryPrimitives.WriteUInt32BigEndian(buffer, value);
        return new System.Net.IPAddress(buffer);
    }
}
