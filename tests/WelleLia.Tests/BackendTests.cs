using System.Text.Json.Nodes;
using ControlServer;
using Jalvolor.ProtocolV3;

namespace WelleLia.Tests;

/// <summary>Tunnel backends the control server prepares, probes and stops through the control connection.</summary>
public class BackendTests
{
    private static JsonNode Status(JsonNode result)
    {
        Assert.True(result["status"]!.GetValue<int>() == (int)V3ResultStatus.Completed, result.ToJsonString());
        return JsonNode.Parse(Convert.FromBase64String(result["body"]!.GetValue<string>()))!;
    }

    [Fact(Timeout = 60000)]
    public async Task Backend_is_prepared_probed_and_stopped()
    {
        using var cts = new CancellationTokenSource();
        int echo = Loopback.StartEcho(cts.Token);
        await using var server = new ControlServer.ControlServer(new ControlServerOptions());
        server.Start();
        var client = await Loopback.StartClientAsync(server, "backend-token");
        try
        {
            var identity = new TunnelBackendIdentity
            {
                SessionId = server.BackendSessionId, TunnelId = Guid.NewGuid(), BackendId = Guid.NewGuid(),
                Generation = Guid.NewGuid(), Epoch = 1, PoolVersion = 1,
            };
            var timeout = TimeSpan.FromSeconds(10);
            var prepared = Status(await server.SendBackendCommandAsync("PrepareTunnelBackendV1", new PrepareTunnelBackend
            {
                ContractVersion = 1, Identity = identity, Transport = TunnelBackendTransport.Tcp, LocalHost = "127.0.0.1", LocalPort = echo,
            }, timeout));
            Assert.Equal("prepared", prepared["state"]!.GetValue<string>());

            var probed = Status(await server.SendBackendCommandAsync("ProbeTunnelBackendV1", new TunnelBackendCommand { ContractVersion = 1, Identity = identity }, timeout));
            Assert.True(probed["localTcpReachable"]!.GetValue<bool>());

            var stopped = Status(await server.SendBackendCommandAsync("StopTunnelBackendV1", new TunnelBackendCommand { ContractVersion = 1, Identity = identity }, timeout));
            Assert.Equal("stopped", stopped["state"]!.GetValue<string>());
            var afterStop = Status(await server.SendBackendCommandAsync("ProbeTunnelBackendV1", new TunnelBackendCommand { ContractVersion = 1, Identity = identity }, timeout));
            Assert.Equal("stopped", afterStop["state"]!.GetValue<string>());

            // A command naming another control session is refused.
            var foreign = await server.SendBackendCommandAsync("PrepareTunnelBackendV1", new PrepareTunnelBackend
            {
                ContractVersion = 1, Identity = identity with { SessionId = Guid.NewGuid() }, Transport = TunnelBackendTransport.Tcp, LocalHost = "127.0.0.1", LocalPort = echo,
            }, timeout);
            Assert.Equal((int)V3ResultStatus.Failed, foreign["status"]!.GetValue<int>());
        }
        finally
        {
            client.StopJalvolor();
            cts.Cancel();
        }
    }
}
