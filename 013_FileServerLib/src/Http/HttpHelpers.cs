using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using FileServerLib.Models;

namespace FileServerLib.Http;

/// <summary>Response writers, body readers, cookies and headers shared by every handler.</summary>
public static class HttpHelpers
{
    public const string SessionCookieName = "session_token";

    /// <summary>Largest JSON body read when the caller gives no limit (8 MiB).</summary>
    public const long DefaultMaxBodyBytes = 8L * 1024 * 1024;

    private static readonly JsonSerializerOptions WriteOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) }
    };

    private static readonly JsonSerializerOptions ReadOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
        Converters = { new JsonStringEnumConverter() }
    };

    // ---- responses ------------------------------------------------------------------------

    public static Task SendJsonAsync(HttpListenerResponse response, object data)
    {
        var json = JsonSerializer.Serialize(data, data?.GetType() ?? typeof(object), WriteOptions);
        return SendBodyAsync(response, json, "application/json; charset=utf-8");
    }

    public static Task SendHtmlAsync(HttpListenerResponse response, string html)
        => SendBodyAsync(response, html, "text/html; charset=utf-8");

    public static Task SendTextAsync(HttpListenerResponse response, string text)
        => SendBodyAsync(response, text, "text/plain; charset=utf-8");

    public static async Task SendErrorResponse(HttpListenerContext context, int statusCode, string message)
    {
        try { context.Response.StatusCode = statusCode; } catch (InvalidOperationException) { }
        await SendJsonAsync(context.Response, new { success = false, message, error = message });
    }

    /// <summary>Sets the status and sends the API's error envelope (<see cref="ApiResponse.Error"/>).</summary>
    public static Task SendApiErrorAsync(HttpListenerContext context, int status, string message)
    {
        context.Response.StatusCode = status;
        return SendJsonAsync(context.Response, ApiResponse.Error(message));
    }

    public static Task SendJsonResponse(HttpListenerContext context, object data)
        => SendJsonAsync(context.Response, data);

    public static Task SendHtmlResponse(HttpListenerContext context, string html)
        => SendHtmlAsync(context.Response, html);

    private static async Task SendBodyAsync(HttpListenerResponse response, string body, string contentType)
    {
        var bytes = Encoding.UTF8.GetBytes(body ?? string.Empty);
        try
        {
            response.ContentType = contentType;
            response.ContentLength64 = bytes.Length;
            await response.OutputStream.WriteAsync(bytes);
        }
        catch (HttpListenerException) { }
        catch (ObjectDisposedException) { }
        catch (InvalidOperationException) { }
        finally
        {
            try { response.Close(); } catch { }
        }
    }

    // ---- requests -------------------------------------------------------------------------

    /// <summary>Reads a JSON body; null when the body is empty or is not valid JSON for <typeparamref name="T"/>.</summary>
    public static async Task<T?> ReadJsonAsync<T>(HttpListenerRequest request)
    {
        if (!request.HasEntityBody) return default;
        try
        {
            await using var body = OpenBoundedBody(request, DefaultMaxBodyBytes);
            return await JsonSerializer.DeserializeAsync<T>(body, ReadOptions);
        }
        catch (JsonException)
        {
            return default;
        }
    }

    /// <summary>The request body, failing with 413 once more than <paramref name="maxBytes"/> arrive.</summary>
    public static Stream OpenBoundedBody(HttpListenerRequest request, long? maxBytes = null)
    {
        var max = maxBytes ?? DefaultMaxBodyBytes;
        if (request.ContentLength64 > max)
            throw new RequestRejectedException(413, "Request body too large");
        return new BoundedReadStream(request.InputStream, max);
    }

    public static async Task<string> ReadRequestBody(HttpListenerRequest request)
    {
        using var reader = new StreamReader(OpenBoundedBody(request, DefaultMaxBodyBytes), request.ContentEncoding ?? Encoding.UTF8);
        return await reader.ReadToEndAsync();
    }

    // ---- headers --------------------------------------------------------------------------

    public static void ApplySecurityHeaders(HttpListenerResponse response, bool isSecure, string? cspConnectSrc)
    {
        var connect = string.IsNullOrWhiteSpace(cspConnectSrc) ? "'self'" : "'self' " + cspConnectSrc;
        var assets = string.IsNullOrWhiteSpace(cspConnectSrc) ? "'self'" : "'self' " + cspConnectSrc;
        response.Headers["X-Content-Type-Options"] = "nosniff";
        response.Headers["X-Frame-Options"] = "SAMEORIGIN";
        response.Headers["Referrer-Policy"] = "same-origin";
        response.Headers["Content-Security-Policy"] =
            $"default-src 'self'; script-src {assets} 'unsafe-inline'; style-src {assets} 'unsafe-inline'; " +
            $"img-src 'self' data: blob:; media-src 'self' blob:; connect-src {connect} ws: wss:; frame-ancestors 'self'";
        if (isSecure)
            response.Headers["Strict-Transport-Security"] = "max-age=31536000";
    }

    /// <summary>Keeps user files from running as active content on the server's origin.</summary>
    public static void ApplyUserContentSafety(HttpListenerResponse response, string fileName)
    {
        response.Headers["X-Content-Type-Options"] = "nosniff";
        var ext = Path.GetExtension(fileName ?? string.Empty).ToLowerInvariant();
        if (ext is ".html" or ".htm" or ".svg" or ".xml" or ".xhtml" or ".js" or ".mjs")
            response.Headers["Content-Security-Policy"] = "sandbox; default-src 'none'; img-src data:; style-src 'unsafe-inline'";
    }

    /// <summary>A Content-Disposition value with an ASCII fallback and an RFC 5987 UTF-8 name.</summary>
    public static string BuildContentDisposition(string kind, string fileName)
    {
        fileName = string.IsNullOrWhiteSpace(fileName) ? "download" : fileName;
        var ascii = new StringBuilder();
        foreach (var c in fileName)
            ascii.Append(c < 32 || c > 126 || c == '"' || c == '\\' ? '_' : c);
        return $"{kind}; filename=\"{ascii}\"; filename*=UTF-8''{Uri.EscapeDataString(fileName)}";
    }

    public static string? GetBoundary(string? contentType)
    {
        if (string.IsNullOrEmpty(contentType)) return null;
        foreach (var part in contentType.Split(';'))
        {
            var p = part.Trim();
            if (p.StartsWith("boundary=", StringComparison.OrdinalIgnoreCase))
                return p.Substring("boundary=".Length).Trim('"');
        }
        return null;
    }

    // ---- session and URLs -----------------------------------------------------------------

    public static string? GetSessionToken(HttpListenerRequest request)
    {
        var cookie = request.Cookies[SessionCookieName];
        return string.IsNullOrEmpty(cookie?.Value) ? null : cookie.Value;
    }

    public static void SetSessionCookie(HttpListenerContext context, string token)
    {
        var cookie = $"{SessionCookieName}={token}; Path=/; HttpOnly; SameSite=Lax";
        if (IsSecureRequest(context.Request)) cookie += "; Secure";
        context.Response.AppendHeader("Set-Cookie", cookie);
    }

    public static void ClearSessionCookie(HttpListenerContext context)
    {
        context.Response.AppendHeader("Set-Cookie", $"{SessionCookieName}=; Path=/; HttpOnly; SameSite=Lax; Max-Age=0; Expires=Thu, 01 Jan 1970 00:00:00 GMT");
    }

    /// <summary>True for TLS requests, and for requests a loopback proxy marks as https.</summary>
    public static bool IsSecureRequest(HttpListenerRequest request)
    {
        if (request.IsSecureConnection) return true;
        var proto = request.Headers["X-Forwarded-Proto"];
        var remote = request.RemoteEndPoint?.Address;
        return remote != null && IPAddress.IsLoopback(remote)
            && string.Equals(proto?.Split(',')[0].Trim(), "https", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>scheme://host[:port] the client used to reach the server.</summary>
    public static string GetBaseUrl(HttpListenerRequest request)
    {
        var scheme = IsSecureRequest(request) ? "https" : "http";
        var host = request.Headers["Host"];
        if (string.IsNullOrWhiteSpace(host)) host = request.Url?.Authority ?? "localhost";
        return $"{scheme}://{host}";
    }

    /// <summary>The configured public URL when one is set, otherwise the request's own base URL.</summary>
    public static string ResolveBaseUrl(HttpListenerRequest request, string? configuredPublicUrl)
        => string.IsNullOrWhiteSpace(configuredPublicUrl) ? GetBaseUrl(request) : configuredPublicUrl.TrimEnd('/');

    /// <summary>Read-only view of a body that fails with 413 past its limit.</summary>
    private sealed class BoundedReadStream : Stream
    {
        private readonly Stream _inner;
        private readonly long _max;
        private long _read;

        public BoundedReadStream(Stream inner, long max)
        {
            _inner = inner;
            _max = max;
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => _read; set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        public override int Read(byte[] buffer, int offset, int count) => Count(_inner.Read(buffer, offset, count));

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
            => Count(await _inner.ReadAsync(buffer, cancellationToken));

        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
            => ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

        private int Count(int n)
        {
            _read += n;
            if (_read > _max) throw new RequestRejectedException(413, "Request body too large");
            return n;
        }
    }
}

/// <summary>Extension forms of <see cref="HttpHelpers"/>.</summary>
public static class HttpExtensions
{
    public static Task SendJsonAsync(this HttpListenerResponse response, object data)
        => HttpHelpers.SendJsonAsync(response, data);

    public static Stream OpenBoundedBody(this HttpListenerRequest request, long maxBytes = HttpHelpers.DefaultMaxBodyBytes)
        => HttpHelpers.OpenBoundedBody(request, maxBytes);
}
