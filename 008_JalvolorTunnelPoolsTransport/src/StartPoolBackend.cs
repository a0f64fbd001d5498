using Jalvolor.ProtocolV3;

namespace Jalvolor.TunnelPools.Transport;

/// <summary>
/// Agent command that starts one backend generation: how to reach the relay, the grant to
/// present there, and the tunnel the backend serves.
/// </summary>
public sealed record StartPoolBackend
{
    public BackendConnect Connect { get; init; } = new();
    public string RelayHost { get; init; } = "";
    public int RelayPort { get; init; }
    /// <summary>Hex SHA-256 of the relay certificate.</summary>
    public string CertificateSha256 { get; init; } = "";
    public int ProtocolType { get; init; }
    /// <summary>The tunnel configuration as JSON.</summary>
    public string Configuration { get; init; } = "";
    public TunnelBackendIdentity Identity { get; init; } = new();
    public BackendDefinition Backend { get; init; } = new();
    public string? ManagedServiceSettingsJson { get; init; }
}
