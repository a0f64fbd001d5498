using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Channels;
using aldalix.libs;
using aldalix.messenger.tuntap;
using aldalix.messenger.tuntap.client;
using aldalix.tun.hook;

namespace aldalix.messenger.tuntap.Tests;

public class TuntapTests
{
    static uint V(string ip) => NetworkHelper.ToValue(IPAddress.Parse(ip));

    static byte[] Query(string name, ushort type)
    {
        var bytes = new List<byte> { 0x12, 0x34, 0x01, 0x00, 0, 1, 0, 0, 0, 0, 0, 0 };
        foreach (var label in name.Split('.'))
        {
            bytes.Add((byte)label.Length);
            bytes.AddRange(Encoding.ASCII.GetBytes(label));
        }
        bytes.AddRange(new byte[] { 0, (byte)(type >> 8), (byte)type, 0, 1 });
        return [.. bytes];
    }

    [Fact]
    public async Task MagicDns_answers_a_peers_name_and_refuses_others()
    {
        var table = MagicDnsNames.Build([("m1", "My Laptop", IPAddress.Parse("10.7.0.2"))]);
        using var server = new MagicDnsServer(new IPEndPoint(IPAddress.Loopback, 0)) { Resolve = table.GetValueOrDefault };
        server.Start();
        using var client = new UdpClient(AddressFamily.InterNetwork);
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        async Task<byte[]> Ask(string name)
        {
            await client.SendAsync(Query(name, 1), server.LocalEndPoint, timeout.Token);
            return (await client.ReceiveAsync(timeout.Token)).Buffer;
        }

        var found = await Ask("my-laptop.aldalix");
        Assert.Equal(0x34, found[1]);
        Assert.Equal(0, found[3] & 0x0F);
        Assert.Equal(1, BinaryPrimitives.ReadUInt16BigEndian(found.AsSpan(6)));
        Assert.Equal([10, 7, 0, 2], found[^4..]);
        Assert.Equal(3, (await Ask("nobody.aldalix"))[3] & 0x0F); // NXDOMAIN
        Assert.Equal(5, (await Ask("example.com"))[3] & 0x0F); // REFUSED
        Assert.Equal(3, server.Answered);
    }

    [Fact]
    public void Exit_plan_gives_each_state()
    {
        TuntapConfigInfo Config(string exit) => new() { IP = IPAddress.Parse("10.7.0.1"), PrefixLength = 24, ExitNode = true, ExitNodeIp = exit };
        TuntapInfo Peer(bool exitNode) => new() { MachineId = "p2", IP = IPAddress.Parse("10.7.0.2"), Available = true, ExitNode = exitNode };

        var off = ExitPlan.Compute(Config(""), [], true, true, true);
        Assert.Equal("off", off.State);
        Assert.True(off.Offer);
        Assert.Equal("10.7.0.0/24", off.Subnet);
        Assert.Equal("self", ExitPlan.Compute(Config("10.7.0.1"), [], true, true, true).State);
        Assert.Equal("unsupported", ExitPlan.Compute(Config("10.7.0.2"), [Peer(true)], true, true, false).State);
        Assert.Equal("waiting_for_peer", ExitPlan.Compute(Config("10.7.0.2"), [], true, true, true).State);
        Assert.Equal("not_an_exit_node", ExitPlan.Compute(Config("10.7.0.2"), [Peer(false)], true, true, true).State);
        var active = ExitPlan.Compute(Config("10.7.0.2"), [Peer(true)], true, true, true);
        Assert.Equal(("active", "p2", true), (active.State, active.ExitPeerId, active.FullTunnel));
        Assert.Equal(ExitPlan.DefaultDns, active.Dns);
    }

