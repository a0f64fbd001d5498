namespace WelleLia.Terminal;

/// <summary>What a viewer needs to reach a device: the rendezvous node, the session and the pinned host key.</summary>
public sealed class DeviceConnectSession
{
    public string Node { get; set; } = string.Empty;
    public int Port { get; set; }
    public string SessionId { get; set; } = string.Empty;
    public string HostKeyBlob { get; set; } = string.Empty;
    public string Ticket { get; set; } = string.Empty;
}

public sealed class DeviceConnectRequest
{
    public string DeviceName { get; set; } = string.Empty;
    public string? AccessKey { get; set; }
}

public sealed class DeviceConnectPollRequest
{
    public string RequestId { get; set; } = string.Empty;
    public string PollSecret { get; set; } = string.Empty;
}

public sealed class DeviceConnectResponse
{
    public string? Status { get; set; }
    public string? ApproveUrl { get; set; }
    public string? RequestId { get; set; }
    public string? PollSecret { get; set; }
    public DeviceConnectSession? Session { get; set; }
    public string? Error { get; set; }
}

public sealed class DevicePairStartRequest
{
    public string AuthToken { get; set; } = string.Empty;
    public string HostKeyAlgorithm { get; set; } = string.Empty;
    public string HostKeyBlob { get; set; } = string.Empty;
    public string? MachineName { get; set; }
    public string? OsDescription { get; set; }
    public string? Architecture { get; set; }
    public string? AgentVersion { get; set; }
    public string? RunAsUser { get; set; }
    public string? PairingKey { get; set; }
}

public sealed class DevicePairStartResponse
{
    public string? Error { get; set; }
    public string? TicketSecret { get; set; }
    public string? Code { get; set; }
    public string? DeviceId { get; set; }
}

public sealed class DevicePairPollRequest
{
    public string AuthToken { get; set; } = string.Empty;
    public string DeviceId { get; set; } = string.Empty;
}

public sealed class DevicePairPollResponse
{
    public string? Status { get; set; }
    public string? TicketSecret { get; set; }
}

/// <summary>One machine resource report (DeviceMetrics).</summary>
public sealed class DeviceMetricsReport
{
    public double? CpuPercent { get; set; }
    public long UptimeSeconds { get; set; }
    public long? MemoryTotalBytes { get; set; }
    public long? MemoryUsedBytes { get; set; }
    public long? DiskTotalBytes { get; set; }
    public long? DiskUsedBytes { get; set; }
    public double? Load1 { get; set; }
}

/// <summary>The signed request to open a terminal session: viewer keys K, session S, signature M.</summary>
public sealed class TerminalOpenCommand
{
    public string[] K { get; set; } = [];
    public string S { get; set; } = string.Empty;
    public string M { get; set; } = string.Empty;
}
