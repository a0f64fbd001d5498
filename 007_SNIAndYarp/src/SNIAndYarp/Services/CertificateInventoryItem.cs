namespace SNIAndYarp.Services;

/// <summary>One cached certificate as the dashboard lists it (see CertificateInventoryService).</summary>
public sealed class CertificateInventoryItem
{
    public string Domain { get; set; } = string.Empty;
    public string Kind { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
    public bool FileExists { get; set; }
    public DateTime? FileModifiedUtc { get; set; }
    public long? DomainId { get; set; }
    public string? TunnelId { get; set; }
    public bool TunnelActive { get; set; }
    public int CoveredTunnelCount { get; set; }
    public List<string> CoveredHosts { get; set; } = new();
    public bool Tracked { get; set; }
    public bool Cached { get; set; }
    public bool RenewalInProgress { get; set; }
    public string? IssuancePhase { get; set; }
    public DateTimeOffset? RetryAt { get; set; }
    public bool CanRenew { get; set; }
    public bool CanDelete { get; set; }
    public DateTime? NotBefore { get; set; }
    public DateTime? NotAfter { get; set; }
    public double? DaysLeft { get; set; }
    public string? Issuer { get; set; }
    public string? Subject { get; set; }
    public string? Thumbprint { get; set; }
    public bool HasPrivateKey { get; set; }
    public List<string> Sans { get; set; } = new();
    public List<string> CoveredDomains { get; set; } = new();
    public string Status { get; set; } = string.Empty;
    public string? Error { get; set; }
}
