/*
 * Declares pool algorithms, backend health states and target kinds, each with fixed numeric
 * values.
 */
using System;

namespace Jalvolor.TunnelPools;

public enum PoolAlgorithm
{
    Single = 0,
    RoundRobin = 1,
    Failover = 2,
}

public enum BackendHealth
{
    Unknown = 0,
    Healthy = 1,
    Unhealthy = 2,
}

public enum BackendTargetKind
{
    LocalService = 0,
    ProxyEgress = 1,
    ManagedService = 2,
}
