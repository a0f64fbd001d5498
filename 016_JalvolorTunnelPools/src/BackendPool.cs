/*
 * Keeps the backends of one tunnel as a versioned snapshot and hands out counted leases on
 * backends that are enabled, not draining, registered and recently reported healthy, and that have
 * spare connection capacity. Apply swaps in a newer snapshot and keeps runtime state for backends
 * whose target is unchanged. Register binds a session generation and epoch to a backend for the
 * current pool version, and Observe records sequenced health reports for that generation.
 * TryAcquire picks a backend, and the lease it returns gives back its active count once on
 * Dispose. One lock guards all shared state.
 */
namespace Jalvolor.TunnelPools;

public sealed record PoolDefinition
{
    public const int CurrentContractVersion = 1;
    public const int MaximumBackends = 32;

    public int ContractVersion { get; init; } = CurrentContractVersion;
    public Guid TunnelId { get; init; }
    public long Version { get; init; }
    public int ProtocolType { get; init; }
    public PoolAlgorithm Algorithm { get; init; }
    public int FlowIdleTimeoutSeconds { get; init; } = 60;
    public BackendDefinition[] Backends { get; init; } = [];
}

public sealed record BackendDefinition
{
    public Guid BackendId { get; init; }
    public int UserTokenId { get; init; }
    public string Name { get; init; } = "";
    public BackendTargetKind TargetKind { get; init; }
    public string? LocalHost { get; init; }
    public int? LocalPort { get; init; }
    public bool Enabled { get; init; } = true;
    public bool Draining { get; init; }
    public int Priority { get; init; }
    public int MaxConcurrentConnections { get; init; }
}

public sealed record BackendRegistration(Guid BackendId, Guid Generation, long PoolVersion, long Epoch);
public sealed record BackendHealthReport(Guid BackendId, Guid Generation, long Sequence, bool Ready);

public sealed class BackendPool
{
    private readonly TimeProvider clock;
    private readonly TimeSpan healthLease;
    private PoolDefinition definition;
    /// <summary>
    /// Same order as definition.Backends; Apply rebuilds the whole array, and Register replaces
    /// single elements in place.
    /// </summary>
    private Entry[] entries;
    /// <summary>
    /// Index where the next round-robin scan starts.
    /// </summary>
    private int cursor;
    private readonly object gate = new();

    public BackendPool(PoolDefinition definition, TimeProvider? clock = null, TimeSpan? healthLease = null)
    {
        Validate(definition);
        this.clock = clock ?? TimeProvider.System;
        this.healthLease = healthLease ?? TimeSpan.FromSeconds(30);
        if (this.healthLease <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(healthLease));
        // Copy gives the pool its own Backends array, so later changes to the caller's array do
        // not reach the pool.
        this.definition = Copy(definition);
        entries = this.definition.Backends.Select(x => new Entry(x)).ToArray();
    }

    public long Version { get { lock (gate) return definition.Version; } }

    /// <summary>
    /// Applies a newer complete snapshot while preserving runtime state for
    /// unchanged backends. Older or identical snapshots are ignored.
    /// </summary>
    public bool Apply(PoolDefinition next)
    {
        Validate(next);
        lock (gate)
        {
            // The identity check runs before the version check, so a stale snapshot for another
            // tunnel or protocol still throws.
            if (next.TunnelId != definition.TunnelId || next.ProtocolType != definition.ProtocolType)
                throw new ArgumentException("A pool cannot change its tunnel identity or protocol.", nameof(next));
            if (next.Version <= definition.Version) return false;

            var copy = Copy(next);
            entries = copy.Backends.Select(backend =>
            {
                // A backend with the same id and target keeps its Entry, so its generation, health
                // and active count survive while Enabled, Priority and the rest update; backends
                // absent from next are dropped.
                var old = Array.Find(entries, x => x.Definition.BackendId == backend.BackendId);
                if (old is not null && SameTarget(old.Definition, backend))
                {
                    old.Definition = backend;
                    return old;
                }
                return new Entry(backend);
            }).ToArray();
            definition = copy;
            // Indexes may shift after a rebuild, so the round-robin scan restarts at zero.
            cursor = 0;
            return true;
        }
    }

