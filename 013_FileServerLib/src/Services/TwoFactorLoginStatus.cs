namespace FileServerLib.Services;

/// <summary>What a caller needs back from redeeming a challenge.</summary>
public enum TwoFactorLoginStatus
{
    /// <summary>Good code — proceed into the session.</summary>
    Success,

    /// <summary>Wrong code. Try again before the attempt limit or the expiry.</summary>
    InvalidCode,

    /// <summary>No such challenge: never existed, already used, or past its expiry.</summary>
    Expired,

    /// <summary>This ID has been wrong too many times. It's dead — start the login over.</summary>
    Locked,
}
