using System.Net;
using aldalix.messenger.tuntap;
using aldalix.messenger.tuntap.client;
using aldalix.tun.hook;
using aldalix.tun.host;
using Jalvolor.Vpn.Shared;
using linker.tun;

namespace WelleLia.VPN;

/// <summary>
/// One running VPN: the tun device with its address and the peers' LAN routes, the host changes the
/// exit-node plan asks for (kept in the journal so a crash can be undone), the packet hooks that
/// judge what peers send (source guard, firewall, userspace exit node) and the file drop.
/// Packets between this device and its peers travel over the VPN server's transport: what the host
/// sends into the tunnel is raised through <see cref="PacketToPeer"/>, and what a peer sends is
/// handed in through <see cref="DeliverAsync"/>.
/// </summary>
public sealed class JalvolorVpnClient
{
    readonly LinkerTunDeviceAdapter device;
    readonly IHostNetwork? host;
    readonly SystemChangeJournal journal;
    readonly Action<string> log;
    readonly TuntapSourceGuardHook guard;
    readonly UserspaceExit exit = new();
    readonly List<IAldalixTunPacketHook> hooks;
    readonly SemaphoreSlim gate = new(1, 1);
    CancellationTokenSource? reading;
    MagicDnsServer? magicDns;
    /// <summary>The commands each applied host change was made with, so a changed plan under the same id is applied again.</summary>
    readonly Dictionary<string, string> appliedAs = [];
    VpnConfig config;

    public JalvolorVpnClient(VpnConfig config, LinkerTunDeviceAdapter device, IHostNetwork? host, SystemChangeJournal journal, Action<string> log)
    {
        this.config = config;
        this.device = device;
        this.host = host;
        this.journal = journal;
        this.log = log;
        guard = new TuntapSourceGuardHook(Config, Peers);
        guard.SetExit(Exit);
        // The source guard judges first, so nothing a peer could not send is filtered further or
        // carried to the internet by the exit node.
        hooks = [guard, Firewall, exit];
        exit.Sender = packet =>
        {
            PacketToPeer?.Invoke(packet, new IPAddress(packet.AsSpan(16, 4)));
            return ValueTask.CompletedTask;
        };
        Files = new FileDropTransfer(Config, Peers, Tuntap);
        Peers.OnChanged += () => _ = ReplanAsync();
    }

    public TuntapConfigTransfer Config { get; } = new();
    public TuntapDecenter Peers { get; } = new();
    public TuntapTransfer Tuntap { get; } = new();
    public ExitNodeTransfer Exit { get; } = new();
    public VpnFirewall Firewall { get; } = new();
    public FileDropTransfer Files { get; }
    public LinkerTunDeviceAdapter Device => device;
    public IReadOnlyList<string> HostChanges => journal.Applied;

    /// <summary>A packet the host sent into the tunnel, with the overlay address it is for.</summary>
    public event Action<byte[], IPAddress>? PacketToPeer;

