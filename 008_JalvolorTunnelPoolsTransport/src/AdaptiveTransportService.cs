/*
 * Pools TLS data sockets per backend group so callers can take one that is already connected
 * instead of waiting for a new one. Control bindings join a group, keyed by pool id and secret, as
 * members. AcceptAsync admits a data socket, acknowledges it and queues it in the group's Ready
 * channel. OpenAsync takes a queued socket, marks it assigned, sends the assignment and waits for
 * the backend's yes. One lock guards all group state, while two semaphores cap total connections
 * and total waiting openers.
 */
using System.Collections.Concurrent; using System.Security.Cryptography.X509Certificates;

namespace Jalvolor.TunnelPools.Transport;

public sealed record AdaptiveTransportOptions {
    public bool Enabled { get; init; } = true;
    public int MaxConnectionsPerPool   { get; init; } = 128;
    public int MaxConnections          { get; init; } = 256;
    public int MaxIdlePerPool          { get; init; } = 8;
    public int MaxPendingPerPool       { get; init; } = 128;
    public TimeSpan IdleTimeout        { get; init; } = TimeSpan.FromSeconds(30);
    public TimeSpan AcquireTimeout     { get; init; } = TimeSpan.FromSeconds(10);
    internal void Validate() {
        // Each limit must be at least 1 and both timeouts at least 100 ms; the idle cap may not
        // exceed the per-pool cap, so MaxIdlePerPool 16 with MaxConnectionsPerPool 8 is rejected.
        if (MaxConnectionsPerPool < 1 || MaxConnections < 1 || MaxIdlePerPool < 1 || MaxIdlePerPool > MaxConnectionsPerPool ||
            MaxPendingPerPool < 1 || IdleTimeout < TimeSpan.FromMilliseconds(100) || AcquireTimeout < TimeSpan.FromMilliseconds(100))
            throw new ArgumentException("Invalid adaptive transport limits.");
    }
}
public sealed record AdaptiveTransportSnapshot(int Pools, int Connections, int Active, int Idle, int Pending);
internal sealed class AdaptiveTransportRelay : IDisposable {
    private readonly AdaptiveTransportOptions options;
    private readonly SemaphoreSlim connections;
    private readonly object gate = new();
    private readonly Dictionary<Guid, Group> groups = new();
    /// <summary>
    /// A fixed cap of 512 waiting opens shared by every pool, separate from the options; Snapshot
    /// derives its Pending figure from it.
    /// </summary>
    private readonly SemaphoreSlim pending = new(512, 512);
    private bool disposed;
    internal AdaptiveTransportRelay(AdaptiveTransportOptions options) {
        options.Validate(); this.options = options; connections = new(options.MaxConnections, options.MaxConnections);
    }
    /// <summary>
    /// Connections is the number of taken semaphore slots: with MaxConnections 256 and CurrentCount
    /// 250 it reports 6.
    /// </summary>
    internal AdaptiveTransportSnapshot Snapshot { get { lock (gate) return new(groups.Count, options.MaxConnections - connections.CurrentCount,
        groups.Values.Sum(g => g.Active), groups.Values.Sum(g => g.Idle), 512 - pending.CurrentCount); } }
    internal Membership? Register(BackendConnect binding) {
        // Returns null when the relay is off or the binding is a data socket; only control
        // bindings become members.
        if (!options.Enabled || binding.Adaptive is not { Data: false } identity) return null;
        if (identity.Id == Guid.Empty || !PoolSecrets.Equal(identity.Secret, identity.Secret)) throw new IOException("Invalid transport identity.");
        lock (gate) {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (!groups.TryGetValue(identity.Id, out var group)) {
                // At most 4096 groups exist at once; an existing id never hits this check.
                if (groups.Count >= 4096) throw new IOException("Relay transport pool limit reached.");
                groups[identity.Id] = group = new(this, identity);
            }
            // The first registrant's secret fixes the group's secret, and every later member must
            // present the same one.
            if (!PoolSecrets.Equal(group.Identity.Secret, identity.Secret))
                throw new IOException("Transport pool identity mismatch.");
            Membership member = new(this, group, binding);
            group.Members.Add(member);
            return member;
        }
    }
    internal async Task AcceptAsync(BackendConnect binding, System.Net.Security.SslStream tls, System.Net.Sockets.TcpClient socket, CancellationToken ct) {
        Group group; Connection connection;
        lock (gate) {
            // The slot is taken by Wait(0) only after every other check passes, so a refusal
            // leaves no slot to release. A group with MaxIdlePerPool 8 and 8 unassigned sockets
            // refuses a ninth.
            if (disposed || binding.Adaptive is not { Data: true } identity || !groups.TryGetValue(identity.Id, out group!)
                || !PoolSecrets.Equal(group.Identity.Secret, identity.Secret) || !group.Members.Any(m => Matches(m.Binding, binding))
                || group.Connections.Count >= options.MaxConnectionsPerPool || group.Idle >= options.MaxIdlePerPool
                || !connections.Wait(0))
                throw new IOException("Data socket admission denied.");
            connection = new(tls, socket); group.Connections.Add(connection);
        }
        try {
            using var close = ct.Register(connection.Close);
            // The acknowledgement is sent before queueing; if the token fires, the registration
            // closes the socket and unblocks the write.
            await PoolWire.WriteJsonAsync(tls, true, ct).ConfigureAwait(false);
            lock (gate) {
                while (group.Ready.Reader.TryPeek(out var ready) && ready.Done.Task.IsCompleted) group.Ready.Reader.TryRead(out _);
                if (disposed || !groups.ContainsKey(group.Identity.Id) || !group.Ready.Writer.TryWrite(connection))
                    throw new IOException("Data pool closed.");
            }
            using CancellationTokenSource idle = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Stops waiting when the socket closes, is assigned, or sits idle for IdleTimeout.
            Task[] wait = [connection.Done.Task, connection.AssignedSignal.Task, Task.Delay(options.IdleTimeout, idle.Token)];
            await Task.WhenAny(wait).ConfigureAwait(false);
            idle.Cancel();
            // Checked under the same lock that OpenAsync holds while it sets Assigned, so an idle
            // socket can't be closed after it has been handed out.
            lock (gate) if (connection.Assigned == 0) connection.Close();
            // An assigned socket stays open until its Close runs, which the returned data stream
            // holds as a callback.
            await connection.Done.Task.WaitAsync(ct).ConfigureAwait(false);
        } finally {
            // Runs on every exit, including failed queueing, so the global connection slot is
            // returned exactly once per admitted socket.
            connection.Close(); lock (gate) { group.Connections.Remove(connection); connections.Release(); }
        }
    }
    /// <summary>
    /// A data socket may only join a group that has a member with the same deployment, backend,
    /// generation, epoch and secret.
    /// </summary>
    private static bool Matches(BackendConnect a, BackendConnect b) => a.DeploymentId == b.DeploymentId && a.BackendId == b.BackendId &&
        a.Generation == b.Generation && a.Epoch == b.Epoch && PoolSecrets.Equal(a.Secret, b.Secret);
    public void Dispose() {
        lock (gate) {
            if (disposed) return;
            disposed = true;
            // Closing each group completes its channel, so waiting openers get "Data pool closed",
            // and closes its sockets, so AcceptAsync calls return.
            foreach (Group group in groups.Values) group.Close();
            groups.Clear();
        }
    }
    internal sealed class Membership(AdaptiveTransportRelay owner, Group group, BackendConnect binding) : IDisposable {
        internal BackendConnect Binding => binding;
        internal async Task<Stream> OpenAsync(PoolStreamRequest request, Func<CancellationToken, Task> demand, Func<bool> valid, CancellationToken ct) {
            lock (owner.gate) {
                // Both the per-pool and the global pending limits must have room; the global slot
                // is taken last so a per-pool refusal takes nothing.
                if (!group.Members.Contains(this) || group.Pending >= owner.options.MaxPendingPerPool || !owner.pending.Wait(0))
                    throw new IOException("Adaptive transport queue is full.");
                group.Pending++;
            }
            try {
                using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // AcquireTimeout bounds the whole acquisition, retries included.
                deadline.CancelAfter(owner.options.AcquireTimeout);
                while (true) {
                    deadline.Token.ThrowIfCancellationRequested(); Connection? chosen = null;
                    lock (owner.gate) {
                        if (!group.Members.Contains(this)) throw new IOException("Backend transport detached.");
                        while (group.Ready.Reader.TryRead(out Connection? connection)) {
                            // Sockets closed while queued are skipped and discarded.
                            if (connection.Done.Task.IsCompleted) continue;
                            // Assigned is set while the lock is held, so AcceptAsync's idle
                            // timeout won't close the socket; the signal then wakes that socket's
                            // wait.
                            chosen = connection; Interlocked.Exchange(ref connection.Assigned, 1); connection.AssignedSignal.TrySetResult();
                            break;
                        }
                    }
                    if (chosen is null) {
                        // With nothing queued, demand is called before waiting, then the loop
                        // retries once the channel has an item; a completed channel means the
                        // group was closed.
                        await demand(deadline.Token).ConfigureAwait(false);
                        if (await group.Ready.Reader.WaitToReadAsync(deadline.Token).ConfigureAwait(false)) continue;
                        throw new IOException("Data pool closed.");
                    }
                    try {
                        if (!valid()) throw new IOException("Backend lease expired.");
                        await PoolWire.WriteJsonAsync(chosen.Tls, new AdaptiveAssignment(binding.DeploymentId, binding.BackendId, binding.Generation, request), deadline.Token).ConfigureAwait(false);
                        // The backend answers with a bool; false counts as a failed attempt.
                        if (!await PoolWire.ReadJsonAsync<bool>(chosen.Tls, deadline.Token).ConfigureAwait(false)) throw new IOException("Backend declined data assignment.");
                        if (!valid()) throw new IOException("Backend lease expired.");
                        // The lease is checked again after the exchange, since it may have lapsed
                        // while the backend replied.
                        return new AdaptiveDataStream(chosen.Tls, chosen.Close);
                    } catch {
                        // Any failure, a timeout included, closes that socket. While the lease
                        // holds, the loop retries, and a fired deadline then throws at the top;
                        // once the lease is invalid, the error is rethrown.
                        chosen.Close(); if (!valid()) throw;
                        continue;
                    }
                }
            } finally { lock (owner.gate) { group.Pending--; owner.pending.Release(); } }
        }
        /// <summary>
        /// Removing the last member also drops the group and closes its sockets; removing a member
        /// that is already gone does nothing.
        /// </summary>
        public void Dispose() { lock (owner.gate) if (group.Members.Remove(this) && group.Members.Count == 0) { owner.groups.Remove(group.Identity.Id); group.Close(); } }
    }
    internal sealed class Connection(System.Net.Security.SslStream tls, System.Net.Sockets.TcpClient socket) {
        internal readonly System.Net.Security.SslStream Tls = tls; internal readonly TaskCompletionSource Done = new(TaskCreationOptions.RunContinuationsAsynchronously);
        internal readonly TaskCompletionSource AssignedSignal = new(TaskCreationOptions.RunContinuationsAsynchronously);
        internal int Assigned;
        /// <summary>
        /// TrySetResult succeeds once, so the socket is disposed only by the first Close and later
        /// calls do nothing.
        /// </summary>
        internal void Close() { if (Done.TrySetResult()) socket.Dispose(); }
    }
    internal sealed class Group(AdaptiveTransportRelay owner, AdaptivePoolBinding identity) {
        internal readonly AdaptivePoolBinding Identity = identity; internal readonly HashSet<Membership> Members = [];
        internal readonly HashSet<Connection> Connections = [];
        /// <summary>
        /// Bounded to the per-pool cap, so TryWrite fails when the queue is full as well as when it
        /// is completed.
        /// </summary>
        internal readonly System.Threading.Channels.Channel<Connection> Ready = System.Threading.Channels.Channel.CreateBounded<Connection>(owner.options.MaxConnectionsPerPool);
        internal int Pending;
        /// <summary>
        /// Idle counts every unassigned connection, including those still being acknowledged or
        /// already closed but not yet removed.
        /// </summary>
        internal int Active => Connections.Count(c => c.Assigned != 0); internal int Idle => Connections.Count - Active;
        /// <summary>
        /// Completing the writer first stops new queueing; the remaining queued entries are then
        /// drained.
        /// </summary>
        internal void Close() { Ready.Writer.TryComplete(); foreach (var c in Connections) c.Close(); while (Ready.Reader.TryRead(out _)) { } }
    }
}
