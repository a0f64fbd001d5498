namespace aldalix.tun.host;

/// <summary>What the kill switch lets out besides the tunnel: the given user, the LAN, the program.</summary>
public sealed class LockdownRequest
{
    public required HostInterface Tun { get; init; }
    public int? Uid { get; init; }
    public bool AllowLan { get; init; }
    public string ProgramPath { get; init; } = string.Empty;
}
