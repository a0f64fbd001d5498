using WelleLia.Enums;
using WelleLia.StaticContent;

namespace WelleLia.Tests;

[Collection("client")]
public class SessionTests(ClientSession session)
{
    [Fact(Timeout = 60000)]
    public async Task Login_registers_and_starts_the_tunnels_the_server_counts()
    {
        Assert.Equal(ConnectionStatus.Connected, JalvolorClient.ConnectionStatus);
        await Loopback.WaitAsync(() => StaticValues.userInfoStatic?.AuthTokenName == "alice", TimeSpan.FromSeconds(25));
        Assert.Contains(session.Server.Events, e => e.Process == "OsNameAndVersion");
        // The token is sent without the spaces it was typed with.
        Assert.Contains(session.Server.Events, e => e.Process == "GetDomain" && e.Body.Contains("\"tok1\""));
        await Loopback.WaitAsync(() => session.Server.Relays.All(r => StaticValues.sessionStatus.UserTunnel.ContainsKey(r.Options.TunnelId)), TimeSpan.FromSeconds(10));
        Assert.True(StaticValues.tunnelCountCalled);
    }
}
