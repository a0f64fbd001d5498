using System.Text.Json;

namespace Jalvolor.TunnelPools.Transport;

/// <summary>
/// JSON settings of every pool runtime message, and the agent command names that the pool
/// runtime (not the tunnel backend registry) executes.
/// </summary>
public static class PoolRuntimeProtocol
{
    public const string StartBackendCommand = "StartPoolBackendV1";
    public const string StopBackendCommand = "StopPoolBackendV1";
    public const string SetIngressCommand = "SetPoolIngressV1";

    public static JsonSerializerOptions Json { get; } = new(JsonSerializerDefaults.Web);

    public static bool IsAgentCommand(string process)
        => process is StartBackendCommand or StopBackendCommand or SetIngressCommand;
}
