/*
 * Keeps per-relay pools of pre-opened TLS data connections that the relay hands out to registered
 * backends on demand. Register groups backends by relay host, port, certificate hash and network
 * policy. Demand raises a group's pending count, and Fill starts connection tasks up to a target.
 * Each task dials, pins the certificate, sends the connect message, waits for an assignment and
 * passes the stream to the matching member's handler. A 250 ms maintenance loop refills groups
 * with recent demand and stops idle connections in the rest. One lock guards all shared state, and
 * Fill is only called while holding it.
 */
namespace Jalvolor.TunnelPools.Transport;

using System.Net.Security;
using System.Net.Sockets;

using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

/// <summary>SDK peer of the adaptive backend transport.</summary>
public sealed class AdaptiveTransportClient : IAsyncDisposable
{
    internal const string Negotiation = "adaptive-data-v1";
    internal const string DemandChannel = "adaptive-demand-v1";

    private readonly AdaptiveTransportOptions options;

    /// <summary>Optional observer for data connection failures.</summary>
    public Action<Exception>? ConnectionFailed { get; set; }
    /// <summary>
    /// Guards groups, tasks, total and disposed, plus every mutable Group, Connection and
    /// Registration field.
    /// </summary>
    private readonly object gate = new();
    private readonly Dictionary<string, Group> groups = new(StringComparer.Ordinal);
    /// <summary>
    /// Running connection tasks, so DisposeAsync can await them; each task removes itself when it
    /// completes.
    /// </summary>
    private readonly HashSet<Task> tasks = [];
    private readonly CancellationTokenSource stop = new();
    private readonly Task maintenance;
    /// <summary>
    /// Connection count across all groups, checked against MaxConnections.
    /// </summary>
    private int total;
    private bool disposed;

    /// <summary>Creates an adaptive transport client.</summary>
    /// <param name="options">Optional options.</param>
    public AdaptiveTransportClient(AdaptiveTransportOptions? options = null)
    {
        this.options = options ?? new();
        this.options.Validate();
        // The maintenance loop starts here and runs until DisposeAsync cancels stop.
        maintenance = MaintainAsync();
    }

    /// <summary>Current scheduler state.</summary>
    public AdaptiveTransportSnapshot Snapshot
    {
        get
        {
            // Computed under the lock so all five counts come from the same moment.
            lock (gate)
                return new(groups.Count, total, groups.Values.Sum(g => g.Connections.Count(c => c.Active)), groups.Values.Sum(g => g.Connections.Count(c => !c.Active)), groups.Values.Sum(g => g.Pending));
        }
    }

