namespace FileServerLib.Services;

/// <summary>Ambient per-request context for the operations audit log.</summary>
public static class OpsRequestContext
{
    /// <summary>
    /// Set per request, it flows across awaits in that call chain without reaching other requests.
    /// </summary>
    public static readonly AsyncLocal<string?> ClientIp = new();
}
