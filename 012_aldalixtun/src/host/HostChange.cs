namespace aldalix.tun.host;

/// <summary>One reversible change to the host network: the commands that make it and the commands that
/// take it back.</summary>
public sealed class HostChange
{
    public required string Id { get; init; }
    public string Description { get; init; } = string.Empty;

    /// <summary>Why this host cannot support the request; when set, no commands were produced.</summary>
    public string? Unsupported { get; init; }
    /// <summary>
    /// Undo steps may name values captured by Do steps, such as {ipfwd}, so Do must run first. Both
    /// lists stay empty when Unsupported is set.
    /// </summary>
    public List<HostCommand> Do { get; init; } = [];
    public List<HostCommand> Undo { get; init; } = [];
}
