using aldalix.messenger.tuntap.client;
using NorvoRio.API.Models;
using WelleLia.VPN;

namespace NorvoRio.Helpers;

/// <summary>The board's view of the running VPN's file drop; empty while no VPN runs.</summary>
internal sealed class VpnFileTransferBackend : IFileTransferBackend
{
    private static FileDropTransfer? Files => VpnFactory.Current?.Files;

    public bool Running => VpnFactory.Current?.Tuntap.Status == TuntapStatus.Running;

    public string ReceiveFolder => Files?.ReceiveFolder ?? string.Empty;

    public IReadOnlyList<FileOfferView> Pending() => View(Files?.Pending());

    public IReadOnlyCollection<FileOfferView> Receiving() => View(Files?.Receiving());

    public IReadOnlyList<FileOfferView> Recent() => View(Files?.Recent());

    public bool Decide(string id, bool accept) => Files?.Decide(id, accept) ?? false;

    public IEnumerable<FileTargetView> Targets() =>
        Files?.Targets().Select(t => new FileTargetView(t.Ip, t.Name)) ?? [];

    public async Task<FileSendOutcome> SendAsync(string ip, string path, IProgress<long> progress, CancellationToken cancellation)
    {
        if (Files is not { } files) return new FileSendOutcome(false, "vpn_not_running");
        var result = await files.SendAsync(ip, path, progress, cancellation).ConfigureAwait(false);
        return new FileSendOutcome(result.Ok, result.Ok ? null : result.Error);
    }

    private static IReadOnlyList<FileOfferView> View(IReadOnlyList<FileOfferInfo>? offers) =>
        offers?.Select(o => new FileOfferView(o.Id, o.PeerName, o.FileName, o.Size, o.Received, Phase(o.State),
            o.Error, o.SavedAs, o.CreatedAt + FileDropService.DefaultDecisionTimeout)).ToList() ?? [];

    private static FilePhase Phase(FileOfferState state) => state switch
    {
        FileOfferState.Pending => FilePhase.Pending,
        FileOfferState.Receiving => FilePhase.Receiving,
        FileOfferState.Received => FilePhase.Done,
        FileOfferState.Declined => FilePhase.Declined,
        FileOfferState.TimedOut => FilePhase.TimedOut,
        _ => FilePhase.Failed
    };
}