    [Fact]
    public async Task Source_guard_drops_a_spoofed_source()
    {
        var config = new TuntapConfigTransfer();
        config.Update(new TuntapConfigInfo { IP = IPAddress.Parse("10.7.0.1"), PrefixLength = 24 });
        var decenter = new TuntapDecenter();
        decenter.Set(new TuntapInfo
        {
            MachineId = "p2", IP = IPAddress.Parse("10.7.0.2"), Available = true,
            Lans = [new TuntapLanInfo { IP = IPAddress.Parse("192.168.5.0"), PrefixLength = 24 }],
        });
        var guard = new TuntapSourceGuardHook(config, decenter);
        async Task<AldalixTunPacketHookFlags> Judge(string source) =>
            (await guard.WriteAsync(UserspaceIp.BuildUdp(V(source), V("10.7.0.1"), 1, 53, [1]), 0, "p2")).RealChanges;

        Assert.Equal(AldalixTunPacketHookFlags.None, await Judge("10.7.0.2"));
        Assert.Equal(AldalixTunPacketHookFlags.None, await Judge("192.168.5.9"));
        Assert.Equal(AldalixTunPacketHookFlags.Drop, await Judge("10.7.0.3"));
        Assert.Equal(AldalixTunPacketHookFlags.Drop, await Judge("8.8.8.8"));
        Assert.Equal(2, guard.Dropped);
    }

    [Fact]
    public async Task Userspace_exit_carries_tcp_and_udp_to_a_loopback_service()
    {
        using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var tcpServer = new TcpListener(IPAddress.Loopback, 0);
        tcpServer.Start();
        _ = Task.Run(async () =>
        {
            using var client = await tcpServer.AcceptTcpClientAsync(cancel.Token);
            var stream = client.GetStream();
            var buffer = new byte[64];
            var n = await stream.ReadAsync(buffer, cancel.Token);
            await stream.WriteAsync(Encoding.ASCII.GetBytes("echo:" + Encoding.ASCII.GetString(buffer, 0, n)), cancel.Token);
            await Task.Delay(1000, cancel.Token);
        });
        using var udpServer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        _ = Task.Run(async () =>
        {
            var received = await udpServer.ReceiveAsync(cancel.Token);
            await udpServer.SendAsync(received.Buffer.Reverse().ToArray(), received.RemoteEndPoint, cancel.Token);
        });

        var packets = Channel.CreateUnbounded<byte[]>();
        using var exit = new UserspaceExit { DestinationFilter = _ => true, Inline = true, Sender = p => { packets.Writer.TryWrite(p); return default; } };
        exit.Start(IPAddress.Parse("10.7.0.1"), 24, 1340);
        uint client = V("10.7.0.2"), server = V("127.0.0.1");
        var tcpPort = (ushort)((IPEndPoint)tcpServer.LocalEndpoint).Port;

        async Task<(TcpHeader Tcp, byte[] Data)> NextTcp()
        {
            while (true)
            {
                var packet = await packets.Reader.ReadAsync(cancel.Token);
                Assert.True(UserspaceIp.TryParse(packet, out var ip));
                if (ip.Protocol != UserspaceIp.Tcp) continue;
                var segment = packet.AsSpan(ip.HeaderLength, ip.TotalLength - ip.HeaderLength);
                Assert.True(UserspaceIp.TryParseTcp(segment, out var tcp));
                Assert.Equal((server, client), (ip.Source, ip.Destination));
                return (tcp, segment[tcp.DataOffset..].ToArray());
            }
        }

        await exit.WriteAsync(UserspaceIp.BuildTcp(client, server, 40000, tcpPort, 1000, 0, UserspaceIp.Syn, 65535, [2, 4, 0x05, 0x3c], []), 0, "p2");
        var synAck = await NextTcp();
        Assert.Equal(UserspaceIp.Syn | UserspaceIp.Ack, synAck.Tcp.Flags & (UserspaceIp.Syn | UserspaceIp.Ack));
        Assert.Equal(1001u, synAck.Tcp.Acknowledgement);
        uint serverNext = synAck.Tcp.Sequence + 1;
        await exit.WriteAsync(UserspaceIp.BuildTcp(client, server, 40000, tcpPort, 1001, serverNext, UserspaceIp.Ack, 65535, [], []), 0, "p2");
        await exit.WriteAsync(UserspaceIp.BuildTcp(client, server, 40000, tcpPort, 1001, serverNext, UserspaceIp.Ack | UserspaceIp.Psh, 65535, [], "hi"u8), 0, "p2");
        var echoed = new List<byte>();
        while (echoed.Count < 7)
        {
            var next = await NextTcp();
            echoed.AddRange(next.Data);
        }
        Assert.Equal("echo:hi", Encoding.ASCII.GetString(echoed.ToArray()));

        var udpPort = (ushort)((IPEndPoint)udpServer.Client.LocalEndPoint!).Port;
        await exit.WriteAsync(UserspaceIp.BuildUdp(client, server, 40001, udpPort, "abc"u8), 0, "p2");
        while (true)
        {
            var packet = await packets.Reader.ReadAsync(cancel.Token);
            Assert.True(UserspaceIp.TryParse(packet, out var ip));
            if (ip.Protocol != UserspaceIp.Udp) continue;
            Assert.Equal((server, client), (ip.Source, ip.Destination));
            Assert.Equal((udpPort, (ushort)40001), (BinaryPrimitives.ReadUInt16BigEndian(packet.AsSpan(20)), BinaryPrimitives.ReadUInt16BigEndian(packet.AsSpan(22))));
            Assert.Equal("cba", Encoding.ASCII.GetString(packet, 28, packet.Length - 28));
            break;
        }
        Assert.Equal((1, 1L), (exit.Snapshot().UdpFlows, exit.Snapshot().TcpOpened));
        tcpServer.Stop();
    }

