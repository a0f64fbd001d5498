using System.Security.Cryptography.X509Certificates;

namespace SNIAndYarp.Services;

/// <summary>
/// Whether the router relays the client's TLS untouched or terminates it. With no Certificate,
/// termination uses the cached or auto-issued certificate for the SNI.
/// </summary>
public sealed class TlsTerminationConfig
{
    public static readonly TlsTerminationConfig PassThrough = new() { IsPassThrough = true };
    public static readonly TlsTerminationConfig TerminateWithAutoCert = new() { IsPassThrough = false };

    public bool IsPassThrough { get; init; }
    public X509Certificate2? Certificate { get; init; }
}
