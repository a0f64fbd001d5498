/*
 * Enumerations for WAF mode, sensitivity levels one to five, and geo-blocking mode.
 */
namespace SNIAndYarp.WAF.Config;

public enum WafMode { DetectionOnly, Prevention }
public enum WafSensitivity { Low = 1, Medium = 2, Standard = 3, High = 4, Paranoid = 5 }
public enum GeoBlockingMode { Blocked, AllowedOnly }
