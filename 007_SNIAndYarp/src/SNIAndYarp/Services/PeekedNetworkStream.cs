using System.Net.Sockets;

namespace SNIAndYarp.Services;

/// <summary>A NetworkStream whose already-peeked bytes are replayed before further reads.</summary>
public sealed class PeekedNetworkStream(NetworkStream inner, byte[] peeked, int peekedLength)
    : PrefixedStream(peeked, peekedLength, inner);
