using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using aldalix.libs;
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

    [DllImport("libc", SetLastError = true)]
    static extern int setns(nint fd, int nstype);

    static (bool Ok, string Output) Ip(params string[] args)
    {
        var info = new ProcessStartInfo("ip") { RedirectStandardError = true, RedirectStandardOutput = true };
        foreach (var arg in args) info.ArgumentList.Add(arg);
        try
        {
            using var process = Process.Start(info)!;
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode == 0, output);
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return (false, "");
        }
    }

    static byte[] Udp(string source, string destination, ushort port, params byte[] payload)
    {
        var packet = new byte[28 + payload.Length];
        packet[0] = 0x45;
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)packet.Length);
        packet[8] = 64;
        packet[9] = 17;
        IPAddress.Parse(source).TryWriteBytes(packet.AsSpan(12), out _);
        IPAddress.Parse(destination).TryWriteBytes(packet.AsSpan(16), out _);
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(20), 40000);
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(22), port);
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(24), (ushort)(packet.Length - 20));
        payload.CopyTo(packet, 28);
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
        var device = new LinkerTunDeviceAdapter { InMemory = true };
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

    [Fact]
    public async Task On_a_kernel_device_the_services_bind_its_address_and_stop_removes_it()
    {
        // Only as root, in a network namespace made here, so no device or route touches this machine.
        var ns = "vpn-" + Guid.NewGuid().ToString("N")[..8];
        if (!OperatingSystem.IsLinux() || !Ip("netns", "add", ns).Ok)
            return;
        var folder = Path.Combine(Path.GetTempPath(), ns);
        VpnFactory.JournalPath = Path.Combine(folder, "journal.json");
        Exception? failed = null;
        // A namespace is entered per thread: the device is made and the services bind on this one.
        var thread = new Thread(() =>
        {
            try
            {
                using (var handle = File.OpenHandle("/var/run/netns/" + ns))
                    Assert.Equal(0, setns(handle.DangerousGetHandle(), 0x40000000));
                var config = new VpnConfig
                {
                    UserId = Guid.NewGuid(), Name = "deva", VpnKey = "net", AccessTicket = "ticket", Host = "127.0.0.1",
                    Tuntap = new VpnTuntap { Name = "aldalix0", IP = "10.7.0.1", PrefixLength = 24, MagicDns = true },
                };
                VpnFactory.CreateVpnAsync(config, null, _ => { }, new RecordingRunner()).GetAwaiter().GetResult();
                var client = VpnFactory.Current!;
                Assert.Contains("inet 10.7.0.1/24", Ip("netns", "exec", ns, "ip", "addr", "show", "aldalix0").Output);
                Assert.True(client.Files.Listening);

                // A peer asks MagicDNS through the device; the answer comes back out of it for that peer.
                client.Peers.Set(new TuntapInfo { MachineId = "p2", IP = IPAddress.Parse("10.7.0.2"), Available = true });
                var answer = new TaskCompletionSource<byte[]>();
                client.PacketToPeer += (packet, _) => answer.TrySetResult(packet);
                var query = Udp("10.7.0.2", "10.7.0.1", 53, [0x12, 0x34, 1, 0, 0, 1, 0, 0, 0, 0, 0, 0, 4, .. "deva"u8, 7, .. "aldalix"u8, 0, 0, 1, 0, 1]);
                ChecksumHelper.Checksum(query, true, true);
                Assert.True(client.DeliverAsync(query, "p2").AsTask().GetAwaiter().GetResult());
                Assert.Equal([10, 7, 0, 1], answer.Task.WaitAsync(TimeSpan.FromSeconds(5)).GetAwaiter().GetResult()[^4..]);

                VpnFactory.StopVpnAsync().GetAwaiter().GetResult();
                Assert.False(Ip("netns", "exec", ns, "ip", "link", "show", "aldalix0").Ok);
            }
            catch (Exception e)
            {
                failed = e;
            }
        });
        thread.Start();
        thread.Join();
        await VpnFactory.StopVpnAsync();
        Ip("netns", "del", ns);
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
        if (failed is not null)
            ExceptionDispatchInfo.Throw(failed);
    }
}