    sealed class Node : IDisposable
    {
        public readonly TuntapConfigTransfer Config = new();
        public readonly TuntapDecenter Decenter = new();
        public readonly TuntapTransfer Tuntap = new();
        public readonly FileDropTransfer Drop;

        public Node(string ip, FileDropMode mode, string directory)
        {
            Config.Update(new TuntapConfigInfo { IP = IPAddress.Parse(ip), FileDropMode = mode, FileDropDirectory = directory });
            Tuntap.SetStatus(TuntapStatus.Running);
            Drop = new FileDropTransfer(Config, Decenter, Tuntap);
        }

        public void Dispose() => Drop.Dispose();
    }

    [Fact]
    public async Task A_file_offered_by_one_node_is_accepted_then_declined_by_another()
    {
        var root = Path.Combine(Path.GetTempPath(), "drop-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        try
        {
            using var receiver = new Node("127.0.0.2", FileDropMode.Ask, Path.Combine(root, "in"));
            using var sender = new Node("127.0.0.3", FileDropMode.Off, Path.Combine(root, "out"));
            receiver.Decenter.Set(new TuntapInfo { MachineId = "s", Name = "sender", IP = IPAddress.Parse("127.0.0.3"), Available = true });
            sender.Decenter.Set(new TuntapInfo { MachineId = "r", Name = "receiver", IP = IPAddress.Parse("127.0.0.2"), Available = true, FileDrop = true });
            await receiver.Drop.EvaluateAsync();
            Assert.True(receiver.Drop.Listening);
            Assert.True(receiver.Decenter.FileDropAdvertised);
            Assert.Equal([new FileDropTarget("r", "receiver", "127.0.0.2")], sender.Drop.Targets());

            var file = Path.Combine(root, "report.bin");
            var content = RandomNumberGenerator.GetBytes(300_000);
            await File.WriteAllBytesAsync(file, content);
            var answer = true;
            receiver.Drop.Offered += offer =>
            {
                Assert.Equal(("sender", "report.bin", content.Length), (offer.PeerName, offer.FileName, (int)offer.Size));
                Assert.Single(receiver.Drop.Pending());
                receiver.Drop.Decide(offer.Id, answer);
            };

            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            var sent = await sender.Drop.SendAsync("receiver", file, null, timeout.Token);
            Assert.Equal(new FileDropResult(true, ""), sent);
            var done = receiver.Drop.Recent()[0];
            Assert.Equal(FileOfferState.Received, done.State);
            var saved = await File.ReadAllBytesAsync(Path.Combine(root, "in", done.SavedAs));
            Assert.Equal(SHA256.HashData(content), SHA256.HashData(saved));

            answer = false;
            Assert.Equal(new FileDropResult(false, "declined"), await sender.Drop.SendAsync("127.0.0.2", file, null, timeout.Token));
            Assert.Equal(FileOfferState.Declined, receiver.Drop.Recent()[0].State);
            Assert.Single(Directory.GetFiles(Path.Combine(root, "in")));
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }
}
