namespace aldalix.libs;

using System.Buffers.Binary;

// RFC 8200 IPv6 帖 / RFC 4443 ICMPv6 包过大与不可达。
public static class Ipv6Packet {
    public const int HeaderLength = 40;
    private const byte NextHeaderTcp = 6;
    private const byte NextHeaderIcmpV6 = 58;

    // 帖·验真: 版本=6 且 声明长度与实际帧吻合。
    public static bool IsValid(ReadOnlySpan<byte> packet) =>
        packet.Length >= HeaderLength &&
        (packet[0] >> 4) == 6 &&
        HeaderLength + BinaryPrimitives.ReadUInt16BigEndian(packet.Slice(4, 2)) == packet.Length;

    // 帧前偶有四字节小端长度前缀。找到则返回偏移, 否则 -1。
    public static int Find(ReadOnlySpan<byte> buffer) {
        if (IsValid(buffer)) return 0;
        // A prefix counts only when it equals the bytes after it exactly; 44 is the 4-byte prefix
        // plus a 40-byte header.
        if (buffer.Length >= 44
            && BinaryPrimitives.ReadInt32LittleEndian(buffer) == buffer.Length - 4
            && IsValid(buffer.Slice(4))) return 4;
        return -1;
    }

    // 路径大小减 IPv6 首部 (40) 与 TCP 首部 (20) = TCP 最大分段。
    public static int MaxTcpMss(int pathSize) => pathSize - 60; // 1472 - 60 = 1412

    // 将 SYN / SYN-ACK 帖中的 MSS 选项压至 maxMss 以下。
    // 改 TCP 校验以增量法 (RFC 1624), 非整包重算。
    // 无 MSS 选项或其值已不大于 maxMss 者, 不改。
    public static bool ClampMss(Span<byte> packet, int maxMss) {
        // The MSS option is a 16-bit field.
        if (maxMss <= 0 || maxMss > 0xFFFF) return false;
        if (!IsValid(packet) || packet[6] != NextHeaderTcp) return false;

        var tcp = packet[HeaderLength..];
        // Byte 13 holds the TCP flags and 0x02 is SYN, so both SYN and SYN-ACK pass.
        if (tcp.Length < 20 || (tcp[13] & 0x02) == 0) return false; // 只改 SYN / SYN-ACK 帖

        // Data offset is the high nibble in 32-bit words, e.g. 0x80 gives 8 * 4 = 32 bytes.
        var tcpHdrLen = (tcp[12] >> 4) * 4;
        if (tcpHdrLen <= 20 || tcpHdrLen > tcp.Length) return false; // 无选项 (若 == 20), 即不改

        var opts = 20;
        while (opts < tcpHdrLen) {
            var kind = tcp[opts];
            if (kind == 0) break;         // EOL
            if (kind == 1) { opts++; continue; } // NOP
            // Stops before reading a length byte beyond the options area.
            if (opts + 1 >= tcpHdrLen) break;
            var len = tcp[opts + 1];
            // A length below 2 would never advance the loop.
            if (len < 2 || opts + len > tcpHdrLen) break; // 选项长度非法

            if (kind == 2 && len == 4) { // MSS; 修
                var oldMss = BinaryPrimitives.ReadUInt16BigEndian(tcp.Slice(opts + 2, 2));
                if (oldMss <= maxMss) return false; // 已不大于上限, 无须改
                BinaryPrimitives.WriteUInt16BigEndian(tcp.Slice(opts + 2, 2), (ushort)maxMss);
                // 改 TCP 校 (TCP 首部 16-17) 以增量, RFC 1624 HC' = ~(~HC + ~m + m')
                var sum = (uint)(ushort)~BinaryPrimitives.ReadUInt16BigEndian(tcp.Slice(16, 2));
                // Adding the complement of the old MSS removes it from the sum without rereading
                // the segment.
                sum += (ushort)~oldMss;
                sum += (ushort)maxMss;
                while ((sum >> 16) != 0) sum = (sum & 0xFFFF) + (sum >> 16);
                BinaryPrimitives.WriteUInt16BigEndian(tcp.Slice(16, 2), (ushort)~sum);
                return true;
            }
            opts += len;
        }
        return false;
    }

    // ICMPv6 目的不可达 (type 1)。
    public static byte[] BuildDestinationUnreachable(ReadOnlySpan<byte> packet, byte code = 0)
        => BuildError(packet, 1, code, 0);

