namespace FileServerLib.Services;

/// <summary>
/// One backup target (SFTP, FTP, S3-compatible or a local folder). Keys use '/' separators and are
/// relative to the target's root.
/// </summary>
public interface IRemoteBackupClient : IAsyncDisposable
{
    Task UploadAsync(string objectKey, Stream content, CancellationToken cancellationToken);
    Task<byte[]> DownloadAsync(string objectKey, CancellationToken cancellationToken);
    /// <summary>Null when the object does not exist.</summary>
    Task<byte[]?> TryDownloadAsync(string objectKey, CancellationToken cancellationToken);
    Task DownloadToStreamAsync(string objectKey, Stream destination, CancellationToken cancellationToken);
    Task DeleteIfExistsAsync(string objectKey, CancellationToken cancellationToken);
    /// <summary>Null when the object does not exist; -1 when its size is unknown.</summary>
    Task<long?> GetObjectSizeAsync(string objectKey, CancellationToken cancellationToken);
    Task<Dictionary<string, long>> ListObjectSizesAsync(string prefix, CancellationToken cancellationToken);
    Task<List<string>> ListKeysAsync(string prefix, CancellationToken cancellationToken);
    Task<List<string>> ListSubDirectoriesAsync(string prefix, CancellationToken cancellationToken);
}
