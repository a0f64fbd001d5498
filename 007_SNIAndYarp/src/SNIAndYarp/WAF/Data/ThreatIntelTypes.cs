using System.Net;
using System.Text.Json.Serialization;

namespace SNIAndYarp.WAF.Data;

/// <summary>One blocklisted address with where it came from and when it lapses.</summary>
public sealed class ThreatEntry
{
    public string Ip { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public int Confidence { get; set; }
    public string Description { get; set; } = string.Empty;
    public DateTime AddedUtc { get; set; }
    public DateTime ExpiresUtc { get; set; }
}

/// <summary>A blocklisted network; Contains compares the leading PrefixLength bits.</summary>
public sealed class CidrBlock(IPAddress network, int prefixLength, string source)
{
    private readonly byte[] _networkBytes = network.GetAddressBytes();

    public IPAddress Network { get; } = network;
    public int PrefixLength { get; } = prefixLength;
    public string Source { get; } = source;

    public bool Contains(IPAddress address)
    {
        if (address.IsIPv4MappedToIPv6 && _networkBytes.Length == 4) address = address.MapToIPv4();
        var bytes = address.GetAddressBytes();
        if (bytes.Length != _networkBytes.Length) return false;
        var bits = PrefixLength;
        for (var i = 0; i < bytes.Length && bits > 0; i++, bits -= 8)
        {
            var mask = bits >= 8 ? 0xFF : (byte)(0xFF << (8 - bits));
            if ((bytes[i] & mask) != (_networkBytes[i] & mask)) return false;
        }
        return true;
    }
}

public sealed class ThreatIntelConfig
{
    public bool Enabled { get; set; }
    public string AbuseIpDbApiKey { get; set; } = string.Empty;
    public int AbuseIpDbMinConfidence { get; set; } = 90;
    public int AbuseIpDbMaxAgeInDays { get; set; } = 30;
    public double UpdateIntervalHours { get; set; } = 4;
    public bool SpamhausEnabled { get; set; } = true;
    public bool BlocklistDeEnabled { get; set; } = true;
    public bool FireholEnabled { get; set; } = true;
    public bool IpsumEnabled { get; set; } = true;
    public bool TorExitNodeEnabled { get; set; } = true;
    public List<string>? CustomBlocklistUrls { get; set; }
}

public sealed class ThreatCheckResult
{
    public static readonly ThreatCheckResult Clean = new();
    public bool IsThreat { get; init; }
    public string Source { get; init; } = string.Empty;
    public int Confidence { get; init; }
    public string Category { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
}

public sealed class AbuseIpCheckResult
{
    public bool IsAbusive { get; set; }
    public int ConfidenceScore { get; set; }
    public string? CountryCode { get; set; }
    public string? Domain { get; set; }
    public string? Isp { get; set; }
    public int TotalReports { get; set; }
    public bool IsWhitelisted { get; set; }
}

public sealed class ThreatIntelStats
{
    public bool Enabled { get; set; }
    public bool HasAbuseIpDbKey { get; set; }
    public long TotalThreatIps { get; set; }
    public long TotalCidrBlocks { get; set; }
    public int UpdateErrorCount { get; set; }
    public DateTime LastUpdateUtc { get; set; }
    public string LastError { get; set; } = string.Empty;
    public bool SpamhausEnabled { get; set; }
    public int SpamhausIpCount { get; set; }
    public DateTime LastSpamhausUpdate { get; set; }
    public bool BlocklistDeEnabled { get; set; }
    public int BlocklistDeIpCount { get; set; }
    public DateTime LastBlocklistDeUpdate { get; set; }
    public bool FireholEnabled { get; set; }
    public int FireholIpCount { get; set; }
    public DateTime LastFireholUpdate { get; set; }
    public bool IpsumEnabled { get; set; }
    public int IpsumIpCount { get; set; }
    public DateTime LastIpsumUpdate { get; set; }
    public bool TorExitNodeEnabled { get; set; }
    public int TorExitIpCount { get; set; }
    public DateTime LastTorUpdate { get; set; }
    public int AbuseIpDbIpCount { get; set; }
    public DateTime LastAbuseIpDbUpdate { get; set; }
    public int CustomBlocklistCount { get; set; }
    public int CustomIpCount { get; set; }
    public DateTime LastCustomListUpdate { get; set; }
}

/// <summary>AbuseIPDB v2 /blacklist response body.</summary>
public sealed class AbuseIpDbBlacklistResponse
{
    [JsonPropertyName("data")] public List<AbuseIpDbBlacklistItem>? Data { get; set; }
}

public sealed class AbuseIpDbBlacklistItem
{
    [JsonPropertyName("ipAddress")] public string IpAddress { get; set; } = string.Empty;
    [JsonPropertyName("abuseConfidenceScore")] public int AbuseConfidenceScore { get; set; }
    [JsonPropertyName("countryCode")] public string? CountryCode { get; set; }
}

/// <summary>AbuseIPDB v2 /check response body.</summary>
public sealed class AbuseIpDbCheckResponse
{
    [JsonPropertyName("data")] public AbuseIpDbCheckData? Data { get; set; }
}

public sealed class AbuseIpDbCheckData
{
    [JsonPropertyName("abuseConfidenceScore")] public int AbuseConfidenceScore { get; set; }
    [JsonPropertyName("countryCode")] public string? CountryCode { get; set; }
    [JsonPropertyName("domain")] public string? Domain { get; set; }
    [JsonPropertyName("isp")] public string? Isp { get; set; }
    [JsonPropertyName("totalReports")] public int TotalReports { get; set; }
    [JsonPropertyName("isWhitelisted")] public bool IsWhitelisted { get; set; }
}
