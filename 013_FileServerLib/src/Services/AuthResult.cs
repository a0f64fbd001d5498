using FileServerLib.Models;

namespace FileServerLib.Services;

public enum AuthFailureReason
{
    None,
    Other,
    InvalidRequest,
    InvalidCredentials,
    AccountDisabled,
    AppPasswordRequired,
    TwoFactorSetupRequired
}

/// <summary>Outcome of a sign-in attempt: a session, a pending second factor, or a failure with its reason.</summary>
public class AuthResult
{
    public bool Success { get; init; }
    public string? Message { get; init; }
    public User? User { get; init; }
    public string? SessionToken { get; init; }
    public AuthFailureReason FailureReason { get; init; }
    /// <summary>True when the password was right and a second factor is still due; the challenge token then stands in for the session.</summary>
    public bool RequiresTwoFactor { get; init; }
    public string? TwoFactorChallenge { get; init; }
    /// <summary>How the session was made ("password", "oidc", "passkey", …).</summary>
    public string? AuthMethod { get; set; }

    public static AuthResult Ok(User user, string? token)
        => new() { Success = true, User = user, SessionToken = token };

    public static AuthResult Fail(string message, AuthFailureReason reason)
        => new() { Success = false, Message = message, FailureReason = reason };

    public static AuthResult Pending2Fa(User user, string challenge)
        => new() { Success = false, User = user, RequiresTwoFactor = true, TwoFactorChallenge = challenge, Message = "Two-factor authentication required" };
}

/// <summary>Implemented by the sign-in module that owns accounts provisioned from outside (OIDC).</summary>
public interface IExternalIdentityPolicy
{
    bool IsExternalAccount(string username);
    bool BlocksPasswordLogin(User user);
}
