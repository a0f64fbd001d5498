namespace NorvoRio.Helpers;

/// <summary>The file transfers between this device and the others in the VPN, as the board reads them.</summary>
internal interface IFileTransferBackend
{
    bool Running { get; }
    string ReceiveFolder { get; }
    IReadOnlyList<FileOfferView> Pending();
    IReadOnlyCollection<FileOfferView> Receiving();
    IReadOnlyList<FileOfferView> Recent();
    bool Decide(string id, bool accept);
    IEnumerable<FileTargetView> Targets();
    Task<FileSendOutcome> SendAsync(string ip, string path, IProgress<long> progress, CancellationToken cancellation);
}
