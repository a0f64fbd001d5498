using ControlServer;
using WelleLia.StaticContent;

namespace WelleLia.Tests;

public class AcceptorTests
{
    /// <summary>A TCP tunnel to a local echo service carries visitors through each relay acceptor.</summary>
    [Theory(Timeout = 60000)]
    [InlineData("V1")]
    [InlineData("V2")]
    [InlineData("V3")]
    [InlineData("V5")]
    public async Task Tcp_tunnel_reaches_the_local_service_through_the_acceptor(string model)
    {
        using var cts = new CancellationTokenSource();
        int echo = Loopback.StartEcho(cts.Token);
        var tunnel = new RelayTunnelOptions { ProtocolType = "tcp", TcpModel = model, Port = echo };
        await using var server = new ControlServer.ControlServer(new ControlServerOptions { Tunnels = { tunnel } });
        server.Start();
        var client = await Loopback.StartClientAsync(server, "token-" + model);
        try
        {
            await Loopback.WaitAsync(() => server.Relays[0].ClientConnections > 0, TimeSpan.FromSeconds(20));
            Assert.Equal("ping " + model, await Loopback.RoundTripAsync(server.Relays[0].PublicPort, "ping " + model, TimeSpan.FromSeconds(20)));
            Assert.Equal("again", await Loopback.RoundTripAsync(server.Relays[0].PublicPort, "again", TimeSpan.FromSeconds(20)));
            if (model == "V3") Assert.All(server.Relays[0].Verdicts, v => Assert.Equal(1, v));
        }
        finally
        {
            client.StopJalvolor();
            cts.Cancel();
        }
    }
}
