/*
 * Holds a network interface's MAC address, which may be null.
 */
namespace WelleLia.Models.Devices;
public class NetworkInterfaceInfo
{
    public string? MacAddress { get; set; }
}
