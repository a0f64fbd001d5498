namespace FileServerLib.Services;

/// <summary>Why a reservation couldn't be taken or extended.</summary>
public enum UploadReserveStatus
{
    /// <summary>
    /// Ok is value zero, so a default-initialized status reads as success.
    /// </summary>
    Ok,
    NotFound,
    Closed,            // stream ended; no further chunks accepted
    FileTooLarge,      // upload alone is bigger than the whole quota
    NoRoomLeft,        // this chunk would push what's promised past what's free
    TooManyAtOnce,
}
