using SNIAndYarp.Models;

namespace SNIAndYarp.Services;

public sealed record RouteConfigForSNI(BackendEndpoint Backend, IPRestrictionModel? IPRestriction, TlsTerminationConfig? TlsTermination, string? TunnelId);

public sealed record RealityBackendConfig(BackendEndpoint Backend, IPRestrictionModel? IPRestriction, string? TunnelId);