    // ICMPv6 包过大 (type 2), 附 MTU。
    public static byte[] BuildPacketTooBig(ReadOnlySpan<byte> packet, int mtu)
        => BuildError(packet, 2, 0, (uint)Math.Max(mtu, 0));

    // RFC 4443 §2.4: 只发给具名单播源; 不发于多播/零源, 亦不发于误差之误差.
    public static bool ShouldAnswer(ReadOnlySpan<byte> packet) {
        if (!IsValid(packet)) return false;
        var source = packet.Slice(8, 16);
        var destination = packet.Slice(24, 16);
        if (destination[0] == 0xFF || source[0] == 0xFF) return false;

        var unspecified = true;
        for (var i = 0; i < 16; i++) unspecified &= source[i] == 0;
        if (unspecified) return false;
        // ICMPv6 types below 128 are errors, and an error is never answered with another.
        if (packet[6] == NextHeaderIcmpV6 && packet.Length > HeaderLength && packet[HeaderLength] < 128) return false;
        return true;
    }

    // 引原包至多 1232 字节, 使回复不超 IPv6 最小 MTU (1280)。
    private static byte[] BuildError(ReadOnlySpan<byte> packet, byte type, byte code, uint value) {
        if (!ShouldAnswer(packet)) return null;
        // 1232 = 1280 - 40 - 8, so a reply never exceeds 1280 bytes.
        var quote = Math.Min(packet.Length, 1232);
        var reply = new byte[HeaderLength + ICMP_HEADER_LEN + quote];
        // Version 6, with traffic class and flow label zero.
        reply[0] = 0x60;
        BinaryPrimitives.WriteUInt16BigEndian(reply.AsSpan(4), (ushort)(ICMP_HEADER_LEN + quote));
        reply[6] = NextHeaderIcmpV6; // ICMPv6
        reply[7] = 64;
        // 倒源目
        packet.Slice(24, 16).CopyTo(reply.AsSpan(8));
        packet.Slice(8, 16).CopyTo(reply.AsSpan(24));
        reply[HeaderLength] = type;
        reply[41] = code;
        BinaryPrimitives.WriteUInt32BigEndian(reply.AsSpan(44), value);
        packet.Slice(0, quote).CopyTo(reply.AsSpan(48));
        // The checksum bytes are still zero in the new array, so summing the whole reply is
        // correct.
        BinaryPrimitives.WriteUInt16BigEndian(reply.AsSpan(42), IcmpChecksum(reply));
        return reply;
    }
    private const int ICMP_HEADER_LEN = 8; // type+code+cksum+rest

    // 包校以 RFC 4443 §2.3 求之, 含 IPv6 伪首部。
    public static ushort IcmpChecksum(ReadOnlySpan<byte> packet) {
        uint sum = 0;
        // 伪首部: 源(8..24) + 目的(24..40) + 载荷长度 + 58
        for (var i = 8; i < HeaderLength; i += 2) sum += BinaryPrimitives.ReadUInt16BigEndian(packet.Slice(i, 2));
        var payloadLen = packet.Length - HeaderLength;
        // Only the low 16 bits are added, since the 16-bit length field caps the payload.
        sum += (uint)payloadLen; // (高字节(upper 16 bits of length)=0)
        sum += NextHeaderIcmpV6;
        // ICMPv6 体
        var icmp = packet[HeaderLength..];
        int i2 = 0;
        for (; i2 + 1 < icmp.Length; i2 += 2) sum += BinaryPrimitives.ReadUInt16BigEndian(icmp.Slice(i2, 2));
        if (i2 < icmp.Length) sum += (uint)icmp[i2] << 8; // odd → last byte high part
        while ((sum >> 16) != 0) sum = (sum & 0xFFFF) + (sum >> 16);
        var res = (ushort)~sum;
        // Zero is sent as 0xFFFF; both mean zero in ones' complement.
        return res == 0 ? (ushort)0xFFFF : res;
    }

    // Returns true if packet's ICMPv6 checksum field is correct.
    public static bool IcmpChecksumValid(ReadOnlySpan<byte> packet) {
        if (!IsValid(packet) || packet[6] != NextHeaderIcmpV6 || packet.Length < HeaderLength + ICMP_HEADER_LEN) return false;
        var copy = packet.ToArray();
        var received = BinaryPrimitives.ReadUInt16BigEndian(packet.Slice(HeaderLength + 2, 2));
        // Zeroed on a copy so the caller's buffer stays unchanged.
        copy[HeaderLength + 2] = 0; copy[HeaderLength + 3] = 0;
        return IcmpChecksum(copy) == received;
    }
}
