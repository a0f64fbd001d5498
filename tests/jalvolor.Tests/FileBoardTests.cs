using NorvoRio.API.Models;
using NorvoRio.Helpers;

namespace jalvolor.Tests;

/// <summary>The files-between-devices board over a backend that holds offers in memory.</summary>
public sealed class FileBoardTests
{
    private sealed class Backend : IFileTransferBackend
    {
        public List<FileOfferView> Offers { get; } = [];
        public List<FileOfferView> Finished { get; } = [];
        public List<(string Id, bool Accept)> Decisions { get; } = [];
        public bool Running => true;
        public string ReceiveFolder => "/downloads";
        public IReadOnlyList<FileOfferView> Pending() => Offers.ToList();
        public IReadOnlyCollection<FileOfferView> Receiving() => [];
        public IReadOnlyList<FileOfferView> Recent() => Finished.ToList();

        public bool Decide(string id, bool accept)
        {
            Decisions.Add((id, accept));
            return Offers.RemoveAll(o => o.Id == id) > 0;
        }

        public IEnumerable<FileTargetView> Targets() => [];
        public Task<FileSendOutcome> SendAsync(string ip, string path, IProgress<long> progress, CancellationToken cancellation) =>
            Task.FromResult(new FileSendOutcome(false, "unused"));
    }

    [Fact]
    public void OfferIsShownThenAcceptedAfterTheGuard()
    {
        var now = DateTimeOffset.UtcNow;
        var backend = new Backend();
        backend.Offers.Add(new FileOfferView("1", "laptop", "photo.jpg", 2048, 0, FilePhase.Pending, null, null, now.AddMinutes(2)));
        var board = new FileTransferBoard(backend, () => now) { LiveDisplay = true };

        var prompt = Assert.Single(board.Snapshot());
        Assert.Equal(BoardLineKind.Prompt, prompt.Kind);
        Assert.Contains("laptop wants to send \"photo.jpg\" (2 KB)", prompt.Text);

        var y = new ConsoleKeyInfo('y', ConsoleKey.Y, false, false, false);
        Assert.True(board.HandleKey(y));
        Assert.Empty(backend.Decisions);

        now += FileTransferBoard.AnswerGuard;
        Assert.True(board.HandleKey(y));
        Assert.Equal(("1", true), Assert.Single(backend.Decisions));
    }

    [Fact]
    public void DoneOfferWithoutSavedNameShowsItsOwnName()
    {
        var backend = new Backend();
        backend.Finished.Add(new FileOfferView("2", "phone", "notes.txt", 10, 10, FilePhase.Done, null, null, DateTimeOffset.UtcNow));
        var board = new FileTransferBoard(backend);

        var line = Assert.Single(board.Poll(canAnswer: false));
        Assert.Equal("FILE Saved \"notes.txt\" from phone (10 B) in /downloads.", line);
    }
}
