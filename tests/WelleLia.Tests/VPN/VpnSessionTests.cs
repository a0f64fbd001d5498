using System.Buffers.Binary;
using System.Net;
using aldalix.messenger.tuntap;
using aldalix.tun.host;
using Jalvolor.Vpn.Shared;
using linker.tun;
using WelleLia.Services;
using WelleLia.StaticContent;
using WelleLia.VPN;

namespace WelleLia.Tests.VPN;

public class VpnSessionTests
{
    sealed class RecordingRunner : IHostCommandRunner
    {
        public List<string> Ran { get; } = [];
        public Task<HostCommandResult> RunAsync(HostCommand command, CancellationToken token)
        {
            lock (Ran) Ran.Add(command.ToString());
            return Task.FromResult(new HostCommandResult(true, "0", null));
        }
    }

    static byte[] Udp(string source, string destination, ushort port)
    {
        var packet = new byte[29];
        packet[0] = 0x45;
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), 29);
        packet[8] = 64;
        packet[9] = 17;
        IPAddress.Parse(source).TryWriteBytes(packet.AsSpan(12), out _);
        IPAddress.Parse(destination).TryWriteBytes(packet.AsSpan(16), out _);
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(20), 40000);
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(22), port);
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(24), 9);
        return packet;
    }

    static async Task Until(Func<bool> condition)
    {
        for (var i = 0; i < 200 && !condition(); i++)
            await Task.Delay(25);
        Assert.True(condition());
    }

    [Fact]
    public async Task The_vpn_comes_up_on_the_device_judges_what_passes_and_reverts_every_host_change()
    {
        var folder = Path.Combine(Path.GetTempPath(), "vpn-" + Guid.NewGuid().ToString("N"));
        VpnFactory.JournalPath = Path.Combine(folder, "journal.json");
        var runner = new RecordingRunner();
        var device = new LinkerTunDeviceAdapter();
        var config = new VpnConfig
        {
            UserId = Guid.NewGuid(), VpnKey = "net", AccessTicket = "ticket", Host = "127.0.0.1",
            Tuntap = new VpnTuntap { Name = "aldalix0", IP = "10.7.0.1", PrefixLength = 24, ExitNodeIp = "10.7.0.2" },
        };
        // The platform bridge hands in the stand-in device and the recording runner, so no host command runs for real.
        VpnPlatformBridge.StartAsync = c => VpnFactory.CreateVpnAsync(c, device, _ => { }, runner);
        VpnPlatformBridge.StopAsync = VpnFactory.StopVpnAsync;
        try
        {
            await VpnSession.StartAsync(config);
            var client = VpnFactory.Current!;
            Assert.Same(config, StaticValues.GetVpnState().config);
            Assert.True(device.Running);
            Assert.Equal(("aldalix0", IPAddress.Parse("10.7.0.1"), (byte)24), (device.Name, device.Address, device.PrefixLength));

            client.Peers.Set(new TuntapInfo
            {
                MachineId = "p2", IP = IPAddress.Parse("10.7.0.2"), Available = true, ExitNode = true,
                Lans = [new TuntapLanInfo { IP = IPAddress.Parse("192.168.5.0"), PrefixLength = 24 }],
            });
            await Until(() => client.HostChanges.Contains("aldalix.full-tunnel"));
            Assert.Contains("ip route add 0.0.0.0/1 dev aldalix0 metric 1", runner.Ran);
            Assert.Equal(["192.168.5.0/24"], device.Routes);

            // What the host sends goes to the peer it is addressed to.
            var sentTo = new TaskCompletionSource<IPAddress>();
            client.PacketToPeer += (_, peer) => sentTo.TrySetResult(peer);
            Assert.True(device.Inject(Udp("10.7.0.1", "10.7.0.2", 53)));
            Assert.Equal(IPAddress.Parse("10.7.0.2"), await sentTo.Task.WaitAsync(TimeSpan.FromSeconds(5)));

            // What a peer sends passes unless its source is spoofed or a firewall rule denies it.
            Assert.True(await client.DeliverAsync(Udp("10.7.0.2", "10.7.0.1", 53), "p2"));
            Assert.True(device.Delivered.TryRead(out _));
            Assert.False(await client.DeliverAsync(Udp("10.7.0.9", "10.7.0.1", 53), "p2"));
            await VpnSession.AddFirewallRuleAsync(new VpnFirewallRule { Id = "r1", SrcId = "p2", ProtocolType = VpnFirewallProtocolType.UDP, Port = "53", Action = VpnFirewallAction.Deny });
            Assert.False(await client.DeliverAsync(Udp("10.7.0.2", "10.7.0.1", 53), "p2"));
            Assert.True(await client.DeliverAsync(Udp("10.7.0.2", "10.7.0.1", 80), "p2"));
            await VpnSession.RemoveFirewallRuleAsync("r1");
            Assert.True(await client.DeliverAsync(Udp("10.7.0.2", "10.7.0.1", 53), "p2"));

            // New tunnel settings without an exit node take the full tunnel back.
            await VpnSession.UpdateTuntapAsync(new VpnTuntap { Name = "aldalix0", IP = "10.7.0.1", PrefixLength = 24 });
            Assert.Empty(client.HostChanges);
            Assert.Contains("ip route del 0.0.0.0/1 dev aldalix0", runner.Ran);

            await VpnSession.UpdateTuntapAsync(new VpnTuntap { Name = "aldalix0", IP = "10.7.0.1", PrefixLength = 24, ExitNodeIp = "10.7.0.2" });
            Assert.Contains("aldalix.full-tunnel", client.HostChanges);
            await VpnSession.StopAsync();
            Assert.Null(StaticValues.GetVpnState().config);
            Assert.False(device.Running);
            Assert.Null(VpnFactory.Current);
            Assert.Empty(new SystemChangeJournal(runner, VpnFactory.JournalPath).Applied);
            Assert.Equal(2, runner.Ran.Count(c => c == "ip route del 0.0.0.0/1 dev aldalix0"));
        }
        finally
        {
            await VpnFactory.StopVpnAsync();
            VpnPlatformBridge.StartAsync = null;
            VpnPlatformBridge.StopAsync = null;
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }
    }
}
