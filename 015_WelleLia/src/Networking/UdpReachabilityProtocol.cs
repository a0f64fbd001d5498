using System.Security.Cryptography;

namespace WelleLia.Networking;

/// <summary>
/// The UDP reachability probe: a datagram with a fixed prefix and a fresh nonce that the relay
/// echoes unchanged, proving native UDP works on the route.
/// </summary>
internal static class UdpReachabilityProtocol
{
    private static readonly byte[] Prefix = "JVUDPREACH1"u8.ToArray();
    private const int NonceSize = 16;

    internal static byte[] CreateRequest() => [.. Prefix, .. RandomNumberGenerator.GetBytes(NonceSize)];

    internal static bool IsRequest(byte[] datagram)
        => datagram.Length == Prefix.Length + NonceSize && datagram.AsSpan(0, Prefix.Length).SequenceEqual(Prefix);
}
