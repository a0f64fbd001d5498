namespace WelleLia.Tests;

[Collection("client")]
public class AcceptorTests(ClientSession session)
{
    /// <summary>A TCP tunnel to a local echo service carries visitors through each relay acceptor.</summary>
    [Theory(Timeout = 60000)]
    [InlineData("V1")]
    [InlineData("V2")]
    [InlineData("V3")]
    [InlineData("V4")]
    [InlineData("V5")]
    [InlineData("V6")]
    public async Task Tcp_tunnel_reaches_the_local_service_through_the_acceptor(string model)
    {
        var relay = session.Relay("tcp-" + model);
        Assert.Equal("ping " + model, await Loopback.RoundTripAsync(relay.PublicPort, "ping " + model, TimeSpan.FromSeconds(20)));
        Assert.Equal("again", await Loopback.RoundTripAsync(relay.PublicPort, "again", TimeSpan.FromSeconds(20)));
        if (model is "V3" or "V6") Assert.All(relay.Verdicts, v => Assert.Equal(1, v));
    }
}
