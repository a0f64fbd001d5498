namespace FileServerLib.Services;

/// <summary>Outcome of completing a step-up challenge.</summary>
public enum StepUpResult
{
    /// <summary>Password and code both good — the op is now allowed until the window expires.</summary>
    Ok,

    /// <summary>The password didn't match.</summary>
    WrongPassword,

    /// <summary>The password was right but a valid 2FA code is missing or wrong.</summary>
    WrongCode,

    /// <summary>Too many wrong codes on this challenge, or the user is locked out.</summary>
    Locked,

    /// <summary>No active challenge by that id (expired, already used, or never existed).</summary>
    NotFound,
}
