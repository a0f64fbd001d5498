/*
 * Picks backends for one tunnel pool, with all shared state guarded by one lock. Apply swaps in a
 * newer validated definition, Register binds a generation and epoch to a backend of the current
 * version, and Observe records health reports for that generation. TryAcquire hands out a lease
 * counted against the backend's concurrency. A backend is eligible only when enabled, not
 * draining, registered, reported healthy within the health lease and under its connection cap.
 * Leases decrement the count on Dispose and can check whether their backend is still current and
 * healthy.
 */
using System;
using System.Linq;
using System.Threading;

namespace Jalvolor.TunnelPools;

/// <summary>
/// Synchronous in-process selector. It never waits for heartbeat arrival
/// and never performs a network command.
/// </summary>
public sealed class BackendPool
{
    private readonly TimeProvider clock;
    private readonly TimeSpan healthLease;
    private PoolDefinition definition;
    private Entry[] entries;
    private int cursor;
    private readonly object gate = new();

    public BackendPool(PoolDefinition definition,
        TimeProvider? clock = null,
        TimeSpan? healthLease = null)
    {
        Validate(definition);
        this.clock = clock ?? TimeProvider.System;
        this.healthLease = healthLease ?? TimeSpan.FromSeconds(30);
        // A zero or negative lease would make every observation stale at once, so it is rejected;
        // the default is 30 seconds.
        if (this.healthLease <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(healthLease));
        // Cloning the backend array means later element swaps in the caller's array cannot change
        // the pool's list.
        this.definition = Copy(definition);
        entries = this.definition.Backends.Select(x => new Entry(x)).ToArray();
    }

    public long Version { get { lock (gate) return definition.Version; } }

    public bool Apply(PoolDefinition next)
    {
        Validate(next);
        lock (gate)
        {
            if (next.TunnelId != definition.TunnelId || next.ProtocolType != definition.ProtocolType)
                throw new ArgumentException("A pool cannot change its tunnel identity or protocol.", nameof(next));
            // Only strictly newer versions apply; an equal or older one returns false and changes
            // nothing.
            if (next.Version <= definition.Version) return false;
            var copy = Copy(next);
            // Backends whose id and target (token, kind, host, port) are unchanged keep their
            // entry, so registration, health and active count carry over; any other backend starts
            // unregistered and unobserved.
            entries = copy.Backends.Select(backend =>
            {
                var existing = Array.Find(entries, x => x.Definition.BackendId == backend.BackendId);
                if (existing is not null && SameTarget(existing.Definition, backend))
                {
                    existing.Definition = backend;
                    return existing;
                }
                return new Entry(backend);
            }).ToArray();
            definition = copy;
            // Round-robin restarts from the first backend after each applied definition.
            cursor = 0;
            return true;
        }
    }

