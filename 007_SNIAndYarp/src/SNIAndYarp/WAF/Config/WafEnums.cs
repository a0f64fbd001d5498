namespace SNIAndYarp.WAF.Config;

/// <summary>
/// WAF sensitivity level - higher values mean stricter/more aggressive protection.
/// </summary>
public enum WafSensitivity
{
    /// <summary>
    /// Low sensitivity - only obvious blocks, minimal false positives.
    /// </summary>
    Low = 1,

    /// <summary>
    /// Medium sensitivity - balanced protection.
    /// </summary>
    Medium = 2,

    /// <summary>
    /// Standard sensitivity - good protection with low false positives.
    /// </summary>
    Standard = 3,

    /// <summary>
    /// High sensitivity - aggressive protection, some false positives expected.
    /// </summary>
    High = 4,

    /// <summary>
    /// Paranoid sensitivity - maximum protection, many false positives.
    /// </summary>
    Paranoid = 5
}

/// <summary>
/// WAF operation mode.
/// </summary>
public enum WafMode
{
    /// <summary>
    /// Only log potential attacks, do not block.
    /// </summary>
    DetectionOnly,

    /// <summary>
    /// Actively block malicious requests.
    /// </summary>
    Prevention
}

/// <summary>
/// Geo-blocking mode.
/// </summary>
public enum GeoBlockingMode
{
    /// <summary>
    /// Block requests from specified countries.
    /// </summary>
    Blocked,
    
    /// <summary>
    /// Only allow requests from specified countries.
    /// </summary>
    AllowedOnly
}
