using System.Collections.Concurrent;

namespace aldalix.messenger.tuntap.client;

/// <summary>Lifecycle of an incoming offer.</summary>
public enum FileOfferState
{
    /// <summary>Waiting for a decision by the user.</summary>
    Pending,
    /// <summary>Transfer in progress.</summary>
    Receiving,
    /// <summary>Saved completely — <see cref="FileOfferInfo.SavedAs"/> gives the path.</summary>
    Received,
    /// <summary>Declined before the transfer started.</summary>
    Declined,
    /// <summary>Transfer failed — <see cref="FileOfferInfo.Error"/> the reason.</summary>
    Failed,
    /// <summary>Nobody answered within the decision time.</summary>
    TimedOut,
    /// <summary>Not yet in any list.</summary>
    None,
}

/// <summary>One peer, as offered by the drop's menu ("Send to").</summary>
public sealed record FileDropPeer(string Id, string Name);

/// <summary>One incoming offer, as shown to the user while it is pending and
/// afterwards until it is removed in the drop.  It doubles as live progress:
/// <see cref="Received"/> grows while it is in <see cref="FileOfferState.Receiving"/>.</summary>
public sealed class FileOfferInfo
{
    /// <summary>
    /// A field, not a property, so it can be updated with Interlocked; read it through Received.
    /// </summary>
    internal long ReceivedBytes;

    public string Id { get; init; } = string.Empty;
    public string PeerId { get; init; } = string.Empty;
    public string PeerName { get; init; } = string.Empty;
    public string PeerIp { get; init; } = string.Empty;
    public string FileName { get; init; } = string.Empty;
    public long Size { get; init; }
    /// <summary>
    /// Defaults to the construction time in UTC.
    /// </summary>
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;

    public FileOfferState State { get; set; }
    /// <summary>
    /// Interlocked.Read keeps the 64-bit value untorn on 32-bit platforms while another thread adds
    /// to it.
    /// </summary>
    public long Received => Interlocked.Read(ref ReceivedBytes);
    public string Error { get; set; } = string.Empty;
    /// <summary>Full path under which the file was saved (set together with
    /// <see cref="FileOfferState.Received"/>).</summary>
    public string SavedAs { get; set; } = string.Empty;
}
