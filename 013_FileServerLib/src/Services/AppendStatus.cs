namespace FileServerLib.Services;

/// <summary>Outcome of appending one chunk to a resumable upload.</summary>
public enum AppendStatus
{
    Appended,
    AlreadyCompleted,
    OffsetMismatch,
    TooLarge,
    ChecksumMismatch,
    Interrupted
}