    public async Task StartAsync()
    {
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Whatever a crashed run left on the host goes first.
            await journal.ReconcileAsync().ConfigureAwait(false);
            Tuntap.SetStatus(TuntapStatus.Operating);
            foreach (var rule in config.FirewallRules ?? [])
                Firewall.Add(rule);
            Config.Update(ToInfo(config.Tuntap, Config.Info));
            SetupDevice();
            StartMagicDns();
            Tuntap.SetStatus(TuntapStatus.Running);
            reading = new CancellationTokenSource();
            _ = Task.Run(() => ReadLoopAsync(reading.Token));
            await ApplyPlanAsync().ConfigureAwait(false);
            await Files.EvaluateAsync().ConfigureAwait(false);
            log($"vpn {config.Tuntap.Name} up at {config.Tuntap.IP}/{config.Tuntap.PrefixLength}");
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task StopAsync()
    {
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            reading?.Cancel();
            magicDns?.Dispose();
            exit.Stop();
            Files.Dispose();
            await journal.RevertAllAsync().ConfigureAwait(false);
            device.Shutdown();
            Tuntap.SetStatus(TuntapStatus.Normal);
            log($"vpn {config.Tuntap.Name} down");
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>New tunnel settings while running: the address, LANs, exit node, DNS and kill switch.</summary>
    public async Task UpdateTuntapAsync(VpnTuntap tuntap)
    {
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            var moved = tuntap.IP != config.Tuntap.IP || tuntap.PrefixLength != config.Tuntap.PrefixLength || tuntap.Name != config.Tuntap.Name;
            config.Tuntap = tuntap;
            Config.Update(ToInfo(tuntap, Config.Info));
            if (moved)
            {
                exit.Stop();
                SetupDevice();
            }
            if (moved || (magicDns is not null) != tuntap.MagicDns)
                StartMagicDns();
            await ApplyPlanAsync().ConfigureAwait(false);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>A packet a peer sent: source guard, firewall and exit node judge it in turn, then it reaches the host.</summary>
    public async ValueTask<bool> DeliverAsync(byte[] packet, string srcId)
    {
        if (Tuntap.Status != TuntapStatus.Running)
            return false;
        if (packet.Length > 0 && packet[0] >> 4 == 6)
        {
            foreach (var hook in hooks)
                if (!await hook.AllowIpv6Async(packet, srcId).ConfigureAwait(false))
                    return false;
            return device.Write(packet);
        }
        foreach (var hook in hooks)
        {
            var (_, changes) = await hook.WriteAsync(packet, 0, srcId).ConfigureAwait(false);
            if ((changes & (AldalixTunPacketHookFlags.Drop | AldalixTunPacketHookFlags.HookConsumed)) != 0)
                return false;
        }
        return device.Write(packet);
    }

    async Task ReadLoopAsync(CancellationToken token)
    {
        try
        {
            while (await device.ReadAsync(token).ConfigureAwait(false) is { } packet)
            {
                if (packet.Length < 20 || packet[0] >> 4 != 4)
                    continue;
                if (hooks.Any(c => (c.Read(packet).RealChanges & (AldalixTunPacketHookFlags.Drop | AldalixTunPacketHookFlags.HookConsumed)) != 0))
                    continue;
                PacketToPeer?.Invoke(packet, new IPAddress(packet.AsSpan(16, 4)));
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    void SetupDevice()
    {
        var info = Config.Info;
        if (!device.Setup(config.Tuntap.Name, info.IP!, info.PrefixLength, 1400, out var error))
        {
            log($"vpn device {config.Tuntap.Name} not set up: {error}");
            throw new InvalidOperationException($"vpn device {config.Tuntap.Name}: {error}");
        }
    }

    /// <summary>
    /// MagicDNS on the device's own address, port 53, when the settings ask for it; without it the
    /// plan leaves names to the system's resolvers.
    /// </summary>
    void StartMagicDns()
    {
        magicDns?.Dispose();
        magicDns = null;
        if (!config.Tuntap.MagicDns)
            return;
        try
        {
            var server = new MagicDnsServer(new IPEndPoint(Config.Info.IP!, 53)) { Resolve = ResolveName };
            server.Start();
            magicDns = server;
        }
        catch (System.Net.Sockets.SocketException e)
        {
            log($"vpn MagicDNS not served on {Config.Info.IP}:53: {e.SocketErrorCode}");
        }
    }

    /// <summary>This device and the available peers, each under its unique label in the zone.</summary>
    IPAddress? ResolveName(string label)
    {
        var devices = Peers.Infos.Values.Where(c => c.Available && c.IP is not null)
            .Select(c => (c.MachineId, (string?)c.Name, c.IP!))
            .Append((config.UserId.ToString(), config.Name, Config.Info.IP!));
        return MagicDnsNames.Build(devices).GetValueOrDefault(label.ToLowerInvariant());
    }

    async Task ReplanAsync()
    {
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (Tuntap.Status == TuntapStatus.Running)
                await ApplyPlanAsync().ConfigureAwait(false);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Routes for the peers' LANs on the device, the exit node (offered in userspace, used through
    /// full-tunnel routes), DNS and the kill switch; host changes no longer wanted are reverted.
    /// </summary>
    async Task ApplyPlanAsync()
    {
        var info = Config.Info;
        var peers = Peers.Infos.Values.ToList();
        var lans = peers.Where(c => c.Available).SelectMany(c => c.Lans)
            .Where(c => !c.Disabled && c.IP is not null && !c.IP.Equals(IPAddress.Any))
            .Select(c => $"{c.IP}/{c.PrefixLength}").ToHashSet();
        foreach (var stale in device.Routes.Where(c => !lans.Contains(c)))
            device.DelRoute(stale);
        foreach (var lan in lans)
            device.AddRoute(lan);

        var desired = ExitPlan.Compute(info, peers, true, true, host is not null);
        Exit.Apply(desired);
        if (desired.Offer)
            exit.Start(info.IP!, info.PrefixLength, 1340);
        else
            exit.Stop();

        if (host is null)
            return;
        var tun = new HostInterface { Name = config.Tuntap.Name };
        var wanted = new List<HostChange>();
        if (desired.FullTunnel)
        {
            var bypass = new[] { config.Host, config.Host1 }
                .Where(c => !string.IsNullOrWhiteSpace(c))
                .Select(c => PhysicalRoute.ResolveV4(c) is { } address ? PhysicalRoute.Find(address, tun.Name) : null)
                .OfType<HostBypass>().ToList();
            wanted.Add(host.FullTunnel(tun, bypass, desired.BlockIpv6));
            if (desired.Lockdown)
                wanted.Add(host.Lockdown(new LockdownRequest { Tun = tun, AllowLan = desired.AllowLan, ProgramPath = Environment.ProcessPath ?? string.Empty }));
        }

        // DNS: all names through MagicDNS (which forwards the rest to the exit's resolvers) or the
        // exit's resolvers in full-tunnel; only the zone through MagicDNS otherwise.
        var dns = ExitPlan.PlanDns(desired.FullTunnel, magicDns is not null, info.IP!.ToString(), desired.FullTunnel ? desired.Dns : null);
        if (magicDns is not null)
        {
            magicDns.RefuseOthers = dns.Mode != DnsMode.Full;
            magicDns.Upstream = desired.Dns.Select(c => new IPEndPoint(IPAddress.Parse(c), 53)).ToArray();
        }
        if (dns.Mode == DnsMode.Full && dns.Servers.Length > 0)
            wanted.Add(host.SetDns(tun, dns.Servers));
        else if (dns.Mode == DnsMode.Zone)
            wanted.Add(host.SplitDns(tun, dns.Servers[0], MagicDnsNames.Zone));

        foreach (var id in journal.Applied.Where(c => wanted.All(w => w.Id != c)).ToList())
            await journal.RevertAsync(id).ConfigureAwait(false);
        foreach (var change in wanted)
        {
            var commands = string.Join("\n", change.Do);
            if (journal.IsApplied(change.Id) && appliedAs.GetValueOrDefault(change.Id) == commands)
                continue;
            appliedAs[change.Id] = commands;
            if (!await journal.ApplyAsync(change).ConfigureAwait(false))
                log($"vpn host change {change.Id} not applied");
        }
    }

    /// <summary>The tunnel settings as the VPN's parts read them; the file drop settings are kept.</summary>
    static TuntapConfigInfo ToInfo(VpnTuntap tuntap, TuntapConfigInfo previous) => new()
    {
        IP = IPAddress.Parse(tuntap.IP),
        PrefixLength = tuntap.PrefixLength,
        ExitNode = tuntap.ExitNode,
        ExitNodeIp = tuntap.ExitNodeIp ?? string.Empty,
        DnsServers = tuntap.DnsServers ?? [],
        KillSwitch = tuntap.KillSwitch,
        FileDropMode = previous.FileDropMode,
        FileDropMaxBytes = previous.FileDropMaxBytes,
        FileDropDirectory = previous.FileDropDirectory,
    };
}
