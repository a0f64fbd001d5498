/*
 * Defines the records exchanged between pool clients, relay nodes and HTTP ingress, plus helpers
 * for shared 32-byte secrets. A node presence can fill an empty host from a server domain or IP,
 * and secrets are random base64 strings compared in fixed time.
 */
using System.Security.Cryptography;
using Jalvolor.ProtocolV3;

namespace Jalvolor.TunnelPools.Transport;

public sealed record PoolClientPresence(Guid SessionId, string[] Capabilities, int[] Protocols);

public sealed record PoolNodePresence(
    string NodeId,
    string Host,
    int Port,
    string CertificateSha256,
    int[] Protocols,
    DateTime ObservedUtc)
{
    public PoolNodePresence WithServerAddress(string? serverDomain, string? serverIp)
    {
        var address = string.IsNullOrWhiteSpace(Host)
            ? IsValidTransportHost(serverDomain?.Trim()) ? serverDomain!.Trim() : serverIp?.Trim()
            : Host.Trim();
        if (IsValidTransportHost(address) == false)
        {
            throw new ArgumentException("A valid relay domain or IP address is required.");
        }

        return this with { Host = address! };
    }

    internal static bool IsValidTransportHost(string? value) =>
        string.IsNullOrWhiteSpace(value) == false && Uri.CheckHostName(value) != UriHostNameType.Unknown;
}

public sealed record PoolHttpRoute(
    string FrontendId,
    PoolDefinition Definition,
    PoolIngressEndpoint Endpoint,
    bool OwnsFrontend,
    bool AcceptNewConnections,
    DateTime ExpiresUtc,
    BackendStatus[] Backends)
{
    public Dictionary<Guid, int> HttpPorts { get; init; } = [];
}

public sealed record SetPoolIngress(TunnelBackendIdentity Identity, PoolHttpRoute Route);

public static class PoolSecrets
{
    /// <summary>
    /// 32 random bytes encode to a 44-character base64 string.
    /// </summary>
    public static string Create() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));

    public static bool Equal(string left, string right)
    {
        try
        {
            var leftBytes = Convert.FromBase64String(left);
            var rightBytes = Convert.FromBase64String(right);
            // Both sides must decode to exactly 32 bytes. Malformed base64 throws FormatException,
            // which is caught and returns false.
            return leftBytes.Length == 32 && rightBytes.Length == 32 &&
                   CryptographicOperations.FixedTimeEquals(leftBytes, rightBytes);
        }
        catch (FormatException)
        {
            return false;
        }
    }
}
