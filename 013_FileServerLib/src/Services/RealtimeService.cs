/*
 * Pushes JSON messages to connected WebSocket clients. TryAddClient admits a socket under a lock,
 * checking a global and a per-user cap. Each admitted client gets a bounded queue and a background
 * write loop that drains it onto the socket, so BroadcastAsync only enqueues and never waits on a
 * socket. Clients are removed by RemoveClient, which the write loop calls when it ends, broadcasts
 * call on meeting a non-open socket, and Dispose calls for all. BroadcastFsEventAsync filters
 * file-system events per user by canonical path, private-folder ownership and resolved View
 * permission.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Collections.Concurrent;
using System.Threading.Channels;
using FileServerLib.Models;

namespace FileServerLib.Services;

public class RealtimeService : IDisposable
{
    private sealed class Client
    {
        public required Guid Id { get; init; }
        public required WebSocket Socket { get; init; }
        public required User User { get; init; }
        public required Channel<byte[]> Queue { get; init; }
        public required CancellationTokenSource Cancellation { get; init; }
    }

    public const int MaxClients = 256;
    public const int MaxClientsPerUser = 64;

    /// <summary>
    /// Per-client queue length; once the queue is full, the oldest pending message is dropped in
    /// favour of the newest.
    /// </summary>
    private const int ClientQueueCapacity = 256;
    /// <summary>
    /// Limit for a single send; a client that stalls longer has its send cancelled and is then
    /// removed.
    /// </summary>
    private static readonly TimeSpan SendTimeout = TimeSpan.FromSeconds(10);

    private readonly PathPermissionService _rbac;
    private readonly ConcurrentDictionary<Guid, Client> _clients = new();
    private readonly object _admission = new object();

    public RealtimeService(PathPermissionService rbac = null)
    {
        _rbac = rbac;
    }

    public int ClientCount
    {
        get { return _clients.Count; }
    }

    /// <summary>
    /// Checks the global cap first, then the per-user cap. A null user is limited only by
    /// MaxClients. The per-user count scans every client and matches usernames ignoring case.
    /// </summary>
    public bool HasCapacity(User user)
    {
        if (_clients.Count >= MaxClients)
        {
            return false;
        }

        if (user == null)
        {
            return true;
        }

        return _clients.Values.Count(c => c.User != null
            && c.User.Username.Equals(user.Username, StringComparison.OrdinalIgnoreCase)) < MaxClientsPerUser;
    }

    /// <summary>
    /// Admits an anonymous client, returning Guid.Empty when the service is full.
    /// </summary>
    public Guid AddClient(WebSocket socket)
    {
        return TryAddClient(socket, null, out Guid id) ? id : Guid.Empty;
    }

    public bool TryAddClient(WebSocket socket, User user, out Guid id)
    {
        id = Guid.Empty;
        Client client;

        lock (_admission)
        {
            // Count and insert inside one section, or two connects racing at the last free slot both pass
            if (!HasCapacity(user))
            {
                return false;
            }

            client = new Client
            {
                Id = Guid.NewGuid(),
                Socket = socket,
                User = user,
                Queue = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(ClientQueueCapacity)
                {
                    SingleReader = true,
                    SingleWriter = false,
                    FullMode = BoundedChannelFullMode.DropOldest
                }),
                Cancellation = new CancellationTokenSource()
            };

            _clients[client.Id] = client;
        }

        id = client.Id;
        // The write loop starts only after the client is in the dictionary, so the RemoveClient in
        // its finally block can find the entry.
        _ = Task.Run(() => WriteLoopAsync(client));
        return true;
    }

    public void RemoveClient(Guid id)
    {
        // TryRemove ensures teardown runs once per id, even when the write loop, a broadcast and
        // Dispose race to remove the same client. Completing the writer stops new messages,
        // cancelling ends a pending read or send, and the token source is disposed last. Each step
        // is guarded so that one failure does not skip the rest.
        if (_clients.TryRemove(id, out Client client))
        {
            try { client.Queue.Writer.TryComplete(); } catch { }
            try { client.Cancellation.Cancel(); } catch { }
            try { client.Socket.Dispose(); } catch { }
            try { client.Cancellation.Dispose(); } catch { }
        }
    }

    private async Task WriteLoopAsync(Client client)
    {
        try
        {
            // The loop ends when the writer is completed, the token is cancelled, the socket is no
            // longer open or a send throws. Every exit goes through finally.
            await foreach (byte[] data in client.Queue.Reader.ReadAllAsync(client.Cancellation.Token))
            {
                if (client.Socket.State != WebSocketState.Open)
                {
                    break;
                }

                using CancellationTokenSource sendTimeout = CancellationTokenSource.CreateLinkedTokenSource(client.Cancellation.Token);
                // Each send gets a fresh 10-second limit linked to the client token, so either a
                // stall or the client's removal aborts it.
                sendTimeout.CancelAfter(SendTimeout);
                await client.Socket.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Text, true, sendTimeout.Token);
            }
        }
        catch
        {
        }
        finally
        {
            // Tears the client down when the loop ends; this is a no-op if the client was already
            // removed elsewhere.
            RemoveClient(client.Id);
        }
    }

    public Task BroadcastAsync(object payload, CancellationToken ct = default)
    {
        return BroadcastAsync(payload, _ => true, ct);
    }

    /// <summary>
    /// Serialises the payload once to UTF-8 JSON and hands the same byte array to the queue of
    /// every selected client. The method runs synchronously and returns a completed task, and it
    /// checks cancellation only between clients.
    /// </summary>
    public Task BroadcastAsync(object payload, Func<User, bool> audience, CancellationToken ct = default)
    {
        byte[] data = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(payload));

        foreach (Client client in _clients.Values)
        {
            if (ct.IsCancellationRequested)
            {
                break;
            }

            if (client.Socket.State != WebSocketState.Open)
            {
                RemoveClient(client.Id);
                continue;
            }

            bool permitted;
            try {
                permitted = audience(client.User);
            } catch {
                permitted = false; // fail closed: never leak on a broken predicate.
            }
            if (!permitted) continue;

            // Non-blocking: a slow client drops its own oldest message, never stalls the loop.
            client.Queue.Writer.TryWrite(data);
        }

        return Task.CompletedTask;
    }

    public Task BroadcastFsEventAsync(string change, string path, string oldPath, bool isDirectory, CancellationToken ct = default)
    {
        // Canonicalise first, then ask RBAC about the path the client will actually act on.
        string normalized = Canonicalise(path);
        string normalizedOld = Canonicalise(oldPath);
        if (normalized == null && normalizedOld == null)
        {
            return Task.CompletedTask; // nothing a client may legitimately be shown
        }

        // The message carries the paths exactly as passed in; the canonical forms are used only
        // for the permission check.
        var message = new { type = "fs", change, path, oldPath, isDirectory, at = DateTime.UtcNow };

        // A user must be able to see every path that survived canonicalisation, so a rename from
        // /a/x to /b/x needs View on both.
        return BroadcastAsync(message, user =>
            (normalized == null || CanSee(user, normalized)) &&
            (normalizedOld == null || CanSee(user, normalizedOld)), ct);
    }

    /// <summary>
    /// Returns null when the path is empty, rejected by PathGuard.NormalizeRelative, or reserved; a
    /// null result is left out of the audience check.
    /// </summary>
    private static string Canonicalise(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return null;
        }

        string normalized = PathGuard.NormalizeRelative(path);
        return normalized == null || PathGuard.IsReserved(normalized) ? null : normalized;
    }

    /// <summary>
    /// Assumes normalized starts with '/'. Example: "/__private_alice/notes.txt" has its next slash
    /// at index 16, so the first segment is "__private_alice". For user alice that is her own home,
    /// and only IsActive is checked, skipping CanAccessPath and RBAC. Other users' private folders
    /// require Admin and then still go through the normal checks.
    /// </summary>
    private bool CanSee(User user, string normalized)
    {
        if (user == null)
        {
            return true; // auth disabled entirely
        }

        // Private folders are per-user: visible only to their owner and to Admin
        int slash = normalized.IndexOf('/', 1);
        string firstSegment = normalized.Length <= 1
            ? string.Empty
            : (slash < 0 ? normalized.Substring(1) : normalized.Substring(1, slash - 1));
        string ownerHome = "__private_" + user.Username.ToLowerInvariant();
        if (firstSegment.Equals(ownerHome, StringComparison.OrdinalIgnoreCase))
        {
            return user.IsActive;
        }

        if (firstSegment.StartsWith("__private_", StringComparison.OrdinalIgnoreCase)
            && !user.HasPermission(FilePermission.Admin))
        {
            return false;
        }

        if (!user.CanAccessPath(normalized))
        {
            return false;
        }

        FilePermission resolved = _rbac != null
            ? _rbac.Resolve(user, normalized)
            : user.Permissions; // no RBAC wired up: fall back to the flat permission

        return user.IsActive && resolved.HasFlag(FilePermission.View);
    }

    public void Dispose()
    {
        // Works on a snapshot of the ids taken at the start, tearing each client down in turn.
        foreach (Guid id in _clients.Keys.ToList())
        {
            RemoveClient(id);
        }
    }
}
