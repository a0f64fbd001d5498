/*
 * Immutable snapshot of one backend's health, enable and drain flags and active connection count,
 * tagged with a generation id.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Jalvolor.TunnelPools
{
    public sealed record BackendStatus(
        Guid BackendId,
        Guid Generation,
        BackendHealth Health,
        bool Enabled,
        bool Draining,
        int ActiveConnections);
}
