/*
 * Accepts WebSocket connections for live updates. The request must be an upgrade, its Origin must
 * pass IsOriginAllowed, and RealtimeService must have capacity, all before the upgrade, so these
 * rejections are plain HTTP responses. After accepting, the socket is registered with
 * RealtimeService and read until the client closes or an error occurs. Incoming message content is
 * discarded, and the client is always removed when the loop ends.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using FileServerLib.Http;
using FileServerLib.Models;
using FileServerLib.Services;

namespace FileServerLib.Handlers;

public class RealtimeHandlers
{
    private readonly RealtimeService _realtimeService;
    private readonly FileSystemService _fileService;
    private readonly UserManager _userManager;
    /// <summary>
    /// Optional; when null, only requests with no Origin or with a same-host Origin are accepted.
    /// </summary>
    private readonly FileServerConfig? _config;

    public RealtimeHandlers(RealtimeService realtimeService, FileSystemService fileService, UserManager userManager,
        FileServerConfig? config = null)
    {
        _realtimeService = realtimeService;
        _fileService = fileService;
        _userManager = userManager;
        _config = config;
    }

    public async Task HandleWebSocketAsync(HttpListenerContext context, User? user)
    {
        if (!context.Request.IsWebSocketRequest)
        {
            context.Response.StatusCode = 400;
            await HttpHelpers.SendJsonResponse(context, new { success = false, error = "WebSocket endpoint" });
            return;
        }

        if (!IsOriginAllowed(context.Request))
        {
            context.Response.StatusCode = 403;
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("Origin not allowed"));
            return;
        }

        if (!_realtimeService.HasCapacity(user))
        {
            context.Response.StatusCode = 503;
            // Tells the client to wait 30 seconds before retrying.
            context.Response.Headers["Retry-After"] = "30";
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("Too many live connections"));
            return;
        }

        var wsContext = await context.AcceptWebSocketAsync(subProtocol: null);
        var socket = wsContext.WebSocket;

        // Registration can still be refused after the capacity check; the socket is already
        // upgraded, so it is closed with PolicyViolation, and failures while closing or disposing
        // are ignored.
        if (!_realtimeService.TryAddClient(socket, user, out var clientId))
        {
            try
            {
                await socket.CloseOutputAsync(System.Net.WebSockets.WebSocketCloseStatus.PolicyViolation,
                    "Too many live connections", System.Threading.CancellationToken.None);
            }
            catch { }

            try { socket.Dispose(); } catch { }
            return;
        }

        try
        {
            // Received data isn't used, so a 1 KB buffer is enough; a larger message is simply
            // read over several receives.
            var buffer = new byte[1024 * 1];

            while (socket.State == System.Net.WebSockets.WebSocketState.Open)
            {
                var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), System.Threading.CancellationToken.None);

                if (result.MessageType == System.Net.WebSockets.WebSocketMessageType.Close)
                {
                    // Answer the client's close frame so its close handshake completes.
                    try { await socket.CloseOutputAsync(System.Net.WebSockets.WebSocketCloseStatus.NormalClosure, null, System.Threading.CancellationToken.None); } catch { }
                    break;
                }
            }
        }
        catch
        {
        }
        finally
        {
            // Runs on every exit path, whether a normal close or a receive failure that was
            // swallowed above.
            _realtimeService.RemoveClient(clientId);
        }
    }

    /// <summary>
    /// Browsers always send an Origin on WebSocket upgrades. Allow absent
    /// Origin (SDK/native clients), same-host origins, and configured hosts.
    /// </summary>
    private bool IsOriginAllowed(HttpListenerRequest request)
    {
        var origin = request.Headers["Origin"];
        if (string.IsNullOrWhiteSpace(origin))
        {
            // A missing Origin is allowed.
            return true;
        }

        // The Origin must parse as an absolute URI with a host; for example the literal "null"
        // fails to parse and is denied.
        if (!Uri.TryCreate(origin.Trim(), UriKind.Absolute, out var originUri) || originUri.Host.Length == 0)
        {
            return false;
        }

        // A Host header such as "example.com:8080" gives "example.com", so ports are ignored in
        // the same-host comparison; the request URL's host is used when the header is missing or
        // can't be parsed.
        var hostHeader = HostOf(request.Headers["Host"]) ?? request.Url?.Host;
        if (!string.IsNullOrEmpty(hostHeader) &&
            originUri.Host.Equals(hostHeader.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (_config != null)
        {
            if (_config.AllowedOrigins.Contains(originUri.Host) ||
                _config.AllowedOrigins.Contains(originUri.Authority))
            {
                return true;
            }

            // Also allowed when the host matches the configured public URL's host,
            // case-insensitively.
            if (!string.IsNullOrWhiteSpace(_config.BitwardenPublicUrl) &&
                Uri.TryCreate(_config.BitwardenPublicUrl, UriKind.Absolute, out var publicUri) &&
                publicUri.Host.Equals(originUri.Host, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private static string? HostOf(string? hostHeader)
    {
        if (string.IsNullOrWhiteSpace(hostHeader)) return null;
        // A scheme is added so Uri can parse a bare "host:port" value; if it can't be parsed, the
        // result is null.
        if (!Uri.TryCreate("http://" + hostHeader.Trim(), UriKind.Absolute, out var u)) return null;
        return u.Host;
    }
}
