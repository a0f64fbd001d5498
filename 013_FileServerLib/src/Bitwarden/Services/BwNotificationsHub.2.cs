/*
 * Tracks open WebSocket connections per user and pushes a hand-encoded MessagePack "sync vault"
 * invocation to all of them when PublishVaultSyncAsync is called. RunConnectionAsync registers the
 * socket, completes the handshake, and starts a background ping loop. It then drains incoming
 * frames until the socket closes or the token cancels, and removes the registration in its finally
 * block. Binary sends from both the ping loop and the publish path pass through a per-socket
 * semaphore. This keeps the two paths from writing to one socket at the same time.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Text;

namespace FileServerLib.Bitwarden.Services;

/// <summary>
/// SignalR-style server (binary MessagePack) for the Bitwarden notifications hub.
/// Per the hub protocol, the client sends a JSON handshake and the server must reply
/// with an EMPTY JSON message `{}` + record separator 0x1E before it will send anything.
/// </summary>
public sealed class BwNotificationsHub
{
    private const byte RecordSeparator = 0x1E;
    private static readonly TimeSpan PingInterval = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan SendTimeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Each socket gets its own send semaphore. Entries are tied to the socket's lifetime, so
    /// nothing has to remove them explicitly.
    /// </summary>
    private static readonly ConditionalWeakTable<WebSocket, SemaphoreSlim> SendLocks = new();

    /// <summary>
    /// The outer key is the user id and the inner key is a per-connection GUID, so one user can
    /// have several sockets open at once.
    /// </summary>
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<Guid, WebSocket>> _connections = new();

    public async Task RunConnectionAsync(WebSocket socket, string userId, CancellationToken token, Action<string>? log = null)
    {
        var connectionId = Guid.NewGuid();
        var bag = _connections.GetOrAdd(userId, _ => new ConcurrentDictionary<Guid, WebSocket>());
        // Registration happens before the try block, so the finally block always removes this
        // connection, whatever way the method exits.
        bag[connectionId] = socket;

        try
        {
            log?.Invoke($"[Bitwarden] hub HANDSHAKE-BEGIN conn={connectionId}");
            if (!await CompleteHandshakeAsync(socket, token, log)) { log?.Invoke($"[Bitwarden] hub HANDSHAKE-FAILED conn={connectionId}"); return; }
            log?.Invoke($"[Bitwarden] hub HANDSHAKE-OK conn={connectionId}");

            using var pingTimer = new PeriodicTimer(PingInterval);
            // The ping loop runs unawaited. Disposing pingTimer when this method leaves its scope
            // makes WaitForNextTickAsync return false, which ends the loop.
            _ = SendPingsAsync(socket, pingTimer, token);

            // Received data is read into this buffer and discarded. Frames larger than 8192 bytes
            // simply arrive over several reads.
            var buffer = new byte[8192];
            while (socket.State == WebSocketState.Open && !token.IsCancellationRequested)
            {
                WebSocketReceiveResult result;
                try
                {
                    result = await socket.ReceiveAsync(buffer, token);
                }
                catch (Exception ex)
                {
                    log?.Invoke($"[Bitwarden] hub RECEIVE-ERROR conn={connectionId} {ex.Message}");
                    break;
                }

                if (result.MessageType == WebSocketMessageType.Close)
                {
                    // The close is answered without a cancellation token, so shutdown still
                    // completes after the connection token is cancelled.
                    await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None);
                    break;
                }
                // Server→client only; we don't expect client invocations.
            }
        }
        catch (Exception ex) { log?.Invoke($"[Bitwarden] hub CONNECTION-ERROR conn={connectionId} {ex.Message}"); }
        finally
        {
            if (_connections.TryGetValue(userId, out var b))
            {
                b.TryRemove(connectionId, out _);
                // The user's inner dictionary is dropped once its last connection is gone, so the
                // outer map does not keep empty entries.
                if (b.IsEmpty) _connections.TryRemove(userId, out _);
            }
            log?.Invoke($"[Bitwarden] hub CLOSED conn={connectionId}");
        }
    }

    public async Task PublishVaultSyncAsync(string userId)
    {
        // With no connections for the user, the method returns without building a frame.
        if (!_connections.TryGetValue(userId, out var bag) || bag.IsEmpty) return;

        // The frame is built once, with a single timestamp, and the same bytes go to every socket.
        var frame = BuildSyncVaultFrame(userId);
        foreach (var (id, socket) in bag)
        {
            try
            {
                if (socket.State != WebSocketState.Open) continue;
                // Each send is capped at SendTimeout. Sockets are served one after another, so one
                // slow socket can delay the rest by up to five seconds. A failed or timed-out send
                // removes that socket from the bag.
                using var cts = new CancellationTokenSource(SendTimeout);
                await SendBinaryAsync(socket, frame, cts.Token);
            }
            catch { bag.TryRemove(id, out _); }
        }
    }

    // ── handshake + pings ──────────────────────────────────────────────────

    private static async Task<bool> CompleteHandshakeAsync(WebSocket socket, CancellationToken token, Action<string>? log = null)
    {
        // Wait up to 15 seconds for the client's handshake frame.
        using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        // Only a timeout from timeoutCts is caught below. Cancellation of the caller's token
        // propagates to RunConnectionAsync's outer catch.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, timeoutCts.Token);

        // The handshake frame is read once and its contents are not parsed. Any frame other than
        // Close counts as a completed handshake.
        var buffer = new byte[1024];
        WebSocketReceiveResult result;
        try
        {
            result = await socket.ReceiveAsync(buffer, linked.Token);
        }
        catch (OperationCanceledException) when (timeoutCts.IsCancellationRequested)
        {
            log?.Invoke("[Bitwarden] hub HANDSHAKE-TIMEOUT (no client frame within 15s)");
            return false;
        }

        log?.Invoke($"[Bitwarden] hub HANDSHAKE-FRAME type={result.MessageType} bytes={result.Count} eom={result.EndOfMessage}");
        if (result.MessageType == WebSocketMessageType.Close) return false;

        // Reply with an empty JSON object + RS — the hub's acknowledgement.
        var reply = new byte[] { (byte)'{', (byte)'}', RecordSeparator };
        // The acknowledgement is sent as a text frame, while every later message uses binary
        // frames.
        await socket.SendAsync(reply, WebSocketMessageType.Text, true, token);
        return true;
    }

    private static async Task SendPingsAsync(WebSocket socket, PeriodicTimer timer, CancellationToken token)
    {
        // Frame prefixes the 2-byte message with its varint length, 0x02, giving the three bytes
        // 02 91 06.
        var ping = Frame([0x91, 0x06]); // binary MessagePack: [6] (Ping)
        try
        {
            while (await timer.WaitForNextTickAsync(token))
            {
                if (socket.State != WebSocketState.Open) break;
                // Each ping waits at most SendTimeout, and also stops early when the connection
                // token is cancelled.
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(token);
                cts.CancelAfter(SendTimeout);
                await SendBinaryAsync(socket, ping, cts.Token);
            }
        }
        catch { /* socket dropped; receive loop will clean up */ }
    }

    private static async Task SendBinaryAsync(WebSocket socket, byte[] data, CancellationToken ct)
    {
        // The semaphore is taken with the caller's token, so a send that times out while waiting
        // never reaches the socket.
        var gate = SendLocks.GetValue(socket, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(ct);
        try { await socket.SendAsync(data, WebSocketMessageType.Binary, true, ct); }
        finally { gate.Release(); }
    }

    private static byte[] BuildSyncVaultFrame(string userId)
    {
        var mp = new List<byte>();
        // The invocation is a six-element array: message type, headers, invocation id, target
        // name, arguments and stream ids. A count of 6 encodes as the single byte 0x96.
        WriteArrayHeader(mp, 6);
        mp.Add(1);                      // HubMessageType.Invocation
        WriteMapHeader(mp, 0);          // headers
        mp.Add(0xc0);                   // invocationId: nil (broadcast)
        WriteString(mp, "ReceiveMessage");
        WriteArrayHeader(mp, 1);
        WriteNotificationResponse(mp, userId);
        WriteArrayHeader(mp, 0);        // streamIds
        return Frame(mp.ToArray());
    }

    // UserNotification: { ContextId: nil, Type: 5 (SyncVault), Payload: { UserId, Date } }
    private static void WriteNotificationResponse(List<byte> mp, string userId)
    {
        WriteMapHeader(mp, 3);
        WriteString(mp, "ContextId");
        mp.Add(0xc0);
        WriteString(mp, "Type");
        // A small positive integer below 128 is written as a single MessagePack byte, the same
        // form used for the message type.
        mp.Add(5);
        WriteString(mp, "Payload");
        WriteMapHeader(mp, 2);
        WriteString(mp, "UserId");
        WriteString(mp, userId);
        WriteString(mp, "Date");
        // The date is written as a round-trip ISO 8601 string, not as a MessagePack timestamp.
        WriteString(mp, DateTime.UtcNow.ToString("o"));
    }

    private static void WriteArrayHeader(List<byte> mp, int count)
    {
        // Counts below 16 fit into one fixarray byte. Larger counts use the 0xdc marker followed
        // by a two-byte big-endian count.
        if (count < 16) mp.Add((byte)(0x90 | count));
        else { mp.Add(0xdc); mp.Add((byte)(count >> 8)); mp.Add((byte)count); }
    }

    private static void WriteMapHeader(List<byte> mp, int count)
    {
        if (count < 16) mp.Add((byte)(0x80 | count));
        else { mp.Add(0xde); mp.Add((byte)(count >> 8)); mp.Add((byte)count); }
    }

    private static void WriteString(List<byte> mp, string value)
    {
        var bytes = Encoding.UTF8.GetBytes(value);
        // The length header depends on the UTF-8 byte length. "ReceiveMessage" (14 bytes) gets the
        // single byte 0xae, and a 36-byte string gets 0xd9 0x24.
        if (bytes.Length < 32) mp.Add((byte)(0xa0 | bytes.Length));
        else if (bytes.Length < 256) { mp.Add(0xd9); mp.Add((byte)bytes.Length); }
        else { mp.Add(0xda); mp.Add((byte)(bytes.Length >> 8)); mp.Add((byte)bytes.Length); }
        mp.AddRange(bytes);
    }

    // SignalR binary protocol frames carry a varint length prefix before the message.
    private static byte[] Frame(byte[] message)
    {
        var header = new List<byte>();
        var n = message.Length;
        // Seven bits go into each byte, lowest group first, with the high bit set while more bytes
        // follow. A length of 300 becomes 0xac 0x02.
        do
        {
            var b = (byte)(n & 0x7f);
            n >>= 7;
            if (n > 0) b |= 0x80;
            header.Add(b);
        } while (n > 0);

        var frame = new byte[header.Count + message.Length];
        header.CopyTo(frame);
        Array.Copy(message, 0, frame, header.Count, message.Length);
        return frame;
    }
}
