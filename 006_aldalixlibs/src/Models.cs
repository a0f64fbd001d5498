/*
 * Holds a log entry with a level, a timestamp and text, and a network value made of a 32-bit
 * address and a prefix value, both built through NetworkHelper conversions.
 */
namespace aldalix.libs;

public sealed class LoggerModel {
    public LoggerTypes Type { get; set; } = LoggerTypes.INFO;
    /// <summary>
    /// Stamped with local time when the entry is created.
    /// </summary>
    public DateTime Time { get; set; } = DateTime.Now;
    public string Content { get; set; } = string.Empty;
}

public struct IPNetwork
{
    public uint ip;
    public uint prefix;

    public IPNetwork(System.Net.IPAddress ip, byte prefixLength)
    {
        this.ip = NetworkHelper.ToValue(ip);
        prefix = NetworkHelper.ToPrefixValue(prefixLength);
    }

    public IPNetwork(uint ip, uint prefix)
    {
        this.ip = ip;
        this.prefix = prefix;
    }

    public readonly uint ToValue() => NetworkHelper.ToNetworkValue(ip, prefix);

    /// <summary>
    /// Compares only the values ToValue derives from ip and prefix, so the raw fields may differ.
    /// </summary>
    public readonly bool Equals(IPNetwork other) => ToValue() == other.ToValue();
}
