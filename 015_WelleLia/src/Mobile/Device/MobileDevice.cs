/*
 * Checks settings and connection state to decide whether a device restart or an idle airplane-mode
 * toggle is due, and returns a readable reason or null. ServerActionLog forwards such messages
 * over the web socket.
 */
using System;
using WelleLia.Enums;
using WelleLia.Event;
using WelleLia.Services;
using WelleLia.StaticContent;
using Newtonsoft.Json;

namespace WelleLia.Mobile.Device;

internal static class DevicePolicies {
  internal static string? RestartReason(AirplaneModeSettingWithEvent settings, ConnectionStatus connection, bool canRestart, DateTime? lastDisconnected, DateTime appStarted, int batteryLevel, DateTime now) {
    // Returns nothing before the connection has started or when auto restart is off. Otherwise the
    // first matching rule wins: disconnection, then schedule, then battery.
    if (connection == ConnectionStatus.NotStarted || !settings.IsAutoRestartOn) return null;
    // With a 5-minute threshold and a disconnection at 10:00, a check at 10:06 returns a reason.
    // It also needs canRestart and a known disconnection time.
    if (connection != ConnectionStatus.Connected && settings.ProxyIsDisconnectedInMinuteForRestart > 0 && canRestart && lastDisconnected is DateTime disconnected
        && disconnected.AddMinutes(settings.ProxyIsDisconnectedInMinuteForRestart) < now)
      return "Device restart was initiated due to a proxy disconnection exceeding the configured threshold of "
        + $"{settings.ProxyIsDisconnectedInMinuteForRestart} minute(s).";
    // Counted from app start. A value of 24 fires once the app has been up for more than 24 hours.
    if (settings.ScheduledHourForRestart > 0 && appStarted.AddHours(settings.ScheduledHourForRestart) < now)
      return $"Scheduled device restart executed ({settings.ScheduledHourForRestart} hour(s).";
    // A battery level of -1 skips this check.
    if (batteryLevel != -1 && settings.BatteryLowerThanForRestart > 0 && batteryLevel < settings.BatteryLowerThanForRestart)
      return "A device restart was triggered as the battery level fell below the predefined threshold of "
        + $"{settings.BatteryLowerThanForRestart}%.";
    return null;
  }
  internal static string? IdleRotationReason(AirplaneModeSettingWithEvent settings, ConnectionStatus connection, DateTime? lastDisconnected, DateTime now) {
    // Applies only while the connection has started but is not connected.
    if (connection == ConnectionStatus.NotStarted || connection == ConnectionStatus.Connected) return null;
    return settings.IsMobileNetworkIsIdleForAirplaneMode
        && settings.MobileNetworkIsIdleInMinuteForAirplaneMode > 0
        && lastDisconnected is DateTime disconnected
        && disconnected.AddMinutes(settings.MobileNetworkIsIdleInMinuteForAirplaneMode) < now
      ? "Airplane mode was toggled due to the absence of an internet connection within the expected duration of "
        + $"{settings.MobileNetworkIsIdleInMinuteForAirplaneMode} minute(s)."
      : null;
  }
}
internal static class ServerActionLog {
  internal static void Send(string message, bool restart = false) {
    // Failures are swallowed, so sending a log never throws to the caller.
    try { SocketClientToWeb.Send("ActionLog", JsonConvert.SerializeObject((StaticValues.authTokenStatic, "", message, restart, true))); }
    catch { }
  }
}
