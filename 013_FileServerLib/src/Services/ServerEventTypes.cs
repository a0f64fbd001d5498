namespace FileServerLib.Services;

/// <summary>
/// Every event type the server can emit, as constants so call-sites use the one spelling.
///
/// <para>
/// Naming follows <c>&lt;area&gt;.&lt;past-tense-verb&gt;</c>, e.g. <c>file.uploaded</c>,
/// <c>auth.login_failed</c>.
/// </para>
///
/// <para>
/// Adding a new event type is allowed from a newly-enabled feature without shipping a new
/// enum, because the wire format is a string. This class is advisory: it keeps the
/// well-known names in one place and documents them, but call-sites can still pass any
/// string the event-type grammar accepts.
/// </para>
/// </summary>
public static class ServerEventTypes
{
    // auth, the audit that matters most.
    public const string LoginSucceeded = "auth.login_succeeded";
    /// <summary>
    /// Each value is the emitted event name, so rename the constant's identifier, never its text.
    /// </summary>
    public const string LoginFailed = "auth.login_failed";
    public const string Lockout = "auth.lockout";
    public const string NewDevice = "auth.new_device";
    public const string TwoFactorEnabled = "auth.2fa_enabled";
    public const string TwoFactorDisabled = "auth.2fa_disabled";
    public const string PasswordChanged = "auth.password_changed";
    public const string SessionRevoked = "auth.session_revoked";

    // file.
    public const string FileUploaded = "file.uploaded";
    public const string FileDownloaded = "file.downloaded";
    public const string FileDeleted = "file.deleted";
    public const string FileRenamed = "file.renamed";
    public const string FileModified = "file.modified";

    // link — public share links, the "who got my file?" record.
    public const string LinkCreated = "link.created";
    /// <summary>
    /// Access through a public share link, kept apart from FileDownloaded.
    /// </summary>
    public const string LinkAccessed = "link.accessed";

    // dropbox — someone uploaded into this user's own send box.
    public const string DropboxReceived = "dropbox.received";

    // backup / system / quota.
    public const string BackupSucceeded = "backup.succeeded";
    public const string BackupFailed = "backup.failed";
    /// <summary>
    /// Kept separate from BackupFailed, so a failed verification can be told apart from a failed
    /// backup.
    /// </summary>
    public const string BackupVerifyFailed = "backup.verify_failed";
    /// <summary>
    /// This event is in the system area, not quota, though it is grouped here.
    /// </summary>
    public const string DiskLow = "system.disk_low";
    public const string QuotaWarning = "quota.warning";
    public const string QuotaExceeded = "quota.exceeded";

    // security.
    public const string RansomwareSuspected = "security.ransomware_suspected";
    /// <summary>
    /// Suspected and blocked are distinct names, so a detection alone can be told from a blocked
    /// action.
    /// </summary>
    public const string RansomwareBlocked = "security.ransomware_blocked";
    public const string IntegrityMismatch = "security.integrity_mismatch";
    public const string ConfigWarning = "security.config_warning";
}
