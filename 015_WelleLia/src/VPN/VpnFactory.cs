using aldalix.messenger.tuntap.client;
using aldalix.tun.host;
using Jalvolor.Vpn.Shared;
using linker.tun;

namespace WelleLia.VPN;

/// <summary>Creates, holds and stops the one VPN client of this process.</summary>
public static class VpnFactory
{
    static readonly SemaphoreSlim gate = new(1, 1);

    /// <summary>Where the host changes of the VPN are journaled, so a later run can undo what a crashed one left.</summary>
    public static string JournalPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "vpn-host-changes.json");

    /// <summary>What happens to files other devices offer (the console's --file-drop), and where they go (empty: "received" under the program folder).</summary>
    public static FileDropMode FileDropMode { get; set; } = FileDropMode.Ask;
    public static string FileDropDirectory { get; set; } = string.Empty;

    /// <summary>The running VPN, or null.</summary>
    public static JalvolorVpnClient? Current { get; private set; }

    /// <summary>
    /// Brings the VPN up on <paramref name="device"/> (a new adapter when null); host changes go through
    /// <paramref name="runner"/> (processes when null). A VPN already running is stopped first.
    /// </summary>
    public static async Task CreateVpnAsync(VpnConfig config, LinkerTunDeviceAdapter? device, Action<string> log, IHostCommandRunner? runner)
    {
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (Current is { } running)
            {
                Current = null;
                await running.StopAsync().ConfigureAwait(false);
            }
            var journal = new SystemChangeJournal(runner ?? new ProcessHostCommandRunner(), JournalPath);
            var client = new JalvolorVpnClient(config, device ?? new LinkerTunDeviceAdapter(), HostNetworkFactory.ForCurrentPlatform(), journal, log);
            client.Config.Info.FileDropMode = FileDropMode;
            client.Config.Info.FileDropDirectory = FileDropDirectory;
            await client.StartAsync().ConfigureAwait(false);
            Current = client;
        }
        finally
        {
            gate.Release();
        }
    }

    public static async Task StopVpnAsync()
    {
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (Current is { } running)
            {
                Current = null;
                await running.StopAsync().ConfigureAwait(false);
            }
        }
        finally
        {
            gate.Release();
        }
    }
}
