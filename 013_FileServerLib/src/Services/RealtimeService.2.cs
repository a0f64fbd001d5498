/*
 * Tracks connected WebSocket clients by a generated id and pushes the same JSON text message to
 * each one. During a broadcast, clients whose socket is not open, or whose send fails, are removed
 * and disposed.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;

namespace FileServerLib.Services;

public class RealtimeService : IDisposable
{
    private readonly ConcurrentDictionary<Guid, WebSocket> _clients = new();

    public Guid AddClient(WebSocket socket)
    {
        var id = Guid.NewGuid();
        _clients[id] = socket;
        return id;
    }

    public void RemoveClient(Guid id)
    {
        if (_clients.TryRemove(id, out var socket))
        {
            try { socket.Dispose(); } catch { }
        }
    }

    public async Task BroadcastAsync(object payload, CancellationToken ct = default)
    {
        var json = System.Text.Json.JsonSerializer.Serialize(payload);
        var bytes = Encoding.UTF8.GetBytes(json);
        var segment = new ArraySegment<byte>(bytes);
        
        // Looping over a snapshot lets RemoveClient change the dictionary mid-loop. Sends are
        // awaited one client at a time, so a slow client delays the rest.
        foreach (var kvp in _clients.ToArray())
        {
            var socket = kvp.Value;
            if (socket.State != WebSocketState.Open)
            {
                RemoveClient(kvp.Key);
                continue;
            }

            try
            {
                await socket.SendAsync(segment, WebSocketMessageType.Text, true, ct);
            }
            catch
            {
                RemoveClient(kvp.Key);
            }
        }
    }

    public void Dispose()
    {
        foreach (var kvp in _clients.Values)
        {
            try { kvp.Dispose(); } catch { }
        }
        _clients.Clear();
    }
}