    /// <summary>
    /// Registers a fresh tunnel session for one backend. A registration for
    /// the same generation is idempotent; an older epoch is rejected.
    /// </summary>
    public bool Register(BackendRegistration registration)
    {
        lock (gate)
        {
            // Registrations made against any other pool version are refused, and a fresh entry has
            // epoch 0, so the first accepted epoch is at least 1.
            if (registration.PoolVersion != definition.Version || registration.Generation == Guid.Empty ||
                registration.Epoch < 1)
                return false;
            var entry = Array.Find(entries, x => x.Definition.BackendId == registration.BackendId);
            if (entry is null) return false;
            if (registration.Epoch < entry.Epoch) return false;
            // An equal epoch is an idempotent retry only when the generation also matches.
            if (registration.Epoch == entry.Epoch) return entry.Generation == registration.Generation;
            if (entry.Generation == registration.Generation) return false;
            // A new Entry resets health, sequence and active count; outstanding leases keep the
            // old object, so their Dispose decrements that object and not the replacement.
            var replacement = new Entry(entry.Definition)
            {
                Generation = registration.Generation,
                Epoch = registration.Epoch
            };
            entries[Array.IndexOf(entries, entry)] = replacement;
            return true;
        }
    }

    public bool Observe(BackendHealthReport report)
    {
        lock (gate)
        {
            var entry = Array.Find(entries, x => x.Definition.BackendId == report.BackendId);
            // The first report for a generation needs sequence 0 or more because Sequence starts
            // at -1; after that, reports must strictly increase.
            if (entry is null || entry.Generation == Guid.Empty || entry.Generation != report.Generation ||
                report.Sequence <= entry.Sequence) return false;
            entry.Sequence = report.Sequence;
            // This timestamp starts the health lease checked by CurrentHealth.
            entry.ObservedAt = clock.GetTimestamp();
            entry.Health = report.Ready ? BackendHealth.Healthy : BackendHealth.Unhealthy;
            return true;
        }
    }

    public BackendLease? TryAcquire()
    {
        lock (gate)
        {
            Entry? selected = null;
            var now = clock.GetTimestamp();
            if (definition.Algorithm == PoolAlgorithm.RoundRobin)
            {
                for (var offset = 0; offset < entries.Length; offset++)
                {
                    // Example: with 3 entries and cursor 2, if entry 2 is ineligible and entry 0
                    // is eligible, entry 0 is chosen and cursor becomes 1.
                    var index = (cursor + offset) % entries.Length;
                    if (!Eligible(entries[index], now)) continue;
                    selected = entries[index];
                    cursor = (index + 1) % entries.Length;
                    break;
                }
            }
            else
            {
                // The lowest Priority value wins, and the active count matters only through the
                // connection cap in Eligible.
                foreach (var entry in entries)
                {
                    // For an exact priority tie always choose the smallest id
                    // regardless of active count, so repeated ties remain deterministic.
                    if (!Eligible(entry, now) ||
                        (selected is not null && entry.Definition.Priority >= selected.Definition.Priority &&
                        (entry.Definition.Priority != selected.Definition.Priority ||
                        entry.Definition.BackendId.CompareTo(selected.Definition.BackendId) >= 0))) continue;
                    selected = entry;
                }
            }
            if (selected is null) return null;
            // Incremented under the lock, matching the decrement in BackendLease.Dispose.
            selected.Active++;
            return new BackendLease(this, selected);
        }
    }

    public BackendStatus[] GetStatus()
    {
        lock (gate)
        {
            var now = clock.GetTimestamp();
            return entries.Select(x => new BackendStatus(
                x.Definition.BackendId, x.Generation, CurrentHealth(x, now), x.Definition.Enabled,
                x.Definition.Draining, x.Active)).ToArray();
        }
    }

