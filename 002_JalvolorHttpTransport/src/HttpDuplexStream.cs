namespace Jalvolor.HttpTransport;

using System.Net;
using System.Net.Http.Json;
using Jalvolor.HttpTransport.Records;

/// <summary>
/// Client end of one HTTPS transport session. The gateway URL ends in '/', and the session uses
/// three requests beneath it: POST "sessions" opens it, POST "sessions/{id}" carries the upload as
/// a streamed request body and the download as the streamed response body (HTTP/2 full duplex),
/// and DELETE "sessions/{id}" closes it. UDP sessions carry length-prefixed datagrams.
/// </summary>
public sealed class HttpDuplexStream : Stream, IHttpTransportHalfClose
{
    private readonly HttpClient http;
    private readonly Uri session;
    private readonly UploadContent upload;
    private readonly HttpResponseMessage response;
    private readonly Stream download;
    private int disposed, closeSent;

    /// <summary>True for UDP sessions, whose datagrams flow as one continuous framed body.</summary>
    public bool UsesDatagramStreaming { get; }

    /// <summary>True once the gateway acknowledged the session close sent by DisposeAsync.</summary>
    public bool RemoteCloseConfirmed { get; private set; }

    private HttpDuplexStream(HttpClient http, Uri session, UploadContent upload, HttpResponseMessage response, Stream download, bool datagrams)
    {
        this.http = http;
        this.session = session;
        this.upload = upload;
        this.response = response;
        this.download = download;
        UsesDatagramStreaming = datagrams;
    }

    /// <summary>
    /// Returns null when the gateway does not answer the probe with a success status.
    /// </summary>
    public static async Task<HttpTransportCapabilities?> ProbeAsync(HttpClient http, Uri gateway, CancellationToken cancellationToken)
    {
        using var request = Create(HttpMethod.Get, new Uri(gateway, "capabilities"));
        using var reply = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (!reply.IsSuccessStatusCode) return null;
        return await reply.Content.ReadFromJsonAsync(HttpTransportJsonContext.Default.HttpTransportCapabilities, cancellationToken).ConfigureAwait(false);
    }

    public static async Task<HttpDuplexStream> ConnectAsync(HttpClient http, Uri gateway, string transport, int port, CancellationToken cancellationToken)
    {
        if (transport is not ("tcp" or "udp")) throw new ArgumentException("The transport must be tcp or udp.", nameof(transport));
        HttpTransportSessionResponse? opened;
        using (var request = Create(HttpMethod.Post, new Uri(gateway, "sessions")))
        {
            request.Content = JsonContent.Create(new HttpTransportSessionRequest(transport, port), HttpTransportJsonContext.Default.HttpTransportSessionRequest);
            using var reply = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            reply.EnsureSuccessStatusCode();
            opened = await reply.Content.ReadFromJsonAsync(HttpTransportJsonContext.Default.HttpTransportSessionResponse, cancellationToken).ConfigureAwait(false);
        }
        if (string.IsNullOrWhiteSpace(opened?.SessionId)) throw new IOException("The HTTPS transport gateway returned no session.");
        var session = new Uri(gateway, "sessions/" + Uri.EscapeDataString(opened.SessionId));
        var upload = new UploadContent();
        var duplex = Create(HttpMethod.Post, session);
        duplex.Content = upload;
        HttpResponseMessage? response = null;
        try
        {
            response = await http.SendAsync(duplex, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            var download = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            return new HttpDuplexStream(http, session, upload, response, download, transport == "udp");
        }
        catch
        {
            upload.Complete();
            response?.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Asks the gateway whether it holds no undelivered datagrams for this session, so the caller
    /// may move the flow elsewhere. Any failure answers false.
    /// </summary>
    public async Task<bool> CanCloseDatagramsAsync(CancellationToken cancellationToken)
    {
        try
        {
            using var request = Create(HttpMethod.Post, new Uri(session.AbsoluteUri + "/drain"));
            using var reply = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            return reply.IsSuccessStatusCode;
        }
        catch (Exception) when (!cancellationToken.IsCancellationRequested)
        {
            return false;
        }
    }

    public async Task CompleteWritesAsync(CancellationToken cancellationToken)
    {
        var body = await upload.Body.WaitAsync(cancellationToken).ConfigureAwait(false);
        await body.FlushAsync(cancellationToken).ConfigureAwait(false);
        upload.Complete();
    }

    public override bool CanRead => Volatile.Read(ref disposed) == 0;
    public override bool CanWrite => CanRead;
    public override bool CanSeek => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override void Flush() => FlushAsync().GetAwaiter().GetResult();
    public override async Task FlushAsync(CancellationToken cancellationToken)
    {
        var body = await upload.Body.WaitAsync(cancellationToken).ConfigureAwait(false);
        await body.FlushAsync(cancellationToken).ConfigureAwait(false);
    }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override int Read(byte[] buffer, int offset, int count) => download.Read(buffer, offset, count);
    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) => ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();
    public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default) => download.ReadAsync(buffer, cancellationToken);
    public override void Write(byte[] buffer, int offset, int count) => WriteAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();
    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) => WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref disposed) != 0, this);
        var body = await upload.Body.WaitAsync(cancellationToken).ConfigureAwait(false);
        await body.WriteAsync(buffer, cancellationToken).ConfigureAwait(false);
        await body.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Sends the session close once; a success status confirms it. The close is bounded to five
    /// seconds.
    /// </summary>
    public override async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref closeSent, 1) == 0)
        {
            try
            {
                using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                using var request = Create(HttpMethod.Delete, session);
                using var reply = await http.SendAsync(request, deadline.Token).ConfigureAwait(false);
                RemoteCloseConfirmed = reply.IsSuccessStatusCode;
            }
            catch (Exception) { RemoteCloseConfirmed = false; }
        }
        Dispose();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && Interlocked.Exchange(ref disposed, 1) == 0)
        {
            upload.Complete();
            download.Dispose();
            response.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// HTTP/2 is required for a full-duplex body: negotiated over TLS, or with prior knowledge on
    /// a plain loopback gateway.
    /// </summary>
    private static HttpRequestMessage Create(HttpMethod method, Uri uri) => new(method, uri)
    {
        Version = HttpVersion.Version20,
        VersionPolicy = uri.Scheme == Uri.UriSchemeHttps ? HttpVersionPolicy.RequestVersionOrHigher : HttpVersionPolicy.RequestVersionExact
    };

    /// <summary>
    /// Hands the request body stream to the session and keeps the body open until Complete.
    /// </summary>
    private sealed class UploadContent : HttpContent
    {
        private readonly TaskCompletionSource<Stream> body = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly TaskCompletionSource done = new(TaskCreationOptions.RunContinuationsAsynchronously);

        internal Task<Stream> Body => body.Task;

        internal void Complete()
        {
            body.TrySetException(new IOException("The HTTPS transport upload has ended."));
            done.TrySetResult();
        }

        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context)
        {
            // HTTP/2 holds the request headers back until the body is written or flushed; the
            // gateway answers the headers before any upload, so they are flushed now.
            await stream.FlushAsync().ConfigureAwait(false);
            body.TrySetResult(stream);
            await done.Task.ConfigureAwait(false);
        }

        protected override bool TryComputeLength(out long length)
        {
            length = 0;
            return false;
        }
    }
}
