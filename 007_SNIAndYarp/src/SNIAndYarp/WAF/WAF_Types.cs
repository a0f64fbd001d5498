/*
 * Declares shared WAF types: a CIDR range that keeps its parsed addresses, raw bytes and source
 * text together, plus enums for threat levels and actions.
 */
namespace SNIAndYarp.WAF
{
    /// <summary>
    /// Represents a CIDR range with pre-computed values.
    /// </summary>
    public struct CidrRange
    {
        public System.Net.IPAddress NetworkAddress;
        public System.Net.IPAddress BroadcastAddress;
        public int PrefixLength;
        public byte[] NetworkBytes;
        public byte[] BroadcastBytes;
        public string Original;
    }

    /// <summary>
    /// None is zero, so it is the default value for an unset field.
    /// </summary>
    public enum Ja3ThreatLevel
    {
        None,
        Low,
        Medium,
        High,
        Critical
    }

    public enum WafAction
    {
        Allow,
        Log,
        Challenge,
        Block,
        Drop,
        Captcha
    }

    public enum WsAction
    {
        Allow,
        Log,
        Block
    }
}
