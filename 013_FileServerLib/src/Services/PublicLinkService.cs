using System;
using System.Collections.Generic;
using System.Threading;

namespace FileServerLib.Services;

/// <summary>
/// Options given when a public link is created. For an upload link,
/// MaxFileBytes, MaxTotalBytes and MaxFiles cap what the link can receive.
/// </summary>
public sealed class PublicLinkOptions
{
    public string Kind { get; set; } = "download";
    public DateTime? ExpiresAt { get; set; }
    public string? Password { get; set; }
    public int? MaxDownloads { get; set; }
    public string? AllowedIp { get; set; }
    public string? Title { get; set; }
    public long? MaxFileBytes { get; set; }
    public long? MaxTotalBytes { get; set; }
    public int? MaxFiles { get; set; }
    public List<string>? AllowedExtensions { get; set; }
    public List<string>? BlockedExtensions { get; set; }
    public bool RequireName { get; set; }
    public bool AllowMessage { get; set; }
}

/// <summary>Outcome of reserving room on a link for one upload.</summary>
public readonly record struct UploadReserveResult(UploadReserveStatus Status, string Message, UploadReservation? Reservation)
{
    public bool Ok => Status == UploadReserveStatus.Ok;
}

/// <summary>
/// Room reserved on a link for one upload; committed with the stored size, or
/// released when disposed without a commit.
/// </summary>
public sealed class UploadReservation : IDisposable
{
    private readonly PublicLinkService _owner;
    /// <summary>
    /// 0 while open, 1 once committed or released. Interlocked.Exchange lets only the first of
    /// Commit or Dispose act, so disposing after a commit does not release the room again.
    /// </summary>
    private int _finished;

    internal UploadReservation(PublicLinkService owner, string linkId,
        long reservedBytes, long maxFileBytes, long perFileLimit, long roomLeft)
    {
        _owner = owner;
        LinkId = linkId;
        ReservedBytes = reservedBytes;
        MaxFileBytes = maxFileBytes;
        PerFileLimit = perFileLimit;
        RoomLeft = roomLeft;
    }

    public string LinkId { get; }
    /// <summary>How many bytes this reservation set aside.</summary>
    public long ReservedBytes { get; }

    /// <summary>The per-file cap to read against.</summary>
    public long MaxFileBytes { get; }

    /// <summary>The per-file cap shown in the message.</summary>
    public long PerFileLimit { get; }

    /// <summary>What the link can still receive.</summary>
    public long RoomLeft { get; }

    /// <summary>The wording for a file that could not be read in.</summary>
    public string TooLargeMessage(long size) => size > PerFileLimit
        ? "The file is larger than the limit of " + PublicLinkService.FormatBytes(PerFileLimit) + " for one file."
        : "The file does not fit into what this link can still receive (" + PublicLinkService.FormatBytes(RoomLeft) + " left).";

    /// <summary>Turn the reservation into the bytes that are really on disk.</summary>
    public void Commit(long actualBytes)
    {
        // A second Commit, or a Commit after Dispose, does nothing, and the first reported size
        // stays.
        if (Interlocked.Exchange(ref _finished, 1) == 0)
        {
            _owner.CommitUpload(this, actualBytes);
        }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _finished, 1) == 0)
        {
            _owner.ReleaseUpload(this);
        }
    }
}
