using Newtonsoft.Json;
using WelleLia.Services.Adb;
using WelleLia.StaticContent;

namespace WelleLia.Tests;

/// <summary>The airplane-mode rotation a phone host runs when the server asks for a new IP.</summary>
[Collection("client")]
public class AirplaneTests(ClientSession session)
{
    [Fact(Timeout = 60000)]
    public async Task ToogleAirplaneMode_rotates_through_the_root_shell()
    {
        var commands = new List<string>();
        bool airplane = false;
        ToggleAirplaneMode.RunRootCommand = (command, _) =>
        {
            lock (commands) commands.Add(command);
            if (command.Contains("airplane-mode enable")) airplane = true;
            if (command.Contains("airplane-mode disable")) airplane = false;
            return Task.FromResult(true);
        };
        ToggleAirplaneMode.ReadAirplaneMode = () => airplane;
        StaticValues.hostCanAirplaneMode = true;
        try
        {
            ToggleAirplaneMode.AutoIsAirPlaneModeOn();
            await session.Server.SendCommandAsync("AirPlaneModeSettings", JsonConvert.SerializeObject(new { Delay = 200, IsAirPlaneModeOn = true }));
            await Loopback.WaitAsync(() => StaticValues.airPlaneSettings.Delay == 200, TimeSpan.FromSeconds(10));
            // The rotation keeps a seven-second cooldown from its start.
            await Task.Delay(TimeSpan.FromSeconds(7.5));
            await session.Server.SendCommandAsync("ToogleAirplaneMode", "");
            await Loopback.WaitAsync(() => { lock (commands) return commands.Any(c => c.Contains("disable")); }, TimeSpan.FromSeconds(15));
            lock (commands) Assert.Equal(["cmd connectivity airplane-mode enable", "cmd connectivity airplane-mode disable"], commands);
            Assert.False(airplane);
            Assert.Contains(session.Server.Events, e => e.Process == "DisposeSockets");
            Assert.NotNull(StaticValues.lastAirplaneModeTime);
        }
        finally
        {
            StaticValues.hostCanAirplaneMode = false;
        }
    }
}
