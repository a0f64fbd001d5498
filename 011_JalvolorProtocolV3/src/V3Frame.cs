/*
 * Builds wire frames made of a 20-byte big-endian header followed by a JSON or raw payload.
 * V3Frame holds one frame and deserializes its payload with the shared JSON options.
 */
using System.Buffers.Binary;
using System.Text.Json;

namespace Jalvolor.ProtocolV3;

public sealed record V3Frame(V3FrameType Type, ushort Flags, long CorrelationId, byte[] Payload)
{
    /// <summary>
    /// A payload of JSON null gives null here and is turned into a V3ProtocolException.
    /// </summary>
    public T Deserialize<T>() => JsonSerializer.Deserialize<T>(Payload, V3Protocol.JsonOptions) ?? throw new V3ProtocolException($"The {Type} payload is empty or invalid.");
}

public static class V3FrameCodec
{
    public static byte[] Encode<T>(V3FrameType type, T payload, long correlationId = 0, ushort flags = 0)
        => Encode(type, new ReadOnlySpan<byte>(JsonSerializer.SerializeToUtf8Bytes(payload, V3Protocol.JsonOptions)), correlationId, flags);

    public static byte[] Encode(V3FrameType type, ReadOnlySpan<byte> payload, long correlationId = 0, ushort flags = 0)
    {
        // The limit is 10 MiB, checked before the array is allocated.
        if (payload.Length > 10 * 1024 * 1024) throw new V3ProtocolException($"Frame is too large: {payload.Length} bytes.");
        // The header holds the magic at 0, version 3 at 4, type at 5, flags at 6–7, length at 8–11
        // and correlation id at 12–19. A 100-byte payload gives a 120-byte array.
        var result = new byte[20 + payload.Length];
        V3Protocol.Magic.CopyTo(result, 0);
        result[4] = 3;
        result[5] = (byte)type;
        BinaryPrimitives.WriteUInt16BigEndian(result.AsSpan(6, 2), flags);
        BinaryPrimitives.WriteInt32BigEndian(result.AsSpan(8, 4), payload.Length);
        BinaryPrimitives.WriteInt64BigEndian(result.AsSpan(12, 8), correlationId);
        payload.CopyTo(result.AsSpan(20));
        return result;
    }
}
