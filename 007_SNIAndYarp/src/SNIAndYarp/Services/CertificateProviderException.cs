using System;

namespace SNIAndYarp.Services;

// A provider failure whose message is specified to be free of provider URLs
// and HTTP response bodies, so it is safe to carry through operational
// reporting. Every other exception type is reported without its message.
internal sealed class CertificateProviderException : Exception
{
    /// <summary>
    /// Only this type's message is copied into reported errors by the issuance runner.
    /// </summary>
    public CertificateProviderException(string message) : base(message) { }
}
