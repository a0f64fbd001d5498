using System.Net;
using System.Security.Cryptography;
using aldalix.messenger.tuntap;
using aldalix.messenger.tuntap.client;
using aldalix.tun.host;
using Jalvolor.Vpn.Shared;
using linker.tun;
using NorvoRio.Helpers;
using WelleLia.VPN;

namespace jalvolor.Tests;

/// <summary>The board over the running VPN's file drop, with another node offering files on loopback.</summary>
public sealed class FileDropBoardTests
{
    // Host commands are answered as done without running, so nothing changes on this machine.
    private sealed class NoHostRunner : IHostCommandRunner
    {
        public Task<HostCommandResult> RunAsync(HostCommand command, CancellationToken token) =>
            Task.FromResult(new HostCommandResult(true, "0", null));
    }

    private static async Task<BoardLine> Shown(FileTransferBoard board, BoardLineKind kind, string text)
    {
        for (var i = 0; i < 400; i++)
        {
            if (board.Snapshot().FirstOrDefault(l => l.Kind == kind && l.Text.Contains(text)) is { } line) return line;
            await Task.Delay(25);
        }
        throw new TimeoutException($"the board never showed {kind} \"{text}\"");
    }

    [Fact]
    public async Task An_offer_shown_on_the_board_is_accepted_then_declined_through_it()
    {
        var root = Path.Combine(Path.GetTempPath(), "board-drop-" + Guid.NewGuid().ToString("N"));
        var inbox = Path.Combine(root, "in");
        Directory.CreateDirectory(root);
        VpnFactory.JournalPath = Path.Combine(root, "journal.json");
        VpnFactory.FileDropMode = FileDropMode.Ask;
        VpnFactory.FileDropDirectory = inbox;
        // Other addresses than the tuntap tests' nodes, so both can listen on the file drop's port at once.
        var config = new VpnConfig
        {
            UserId = Guid.NewGuid(), VpnKey = "net", AccessTicket = "ticket", Host = "127.0.0.1",
            Tuntap = new VpnTuntap { Name = "aldalix0", IP = "127.0.0.4", PrefixLength = 8, MagicDns = false },
        };
        var senderConfig = new TuntapConfigTransfer();
        var senderPeers = new TuntapDecenter();
        var senderTuntap = new TuntapTransfer();
        senderConfig.Update(new TuntapConfigInfo { IP = IPAddress.Parse("127.0.0.5"), FileDropMode = FileDropMode.Off });
        senderTuntap.SetStatus(TuntapStatus.Running);
        using var sender = new FileDropTransfer(senderConfig, senderPeers, senderTuntap);
        try
        {
            await VpnFactory.CreateVpnAsync(config, new LinkerTunDeviceAdapter { InMemory = true }, _ => { }, new NoHostRunner());
            var vpn = VpnFactory.Current!;
            vpn.Peers.Set(new TuntapInfo { MachineId = "s", Name = "sender", IP = IPAddress.Parse("127.0.0.5"), Available = true });
            senderPeers.Set(new TuntapInfo { MachineId = "r", Name = "receiver", IP = IPAddress.Parse("127.0.0.4"), Available = true, FileDrop = true });
            Assert.True(vpn.Files.Listening);

            var now = DateTimeOffset.UtcNow;
            var board = new FileTransferBoard(new VpnFileTransferBackend(), () => now) { LiveDisplay = true };
            var file = Path.Combine(root, "report.bin");
            var content = RandomNumberGenerator.GetBytes(300_000);
            await File.WriteAllBytesAsync(file, content);
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));

            async Task<FileDropResult> Answer(char letter, ConsoleKey key)
            {
                var sent = sender.SendAsync("receiver", file, null, timeout.Token);
                await Shown(board, BoardLineKind.Prompt, "sender wants to send \"report.bin\"");
                now += FileTransferBoard.AnswerGuard;
                Assert.True(board.HandleKey(new ConsoleKeyInfo(letter, key, false, false, false)));
                return await sent.WaitAsync(timeout.Token);
            }

            Assert.Equal(new FileDropResult(true, ""), await Answer('y', ConsoleKey.Y));
            var saved = await Shown(board, BoardLineKind.Ok, "Saved \"report.bin\" from sender");
            Assert.Contains(" in " + inbox, saved.Text);
            Assert.Equal(SHA256.HashData(content), SHA256.HashData(await File.ReadAllBytesAsync(Path.Combine(inbox, "report.bin"))));

            Assert.Equal(new FileDropResult(false, "declined"), await Answer('n', ConsoleKey.N));
            await Shown(board, BoardLineKind.Info, "Declined \"report.bin\" from sender.");
            Assert.Single(Directory.GetFiles(inbox));
        }
        finally
        {
            await VpnFactory.StopVpnAsync();
            Directory.Delete(root, true);
        }
    }
}
