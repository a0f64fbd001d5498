/*
 * Signals protocol violations such as oversized, invalid or unsupported messages.
 */
namespace Jalvolor.ProtocolV3;

public sealed class V3ProtocolException : Exception
{
    public V3ProtocolException(string message) : base(message) { }
}
