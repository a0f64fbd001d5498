/*
 * Accepts a WebSocket upgrade, registers the socket with RealtimeService, and then only reads from
 * it until the peer closes or the connection fails, keeping the socket registered while it is
 * open.
 */
using System.Net;
using System.Net.WebSockets;
using FileServerLib.Http;
using FileServerLib.Models;
using FileServerLib.Services;

namespace FileServerLib.Handlers;

public class RealtimeHandlers
{
    private readonly RealtimeService _realtimeService;
    private readonly FileSystemService _fileService;
    private readonly UserManager _userManager;

    public RealtimeHandlers(RealtimeService realtimeService, FileSystemService fileService, UserManager userManager)
    {
        _realtimeService = realtimeService;
        _fileService = fileService;
        _userManager = userManager;
    }
    public async Task HandleWebSocketAsync(HttpListenerContext context, User? user)
    {
        // A plain HTTP request gets a 400 JSON reply and never reaches the upgrade.
        if (!context.Request.IsWebSocketRequest)
        {
            context.Response.StatusCode = 400;
            await HttpHelpers.SendJsonResponse(context, new { success = false, message = "WebSocket endpoint" });
            return;
        }

        // Passing null as the subprotocol accepts the connection without negotiating one.
        var wsContext = await context.AcceptWebSocketAsync(null!);
        var socket = wsContext.WebSocket;
        var clientId = _realtimeService.AddClient(socket);

        try
        {
            // Incoming data is read into a 1 KB buffer and thrown away. The reads are what bring a
            // Close frame or a dropped connection to light.
            var buffer = new byte[1024];
            while (socket.State == WebSocketState.Open)
            {
                var received = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                if (received.MessageType == WebSocketMessageType.Close)
                    break;
            }
        }
        catch
        {
        }
        finally
        {
            // This runs after a Close frame, when the state stops being Open, or after a swallowed
            // exception, so the id from AddClient is released on every exit from the loop.
            _realtimeService.RemoveClient(clientId);
        }
    }
}
