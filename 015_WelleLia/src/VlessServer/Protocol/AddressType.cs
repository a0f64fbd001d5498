namespace VlessServer.Protocol;

public enum AddressType : byte
{
    /// <summary>
    /// mux command:  00 = mux
    /// </summary>
    Mux = 0x00,
    /// <summary>
    /// IPv4: 01 = IPv4
    /// </summary>
    IPv4 = 0x01,
    /// <summary>
    /// Domain name: 02 = Domain
    /// </summary>
    Domain = 0x02,
    /// <summary>
    /// IPv6: 03 = IPv6
    /// </summary>
    IPv6 = 0x03
}
