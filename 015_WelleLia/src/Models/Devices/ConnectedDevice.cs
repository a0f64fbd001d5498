/*
 * Declares a device model that has no members.
 */
namespace WelleLia.Models.Devices;

public class ConnectedDevice
{}
