// Stand-in for the tunnel service's HTTPS-transport gateway (transport-{host}/.jalvolor/transport/v1/):
// the server side of Jalvolor.HttpTransport.HttpDuplexStream. GET capabilities; POST sessions
// {transport, port} opens a TCP or UDP connection to 127.0.0.1:port; POST sessions/{id} carries it as
// an HTTP/2 full-duplex body (UDP as length-prefixed datagrams); POST sessions/{id}/drain; DELETE
// sessions/{id}. Kestrel on 127.0.0.1 with a self-signed certificate, or HTTP/2 without TLS (h2c).
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Jalvolor.HttpTransport;
using Jalvolor.HttpTransport.Records;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Logging;

namespace HttpTransportGateway;

public sealed class TransportGateway : IAsyncDisposable
{
    public const string Prefix = "/.jalvolor/transport/v1/";
    private readonly ConcurrentDictionary<string, Session> sessions = new();
    private readonly WebApplication app;

    /// <param name="tls">HTTPS with a self-signed certificate for 127.0.0.1; false serves HTTP/2 with prior knowledge.</param>
    public TransportGateway(bool tls = true, int port = 0)
    {
        Certificate = tls ? CreateCertificate() : null;
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            // Sessions stay open and idle as long as the tunnel lives.
            kestrel.Limits.MinRequestBodyDataRate = null;
            kestrel.Limits.MinResponseDataRate = null;
            kestrel.Limits.MaxRequestBodySize = null;
            kestrel.Listen(IPAddress.Loopback, port, listen =>
            {
                if (Certificate is null) { listen.Protocols = HttpProtocols.Http2; return; }
                listen.Protocols = HttpProtocols.Http1AndHttp2;
                listen.UseHttps(Certificate);
            });
        });
        app = builder.Build();
        app.MapGet(Prefix + "capabilities", () => Results.Json(new HttpTransportCapabilities(1, true, true), HttpTransportProtocol.JsonOptions));
        app.MapPost(Prefix + "sessions", (Func<HttpContext, Task<IResult>>)OpenAsync);
        app.MapPost(Prefix + "sessions/{id}", CarryAsync);
        app.MapPost(Prefix + "sessions/{id}/drain", (string id) =>
            sessions.TryGetValue(id, out var session) && session.Datagrams is { HasPendingDatagrams: false } ? Results.Ok() : Results.Conflict());
        app.MapDelete(Prefix + "sessions/{id}", (string id) =>
        {
            if (!sessions.TryRemove(id, out var session)) return Results.NotFound();
            session.Dispose();
            return Results.Ok();
        });
    }

    public X509Certificate2? Certificate { get; }

    /// <summary>The gateway URL the client's JALVOLOR_HTTP_TRANSPORT_URL names.</summary>
    public Uri Url { get; private set; } = null!;

    /// <summary>Every session opened, as (transport, port).</summary>
    public ConcurrentQueue<(string Transport, int Port)> Opened { get; } = new();

    public async Task StartAsync()
    {
        await app.StartAsync();
        var address = app.Services.GetService(typeof(IServer)) is IServer server
            ? server.Features.Get<IServerAddressesFeature>()!.Addresses.First()
            : throw new InvalidOperationException("Kestrel did not start.");
        Url = new Uri(new Uri(address.Replace("[::1]", "127.0.0.1")), Prefix);
    }

    private async Task<IResult> OpenAsync(HttpContext context)
    {
        var request = await context.Request.ReadFromJsonAsync<HttpTransportSessionRequest>(HttpTransportProtocol.JsonOptions, context.RequestAborted);
        if (request is null || request.Transport is not ("tcp" or "udp") || request.Port is < 1 or > 65535) return Results.BadRequest();
        Session session;
        try
        {
            if (request.Transport == "tcp")
            {
                var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
                using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                try { await socket.ConnectAsync(IPAddress.Loopback, request.Port, deadline.Token); }
                catch { socket.Dispose(); throw; }
                session = new Session(socket, null);
            }
            else
            {
                var udp = new UdpClient(AddressFamily.InterNetwork);
                udp.Connect(IPAddress.Loopback, request.Port);
                session = new Session(null, new DatagramTunnelStream(udp));
            }
        }
        catch (SocketException)
        {
            // The backend is not ready: the client tries again or another gateway.
            return Results.StatusCode(StatusCodes.Status502BadGateway);
        }
        var id = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        sessions[id] = session;
        Opened.Enqueue((request.Transport, request.Port));
        return Results.Json(new HttpTransportSessionResponse(id), HttpTransportProtocol.JsonOptions);
    }

    /// <summary>Upload to the backend, backend to download, until the backend or the client ends.</summary>
    private async Task CarryAsync(string id, HttpContext context)
    {
        if (!sessions.TryGetValue(id, out var session) || Interlocked.Exchange(ref session.Attached, 1) != 0)
        {
            context.Response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }
        var token = context.RequestAborted;
        context.Response.ContentType = "application/octet-stream";
        // The client waits for the response headers before it uploads anything.
        await context.Response.StartAsync(token);
        await context.Response.Body.FlushAsync(token);
        var upload = Task.Run(async () =>
        {
            try
            {
                await context.Request.Body.CopyToAsync(session.Backend, token);
                // The client completed its writes: a TCP backend sees the half close.
                session.Socket?.Shutdown(SocketShutdown.Send);
            }
            catch { }
        });
        try
        {
            var buffer = new byte[64 * 1024];
            int read;
            while ((read = await session.Backend.ReadAsync(buffer, token)) > 0)
            {
                await context.Response.Body.WriteAsync(buffer.AsMemory(0, read), token);
                await context.Response.Body.FlushAsync(token);
            }
        }
        catch { }
        finally
        {
            if (sessions.TryRemove(id, out _)) session.Dispose();
            await upload;
        }
    }

    private static X509Certificate2 CreateCertificate()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(7));
        return X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);
    }

    public async ValueTask DisposeAsync()
    {
        foreach (var id in sessions.Keys)
            if (sessions.TryRemove(id, out var session)) session.Dispose();
        await app.StopAsync();
        await app.DisposeAsync();
    }

    private sealed class Session(Socket? socket, DatagramTunnelStream? datagrams) : IDisposable
    {
        public int Attached;
        public Socket? Socket { get; } = socket;
        public DatagramTunnelStream? Datagrams { get; } = datagrams;
        public Stream Backend { get; } = socket is null ? datagrams! : new NetworkStream(socket, true);

        public void Dispose() => Backend.Dispose();
    }
}
