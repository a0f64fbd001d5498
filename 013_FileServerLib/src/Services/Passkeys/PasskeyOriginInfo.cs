namespace FileServerLib.Services.Passkeys;

/// <summary>The relying-party identity a server expects: what the browser will derive
/// from the address the member typed.</summary>
internal sealed record PasskeyOriginInfo(
    string RpId,
    IReadOnlyList<string> Origins,
    string? Problem)
{
    /// <summary>True when no problem was found with the configured identity.</summary>
    public bool IsUsable => Problem is null;
}
