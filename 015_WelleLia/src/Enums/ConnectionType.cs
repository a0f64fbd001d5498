namespace WelleLia.Enums;

/// <summary>
/// Kind of address a host string holds.
/// </summary>
public enum ConnectionType
{
    /// <summary>
    /// IPv4
    /// </summary>
    Ipv4 = 0,

    /// <summary>
    /// IPv6
    /// </summary>
    Ipv6 = 1,

    /// <summary>
    /// FQDN or Hostname
    /// </summary>
    Hostname = 2
}
