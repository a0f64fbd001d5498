/*
 * Keeps a per-relay set of readiness callbacks. On each Publish it writes "OK" or "Connecting" to
 * the relay's owner, depending on whether any callback reports ready. States and owner links live
 * in weak tables keyed by the relay object, so they go away with it. A Publish is ignored unless
 * the owner is the tunnel currently registered for its user-domain id, and registering alone does
 * not publish.
 */
using System;
using System.Runtime.CompilerServices;
using WelleLia.Models;
using WelleLia.StaticContent;

namespace WelleLia.Connections;

/// <summary>
/// Tracks the readiness providers of each relay and publishes their combined
/// state to the tunnel that owns the relay.
/// </summary>
internal static class V6TunnelReadiness
{
    sealed class State
    {
        /// <summary>
        /// Guards Providers and the status write in Publish.
        /// </summary>
        internal readonly object Gate = new();
        internal readonly System.Collections.Generic.HashSet<Registration> Providers = new();
    }
    sealed class Registration : IDisposable
    {
        private ClientRelayPort relay;
        private State state;
        private Func<bool> ready;
        /// <summary>
        /// 0 while live, 1 once disposed; set by Interlocked so Dispose runs its body once.
        /// </summary>
        private int disposed;
        public Registration(ClientRelayPort relay, State state, Func<bool> ready)
        { this.relay = relay; this.state = state; this.ready = ready; }
        internal bool IsReady()
        {
            if (System.Threading.Volatile.Read(ref disposed) != 0) return false;
            // A throwing callback counts as not ready rather than breaking Publish.
            try { return ready(); } catch { return false; }
        }
        public void Dispose()
        {
            if (System.Threading.Interlocked.Exchange(ref disposed, 1) != 0) return;
            lock (state.Gate) state.Providers.Remove(this);
            // Republished after removal so the status falls back to Connecting when this was the
            // only ready provider.
            Publish(relay);
        }
    }
    static readonly ConditionalWeakTable<ClientRelayPort, State> states = new();
    /// <summary>
    /// Maps a transport relay to the relay whose status it updates; relays without an entry update
    /// themselves.
    /// </summary>
    static readonly ConditionalWeakTable<ClientRelayPort, ClientRelayPort> owners = new();
    internal static void SetOwner(ClientRelayPort transport, ClientRelayPort owner)
    { owners.AddOrUpdate(transport, owner); }
    internal static IDisposable Register(ClientRelayPort relay, Func<bool> ready)
    {
        var state = states.GetValue(relay, _ => new State());
        var registration = new Registration(relay, state, ready);
        lock (state.Gate) state.Providers.Add(registration);
        return registration;
    }
    internal static void Publish(ClientRelayPort relay, long? ping = null)
    {
        if (!states.TryGetValue(relay, out var state)) return;
        var appOwner = owners.TryGetValue(relay, out var owned) ? owned : relay;
        lock (state.Gate)
        {
            // A relay that is no longer the registered tunnel (replaced by a
            // Stop/Start) must not stamp its state onto the visible tunnel.
            if (!StaticValues.sessionStatus.UserTunnel.TryGetValue(appOwner.UserDomainGuidId, out var current)
                || !ReferenceEquals(current, appOwner))
                return;
            var ready = false;
            // The |= calls every provider even after one is ready, so each runs its own side
            // effects, such as pruning dead peers.
            foreach (var provider in state.Providers) ready |= provider.IsReady();
            appOwner.TunnelStatus = ready ? "OK" : "Connecting";
            // Ping is written only when a value is passed, while status is written on every
            // accepted Publish.
            if (ping is long latency) appOwner.Ping = latency;
        }
    }
}
