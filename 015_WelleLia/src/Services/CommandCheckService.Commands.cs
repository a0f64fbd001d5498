using System.Collections.Concurrent;
using Jalvolor.Vpn.Shared;
using Newtonsoft.Json;
using WelleLia.Diagnostics;
using WelleLia.Models;
using WelleLia.Models.AndroidModels;
using WelleLia.Models.Devices;
using WelleLia.Models.HttpInceptor;
using WelleLia.Services.StickRequest;

namespace WelleLia.Services
{
    public static partial class CommandCheckService
    {
        private static readonly CommandService commandService = new();

        static partial void Dispatch(string process, string json, DateTime commandDate, ref bool handled)
        {
            handled = true;
            switch (process)
            {
                case "StartRelay":
                    commandService.StartRelay(Read<ClientRelayPort>(json), commandDate);
                    break;
                case "StartRelayRabbit":
                    commandService.StartRelay(Read<ClientRelayPort>(json), commandDate, true);
                    break;
                case "StopRelay":
                    commandService.StopRelay(ReadString(json));
                    break;
                case "TunnelCount":
                    commandService.TunnelCount(Read<List<Guid>>(json));
                    break;
                case "UserInfo":
                    commandService.UserInfo(Read<UserInfo>(json));
                    break;
                case "AddServerIpRestriction":
                    var restriction = Read<(string, List<string>)>(json);
                    commandService.AddServerIpRestriction(restriction.Item1, restriction.Item2);
                    break;
                case "AddAccessControlList":
                    var acl = Read<(Guid, bool, List<string>)>(json);
                    _ = Logged(process, commandService.AddAccessControlList(acl.Item1, acl.Item2, acl.Item3));
                    break;
                case "DeleteAccessControlList":
                    commandService.DeleteAccessControlList(Read<Guid>(json));
                    break;
                case "ReplayRequest":
                    commandService.ReplayRequest(Read<ReplayRequestModel>(json));
                    break;
                case "GetMyIp":
                    commandService.GetMyIp();
                    break;
                case "UpdateSettingFileServer":
                    var setting = Read<(string, Guid)>(json);
                    _ = Logged(process, commandService.UpdateSettingFileServer(setting.Item1, setting.Item2));
                    break;
                case "StartVPN":
                    _ = Logged(process, commandService.StartVPN(Read<VpnConfig>(json)));
                    break;
                case "StopVPN":
                    _ = Logged(process, commandService.StopVPN());
                    break;
                case "VPNTunTapSettings":
                    _ = Logged(process, commandService.VPNTunTapSettings(Read<VpnTuntap>(json)));
                    break;
                case "VPNAddFirewallRule":
                    _ = Logged(process, commandService.VPNAddFirewallRule(Read<VpnFirewallRule>(json)));
                    break;
                case "VPNRemoveFirewallRule":
                    _ = Logged(process, commandService.VPNRemoveFirewallRule(ReadString(json)));
                    break;
                case "ToogleAirplaneMode":
                    commandService.ToogleAirplaneMode();
                    break;
                case "RestartPhone":
                    commandService.RestartPhone();
                    break;
                case "ChangeTcpIpFingerprint":
                    commandService.ChangeTcpIpFingerprint(ReadString(json));
                    break;
                case "AirPlaneModeSettings":
                    commandService.AirPlaneModeSettings(Read<AirplaneModeSetting>(json));
                    break;
                case "StickRequest":
                    var stick = Read<(UserUsbDevice, List<UsbDeviceHttpStep>)>(json);
                    _ = RunStickRequestAsync(stick.Item1, stick.Item2);
                    break;
                default:
                    handled = false;
                    break;
            }
        }

        /// <summary>Web UI sessions (login, cookies, tokens) are kept per USB device between stick requests.</summary>
        private static readonly ConcurrentDictionary<Guid, GenericHttpStepExecutor> stickExecutors = new();

        /// <summary>A stick request's AT-command steps go over the device's serial port, its other steps to the device's web UI.</summary>
        private static async Task RunStickRequestAsync(UserUsbDevice device, List<UsbDeviceHttpStep> steps)
        {
            try
            {
                var atSteps = steps.Where(s => string.Equals(s.ExecutorType, "at-command", StringComparison.OrdinalIgnoreCase) || !string.IsNullOrEmpty(s.AtCommand)).ToList();
                if (atSteps.Count > 0)
                {
                    using var modem = new AtCommandExecutor();
                    await modem.ConnectAsync(device.ComPort, device.BaudRate).ConfigureAwait(false);
                    await modem.RotateIPAsync(atSteps).ConfigureAwait(false);
                }
                var httpSteps = steps.Except(atSteps).ToList();
                if (httpSteps.Count > 0)
                    await stickExecutors.GetOrAdd(device.Id, _ => new GenericHttpStepExecutor()).ExecuteStepsAsync(device, httpSteps).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                AppLog.Error(nameof(CommandCheckService), ex, $"Stick request for device {device.Id} failed");
            }
        }

        /// <summary>An async command's failure is logged with its reason, as StartJob logs a synchronous one's.</summary>
        private static async Task Logged(string process, Task command)
        {
            try
            {
                await command.ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                AppLog.Error(nameof(CommandCheckService), ex, $"Command '{process}' failed");
            }
        }

        private static T Read<T>(string json) => JsonConvert.DeserializeObject<T>(json) ?? throw new InvalidDataException("Empty command body.");

        /// <summary>A body that is a plain string may come JSON-quoted or bare.</summary>
        private static string ReadString(string json)
            => json.TrimStart().StartsWith('"') ? JsonConvert.DeserializeObject<string>(json) : json.Trim();
    }
}
