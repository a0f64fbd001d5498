using FileServerLib.Http;
using FileServerLib.Models;

namespace FileServerLib.Services;

/// <summary>
/// The file server's upload rules applied to Immich asset uploads: uploads switched on, the
/// user's Upload permission, the ransomware write lock, the size limit, the allowed/blocked
/// extensions, free disk space and quota. Each refusal is a RequestRejectedException carrying the
/// HTTP status.
/// </summary>
public sealed class ImmichUploadRules
{
    /// <summary>An upload that would leave less free space than this on the disk is refused (507).</summary>
    public const long MinFreeDiskAfterUploadBytes = 256L * 1024 * 1024;

    private readonly FileServerConfig _config;
    private readonly FileSystemService _files;
    private readonly DataSafetyModule _safety;
    private readonly ServerEventHub _events;

    public ImmichUploadRules(FileServerConfig config, FileSystemService files, DataSafetyModule safety, ServerEventHub events)
    {
        _config = config;
        _files = files;
        _safety = safety;
        _events = events;
    }

    /// <summary>Checked before any body byte is read.</summary>
    public void EnsureWritable(User user, string method, string path)
    {
        if (!_config.AllowUpload)
            throw new RequestRejectedException(403, "Uploads are disabled on this server.");
        if (!user.HasPermission(FilePermission.Upload))
            throw new RequestRejectedException(403, "Upload permission required.");
        if (_safety.IsWriteRefused(user, method, path))
            throw new RequestRejectedException(423, "Writes are temporarily blocked because of suspicious activity. Contact an administrator.");
    }

    /// <summary>Starts one upload; contentLength is -1 when the client sent none.</summary>
    public ImmichUpload Begin(User user, long contentLength)
    {
        var upload = new ImmichUpload(this, user);
        if (contentLength > 0) upload.CheckBody(contentLength);
        return upload;
    }

    /// <summary>
    /// The multipart body may hold the file plus its form fields, so it is allowed four times the
    /// file limit plus 1 MiB, as for shares from other apps. No limit (0 or less) allows any size.
    /// </summary>
    internal long BodyCeiling => _config.MaxUploadSize > 0
        ? Math.Min(_config.MaxUploadSize, long.MaxValue / 8) * 4 + 1024 * 1024
        : long.MaxValue;

    internal long MaxFileBytes => _config.MaxUploadSize;
    internal FileSystemService Files => _files;
    internal string RootDirectory => _config.RootDirectory;
    internal ServerEventHub Events => _events;
}

/// <summary>One Immich upload in progress: checks as the body arrives, the quota hold and the commit.</summary>
public sealed class ImmichUpload : IDisposable
{
    private readonly ImmichUploadRules _rules;
    private readonly User _user;
    private QuotaReservation? _reservation;

    internal ImmichUpload(ImmichUploadRules rules, User user)
    {
        _rules = rules;
        _user = user;
    }

    /// <summary>Called with the running count of body bytes received.</summary>
    public void CheckBody(long bytesSoFar)
    {
        if (bytesSoFar > _rules.BodyCeiling)
            throw new RequestRejectedException(413, "The upload is larger than the maximum upload size.");
    }

    public void CheckFile(string sanitizedName, long length)
    {
        if (_rules.MaxFileBytes > 0 && length > _rules.MaxFileBytes)
            throw new RequestRejectedException(413, "The file is larger than the maximum upload size.");
        if (!_rules.Files.IsFileNameAllowed(sanitizedName, out var reason))
            throw new RequestRejectedException(400, reason ?? "This file type is not allowed");
    }

    /// <summary>Holds room for the file on disk and in the user's quota until Dispose.</summary>
    public void ReserveQuota(long bytes)
    {
        var free = StorageRouter.GetFreeBytes(_rules.RootDirectory);
        if (free > 0 && free - bytes < ImmichUploadRules.MinFreeDiskAfterUploadBytes)
            throw new RequestRejectedException(507, "Not enough free disk space for this upload.");
        _reservation?.Dispose();
        _reservation = _rules.Files.Quota?.Reserve($"/.mobile_assets/files/{_user.Username}/upload.tmp", bytes, 1L);
    }

    /// <summary>Counts the stored file in the quota and reports it on the server's event bus.</summary>
    public void Commit(string relativePath, long size, string user, string source)
    {
        _rules.Files.Quota?.RecordChange(relativePath, size, 1);
        _rules.Events.Publish(ServerEventTypes.FileUploaded, user, relativePath, $"{size} bytes via {source}");
    }

    public void Dispose()
    {
        _reservation?.Dispose();
        _reservation = null;
    }
}