    /// <summary>
    /// Returns null when the adaptive transport is disabled. The registration is not Ready until
    /// Negotiate is called, so it cannot anchor or receive connections before then.
    /// </summary>
    internal Registration? Register(StartPoolBackend config,
        string networkPolicy,
        Func<Socket, string, int, CancellationToken, Task> connect,
        Func<PoolStreamRequest, Stream, CancellationToken, Task> handle,
        CancellationToken ct)
    {
        if (!options.Enabled) return null;
        // Host is lowercased and the hash uppercased, so case differences share a group: host
        // "R1", port 443 gives a key starting "r1|443|".
        string key = string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{config.RelayHost.ToLowerInvariant()}|{config.RelayPort}|{config.CertificateSha256.ToUpperInvariant()}|{networkPolicy}");
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (!groups.TryGetValue(key, out var group))
            {
                if (groups.Count >= 256) throw new IOException("SDK relay pool limit reached.");
                groups[key] = group = new(key);
            }
            var registration = new Registration(this, group, config, connect, handle, ct);
            group.Members.Add(registration);
            return registration;
        }
    }

    /// <summary>
    /// Does nothing during backoff, after disposal, or once the last demand is older than
    /// IdleTimeout. The first ready, uncancelled member is the anchor whose config and connect
    /// callback are used to dial.
    /// </summary>
    private void Fill(Group group)
    {
        long now = Environment.TickCount64;
        if (disposed || now < group.RetryAfter || now - group.LastDemand >= options.IdleTimeout.TotalMilliseconds) return;
        var anchor = group.Members.FirstOrDefault(m => m.Ready && !m.Token.IsCancellationRequested);
        if (anchor is null) return;
        int active = group.Connections.Count(c => c.Active), idle = group.Connections.Count - active;
        // Example: 8 active and 0 pending gives max(0, 1 + 8/4) = 3 idle wanted, then capped by
        // MaxIdlePerPool; the loop also stops at the per-pool and global limits.
        int target = Math.Min(options.MaxIdlePerPool, Math.Max(group.Pending, 1 + active / 4));
        while (idle++ < target && group.Connections.Count < options.MaxConnectionsPerPool && total < options.MaxConnections)
        {
            var connection = new Connection(); group.Connections.Add(connection); total++;
            var task = Task.Run(() => RunConnectionAsync(group, anchor, connection));
            tasks.Add(task); task.ContinueWith(t => { lock (gate) tasks.Remove(t); }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }
    }

    private async Task RunConnectionAsync(Group group, Registration anchor, Connection connection)
    {
        bool activated = false;
        try
        {
            // Cancelled by client disposal or by this connection's Stop; disposing the TcpClient
            // on cancellation aborts any pending socket I/O.
            using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(stop.Token, connection.Stop.Token);
            using TcpClient tcp = new() { NoDelay = true };
            using var shutdown = cancellation.Token.Register(tcp.Dispose);
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation.Token);
            // AcquireTimeout covers connect, TLS, the connect message and the accept reply. The
            // assignment read uses only cancellation, so an idle connection can wait for work
            // without a time limit.
            timeout.CancelAfter(options.AcquireTimeout);
            var config = anchor.Config;
            if (anchor.Connect is null)
                await tcp.ConnectAsync(config.RelayHost, config.RelayPort, timeout.Token).ConfigureAwait(false);
            else await anchor.Connect(tcp.Client, config.RelayHost, config.RelayPort, cancellation.Token).WaitAsync(timeout.Token).ConfigureAwait(false);
            SslStream? ssl = null;
            object? failure = null;
            try
            {
                // The callback accepts the server certificate only if the SHA-256 of its raw data
                // equals the configured hex hash; chain and name checks play no part.
                ssl = new(tcp.GetStream(), false, (_, cert, _, _) => cert is not null && CryptographicOperations.FixedTimeEquals(SHA256.HashData(cert.GetRawCertData()), Convert.FromHexString(config.CertificateSha256)));
                await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = config.RelayHost }, timeout.Token).ConfigureAwait(false);
                // Sends the anchor's connect message with the group binding marked as a data
                // socket.
                await PoolWire.WriteJsonAsync(ssl, config.Connect with { Adaptive = group.Binding with { Data = true } }, timeout.Token).ConfigureAwait(false);
                if (!await PoolWire.ReadJsonAsync<bool>(ssl, timeout.Token).ConfigureAwait(false)) throw new IOException("Data socket rejected.");
                AdaptiveAssignment assignment = await PoolWire.ReadJsonAsync<AdaptiveAssignment>(ssl, cancellation.Token).ConfigureAwait(false);
                Registration member;
                lock (gate)
                {
                    // The assignment must match a ready, uncancelled member's deployment, backend
                    // and generation, otherwise the connection fails.
                    member = group.Members.FirstOrDefault(m => m.Ready
                        && !m.Token.IsCancellationRequested
                        && m.Config.Connect.DeploymentId == assignment.DeploymentId
                        && m.Config.Connect.BackendId == assignment.BackendId
                        && m.Config.Connect.Generation == assignment.Generation)
                     ?? throw new IOException("Stale or foreign data assignment.");
                    if (assignment.Request.Kind is not ("tcp" or "connect")) throw new IOException("Invalid adaptive flow kind.");
                    // Activation clears backoff, consumes one pending demand, refreshes LastDemand
                    // and calls Fill to replace this now-busy idle connection.
                    connection.Active = activated = true; group.Failures = 0; group.RetryAfter = 0; group.Pending = Math.Max(0, group.Pending - 1); group.LastDemand = Environment.TickCount64; Fill(group);
                }
                // Linking the member token lets the backend's own cancellation tear down the
                // socket mid-request.
                using var work = CancellationTokenSource.CreateLinkedTokenSource(cancellation.Token, member.Token);
                using var memberShutdown = work.Token.Register(tcp.Dispose);
                // Acknowledges the assignment before the handler takes over the stream.
                await PoolWire.WriteJsonAsync(ssl, true, work.Token).ConfigureAwait(false);
                await member.Handle(assignment.Request, ssl, work.Token).ConfigureAwait(false);
            }
            catch (Exception ex) { failure = ex; }
            if (ssl is not null) await ssl.DisposeAsync().ConfigureAwait(false);
            // The TLS stream is disposed before the failure is rethrown with its original stack
            // trace, and the outer catch reports it.
            if (failure is not null) { if (failure is Exception exception) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(exception).Throw(); throw (Exception)failure; }
        }
        catch (Exception error) { ConnectionFailed?.Invoke(error); }
        finally
        {
            // Backoff applies only to a connection that never activated, was not stopped, and
            // failed within IdleTimeout of creation. The delay is min(5000, 100 * 2^failures) plus
            // 0–49 ms jitter, with failures capped at 6: 200 ms after the first failure, 800 ms
            // after the third, 5000 ms from the sixth.
            lock (gate) { group.Connections.Remove(connection); total--; if (!activated && !connection.Stop.IsCancellationRequested && !stop.IsCancellationRequested && Environment.TickCount64 - connection.Created < options.IdleTimeout.TotalMilliseconds) { group.Failures = Math.Min(6, group.Failures + 1); group.RetryAfter = Environment.TickCount64 + Math.Min(5000, 100 * (1 << group.Failures)) + Random.Shared.Next(50); } connection.Dispose(); }
        }
    }

    private async Task MaintainAsync()
    {
        try
        {
            using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(250));
            // Groups idle past IdleTimeout lose their pending count and their idle connections.
            // Active connections keep running, and all other groups are refilled.
            while (await timer.WaitForNextTickAsync(stop.Token).ConfigureAwait(false))
                lock (gate) foreach (var group in groups.Values)
                        if (Environment.TickCount64 - group.LastDemand >= options.IdleTimeout.TotalMilliseconds)
                        { group.Pending = 0; foreach (var connection in group.Connections.Where(c => !c.Active)) connection.Stop.Cancel(); }
                        else Fill(group);
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
    }

