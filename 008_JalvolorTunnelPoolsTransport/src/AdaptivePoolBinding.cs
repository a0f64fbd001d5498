namespace Jalvolor.TunnelPools.Transport;

/// <summary>
/// Identity of one adaptive data-socket pool; Data marks a data socket rather than the control
/// connection that registers the pool.
/// </summary>
public sealed record AdaptivePoolBinding(Guid Id, string Secret, bool Data);