    public bool Register(BackendRegistration registration)
    {
        lock (gate)
        {
            // Registrations for another pool version, an empty generation or an epoch below 1 are
            // refused.
            if (registration.PoolVersion != definition.Version || registration.Generation == Guid.Empty || registration.Epoch < 1) return false;
            var entry = Array.Find(entries, x => x.Definition.BackendId == registration.BackendId);
            if (entry is null) return false;
            if (registration.Epoch < entry.Epoch) return false;
            // Repeating the current epoch succeeds only for the same generation and changes
            // nothing.
            if (registration.Epoch == entry.Epoch) return entry.Generation == registration.Generation;
            // A higher epoch must bring a new generation. A fresh entry has epoch 0 and an empty
            // generation, so its first valid registration always gets past these checks.
            if (entry.Generation == registration.Generation) return false;
            // The replacement starts with unknown health and zero active leases. Leases still hold
            // the old entry, so their Dispose never touches this one.
            var replacement = new Entry(entry.Definition)
            {
                Generation = registration.Generation,
                Epoch = registration.Epoch,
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
            // Reports count only for the registered generation and a strictly rising sequence; an
            // older or repeated sequence is dropped.
            if (entry is null || entry.Generation == Guid.Empty || entry.Generation != report.Generation ||
                report.Sequence <= entry.Sequence) return false;
            entry.Sequence = report.Sequence;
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
            long now = clock.GetTimestamp();
            if (definition.Algorithm == PoolAlgorithm.RoundRobin)
            {
                for (int i = 0; i < entries.Length; i++)
                {
                    // Example: with 3 entries, cursor 2, and entry 2 ineligible but entry 0
                    // eligible, entry 0 is chosen and the cursor becomes 1.
                    int index = (cursor + i) % entries.Length;
                    if (Eligible(entries[index], now)) { selected = entries[index]; cursor = (index + 1) % entries.Length; break; }
                }
            }
            else
            {
                // A lower Priority value wins; ties go to the smaller BackendId by Guid
                // comparison.
                foreach (var entry in entries)
                    if (Eligible(entry, now) && (selected is null ||
                        entry.Definition.Priority < selected.Definition.Priority ||
                        entry.Definition.Priority == selected.Definition.Priority &&
                        entry.Definition.BackendId.CompareTo(selected.Definition.BackendId) < 0))
                        selected = entry;
            }
            if (selected is null) return null;
            // The count rises under the lock, so the connection cap check and the increment cannot
            // be split by another caller.
            selected.Active++;
            return new BackendLease(this, selected);
        }
    }

    public BackendStatus[] GetStatus()
    {
        lock (gate)
        {
            long now = clock.GetTimestamp();
            return entries.Select(x => new BackendStatus(x.Definition.BackendId, x.Generation,
                CurrentHealth(x, now), x.Definition.Enabled, x.Definition.Draining, x.Active)).ToArray();
        }
    }

    public BackendLease? TryAcquire(Guid backendId)
    {
        lock (gate)
        {
            var entry = Array.Find(entries, x => x.Definition.BackendId == backendId);
            // Acquiring a named backend follows the same eligibility rules as automatic selection
            // but ignores the cursor and priority.
            if (entry is null || !Eligible(entry, clock.GetTimestamp())) return null;
            entry.Active++;
            return new BackendLease(this, entry);
        }
    }

    private bool Eligible(Entry entry, long now) => entry.Definition.Enabled &&
        !entry.Definition.Draining && entry.Generation != Guid.Empty &&
        CurrentHealth(entry, now) == BackendHealth.Healthy &&
        (entry.Definition.MaxConcurrentConnections == 0 ||
         entry.Active < entry.Definition.MaxConcurrentConnections);

    private BackendHealth CurrentHealth(Entry entry, long now) =>
        entry.Sequence < 0 || clock.GetElapsedTime(entry.ObservedAt, now) >= healthLease
            ? BackendHealth.Unknown : entry.Health;

    private static bool SameTarget(BackendDefinition a, BackendDefinition b) =>
        a.UserTokenId == b.UserTokenId && a.TargetKind == b.TargetKind &&
        a.LocalHost == b.LocalHost && a.LocalPort == b.LocalPort;

    private static PoolDefinition Copy(PoolDefinition value) =>
        value with { Backends = (BackendDefinition[])value.Backends.Clone() };

    private static void Validate(PoolDefinition value)
    {
        var errors = PoolValidation.Validate(value);
        if (errors.Count > 0) throw new ArgumentException(string.Join(" ", errors), nameof(value));
    }

    /// <summary>Internal mutable state; callers operate through leases.</summary>
    internal sealed class Entry(BackendDefinition definition)
    {
        internal BackendDefinition Definition = definition;
        internal Guid Generation;
        internal long Epoch;
        internal BackendHealth Health;
        /// <summary>
        /// A sequence of -1 marks that no health report has been accepted yet.
        /// </summary>
        internal long Sequence = -1;
        internal long ObservedAt;
        internal int Active;
    }

    public sealed class BackendLease : IDisposable
    {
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
                // A disposed lease has no owner and reports false.
                var current = Volatile.Read(ref owner);
                if (current is null) return false;
                lock (current.gate)
                    return Array.IndexOf(current.entries, entry) >= 0 &&
                        current.CurrentHealth(entry, current.clock.GetTimestamp()) ==
                        BackendHealth.Healthy;
            }
        }

        public void Dispose()
        {
            // Exchanging the owner for null lets only the first Dispose decrement the count.
            var current = Interlocked.Exchange(ref owner, null);
            if (current is null) return;
            lock (current.gate) entry.Active--;
        }
    }
}
