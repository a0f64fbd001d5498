// Stand-in for the tunnel service's HTTPS-transport gateway, run as a process on loopback.
// Usage: HttpTransportGateway [--port N] [--h2c]
// Prints the gateway URL; point the client at it with JALVOLOR_HTTP_TRANSPORT_URL=<url> and
// JALVOLOR_HTTP_TRANSPORT_MODE=https; the certificate is self-signed, and the client trusts it with
// SSL_CERT_FILE=<the printed PEM file>.
// Sessions are carried to 127.0.0.1:<port the client asks for>.
using HttpTransportGateway;

int port = 0;
bool tls = true;
for (int i = 0; i < args.Length; i++)
{
    if (args[i] == "--port" && i + 1 < args.Length) port = int.Parse(args[++i]);
    else if (args[i] == "--h2c") tls = false;
}

await using var gateway = new TransportGateway(tls, port);
await gateway.StartAsync();
Console.WriteLine($"gateway: {gateway.Url}");
if (gateway.Certificate is { } certificate)
{
    var pem = Path.Combine(Path.GetTempPath(), "jalvolor-gateway.pem");
    File.WriteAllText(pem, certificate.ExportCertificatePem());
    Console.WriteLine($"certificate: {pem} (trust it with SSL_CERT_FILE={pem})");
}
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
using var terminate = System.Runtime.InteropServices.PosixSignalRegistration.Create(System.Runtime.InteropServices.PosixSignal.SIGTERM, e => { e.Cancel = true; stop.TrySetResult(); });
await stop.Task;
