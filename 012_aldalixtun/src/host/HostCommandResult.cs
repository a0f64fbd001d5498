namespace aldalix.tun.host;

/// <summary>How one <see cref="HostCommand"/> ended: its standard output and, on failure, why.</summary>
public sealed record HostCommandResult(bool Succeeded, string Output, string? Error);
