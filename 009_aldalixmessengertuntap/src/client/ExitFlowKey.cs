/*
 * Identifies a flow by its client and remote address and port pairs.
 */
namespace aldalix.messenger.tuntap.client;

/// <summary>
/// Record struct equality and hashing cover all four fields, so equal keys match as dictionary
/// keys.
/// </summary>
readonly record struct ExitFlowKey(uint ClientIp, ushort ClientPort,
    uint RemoteIp, ushort RemotePort);