    /// <summary>
    /// Uses the same eligibility rules but skips the algorithm and leaves the round-robin cursor
    /// unchanged.
    /// </summary>
    public BackendLease? TryAcquire(Guid backendId)
    {
        lock (gate)
        {
            var entry = Array.Find(entries, x => x.Definition.BackendId == backendId);
            if (entry is null || !Eligible(entry, clock.GetTimestamp())) return null;
            entry.Active++;
            return new BackendLease(this, entry);
        }
    }

    /// <summary>
    /// A MaxConcurrentConnections of 0 means no cap; with a cap of 2 and Active at 2, the backend
    /// is ineligible.
    /// </summary>
    private bool Eligible(Entry entry, long now) => entry.Definition.Enabled && !entry.Definition.Draining &&
        entry.Generation != Guid.Empty &&
        CurrentHealth(entry, now) == BackendHealth.Healthy &&
        (entry.Definition.MaxConcurrentConnections == 0 || entry.Active < entry.Definition.MaxConcurrentConnections);

    /// <summary>
    /// Without an accepted report, or when the last one is older than the lease, health is Unknown;
    /// with the 30 second default, a Healthy report is Unknown 31 seconds later.
    /// </summary>
    private BackendHealth CurrentHealth(Entry entry, long now) =>
        entry.Sequence >= 0 && clock.GetElapsedTime(entry.ObservedAt, now) < healthLease
            ? entry.Health
            : BackendHealth.Unknown;

    /// <summary>
    /// Name, Enabled, Draining, Priority and MaxConcurrentConnections are left out, so changing
    /// only these keeps runtime state in Apply.
    /// </summary>
    private static bool SameTarget(BackendDefinition a, BackendDefinition b) =>
        a.UserTokenId == b.UserTokenId && a.TargetKind == b.TargetKind &&
        a.LocalHost == b.LocalHost && a.LocalPort == b.LocalPort;

    private static PoolDefinition Copy(PoolDefinition value) =>
        value with { Backends = [.. value.Backends] };

    /// <summary>
    /// Runs before the lock is taken, and every error is joined into one exception message.
    /// </summary>
    private static void Validate(PoolDefinition value)
    {
        var errors = PoolValidation.Validate(value);
        if (errors.Count > 0) throw new ArgumentException(string.Join(" ", errors), nameof(value));
    }

    internal sealed class Entry(BackendDefinition definition)
    {
        internal BackendDefinition Definition = definition;
        internal Guid Generation;
        internal long Epoch;
        internal BackendHealth Health;
        /// <summary>
        /// -1 marks a generation with no accepted health report yet.
        /// </summary>
        internal long Sequence = -1;
        internal long ObservedAt;
        internal int Active;
    }

    public sealed class BackendLease : IDisposable
    {
        /// <summary>
        /// Set to null by the first Dispose.
        /// </summary>
        private BackendPool? owner;
        private readonly Entry entry;

        internal BackendLease(BackendPool owner, Entry entry)
        {
            this.owner = owner;
            this.entry = entry;
        }

        public Guid BackendId => entry.Definition.BackendId;
        public Guid Generation => entry.Generation;
        public bool IsCurrentAndReady
        {
            get
            {
                var pool = Volatile.Read(ref owner);
                if (pool is null) return false;
                // A lease is current only while its exact Entry object is still in entries; a
                // replacement by Register or a removal by Apply makes this false.
                lock (pool.gate)
                    return Array.IndexOf(pool.entries, entry) >= 0 &&
                        pool.CurrentHealth(entry, pool.clock.GetTimestamp()) == BackendHealth.Healthy;
            }
        }

        public void Dispose()
        {
            // The exchange lets only the first Dispose, even under concurrent calls, decrement the
            // count.
            var pool = Interlocked.Exchange(ref owner, null);
            if (pool is null) return;
            lock (pool.gate) entry.Active--;
        }
    }
}
