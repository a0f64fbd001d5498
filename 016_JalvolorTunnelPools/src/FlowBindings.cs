/*
 * Binds each flow key to a backend lease taken from the pool, and keeps that binding only while
 * activity on the flow continues within the idle timeout. GetOrAdd reuses a live binding or
 * acquires a new lease, AcceptResponse checks that a reply matches the bound backend and
 * generation, and Expire sweeps out stale entries. All three share one dictionary guarded by a
 * single lock. Any call that finds a stale entry removes it and disposes its lease. After Dispose,
 * GetOrAdd throws while the other calls return false or zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Jalvolor.TunnelPools;

public sealed class FlowBindings<TKey> : IDisposable where TKey : notnull
{
    readonly BackendPool pool;
    readonly TimeProvider clock;
    readonly TimeSpan idleTimeout;
    readonly int capacity;
    bool disposed;
    readonly object gate = new();
    /// <summary>
    /// Each entry owns its lease until it is removed, so every removal path must dispose that
    /// lease.
    /// </summary>
    readonly Dictionary<TKey, Binding> bindings = new();

    public FlowBindings(BackendPool pool, TimeSpan idleTimeout, int capacity = 65_536,
        TimeProvider? clock = null)
    {
        ArgumentNullException.ThrowIfNull(pool);
        if (capacity < 1) throw new ArgumentOutOfRangeException(nameof(capacity));
        if (idleTimeout <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(idleTimeout));
        this.pool = pool;
        this.idleTimeout = idleTimeout;
        this.capacity = capacity;
        this.clock = clock ?? TimeProvider.System;
    }

    public (Guid Id, Guid Generation)? GetOrAdd(TKey key)
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            var now = clock.GetTimestamp();
            if (bindings.TryGetValue(key, out var existing))
            {
                // An entry idle for exactly the timeout counts as expired, which matches the >=
                // tests in AcceptResponse and Expire: with a 30 s timeout and 30 s elapsed, the
                // entry is replaced.
                if (clock.GetElapsedTime(existing.LastActivity, now) < idleTimeout)
                {
                    // A live binding whose lease is no longer current returns null without being
                    // removed or refreshed, so the flow stays pinned until it idles out rather
                    // than moving to another backend.
                    if (!existing.Lease.IsCurrentAndReady) return null;
                    existing.LastActivity = now;
                    return (existing.Lease.BackendId, existing.Lease.Generation);
                }
                Remove(key, existing);
            }
            // Capacity limits only new keys, and an expired entry for this key has already been
            // removed, so its slot is free again.
            if (bindings.Count >= capacity) return null;
            var lease = pool.TryAcquire();
            if (lease is null) return null;
            bindings.Add(key, new Binding(lease, now));
            return (lease.BackendId, lease.Generation);
        }
    }

    public bool AcceptResponse(TKey key, Guid backendId, Guid generation)
    {
        lock (gate)
        {
            if (disposed || !bindings.TryGetValue(key, out var binding)) return false;
            var now = clock.GetTimestamp();
            // A late reply removes the stale binding, so the next GetOrAdd for this key acquires a
            // fresh lease.
            if (clock.GetElapsedTime(binding.LastActivity, now) >= idleTimeout)
            {
                Remove(key, binding);
                return false;
            }
            // On a mismatch the binding and its activity time are left untouched.
            if (binding.Lease.BackendId != backendId ||
                binding.Lease.Generation != generation ||
                !binding.Lease.IsCurrentAndReady) return false;
            binding.LastActivity = now;
            return true;
        }
    }

    public int Expire()
    {
        lock (gate)
        {
            if (disposed) return 0;
            var now = clock.GetTimestamp();
            // The keys are copied into an array first because removing entries from the dictionary
            // while enumerating it would throw.
            var expired = bindings.Where(x =>
                    clock.GetElapsedTime(x.Value.LastActivity, now) >= idleTimeout)
                .Select(x => x.Key).ToArray();
            foreach (var key in expired) Remove(key, bindings[key]);
            return expired.Length;
        }
    }

    /// <summary>
    /// The caller must hold gate.
    /// </summary>
    void Remove(TKey key, Binding binding)
    {
        bindings.Remove(key);
        binding.Lease.Dispose();
    }

    public void Dispose()
    {
        lock (gate)
        {
            if (disposed) return;
            disposed = true;
            foreach (var binding in bindings.Values) binding.Lease.Dispose();
            bindings.Clear();
        }
    }

    sealed class Binding(BackendPool.BackendLease lease, long lastActivity)
    {
        public BackendPool.BackendLease Lease { get; } = lease;
        /// <summary>
        /// Timestamp from clock.GetTimestamp, read through GetElapsedTime and written only under
        /// gate.
        /// </summary>
        public long LastActivity = lastActivity;
    }
}
