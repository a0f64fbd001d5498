/*
 * Keeps a registry of open WebSocket connections per user and speaks the SignalR MessagePack
 * protocol over them. RunConnectionAsync answers the handshake, registers the connection, starts a
 * background ping loop and then reads until the client closes, removing the connection in its
 * finally block. PublishVaultSyncAsync encodes one SyncVault invocation with the hand-written
 * MessagePack writers, wraps it in Frame's varint length prefix and sends it to each of the user's
 * open connections. Pings and notifications can target the same socket at once, so every send goes
 * through Connection, whose semaphore lets only one SendAsync run per socket.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.WebSockets;
using System.Text;

namespace FileServerLib.Bitwarden.Services;

/// <summary>
/// Serves the ASP.NET Core SignalR notification hub for Bitwarden clients:
/// handshake, periodic pings, and SyncVault notifications.
/// </summary>
public sealed class BwNotificationsHub
{
    /// <summary>
    /// Maps userId to connection id to connection. Inner maps are created on first registration and
    /// dropped when their last connection leaves.
    /// </summary>
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<Guid, Connection>> _connections = new();
    private static readonly TimeSpan PingInterval = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Caps each ping or notification send, so a stalled client holds the connection's send lock
    /// for at most this long.
    /// </summary>
    private static readonly TimeSpan SendTimeout = TimeSpan.FromSeconds(5);
    private const byte RecordSeparator = 0x1E;

    public async Task RunConnectionAsync(WebSocket socket, string userId, CancellationToken token, Action<string>? log = null)
    {
        var connectionId = Guid.NewGuid();
        var connection = new Connection(socket);
        var registered = false;
        try
        {
            log?.Invoke($"[Bitwarden] hub HANDSHAKE-BEGIN conn={connectionId}");
            if (!await CompleteHandshakeAsync(connection, token, log))
            {
                log?.Invoke($"[Bitwarden] hub HANDSHAKE-FAILED conn={connectionId}");
                return;
            }
            log?.Invoke($"[Bitwarden] hub HANDSHAKE-OK conn={connectionId}");
            // Registration happens only after a successful handshake, so notifications never reach
            // a socket that has not been answered. The registered flag tells the finally block
            // whether there is anything to remove.
            var bag = _connections.GetOrAdd(userId, _ => new ConcurrentDictionary<Guid, Connection>());
            bag[connectionId] = connection;
            registered = true;

            using var pingTimer = new PeriodicTimer(PingInterval);
            // The ping task is not awaited. Leaving this scope disposes the timer, which makes
            // WaitForNextTickAsync return false and ends the loop.
            var pingLoop = SendPingsAsync(connection, pingTimer, token);

            var buffer = new byte[8 * 1024];
            // Received data is discarded; the loop only watches for a Close frame, a receive
            // failure or cancellation.
            while (socket.State == WebSocketState.Open && !token.IsCancellationRequested)
            {
                WebSocketReceiveResult result;
                try
                {
                    result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), token);
                }
                catch (Exception ex)
                {
                    // Any receive failure, including cancellation, ends the connection without a
                    // close handshake.
                    log?.Invoke($"[Bitwarden] hub RECEIVE-ERROR conn={connectionId} {ex.GetType().Name}");
                    return;
                }
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    await connection.Close("bye");
                    return;
                }
                // Other client messages are read and ignored.
            }
        }
        catch (Exception ex)
        {
            log?.Invoke($"[Bitwarden] hub CONNECTION-ERROR conn={connectionId} {ex.GetType().Name}");
        }
        finally
        {
            // Removes this connection and drops the user's map once it is empty. If
            // PublishVaultSyncAsync already dropped the connection, TryRemove simply finds
            // nothing.
            if (registered && _connections.TryGetValue(userId, out var bag))
            {
                bag.TryRemove(connectionId, out _);
                if (bag.IsEmpty) _connections.TryRemove(userId, out _);
            }
            log?.Invoke($"[Bitwarden] hub CLOSED conn={connectionId}");
        }
    }

    /// <summary>
    /// Sends a SyncVault notification carrying the user id and the current
    /// date to every open connection of the user.
    /// </summary>
    public async Task PublishVaultSyncAsync(string userId)
    {
        // Users with no registered connections are skipped. The frame is built once and shared by
        // every send.
        if (!_connections.TryGetValue(userId, out var bag) || bag.IsEmpty) return;
        var frame = BuildSyncVaultFrame(userId);
        // Sends run one after another, each limited to five seconds, so a slow client delays the
        // rest by up to that long.
        foreach (var (id, conn) in bag)
        {
            try
            {
                if (conn.Socket.State == WebSocketState.Open)
                {
                    using var cts = new CancellationTokenSource(SendTimeout);
                    await conn.Send(frame, WebSocketMessageType.Binary, cts.Token);
                }
            }
            catch
            {
                // A failed or timed-out send drops the connection from the registry; its receive
                // loop keeps running and cleans up as usual.
                bag.TryRemove(id, out _);
            }
        }
    }

    /// <summary>
    /// Waits up to 15 seconds for the client's handshake frame and answers
    /// with an empty JSON object followed by the record separator.
    /// </summary>
    private static async Task<bool> CompleteHandshakeAsync(Connection connection, CancellationToken token,
        Action<string>? log = null)
    {
        var socket = connection.Socket;
        using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        // The 15-second timeout is linked with the caller's token. Only the timeout is caught
        // below, so caller cancellation propagates to RunConnectionAsync's catch.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, timeoutCts.Token);

        var buffer = new byte[1024];
        WebSocketReceiveResult first;
        try
        {
            first = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), linked.Token);
        }
        catch (OperationCanceledException) when (timeoutCts.IsCancellationRequested)
        {
            log?.Invoke("[Bitwarden] hub HANDSHAKE-TIMEOUT (no client frame within 15s)");
            return false;
        }
        log?.Invoke($"[Bitwarden] hub HANDSHAKE-FRAME type={first.MessageType} bytes={first.Count} eom={first.EndOfMessage}");
        // The first frame's content is not parsed: anything but Close counts as a handshake. Bytes
        // beyond the 1 KB buffer are left for the main loop to read and ignore.
        if (first.MessageType == WebSocketMessageType.Close) return false;
        // ASP.NET Core SignalR handshake responses are {} followed by ASCII 0x1E.
        var response = new byte[] { (byte)'{', (byte)'}', RecordSeparator };
        await connection.Send(response, WebSocketMessageType.Text, token);
        return true;
    }

    /// <summary>MessagePack SignalR ping record: array length 1, message type 6.</summary>
    private static async Task SendPingsAsync(Connection connection, PeriodicTimer timer, CancellationToken token)
    {
        // Built once and resent on each tick; with a two-byte body, Frame prepends 0x02.
        var ping = Frame([0x91, 6]);
        try
        {
            while (await timer.WaitForNextTickAsync(token) && connection.Socket.State == WebSocketState.Open)
            {
                // Each send gets the five-second cap on top of the connection token; any failure
                // ends the loop silently.
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(token);
                cts.CancelAfter(SendTimeout);
                await connection.Send(ping, WebSocketMessageType.Binary, cts.Token);
            }
        }
        catch
        {
            // Receive/main close path owns cleanup.
        }
    }

    /// <summary>
    /// ASP.NET Core SignalR invocation, MessagePack-encoded with the
    /// six-element shape: [1, {}, null, target, [notification], []].
    /// </summary>
    private static byte[] BuildSyncVaultFrame(string userId)
    {
        var mp = new List<byte>();
        WriteArrayHeader(mp, 6);
        mp.Add(1);                 // message type: invocation
        WriteMapHeader(mp, 0);     // empty headers map
        mp.Add(0xC0);              // explicitly null invocation id
        WriteString(mp, "ReceiveMessage");
        WriteArrayHeader(mp, 1);   // one notification argument
        WriteNotificationResponse(mp, userId);

        // Empty stream ids.
        WriteArrayHeader(mp, 0);

        // Frame adds the length prefix; PublishVaultSyncAsync sends the resulting array unchanged
        // to every connection.
        return Frame([.. mp]);
    }

    private static void WriteNotificationResponse(List<byte> mp, string userId)
    {
        WriteMapHeader(mp, 3);          // NotificationResponseModel
        WriteString(mp, "ContextId");
        mp.Add(0xC0);                   // null context id
        WriteString(mp, "Type");
        mp.Add(5);                      // NotificationType.SyncVault
        WriteString(mp, "Payload");
        WriteMapHeader(mp, 2);
        WriteString(mp, "UserId");
        WriteString(mp, userId);
        WriteString(mp, "Date");
        // Current UTC time in the round-trip "o" format, taken once per frame.
        WriteString(mp, DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
    }

    private static void WriteArrayHeader(List<byte> mp, int count)
    {
        // Counts under 16 fit in one byte with the count in the low four bits, so 6 becomes 0x96.
        // Larger counts take a marker byte and a two-byte big-endian count.
        if (count < 16) mp.Add((byte)(0x90 | count));
        else { mp.Add(0xDC); mp.Add((byte)(count >> 8)); mp.Add((byte)count); }
    }

    private static void WriteMapHeader(List<byte> mp, int count)
    {
        // Same layout as arrays with the map prefix, so the three-entry response map starts with
        // 0x83.
        if (count < 16) mp.Add((byte)(0x80 | count));
        else { mp.Add(0xDE); mp.Add((byte)(count >> 8)); mp.Add((byte)count); }
    }

    private static void WriteString(List<byte> mp, string value)
    {
        var b = Encoding.UTF8.GetBytes(value);
        // The prefix depends on the UTF-8 byte count, not the character count: "ReceiveMessage"
        // has 14 bytes and gets 0xAE. Lengths 32 to 255 take a one-byte length after 0xD9, and
        // longer ones a two-byte big-endian length after 0xDA.
        if (b.Length < 32) mp.Add((byte)(0xA0 | b.Length));
        else if (b.Length < 256) { mp.Add(0xD9); mp.Add((byte)b.Length); }
        else { mp.Add(0xDA); mp.Add((byte)(b.Length >> 8)); mp.Add((byte)b.Length); }
        mp.AddRange(b);
    }

    /// <summary>SignalR record framing: 7-bit varint length, then bytes.</summary>
    private static byte[] Frame(byte[] message)
    {
        var header = new List<byte>();
        var len = message.Length;
        // Seven bits per byte, least significant first, with the high bit set while more bytes
        // follow. Example: a 200-byte message gives 0xC8 0x01, since 200 = 72 + 1×128. The
        // do-while gives even an empty message one 0x00 byte.
        do
        {
            var b = (byte)(len & 0x7F);
            len >>= 7;
            if (len > 0) b |= 0x80;
            header.Add(b);
        } while (len > 0);
        var framed = new byte[header.Count + message.Length];
        header.CopyTo(framed);
        Array.Copy(message, 0, framed, header.Count, message.Length);
        return framed;
    }

    private sealed class Connection
    {
        private readonly SemaphoreSlim _sendLock = new(1, 1);
        public Connection(WebSocket socket) { Socket = socket; }
        public WebSocket Socket { get; }

        public async Task Send(byte[] data, WebSocketMessageType type, CancellationToken token)
        {
            // The semaphore keeps ping and notification sends from interleaving on one socket,
            // which allows only one outstanding send. The state check after acquiring the lock
            // skips sockets that closed while waiting.
            await _sendLock.WaitAsync(token);
            try
            {
                if (Socket.State != WebSocketState.Open) return;
                await Socket.SendAsync(new ArraySegment<byte>(data), type, endOfMessage: true, token);
            }
            finally { _sendLock.Release(); }
        }

        public async Task Close(string description)
        {
            // Waits without a token so a pending send finishes first. It closes only from Open or
            // CloseReceived, and in the latter case this answers the client's Close.
            await _sendLock.WaitAsync();
            try
            {
                if (Socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
                    await Socket.CloseAsync(WebSocketCloseStatus.NormalClosure, description, CancellationToken.None);
            }
            finally { _sendLock.Release(); }
        }
    }
}
