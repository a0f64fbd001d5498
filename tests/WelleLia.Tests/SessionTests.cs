using ControlServer;
using WelleLia.Enums;
using WelleLia.StaticContent;

namespace WelleLia.Tests;

public class SessionTests
{
    [Fact(Timeout = 60000)]
    public async Task Login_registers_and_starts_the_tunnels_the_server_counts()
    {
        using var cts = new CancellationTokenSource();
        int echo = Loopback.StartEcho(cts.Token);
        var tunnel = new RelayTunnelOptions { ProtocolType = "tcp", TcpModel = "V2", Port = echo };
        await using var server = new ControlServer.ControlServer(new ControlServerOptions { Token = "tok1", UserName = "alice", Tunnels = { tunnel } });
        server.Start();
        var client = await Loopback.StartClientAsync(server, "tok 1");
        try
        {
            await Loopback.WaitAsync(() => StaticValues.userInfoStatic?.AuthTokenName == "alice", TimeSpan.FromSeconds(15));
            Assert.Contains(server.Events, e => e.Process == "OsNameAndVersion");
            Assert.Contains(server.Events, e => e.Process == "GetDomain" && e.Body.Contains("\"tok1\""));
            await Loopback.WaitAsync(() => StaticValues.sessionStatus.UserTunnel.ContainsKey(tunnel.TunnelId), TimeSpan.FromSeconds(10));
            Assert.Equal("hello", await Loopback.RoundTripAsync(server.Relays[0].PublicPort, "hello", TimeSpan.FromSeconds(20)));
        }
        finally
        {
            client.StopJalvolor();
            cts.Cancel();
        }
    }
}