public async ValueTask DisposeAsync()
    {
        // Setting disposed and cancelling stop under the lock stops new connections from starting
        // before the task list is copied.
        Task[] pending; lock (gate) { if (disposed) return; disposed = true; stop.Cancel(); pending = [.. tasks]; }
        await maintenance.ConfigureAwait(false);
        await Task.WhenAll(pending).ConfigureAwait(false);
        lock (gate) groups.Clear();
        stop.Dispose();
    }

    /// <summary>
    /// One backend's membership in a group; the group is shared by every backend with the same key.
    /// </summary>
    internal sealed class Registration(AdaptiveTransportClient owner, Group group, StartPoolBackend config, Func<Socket, string, int, CancellationToken, Task>? connect, Func<PoolStreamRequest, Stream, CancellationToken, Task> handle, CancellationToken token) : IDisposable
    {
        internal bool Ready;
        internal StartPoolBackend Config => config;
        internal Func<Socket, string, int, CancellationToken, Task>? Connect => connect;
        internal Func<PoolStreamRequest, Stream, CancellationToken, Task> Handle => handle;
        internal CancellationToken Token => token;
        internal AdaptivePoolBinding Binding => group.Binding;
        /// <summary>
        /// Marks the member Ready; until then Fill, Demand and assignment matching ignore it.
        /// </summary>
        internal void Negotiate() { lock (owner.gate) Ready = true; }
        internal void Demand()
        {
            lock (owner.gate)
            {
                // Demand is ignored for members that are not ready, are cancelled, or have already
                // been disposed.
                if (!Ready || token.IsCancellationRequested || !group.Members.Contains(this)) return;
                group.LastDemand = Environment.TickCount64;
                // Pending is capped at MaxPendingPerPool, so bursts beyond it do not grow the
                // target further.
                group.Pending = Math.Min(owner.options.MaxPendingPerPool, group.Pending + 1);
                owner.Fill(group);
            }
        }
        public void Dispose()
        {
            lock (owner.gate)
            {
                // The group is removed only when its last member leaves. Then every connection,
                // active ones included, is cancelled.
                if (!group.Members.Remove(this) || group.Members.Count != 0) return;
                owner.groups.Remove(group.Key);
                foreach (var connection in group.Connections) connection.Stop.Cancel();
            }
        }
    }

    internal sealed class Group(string key)
    {
        internal readonly string Key = key;
        /// <summary>
        /// Each group gets a fresh id and secret with Data false; data sockets send a copy with
        /// Data set to true.
        /// </summary>
        internal readonly AdaptivePoolBinding Binding = new(Guid.NewGuid(), PoolSecrets.Create(), false);
        internal readonly HashSet<Registration> Members = [];
        internal readonly HashSet<Connection> Connections = [];
        internal int Pending;
        /// <summary>
        /// Starting far in the past keeps now - LastDemand free of overflow and treats a new group
        /// as idle until its first Demand.
        /// </summary>
        internal long LastDemand = long.MinValue / 2;
        /// <summary>
        /// Tick count before which Fill opens nothing.
        /// </summary>
        internal long RetryAfter;
        internal int Failures;
    }
    internal sealed class Connection : IDisposable
    {
        internal readonly CancellationTokenSource Stop = new();
        /// <summary>
        /// Compared against IdleTimeout to decide whether a failed connection counts toward
        /// backoff.
        /// </summary>
        internal readonly long Created = Environment.TickCount64;
        /// <summary>
        /// Set once the connection is assigned. Maintenance never stops an active connection, and
        /// an activated connection never triggers backoff.
        /// </summary>
        internal bool Active;
        public void Dispose() => Stop.Dispose();
    }
}
