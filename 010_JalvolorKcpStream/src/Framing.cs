/*
 * Encodes and decodes frames with a 9-byte header: one type byte, then the stream id and the
 * payload length as little-endian 32-bit integers, followed by the payload.
 */
using System.Buffers.Binary;
using System.Runtime.CompilerServices;

namespace Jalvolor.KcpStream;

public static class Framing
{
    public const int HeaderSize = 9;

    /// <summary>
    /// dst must hold HeaderSize plus the payload length, and the method returns that total; a
    /// 100-byte payload gives 9 + 100 = 109.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static int Write(Span<byte> dst, FrameType t, int id, ReadOnlySpan<byte> payload)
    {
        dst[0] = (byte)t;
        BinaryPrimitives.WriteInt32LittleEndian(dst.Slice(1, 4), id);
        BinaryPrimitives.WriteInt32LittleEndian(dst.Slice(5, 4), payload.Length);
        if (!payload.IsEmpty)
            payload.CopyTo(dst.Slice(HeaderSize));
        return HeaderSize + payload.Length;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool TryParse(ReadOnlySpan<byte> src, out FrameType t, out int id,
        out ReadOnlySpan<byte> payload)
    {
        t = FrameType.Open;
        id = 0;
        payload = default;

        if (src.Length < HeaderSize)
            return false;

        t = (FrameType)src[0];
        id = BinaryPrimitives.ReadInt32LittleEndian(src.Slice(1, 4));
        int len = BinaryPrimitives.ReadInt32LittleEndian(src.Slice(5, 4));
        // The unsigned compare rejects a negative length as well as one longer than the bytes
        // after the header; any bytes past the stated length are ignored.
        if ((uint)len > (uint)(src.Length - HeaderSize))
            return false;

        payload = src.Slice(HeaderSize, len);
        return true;
    }
}
