/*
 * Describes one user-registered USB device: its id and type, gateway and web login details, serial
 * port settings, and the same airplane-mode and restart options as AirplaneModeSetting.
 */
namespace WelleLia.Models.Devices;

public class UserUsbDevice
{
    public Guid Id { get; set; }
    public string? CustomDeviceId { get; set; }
    public string? UsbDeviceType { get; set; }
    public string? Name { get; set; }
    public string? Gateway { get; set; }
    public string? WebUrl { get; set; }
    public string? WebUserName { get; set; }
    public string? WebPassword { get; set; }
    /// <summary>
    /// Starts at DateTime.MinValue until a time is assigned.
    /// </summary>
    public DateTime LastAirplaneModeDateTime { get; set; } = DateTime.MinValue;
    public bool IsAirPlaneModeOn { get; set; }
    public int Time { get; set; }
    /// <summary>
    /// Unlike AirplaneModeSetting, Delay has no default here and starts at zero.
    /// </summary>
    public int Delay { get; set; }

    public bool IsAutoRestartOn { get; set; }
    public int BatteryLowerThanForRestart { get; set; }
    public int ScheduledHourForRestart { get; set; }
    public int ProxyIsDisconnectedInMinuteForRestart { get; set; }
    public bool IsMobileNetworkIsIdleForAirplaneMode { get; set; }
    public int MobileNetworkIsIdleInMinuteForAirplaneMode { get; set; }
    public bool EnableUniqueIP { get; set; }
    public int NumberAttempsOfUniqueIP { get; set; }
    public int IPUniquenessTimeIntervalInMinute { get; set; }
    public string? ComPort { get; set; }
    /// <summary>
    /// Defaults to 115200 for the serial link named by ComPort.
    /// </summary>
    public int BaudRate { get; set; } = 115200;
}
