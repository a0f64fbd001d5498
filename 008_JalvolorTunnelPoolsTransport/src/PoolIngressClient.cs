using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace Jalvolor.TunnelPools.Transport;

/// <summary>
/// Opens one relayed stream through a pool's relay, as an edge does for an incoming client.
/// </summary>
public static class PoolIngressClient
{
    /// <summary>
    /// Connects over TLS pinned to the endpoint's certificate hash, presents the ingress secret and
    /// request (optionally pinned to one backend) and returns the stream once the relay accepts;
    /// a refusal throws <see cref="IOException"/>. The handshake is bounded to 10 seconds.
    /// </summary>
    public static async Task<Stream> OpenAsync(PoolIngressEndpoint endpoint, PoolStreamRequest request, CancellationToken ct, Guid backendId = default)
    {
        var tcp = new TcpClient { NoDelay = true };
        SslStream? tls = null;
        try
        {
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
            deadline.CancelAfter(TimeSpan.FromSeconds(10));
            await tcp.ConnectAsync(endpoint.Host, endpoint.Port, deadline.Token).ConfigureAwait(false);
            var pin = Convert.FromHexString(endpoint.CertificateSha256);
            tls = new SslStream(tcp.GetStream(), false, (_, cert, _, _) => cert is not null && CryptographicOperations.FixedTimeEquals(SHA256.HashData(cert.GetRawCertData()), pin));
            await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = endpoint.Host }, deadline.Token).ConfigureAwait(false);
            await PoolWire.WriteJsonAsync(tls, new BackendConnect { DeploymentId = endpoint.DeploymentId, BackendId = backendId, Secret = endpoint.Secret, Ingress = request }, deadline.Token).ConfigureAwait(false);
            if (!await PoolWire.ReadJsonAsync<bool>(tls, deadline.Token).ConfigureAwait(false)) throw new IOException("The pool relay refused the stream.");
            return tls;
        }
        catch
        {
            if (tls is not null) await tls.DisposeAsync().ConfigureAwait(false);
            tcp.Dispose();
            throw;
        }
    }
}
