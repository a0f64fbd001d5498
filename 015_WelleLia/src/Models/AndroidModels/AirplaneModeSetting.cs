/*
 * Holds a device's airplane-mode toggling and automatic-restart settings, including the unique-IP
 * retry options, using the same property names as UserUsbDevice.
 */
namespace WelleLia.Models.AndroidModels;

public class AirplaneModeSetting
{
    public bool IsAirPlaneModeOn { get; set; }
    public int Time { get; set; }
    /// <summary>
    /// Defaults to 3000 rather than zero.
    /// </summary>
    public int Delay { get; set; } = 3_000;


    public bool IsAutoRestartOn { get; set; }
    public int BatteryLowerThanForRestart { get; set; }
    public int ScheduledHourForRestart { get; set; }
    public int ProxyIsDisconnectedInMinuteForRestart { get; set; }
    public bool IsMobileNetworkIsIdleForAirplaneMode { get; set; }
    public int MobileNetworkIsIdleInMinuteForAirplaneMode { get; set; }
    public bool EnableUniqueIP { get; set; }
    public int NumberAttempsOfUniqueIP { get; set; }
    public int IPUniquenessTimeIntervalInMinute { get; set; }
}
