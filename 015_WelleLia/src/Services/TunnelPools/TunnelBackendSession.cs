/*
 * Keeps per-control-session tunnel backend state. After capability negotiation it accepts JSON
 * commands to prepare, stop or probe backends, each keyed by BackendId with an identity that
 * carries tunnel, epoch, generation and pool version. Agent data commands go to a separate runtime
 * session, gated by a second capability. Entry table changes happen under one lock. Probes run
 * outside it under a slot semaphore and a per-entry throttle, then check that the probed entry is
 * still current. Disposal cancels the linked lifetime token and stops every entry, and later calls
 * throw.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Jalvolor.ProtocolV3;

namespace WelleLia.Services.TunnelPools;

internal sealed class TunnelBackendSession : IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Stop tombstones stay in the table, so they count toward this limit.
    /// </summary>
    const int MaxBackends = 256;
    readonly object _sync = new();
    readonly Dictionary<Guid, Entry> _entries = new();
    /// <summary>
    /// At most 8 probes run across the session; slots are taken with zero wait, so extra probes
    /// fail at once.
    /// </summary>
    readonly SemaphoreSlim _probeSlots = new(8, 8);
    readonly CancellationTokenSource _lifetime;
    readonly CancellationToken _token;
    bool _negotiated;
    bool _enabled;
    bool _disposed;
    readonly RuntimeBackendSession _runtime;

    internal bool RuntimeEnabled { get; private set; }
    internal int[] RuntimeProtocols => PoolBackendAdapter.SupportedProtocols;

    internal Guid SessionId { get; } = Guid.NewGuid();

    internal TunnelBackendSession(CancellationToken sessionToken)
    {
        // Linking means either caller cancellation or Dispose cancels all work, including the
        // runtime session.
        _lifetime = CancellationTokenSource.CreateLinkedTokenSource(sessionToken);
        _token = _lifetime.Token;
        _runtime = new RuntimeBackendSession(SessionId, _token);
    }

    internal bool Negotiate(string[]? serverCapabilities)
    {
        lock (_sync)
        {
            EnsureAlive();
            // Negotiation happens once; later calls return the first answer and ignore the new
            // list, and RuntimeEnabled keeps its first value too.
            if (_negotiated)
                return _enabled;
            _negotiated = true;
            // Capabilities match exactly and case-sensitively; a null list disables both.
            _enabled = serverCapabilities?.Contains("tunnel-backend-prepare-v1", StringComparer.Ordinal) == true;
            RuntimeEnabled = serverCapabilities?.Contains(
                "tunnel-pool-data-v1",
                StringComparer.Ordinal) == true;
            return _enabled;
        }
    }

    internal async Task<TunnelBackendStatus> ExecuteAsync(string process, byte[] body)
    {
        // Agent commands skip the prepare capability, the size limit and the identity checks here,
        // and need only the pool data capability.
        if (Jalvolor.TunnelPools.Transport.PoolRuntimeProtocol.IsAgentCommand(process))
        {
            EnsureAlive();
            if (!RuntimeEnabled)
                throw Invalid("The pool data capability was not negotiated.");
            return await _runtime.ExecuteAsync(process, body).ConfigureAwait(false);
        }
        lock (_sync)
        {
            EnsureAlive();
            if (!_enabled)
                throw new TunnelBackendException("backend-not-negotiated",
                    "Backend preparation was not negotiated for this session.");
        }
        // Bodies must be 1 to 16384 bytes.
        if (body is null || body.Length == 0 || body.Length > 16384)
            throw Invalid("Invalid backend command size.");

        if (process == "PrepareTunnelBackendV1")
        {
            var prepare = Read<PrepareTunnelBackend>(body);
            ValidateIdentity(prepare.ContractVersion, prepare.Identity);
            ValidateTarget(prepare);
            return Prepare(prepare);
        }

        var command = Read<TunnelBackendCommand>(body);
        ValidateIdentity(command.ContractVersion, command.Identity);
        // Unknown command names fail only after the body has been parsed and its identity
        // validated.
        return process switch
        {
            "StopTunnelBackendV1" => Stop(command.Identity),
            "ProbeTunnelBackendV1" => await ProbeAsync(command.Identity).ConfigureAwait(false),
            _ => throw Invalid("Unknown backend command.")
        };
    }

    TunnelBackendStatus Prepare(PrepareTunnelBackend request)
    {
        Entry? existing = null;
        lock (_sync)
        {
            EnsureAlive();
            // For an existing BackendId: an older epoch or pool version is reported as stale. At
            // the same epoch, a tombstone stays stopped, an equal request returns prepared without
            // change, and a different one throws. A newer epoch replaces the entry.
            if (_entries.TryGetValue(request.Identity.BackendId, out existing))
            {
                if (IsStale(request.Identity, existing.Identity))
                    return Status(request.Identity, "stale");
                if (request.Identity.Epoch == existing.Identity.Epoch)
                {
                    if (existing.Request is null)
                        return Status(request.Identity, "stopped");
                    if (request != existing.Request)
                        throw Invalid("A backend generation cannot change its target or configuration.");
                    return Status(request.Identity, "prepared");
                }
            }
            EnsureCapacity(request.Identity.BackendId);
            _entries[request.Identity.BackendId] = new Entry(request.Identity, request);
        }
        // The replaced entry is stopped outside the lock, which cancels any probe running against
        // it.
        existing?.Stop();
        return Status(request.Identity, "prepared");
    }

    TunnelBackendStatus Stop(TunnelBackendIdentity identity)
    {
        Entry? old = null;
        lock (_sync)
        {
            EnsureAlive();
            // A tombstone with a null Request is written even for an unknown BackendId, so a later
            // prepare at that epoch reports "stopped".
            if (_entries.TryGetValue(identity.BackendId, out old) && IsStale(identity, old.Identity))
                return Status(identity, "stale");
            EnsureCapacity(identity.BackendId);
            _entries[identity.BackendId] = new Entry(identity, null);
        }
        old?.Stop();
        return Status(identity, "stopped");
    }

    async Task<TunnelBackendStatus> ProbeAsync(TunnelBackendIdentity identity)
    {
        Entry entry;
        CancellationTokenSource probe;
        lock (_sync)
        {
            EnsureAlive();
            // The probe needs an exact identity match; any difference reports "stale".
            if (!_entries.TryGetValue(identity.BackendId, out var found) || found.Identity != identity)
                return Status(identity, "stale");
            if (found.Request is null)
                return Status(identity, "stopped");
            // UDP targets are not probed, since only a TCP connect is attempted.
            if (found.Request.Transport == TunnelBackendTransport.Udp)
                return Status(identity, "prepared")
                    with { ProbeError = "udp-application-probe-required" };
            var now = Environment.TickCount64;
            // Only one probe per entry may run at a time, at least 5000 ms apart by TickCount64.
            // Example: a probe at tick 10000 blocks others until tick 15000.
            if (found.ProbeRunning || found.LastProbeTicks.HasValue &&
                now - found.LastProbeTicks.Value < 5_000)
                throw new TunnelBackendException("backend-probe-throttled",
                    "Wait before probing this backend again.");
            if (!_probeSlots.Wait(0))
                throw new TunnelBackendException("backend-probe-busy",
                    "The backend probe budget is in use.");
            // Flags are set before the lock is released so concurrent callers see them.
            found.ProbeRunning = true;
            found.LastProbeTicks = now;
            entry = found;
            // The probe ends on session cancellation, entry Stop, or after 3 seconds.
            probe = CancellationTokenSource.CreateLinkedTokenSource(_token, found.StopToken);
            probe.CancelAfter(TimeSpan.FromSeconds(3));
        }
        bool reachable = false;
        string? error = null;
        try
        {
            var request = entry.Request!;
            // A literal IP is used directly, otherwise DNS is queried. At most the first 8
            // addresses are tried, and the first successful connect wins.
            var addresses = System.Net.IPAddress.TryParse(request.LocalHost, out var address)
                ? new[] { address }
                : await System.Net.Dns.GetHostAddressesAsync(request.LocalHost, probe.Token).ConfigureAwait(false);
            foreach (var candidate in addresses.Take(8))
            {
                probe.Token.ThrowIfCancellationRequested();
                using var client = new System.Net.Sockets.TcpClient(candidate.AddressFamily);
                try
                {
                    await client.ConnectAsync(candidate, request.LocalPort, probe.Token)
                        .ConfigureAwait(false);
                    reachable = true;
                    break;
                }
                catch (System.Net.Sockets.SocketException)
                {
                }
            }
            if (!reachable)
                error = "local-tcp-unreachable";
        }
        catch (OperationCanceledException) when (!_token.IsCancellationRequested)
        {
            error = "local-probe-timeout-or-stopped";
        }
        catch (System.Net.Sockets.SocketException)
        {
            // Reached by DNS failures, because connect failures are caught per address inside the
            // loop.
            error = "local-dns-failed";
        }
        finally
        {
            // The token source, running flag and slot are released in every outcome.
            probe.Dispose();
            lock (_sync) entry.ProbeRunning = false;
            _probeSlots.Release();
        }
        lock (_sync)
        {
            EnsureAlive();
            // The reference check reports "stale" when a Stop or newer prepare replaced the entry
            // during the probe.
            if (!_entries.TryGetValue(identity.BackendId, out var current) || !ReferenceEquals(current, entry))
                return Status(identity, "stale");
            return Status(identity, "prepared")
                with { LocalTcpReachable = reachable, ProbeError = error };
        }
    }

    /// <summary>
    /// Moving to another tunnel throws first. An older epoch or older pool version is stale, and
    /// any other difference at the same epoch throws. Example: current epoch 2 generation A,
    /// incoming epoch 3 generation A throws, while epoch 3 generation B returns false.
    /// </summary>
    static bool IsStale(TunnelBackendIdentity incoming, TunnelBackendIdentity current)
    {
        if (incoming.TunnelId != current.TunnelId)
            throw Invalid("A backend cannot move to another public tunnel.");
        if (incoming.Epoch < current.Epoch || incoming.PoolVersion < current.PoolVersion)
            return true;
        if (incoming.Epoch == current.Epoch && incoming != current)
            throw Invalid("Conflicting backend generation or revision.");
        if (incoming.Epoch > current.Epoch && incoming.Generation == current.Generation)
            throw Invalid("A new epoch requires a new generation.");
        return false;
    }

    void ValidateIdentity(int version, TunnelBackendIdentity? identity)
    {
        // The identity must name this session, have non-empty ids and a positive epoch and pool
        // version, and use contract version 1.
        if (version != 1 || identity is null ||
            identity.SessionId != SessionId || identity.TunnelId == Guid.Empty ||
            identity.BackendId == Guid.Empty || identity.Generation == Guid.Empty ||
            identity.Epoch <= 0 || identity.PoolVersion <= 0)
            throw Invalid("Invalid backend identity, version or control session.");
    }

    static void ValidateTarget(PrepareTunnelBackend request)
    {
        // The host must be at most 253 characters, have no surrounding whitespace, and be a DNS
        // name or IP address that Uri.CheckHostName recognizes.
        if (!Enum.IsDefined(request.Transport) ||
            request.LocalPort is < 1 or > 65535 ||
            string.IsNullOrWhiteSpace(request.LocalHost) ||
            request.LocalHost.Length > 253 ||
            request.LocalHost != request.LocalHost.Trim() ||
            Uri.CheckHostName(request.LocalHost) == UriHostNameType.Unknown)
            throw Invalid("A supported local transport, bare hostname/IP and valid port are required.");
        if (System.Net.IPAddress.TryParse(request.LocalHost, out var address) &&
            (address.Equals(System.Net.IPAddress.Any) || address.Equals(System.Net.IPAddress.IPv6Any)))
            throw Invalid("A wildcard bind address is not a local service target.");
    }

    void EnsureCapacity(Guid backendId)
    {
        // Replacing an existing BackendId is still allowed at capacity.
        if (!_entries.ContainsKey(backendId) && _entries.Count >= MaxBackends)
            throw new TunnelBackendException("backend-capacity",
                "Backend preparation capacity reached for this session.");
    }

    void EnsureAlive()
    {
        // Cancellation is checked first, so after Dispose callers get OperationCanceledException.
        _token.ThrowIfCancellationRequested();
        ObjectDisposedException.ThrowIf(_disposed, this);
    }

    private static T Read<T>(byte[] body)
    {
        try
        {
            // A JSON null literal becomes "Empty backend command"; malformed JSON maps to the
            // invalid-command code.
            return JsonSerializer.Deserialize<T>(body, V3Protocol.JsonOptions)
                ?? throw Invalid("Empty backend command.");
        }
        catch (JsonException)
        {
            throw Invalid("Invalid backend command JSON.");
        }
    }

    static TunnelBackendStatus Status(TunnelBackendIdentity identity, string state)
        => new()
        {
            Identity = identity,
            State = state,
            DataPlaneReady = false,
            ObservedUtc = DateTime.UtcNow
        };

    static TunnelBackendException Invalid(string message)
        => new("backend-invalid-command", message);

    public void Dispose()
    {
        Entry[] old;
        lock (_sync)
        {
            if (_disposed)
                return;
            _disposed = true;
            // Entries are captured under the lock and stopped outside it.
            old = [.. _entries.Values];
            _entries.Clear();
        }
        // Cancelling first lets in-flight probes and the runtime session see cancellation before
        // entries are stopped.
        _lifetime.Cancel();
        foreach (var entry in old)
            entry.Stop();
        _lifetime.Dispose();
    }

    public async ValueTask DisposeAsync()
    {
        Dispose();
        // The runtime session is disposed only on this asynchronous path.
        await _runtime.DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Identity and Request are fixed per entry, and a null Request marks a stop tombstone; the
    /// probe fields change only under the session lock.
    /// </summary>
    sealed class Entry
    {
        readonly CancellationTokenSource _stop = new();
        public Entry(TunnelBackendIdentity identity, PrepareTunnelBackend? request)
        { Identity = identity; Request = request; }
        internal TunnelBackendIdentity Identity { get; }
        internal PrepareTunnelBackend? Request { get; }
        internal CancellationToken StopToken => _stop.Token;
        internal bool ProbeRunning { get; set; }
        internal long? LastProbeTicks { get; set; }
        internal void Stop()
        {
            // Cancelling the token also cancels probe sources linked to StopToken.
            _stop.Cancel();
            _stop.Dispose();
        }
    }
}

/// <summary>
/// Carries a machine-readable code, such as "backend-invalid-command", beside the message.
/// </summary>
internal sealed class TunnelBackendException(string code, string message)
    : Exception(message)
{
    internal string Code { get; } = code;
}
