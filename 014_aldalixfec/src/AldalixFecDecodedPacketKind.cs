/*
 * Declares a two-value enumeration with members Source and Recovered.
 */
namespace aldalix.fec;

public enum AldalixFecDecodedPacketKind
{
    /// <summary>
    /// Value zero, so default-initialized fields hold Source.
    /// </summary>
    Source,
    Recovered
}
