namespace FileServerLib.Services;

public enum InviteState
{
    Active,
    Expired,
    Revoked,
    UsedUp
}

public enum InviteConsumeResult
{
    Ok,
    NotFound,
    Expired,
    Revoked,
    UsedUp
}
