/*
 * Three remote backup clients, for SFTP, a local directory and an S3-compatible store, map
 * slash-separated object keys onto their storage behind one interface, and a VerifyReader reads
 * and checks snapshot manifests through any of them. The SFTP client opens and disposes a fresh
 * connection for every operation through ConnectClient, which checks the host key against a pin.
 * When no pin is set, it learns the first key it sees, keeps it for later connections of the same
 * instance and reports it once. The local client resolves keys under a root directory and writes
 * each upload to a temp file before renaming it into place. The S3 client pages its listings with
 * continuation tokens and streams downloads under an idle timeout, and every client's byte-array
 * download goes through its own DownloadToStreamAsync.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using FileServerLib.Models;
using Renci.SshNet;

namespace FileServerLib.Services;

public partial class BackupService : IDisposable
{
    private sealed partial class SftpRemoteBackupClient : IRemoteBackupClient, IAsyncDisposable
    {
        /// <summary>
        /// Reads the connection settings through the shared helpers, with the port falling back to
        /// 22. A blank or missing fingerprint leaves the pin empty, so ConnectClient trusts the
        /// first host key it sees and learns it.
        /// </summary>
        public SftpRemoteBackupClient(Dictionary<string, string> settings, Action<string>? log = null,
            Action<string>? onHostKeyLearned = null)
        {
            _host = GetRequired(settings, "host");
            _port = GetInt(settings, "port", 22);
            _username = GetRequired(settings, "username");
            _password = GetRequired(settings, "password");
            // The null-conditional Trim turns a missing setting into null instead of throwing.
            _pinnedFingerprint = GetOptional(settings, "hostKeyFingerprint")?.Trim();
            _log = log;
            _onHostKeyLearned = onHostKeyLearned;
        }

        /// <summary>Connects and checks the host key against the pinned fingerprint. The key is stored as
        /// "SHA256:base64"; <see cref="FingerprintMatches"/> also accepts an MD5 hex pin.</summary>
        private SftpClient ConnectClient()
        {
            // Allows 20 seconds to establish the connection and 2 minutes per SFTP operation, and
            // sends a keepalive every 30 seconds so idle sessions stay open.
            var client = new SftpClient(_host, _port, _username, _password);
            client.ConnectionInfo.Timeout = TimeSpan.FromSeconds(20);
            client.OperationTimeout = TimeSpan.FromMinutes(2);
            client.KeepAliveInterval = TimeSpan.FromSeconds(30);

            // The HostKeyReceived handler runs inside Connect, so these captured locals carry what
            // the server presented, and whether the pin check failed, out to the catch filter and
            // the learning step below.
            string? seenFingerprint = null;
            var mismatch = false;
            client.HostKeyReceived += (_, e) =>
            {
                // The prefixed SHA-256 form is the one that is learned, reported and shown in the
                // mismatch message.
                var sha256 = "SHA256:" + e.FingerPrintSHA256;
                seenFingerprint = sha256;
                if (string.IsNullOrWhiteSpace(_pinnedFingerprint))
                {
                    // Trust on first use - the key is learned below.
                    e.CanTrust = true;
                }
                else
                {
                    // Formats the MD5 fingerprint bytes as lowercase colon-separated hex; for
                    // example, bytes 0xAB and 0x01 become "ab:01", the form FingerprintMatches
                    // normalizes an MD5 pin to.
                    var md5Hex = BitConverter.ToString(e.FingerPrint).Replace("-", ":").ToLowerInvariant();
                    e.CanTrust = FingerprintMatches(_pinnedFingerprint, sha256, md5Hex);
                    // A false CanTrust makes the library refuse the key so Connect throws, and
                    // mismatch lets the filtered catch tell this case apart from other connection
                    // failures.
                    mismatch = !e.CanTrust;
                }
            };
            try
            {
                client.Connect();
            }
            catch (Exception ex) when (mismatch)
            {
                // Reached only when the handler recorded a mismatch. The client is disposed before
                // the wrapping exception is thrown, and the original error is kept as the inner
                // exception.
                client.Dispose();
                throw new InvalidOperationException(
                    $"SFTP host key of {_host}:{_port} does not match the pinned fingerprint " +
                    $"(server presented {seenFingerprint}). Someone may be intercepting the connection. " +
                    "If the server key was changed on purpose, clear the provider's host key fingerprint and save it again.", ex);
            }
            catch
            {
                // Any other connection failure also disposes the client, then rethrows the
                // original exception unchanged.
                client.Dispose();
                throw;
            }

            // Learns the key only when there was no pin and the server actually presented one.
            // Later connections of this instance then check against the learned key instead of
            // trusting blindly again.
            if (string.IsNullOrWhiteSpace(_pinnedFingerprint) && seenFingerprint is not null)
            {
                _pinnedFingerprint = seenFingerprint;
                // Interlocked.Exchange returns the previous value, so only the first caller to
                // flip the flag from 0 to 1 invokes the callback, even if several connections
                // learn the key at the same time.
                if (Interlocked.Exchange(ref _learnedReported, 1) == 0)
                {
                    _onHostKeyLearned?.Invoke(seenFingerprint);
                }
            }

            return client;
        }

        /// <summary>
        /// A pin starting with "SHA256:" is compared ordinally with the presented SHA-256 string
        /// after trailing '=' padding is stripped from both, so an unpadded base64 pin still
        /// matches. Any other pin is treated as MD5: an optional "MD5:" prefix is removed, dashes
        /// become colons and the text is lowercased, so "MD5:AB-01" becomes "ab:01".
        /// </summary>
        private static bool FingerprintMatches(string pinned, string sha256, string md5Hex)
        {
            var p = pinned.Trim();
            if (p.StartsWith("SHA256:", StringComparison.OrdinalIgnoreCase))
            {
                return string.Equals(p.TrimEnd('='), sha256.TrimEnd('='), StringComparison.Ordinal);
            }

            var md5 = p.Replace("MD5:", "", StringComparison.OrdinalIgnoreCase).Replace("-", ":").ToLowerInvariant();
            return string.Equals(md5, md5Hex, StringComparison.Ordinal);
        }

        /// <summary>
        /// Runs the synchronous SFTP calls on the thread pool with their own connection. The token
        /// is only observed before the work starts and does not interrupt a transfer already in
        /// progress. Parent directories are created before the upload, and the target path is "/"
        /// plus the key trimmed of slashes.
        /// </summary>
        public Task UploadAsync(string objectKey, Stream content, CancellationToken cancellationToken) => Task.Run(() =>
        {
            using var client = ConnectClient();
            EnsureDirectories(client, objectKey);
            // Rewinds so that a stream already read by the caller uploads from its start. The
            // content stream must therefore be seekable.
            content.Position = 0;
            // The true argument overwrites an existing remote file. The null cast to Action<ulong>
            // selects the overload that takes a progress callback and passes none.
            client.UploadFile(content, $"/{objectKey.Trim('/')}", true, (Action<ulong>)null);
            client.Disconnect();
        }, cancellationToken);

        public Task<byte[]> DownloadAsync(string objectKey, CancellationToken cancellationToken)
            => DownloadBytesViaStreamAsync(objectKey, cancellationToken);

        /// <summary>
        /// A missing object becomes null because DownloadToStreamAsync throws FileNotFoundException
        /// when the path does not exist. Every other error propagates.
        /// </summary>
        public Task<byte[]?> TryDownloadAsync(string objectKey, CancellationToken cancellationToken) => Task.Run(async () =>
        {
            try
            {
                return await DownloadBytesViaStreamAsync(objectKey, cancellationToken);
            }
            catch (FileNotFoundException)
            {
                return null;
            }
        }, cancellationToken);

        /// <summary>
        /// The existence check comes first, so a missing object raises FileNotFoundException
        /// carrying the key, which TryDownloadAsync relies on. The destination is reset only after
        /// that check passes.
        /// </summary>
        public Task DownloadToStreamAsync(string objectKey, Stream destination, CancellationToken cancellationToken) => Task.Run(() =>
        {
            using var client = ConnectClient();
            var fullPath = $"/{objectKey.Trim('/')}";
            if (!client.Exists(fullPath))
            {
                throw new FileNotFoundException("Remote SFTP object was not found", objectKey);
            }

            ResetWritableStream(destination);
            client.DownloadFile(fullPath, destination, (Action<ulong>)null);
            client.Disconnect();
        }, cancellationToken);

        /// <summary>
        /// Does nothing when the path is missing. Only the file is removed, and its now possibly
        /// empty parent directories are left in place.
        /// </summary>
        public Task DeleteIfExistsAsync(string objectKey, CancellationToken cancellationToken) => Task.Run(() =>
        {
            using var client = ConnectClient();
            var fullPath = $"/{objectKey.Trim('/')}";
            if (client.Exists(fullPath))
            {
                client.DeleteFile(fullPath);
            }
            client.Disconnect();
        }, cancellationToken);

        /// <summary>
        /// Returns null when the path does not exist; otherwise it returns the size from the remote
        /// file attributes.
        /// </summary>
        public Task<long?> GetObjectSizeAsync(string objectKey, CancellationToken cancellationToken) => Task.Run(() =>
        {
            using var client = ConnectClient();
            var fullPath = $"/{objectKey.Trim('/')}";
            long? size = client.Exists(fullPath) ? client.GetAttributes(fullPath).Size : null;
            client.Disconnect();
            return size;
        }, cancellationToken);

        /// <summary>
        /// Walks the tree under "/" plus the trimmed prefix and keys each regular file by its full
        /// path with the slashes trimmed, so "/a/b/c.bin" becomes "a/b/c.bin", the same form
        /// UploadAsync accepts. The dictionary ignores case, so names differing only in case
        /// collapse into one entry and the last one seen wins.
        /// </summary>
        public Task<Dictionary<string, long>> ListObjectSizesAsync(string prefix, CancellationToken cancellationToken) => Task.Run(() =>
        {
            using var client = ConnectClient();
            var result = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

            void Walk(string path)
            {
                // Checked once per directory visited, so cancellation takes effect between
                // listings rather than in the middle of one.
                cancellationToken.ThrowIfCancellationRequested();
                // A missing prefix or subdirectory yields no entries rather than an error.
                if (!client.Exists(path))
                {
                    return;
                }
                foreach (var entry in client.ListDirectory(path))
                {
                    var name = entry.Name;
                    // Skips the "." and ".." entries that a directory listing can include;
                    // recursing into them would revisit the same directories without end.
                    if (name == "." || name == "..")
                    {
                        continue;
                    }
                    // Entries that are neither directories nor regular files are neither walked
                    // nor listed.
                    if (entry.IsDirectory)
                    {
                        Walk(entry.FullName);
                    }
                    else if (entry.IsRegularFile)
                    {
                        result[entry.FullName.Trim('/')] = entry.Length;
                    }
                }
            }

            Walk($"/{prefix.Trim('/')}");
            client.Disconnect();
            return result;
        }, cancellationToken);

        /// <summary>
        /// Uses the same recursive walk as ListObjectSizesAsync but collects only the keys, in
        /// listing order. It does not fold case, so names differing only in case both appear.
        /// </summary>
        public Task<List<string>> ListKeysAsync(string prefix, CancellationToken cancellationToken) => Task.Run(() =>
        {
            using var client = ConnectClient();
            var fullPath = $"/{prefix.Trim('/')}";
            var result = new List<string>();

            void Walk(string path)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!client.Exists(path))
                {
                    return;
                }
                foreach (var entry in client.ListDirectory(path))
                {
                    var name = entry.Name;
                    if (name == "." || name == "..")
                    {
                        continue;
                    }
                    if (entry.IsDirectory)
                    {
                        Walk(entry.FullName);
                    }
                    else if (entry.IsRegularFile)
                    {
                        result.Add(entry.FullName.Trim('/'));
                    }
                }
            }

            Walk(fullPath);
            client.Disconnect();
            return result;
        }, cancellationToken);

        /// <summary>
        /// Lists only the immediate subdirectories of the prefix, not deeper levels; for example, a
        /// child "/snapshots/abc" under prefix "snapshots" is returned as "snapshots/abc". A
        /// missing prefix still disconnects before returning the empty list.
        /// </summary>
        public Task<List<string>> ListSubDirectoriesAsync(string prefix, CancellationToken cancellationToken) => Task.Run(() =>
        {
            using var client = ConnectClient();
            var fullPath = $"/{prefix.Trim('/')}";
            var result = new List<string>();
            if (!client.Exists(fullPath))
            {
                client.Disconnect();
                return result;
            }

            foreach (var entry in client.ListDirectory(fullPath))
            {
                var name = entry.Name;
                if (name == "." || name == "..")
                {
                    continue;
                }
                if (entry.IsDirectory)
                {
                    result.Add(entry.FullName.Trim('/'));
                }
            }
            client.Disconnect();
            return result;
        }, cancellationToken);

        /// <summary>
        /// There is nothing to release here, because each operation opens and disposes its own
        /// SftpClient.
        /// </summary>
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;

        /// <summary>
        /// Creates each ancestor directory of the key from the root downward and leaves out the
        /// last segment, the file name. For example, "a/b/c.bin" checks and creates "/a" and then
        /// "/a/b". Empty segments from doubled slashes are dropped, and a single-segment key needs
        /// no directories.
        /// </summary>
        private static void EnsureDirectories(SftpClient client, string objectKey)
        {
            var parts = objectKey.Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length <= 1)
            {
                return;
            }

            var current = "";
            foreach (var part in parts.Take(parts.Length - 1))
            {
                current += "/" + part;
                if (!client.Exists(current))
                {
                    client.CreateDirectory(current);
                }
            }
        }

        /// <summary>
        /// Buffers the whole object in memory. It serves both DownloadAsync and TryDownloadAsync,
        /// so missing objects surface here as FileNotFoundException.
        /// </summary>
        private async Task<byte[]> DownloadBytesViaStreamAsync(string objectKey, CancellationToken cancellationToken)
        {
            await using var ms = new MemoryStream();
            await DownloadToStreamAsync(objectKey, ms, cancellationToken);
            return ms.ToArray();
        }
    }

    /// <summary>
    /// Stores each object as a file under the root directory from the "path" setting, which is made
    /// absolute once at construction. The segments of a key become subdirectories.
    /// </summary>
    private sealed class LocalRemoteBackupClient : IRemoteBackupClient, IAsyncDisposable
    {
        private readonly string _rootPath;

        public LocalRemoteBackupClient(Dictionary<string, string> settings)
        {
            _rootPath = Path.GetFullPath(GetRequired(settings, "path"));
        }

        /// <summary>
        /// Leading separators are stripped so that Path.Combine does not treat the key as rooted
        /// and drop the root, and GetFullPath collapses ".." so the result can be checked. The
        /// check requires the root plus a separator, so a sibling such as "/bkX" does not pass as
        /// inside "/bk", and it ignores case. For example, root "/data/bk" with key "../etc/x"
        /// resolves to "/data/etc/x" and throws. A key that resolves to the root itself is
        /// accepted.
        /// </summary>
        private string SafeResolve(string objectKey)
        {
            // Reject object keys that escape the backup root (e.g. `..` components).
            var relativePart = objectKey.Replace('/', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar);
            var fullPath = Path.GetFullPath(Path.Combine(_rootPath, relativePart));
            var rootWithSeparator = _rootPath.EndsWith(Path.DirectorySeparatorChar) ? _rootPath : _rootPath + Path.DirectorySeparatorChar;
            if (!fullPath.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase) && !fullPath.Equals(_rootPath, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Path traversal attempt detected in objectKey.");
            }
            return fullPath;
        }

        /// <summary>
        /// Creates the parent directory first and rewinds the content, so the stream must be
        /// seekable.
        /// </summary>
        public async Task UploadAsync(string objectKey, Stream content, CancellationToken cancellationToken)
        {
            var path = SafeResolve(objectKey);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            content.Position = 0;

            // Write to a temp file in the same directory, then rename it over the target.
            var temp = $"{path}.{Guid.NewGuid().ToString("N")[..8]}.part";
            try
            {
                // CreateNew fails if the temp name already exists instead of writing into another
                // file, and the GUID-based suffix makes a collision unlikely. FileShare.None keeps
                // other processes out until the file is closed.
                await using (var fs = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, FileOptions.Asynchronous))
                {
                    await content.CopyToAsync(fs, cancellationToken);
                    // FlushAsync first moves the FileStream's own buffer to the operating system,
                    // so the Flush(true) that follows has all the data to write through.
                    await fs.FlushAsync(cancellationToken);
                    fs.Flush(true); // Force the data to disk before the rename
                }
                // The target name is never written to directly, so partial data only ever exists
                // under the temp name. The overwrite flag replaces any existing object in one
                // rename.
                File.Move(temp, path, overwrite: true);
            }
            catch
            {
                // Any failure, cancellation included, removes the temp file if it was created.
                // Cleanup errors are swallowed so that the rethrow below reports the original
                // exception.
                try
                {
                    if (File.Exists(temp))
                    {
                        File.Delete(temp);
                    }
                }
                catch
                {
                }
                throw;
            }
        }

        /// <inheritdoc cref="IRemoteBackupClient.GetObjectSizeAsync"/>
        public Task<long?> GetObjectSizeAsync(string objectKey, CancellationToken cancellationToken)
        {
            // FileInfo.Exists is false both for missing paths and for directories, so both cases
            // return null.
            var info = new FileInfo(SafeResolve(objectKey));
            return Task.FromResult<long?>(info.Exists ? info.Length : null);
        }

        /// <inheritdoc cref="IRemoteBackupClient.ListObjectSizesAsync"/>
        public Task<Dictionary<string, long>> ListObjectSizesAsync(string prefix, CancellationToken cancellationToken)
        {
            // A blank prefix lists the whole root; otherwise the prefix goes through SafeResolve
            // first. Keys are relative to the root and use '/', so root "/bk" with file
            // "/bk/snapshots/x/manifest.json" yields "snapshots/x/manifest.json". The dictionary
            // ignores case.
            var result = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            var directory = string.IsNullOrWhiteSpace(prefix) ? _rootPath : SafeResolve(prefix);
            if (!Directory.Exists(directory))
            {
                return Task.FromResult(result);
            }

            foreach (var file in Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // UploadAsync's temp file suffix; never a real uploaded object.
                if (file.EndsWith(".part", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                var relative = Path.GetRelativePath(_rootPath, file).Replace(Path.DirectorySeparatorChar, '/');
                result[relative] = new FileInfo(file).Length;
            }

            return Task.FromResult(result);
        }

        /// <summary>
        /// A missing object throws from File.OpenRead inside DownloadToStreamAsync.
        /// </summary>
        public async Task<byte[]> DownloadAsync(string objectKey, CancellationToken cancellationToken)
        {
            await using var ms = new MemoryStream();
            await DownloadToStreamAsync(objectKey, ms, cancellationToken);
            return ms.ToArray();
        }

        /// <summary>
        /// Checks for existence first and returns null when the file is missing. A file removed
        /// between that check and the read still throws.
        /// </summary>
        public async Task<byte[]?> TryDownloadAsync(string objectKey, CancellationToken cancellationToken)
        {
            var filePath = SafeResolve(objectKey);
            if (!File.Exists(filePath))
            {
                return null;
            }
            return await DownloadAsync(objectKey, cancellationToken);
        }

        /// <summary>
        /// The source is opened before the destination is reset, so a missing file leaves the
        /// destination untouched.
        /// </summary>
        public async Task DownloadToStreamAsync(string objectKey, Stream destination, CancellationToken cancellationToken)
        {
            var filePath = SafeResolve(objectKey);
            await using var fs = File.OpenRead(filePath);
            ResetWritableStream(destination);
            await fs.CopyToAsync(destination, cancellationToken);
        }

        /// <summary>
        /// After deleting the file, walks upward and removes each directory that is now empty,
        /// stopping at the root because its length is not greater. For example, deleting
        /// "/bk/a/b/f" removes "/bk/a/b" if empty, then "/bk/a" if empty, and keeps "/bk". Pruning
        /// errors are ignored, but errors from deleting the file itself propagate.
        /// </summary>
        public Task DeleteIfExistsAsync(string objectKey, CancellationToken cancellationToken)
        {
            var filePath = SafeResolve(objectKey);
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
                try
                {
                    var dir = Path.GetDirectoryName(filePath);
                    while (!string.IsNullOrEmpty(dir) && dir.Length > _rootPath.Length && dir.StartsWith(_rootPath, StringComparison.OrdinalIgnoreCase) && !Directory.EnumerateFileSystemEntries(dir).Any()) // Prune empty shard folders but keep backup root
                    {
                        Directory.Delete(dir);
                        dir = Path.GetDirectoryName(dir);
                    }
                }
                catch (IOException)
                {
                    // Parent may still be in use; ignore cleanup failure
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Lists every file below the prefix directory recursively, as root-relative keys with '/'
        /// separators. A blank prefix means the whole root, and a missing directory yields an empty
        /// list.
        /// </summary>
        public Task<List<string>> ListKeysAsync(string prefix, CancellationToken cancellationToken)
        {
            var directory = string.IsNullOrWhiteSpace(prefix) ? _rootPath : Path.GetFullPath(Path.Combine(_rootPath, prefix.Replace('/', Path.DirectorySeparatorChar)));
            var result = new List<string>();
            if (!Directory.Exists(directory))
            {
                return Task.FromResult(result);
            }

            foreach (var file in Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories))
            {
                var relative = Path.GetRelativePath(_rootPath, file).Replace(Path.DirectorySeparatorChar, '/');
                result.Add(relative);
            }
            return Task.FromResult(result);
        }

        /// <summary>
        /// Lists only the immediate child directories of the prefix, as root-relative paths with
        /// '/' separators.
        /// </summary>
        public Task<List<string>> ListSubDirectoriesAsync(string prefix, CancellationToken cancellationToken)
        {
            var directory = string.IsNullOrWhiteSpace(prefix) ? _rootPath : Path.GetFullPath(Path.Combine(_rootPath, prefix.Replace('/', Path.DirectorySeparatorChar)));
            var result = new List<string>();
            if (!Directory.Exists(directory))
            {
                return Task.FromResult(result);
            }

            foreach (var dir in Directory.EnumerateDirectories(directory))
            {
                var relative = Path.GetRelativePath(_rootPath, dir).Replace(Path.DirectorySeparatorChar, '/');
                result.Add(relative);
            }
            return Task.FromResult(result);
        }

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    /// <summary>
    /// The bucket, access key and secret key come from the required settings. A blank endpoint is
    /// passed as null, the region defaults to "us-east-1", and the optional handler lets the caller
    /// supply the HTTP pipeline.
    /// </summary>
    internal sealed class S3RemoteBackupClient : IRemoteBackupClient, IAsyncDisposable
    {
        private readonly S3CompatibleClient _client;
        private readonly string _bucket;

        public S3RemoteBackupClient(Dictionary<string, string> settings, HttpMessageHandler? handler = null)
        {
            _bucket = GetRequired(settings, "bucket");
            var accessKey = GetRequired(settings, "accessKey");
            var secretKey = GetRequired(settings, "secretKey");
            var endpoint = GetOptional(settings, "endpoint");
            var region = GetOptional(settings, "region") ?? "us-east-1";
            var forcePathStyle = GetBool(settings, "forcePathStyle", defaultValue: true); // Default on for MinIO-style custom endpoints
            _client = new S3CompatibleClient(accessKey, secretKey, string.IsNullOrWhiteSpace(endpoint) ? null : endpoint, region, forcePathStyle, handler);
        }

        public async Task UploadAsync(string objectKey, Stream content, CancellationToken cancellationToken)
        {
            // Rewinds before sending so that a stream read earlier uploads in full; the stream
            // must be seekable.
            content.Position = 0;
            await _client.PutObjectAsync(_bucket, objectKey, content, cancellationToken);
        }

        public async Task<byte[]> DownloadAsync(string objectKey, CancellationToken cancellationToken)
        {
            await using var ms = new MemoryStream();
            await DownloadToStreamAsync(objectKey, ms, cancellationToken);
            return ms.ToArray();
        }

        /// <summary>
        /// Only a 404 status becomes null; other status codes and transport errors propagate.
        /// </summary>
        public async Task<byte[]?> TryDownloadAsync(string objectKey, CancellationToken cancellationToken)
        {
            try
            {
                return await DownloadAsync(objectKey, cancellationToken);
            }
            catch (S3RequestException ex) when (ex.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                return null;
            }
        }

        /// <summary>
        /// Each read gets a fresh linked token source with its own idle limit, so the timer
        /// restarts after every chunk. With a limit T, a body that delivers a chunk every T/2 never
        /// times out, while a single gap longer than T does.
        /// </summary>
        public async Task DownloadToStreamAsync(string objectKey, Stream destination, CancellationToken cancellationToken)
        {
            using var resp = await _client.GetObjectAsync(_bucket, objectKey, cancellationToken);
            await using var s = await resp.Content.ReadAsStreamAsync(cancellationToken);
            ResetWritableStream(destination);
            // Read in chunks so a stalled body fails with a timeout instead of waiting forever.
            var buffer = new byte[81920];
            while (true)
            {
                using var idle = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken); // Timeout is idle-based (no bytes), not overall duration
                idle.CancelAfter(S3CompatibleClient.UploadIdleTimeout);
                int read;
                try
                {
                    read = await s.ReadAsync(buffer.AsMemory(), idle.Token);
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    // The filter separates an idle timeout from cancellation by the caller. Caller
                    // cancellation propagates as OperationCanceledException, and only the idle
                    // case becomes a TimeoutException.
                    throw new TimeoutException($"S3 download stalled: no data received for {S3CompatibleClient.UploadIdleTimeout.TotalSeconds} seconds.");
                }

                // A read of zero bytes means the response body has ended.
                if (read <= 0)
                {
                    break;
                }

                await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            }
        }

        public async Task DeleteIfExistsAsync(string objectKey, CancellationToken cancellationToken)
        {
            // Sends a single delete request with no existence check of its own.
            await _client.DeleteObjectAsync(_bucket, objectKey, cancellationToken);
        }

        public async Task<long?> GetObjectSizeAsync(string objectKey, CancellationToken cancellationToken)
        {
            // The size comes from a HEAD request, and its nullable result is passed through
            // unchanged.
            return await _client.HeadObjectAsync(_bucket, objectKey, cancellationToken);
        }

        /// <summary>
        /// The prefix is trimmed and given a trailing "/", so "snap" matches only keys under
        /// "snap/" and not "snapshot/...". A blank prefix lists the whole bucket. Pages are
        /// requested until the listing is no longer truncated.
        /// </summary>
        public async Task<Dictionary<string, long>> ListObjectSizesAsync(string prefix, CancellationToken cancellationToken)
        {
            var result = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            string? continuationToken = null;
            var normalizedPrefix = prefix.Trim().Trim('/');
            do
            {
                var page = await _client.ListObjectsV2Async(_bucket, string.IsNullOrWhiteSpace(normalizedPrefix) ? string.Empty : normalizedPrefix + "/", null, continuationToken, cancellationToken);
                foreach (var key in page.Keys)
                {
                    // -1 marks a key whose size the listing did not report.
                    result[key] = page.Sizes != null && page.Sizes.TryGetValue(key, out var size) ? size : -1;
                }
                // A truncated page that comes back without a continuation token also ends the
                // loop.
                continuationToken = page.IsTruncated ? page.NextContinuationToken : null;
            } while (!string.IsNullOrWhiteSpace(continuationToken));
            return result;
        }

        /// <summary>
        /// Uses the same prefix handling and paging as ListObjectSizesAsync but keeps only the
        /// keys, in the order the pages return them.
        /// </summary>
        public async Task<List<string>> ListKeysAsync(string prefix, CancellationToken cancellationToken)
        {
            var result = new List<string>();
            string? continuationToken = null;
            var normalizedPrefix = prefix.Trim().Trim('/');
            do
            {
                var page = await _client.ListObjectsV2Async(_bucket, string.IsNullOrWhiteSpace(normalizedPrefix) ? string.Empty : normalizedPrefix + "/", null, continuationToken, cancellationToken);
                result.AddRange(page.Keys);
                continuationToken = page.IsTruncated ? page.NextContinuationToken : null;
            } while (!string.IsNullOrWhiteSpace(continuationToken));
            return result;
        }

        /// <summary>
        /// The "/" delimiter makes the store roll deeper keys up into common prefixes, so only one
        /// level is returned. For example, "snapshots/abc/" becomes "snapshots/abc" after trimming.
        /// </summary>
        public async Task<List<string>> ListSubDirectoriesAsync(string prefix, CancellationToken cancellationToken)
        {
            var result = new List<string>();
            string? continuationToken = null;
            var normalizedPrefix = prefix.Trim().Trim('/');
            var s3Prefix = string.IsNullOrWhiteSpace(normalizedPrefix) ? string.Empty : normalizedPrefix + "/";
            do
            {
                var page = await _client.ListObjectsV2Async(_bucket, s3Prefix, "/", continuationToken, cancellationToken);
                result.AddRange(page.CommonPrefixes.Select(p => p.Trim('/')));
                continuationToken = page.IsTruncated ? page.NextContinuationToken : null;
            } while (!string.IsNullOrWhiteSpace(continuationToken));
            return result;
        }

        public async ValueTask DisposeAsync()
        {
            // Disposes the underlying HTTP-based client. The awaited completed task only satisfies
            // the async signature.
            _client.Dispose();
            await Task.CompletedTask;
        }
    }

    internal sealed partial class VerifyReader : IAsyncDisposable
    {
        private readonly BackupService _owner;
        private readonly IRemoteBackupClient _client;
        private readonly Dictionary<string, string> _resolved;
        private readonly string _dataKey;

        /// <summary>
        /// The client arrives as object and is cast here, so a value that is not an
        /// IRemoteBackupClient throws InvalidCastException at construction. The data key is kept
        /// for verifying the manifest MAC.
        /// </summary>
        internal VerifyReader(BackupService owner, BackupProvider provider, object client, Dictionary<string, string> resolved, string dataKey)
        {
            _owner = owner;
            Provider = provider;
            _client = (IRemoteBackupClient)client;
            _resolved = resolved;
            _dataKey = dataKey;
        }

        public BackupProvider Provider { get; }

        /// <summary>
        /// An id that fails IsSafeSnapshotId throws ArgumentException before any object key is
        /// built from it. The manifest is read from "snapshots/{id}/manifest.json" under the
        /// resolved provider settings.
        /// </summary>
        public async Task<BackupManifest?> LoadManifestAsync(string snapshotId, CancellationToken cancellationToken)
        {
            if (!IsSafeSnapshotId(snapshotId))
            {
                throw new ArgumentException("Invalid snapshot id");
            }
            var manifestKey = BuildObjectKey(_resolved, $"snapshots/{snapshotId}", "manifest.json");
            return await _owner.TryDownloadJsonAsync<BackupManifest>(_client, manifestKey, cancellationToken);
        }

        /// <summary>
        /// The order of checks decides the result: a snapshot id mismatch wins first, then a
        /// missing MAC, then MAC verification with the data key. The id check ignores case, so a
        /// manifest for "abc" checked as "ABC" passes it, and a manifest with a blank SnapshotId
        /// skips the id check entirely.
        /// </summary>
        public ManifestCheck CheckManifest(string snapshotId, BackupManifest manifest)
        {
            if (!string.IsNullOrWhiteSpace(manifest.SnapshotId) && !manifest.SnapshotId.Equals(snapshotId, StringComparison.OrdinalIgnoreCase))
            {
                return ManifestCheck.WrongSnapshot;
            }
            if (string.IsNullOrWhiteSpace(manifest.Mac))
            {
                return ManifestCheck.Unsigned;
            }
            if (!BackupObjectCrypto.VerifyManifestMac(manifest, _dataKey))
            {
                return ManifestCheck.BadSignature;
            }
            return ManifestCheck.Signed;
        }

        /// <inheritdoc cref="BackupService.IsSafeObjectKey(string)"/>
        public static bool IsSafeKey(string objectKey) => IsSafeObjectKey(objectKey);

        /// <inheritdoc cref="IRemoteBackupClient.GetObjectSizeAsync"/>
        public Task<long?> GetObjectSizeAsync(string objectKey, CancellationToken cancellationToken) => _client.GetObjectSizeAsync(objectKey, cancellationToken);

        /// <inheritdoc cref="IRemoteBackupClient.DownloadToStreamAsync"/>
        public Task DownloadObjectAsync(string objectKey, Stream destination, CancellationToken cancellationToken) => _client.DownloadToStreamAsync(objectKey, destination, cancellationToken);
    }
}
