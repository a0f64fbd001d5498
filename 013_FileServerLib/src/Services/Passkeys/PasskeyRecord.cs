namespace FileServerLib.Services.Passkeys;

/// <summary>
/// One registered passkey: the public half of the key, how it has been used, and a
/// name the person will recognise on the manage page.
/// </summary>
public sealed class PasskeyRecord
{
    /// <summary>base64url (no padding) of the credential id.</summary>
    public string Id { get; set; } = string.Empty;

    /// <summary>The user account that owns this passkey.</summary>
    public string Username { get; set; } = string.Empty;

    /// <summary>
    /// Set from the browser's name after CleanName, or "Passkey N" when that yields nothing.
    /// </summary>
    public string Name { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// Null when no use has been recorded.
    /// </summary>
    public DateTime? LastUsedAt { get; set; }

    /// <summary>The parsed public key in its raw form, base64url encoded.</summary>
    public string PublicKey { get; set; } = string.Empty;

    /// <summary>
    /// The COSE algorithm number of the stored key, as offered at registration: -7 or -257.
    /// </summary>
    public int Algorithm { get; set; }

    /// <summary>The signature counter last reported by the authenticator.</summary>
    public long SignCount { get; set; }

    /// <summary>Transport hints echoed back to the browser in later ceremonies; no other meaning.</summary>
    public List<string> Transports { get; set; } = new();

    /// <summary>Whether the authenticator may move or sync the key ("backup eligible").</summary>
    public bool BackupEligible { get; set; }

    /// <summary>Whether the key is currently on more than one device.</summary>
    public bool BackupState { get; set; }

    /// <summary>
    /// Whether the browser reported the passkey as discoverable. Missing when the
    /// browser did not say.
    /// </summary>
    public bool? Discoverable { get; set; }

    /// <summary>
    /// "platform" (built into the device) or "cross-platform" (a separate device),
    /// as the browser reported it — a label for the manage page only.
    /// </summary>
    public string? Attachment { get; set; }

    /// <summary>Lowercase hex of the 16-byte authenticator identifier, if present. Not a security boundary.</summary>
    public string? Aaguid { get; set; }
}
