namespace SNIAndYarp.WAF.Config;

/// <summary>
/// Live WAF settings of one domain (or of a group of domains sharing one object). Defaults match
/// the ones WafConfigMapper falls back to.
/// </summary>
public sealed class WafConfig
{
    public bool Enabled { get; set; } = true;
    public WafMode Mode { get; set; } = WafMode.Prevention;
    public WafSensitivity Sensitivity { get; set; } = WafSensitivity.Standard;

    public HashSet<string> DisabledRules { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> WhitelistPaths { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> WhitelistIps { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> BlockedCountries { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public GeoBlockingMode GeoBlockingMode { get; set; } = GeoBlockingMode.Blocked;

    public int RateLimitPerMinute { get; set; } = 600;
    public int RateLimitPerSecond { get; set; } = 30;
    public Dictionary<string, int> PathRateLimits { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public int DomainRateLimitPerMinute { get; set; }
    public bool AdaptiveRateLimitEnabled { get; set; } = true;

    public List<WafCustomRule> CustomRules { get; set; } = new();
    public long MaxRequestBodySize { get; set; } = 10485760;
    public int MaxUrlLength { get; set; } = 16384;
    public long MaxUploadSize { get; set; } = 52428800;
    public int MaxHeaderSize { get; set; } = 32768;
    public int MaxCookieCount { get; set; } = 100;

    public string WebhookUrl { get; set; } = string.Empty;
    public string WebhookSecret { get; set; } = string.Empty;

    public bool HoneypotEnabled { get; set; } = true;
    public HashSet<string> HoneypotPaths { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> AllowedFileExtensions { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> BlockedFileExtensions { get; set; } = new(StringComparer.OrdinalIgnoreCase)
    {
        ".php", ".phtml", ".php5", ".jsp", ".jspx", ".asp", ".aspx", ".exe", ".dll", ".bat", ".cmd", ".sh", ".ps1", ".cgi", ".pl", ".war", ".jar"
    };

    public int GraphQLMaxDepth { get; set; } = 10;
    public bool GraphQLBlockIntrospection { get; set; } = true;

    public bool WebSocketInspectionEnabled { get; set; } = true;
    public int WebSocketMaxFrameSize { get; set; } = 1048576;
    public int WebSocketMaxTextLength { get; set; } = 262144;
    public int WebSocketMaxFramesPerSecond { get; set; } = 100;

    public bool ThreatIntelEnabled { get; set; }
    public string AbuseIpDbApiKey { get; set; } = string.Empty;
    public int AbuseIpDbMinConfidence { get; set; } = 90;
    public int AbuseIpDbMaxAgeInDays { get; set; } = 30;
    public double ThreatIntelUpdateIntervalHours { get; set; } = 4;
    public bool SpamhausEnabled { get; set; } = true;
    public bool BlocklistDeEnabled { get; set; } = true;
    public bool FireholEnabled { get; set; } = true;
    public bool IpsumEnabled { get; set; } = true;
    public List<string> CustomBlocklistUrls { get; set; } = new();

    public bool TlsFingerprintEnabled { get; set; } = true;
    public bool ApiSchemaValidationEnabled { get; set; } = true;
    public int ApiJsonMaxDepth { get; set; } = 20;
    public int ApiJsonMaxKeys { get; set; } = 500;
    public bool CredentialStuffingEnabled { get; set; } = true;
    public HashSet<string> LoginPaths { get; set; } = new(StringComparer.OrdinalIgnoreCase)
    {
        "/login", "/signin", "/auth/login", "/api/login", "/wp-login.php", "/user/login", "/account/login"
    };
    public int MaxLoginAttemptsPerMinute { get; set; } = 10;
    public int MaxLoginAttemptsPerHour { get; set; } = 50;

    public string? CustomBlockPageHtml { get; set; }
    public string? CustomRateLimitPageHtml { get; set; }
    public string? CustomLogoUrl { get; set; }
    public string? CustomSiteName { get; set; }
    public string? CustomContactEmail { get; set; }

    public string? DashboardKey { get; set; }
    public string WafPath { get; set; } = string.Empty;

    /// <summary>
    /// Anomaly score at which a request that already passed the challenge must solve a CAPTCHA;
    /// higher sensitivity lowers it.
    /// </summary>
    public int GetBlockThreshold() => Sensitivity switch
    {
        WafSensitivity.Low => 25,
        WafSensitivity.Medium => 20,
        WafSensitivity.High => 10,
        WafSensitivity.Paranoid => 6,
        _ => 15
    };

    /// <summary>Anomaly score at which a proof-of-work challenge is shown.</summary>
    public int GetChallengeThreshold() => Sensitivity switch
    {
        WafSensitivity.Low => 15,
        WafSensitivity.Medium => 12,
        WafSensitivity.High => 6,
        WafSensitivity.Paranoid => 4,
        _ => 8
    };
}
