using System.Net;
using System.Security.Cryptography;
using System.Text;
using FileServerLib.Http;
using FileServerLib.Models;

namespace FileServerLib.Services.S3;

/// <summary>
/// The S3-compatible endpoint under /s3/ (path-style: /s3/{bucket}/{key}). Requests are signed
/// with AWS Signature V4 using an access key from <see cref="S3KeyService"/>; each key maps
/// bucket names to folders of its owner, whose own permissions still apply. Supported:
/// ListBuckets, HeadBucket, ListObjectsV2, GetObject/HeadObject (with ranges), PutObject and
/// DeleteObject.
/// </summary>
public sealed class S3Gateway : IDisposable
{
    private const string Prefix = "/s3";

    private readonly FileServerConfig _config;
    private readonly FileSystemService _files;
    private readonly UserManager _users;
    private readonly PathPermissionService _rbac;
    private readonly S3KeyService _keys;
    private readonly ServerEventHub _events;
    private readonly CacheService _cache;
    private readonly VersionService _versions;
    private readonly S3ObjectStore _store;
    private Timer? _lifetimeTimer;
    private int _disposed;

    public event Action<string>? LogMessage;

    public S3Gateway(FileServerConfig config, FileSystemService files, UserManager users, PathPermissionService rbac,
        S3KeyService keys, ServerEventHub events, CacheService cache, VersionService versions)
    {
        _config = config;
        _files = files;
        _users = users;
        _rbac = rbac;
        _keys = keys;
        _events = events;
        _cache = cache;
        _versions = versions;
        _store = new S3ObjectStore(config.RootDirectory, 256L * 1024 * 1024, msg => LogMessage?.Invoke("[S3] " + msg));
    }

    /// <summary>Disposes the gateway once its server is gone (<paramref name="isRunning"/> returns null).</summary>
    public void WatchLifetime(Func<bool?> isRunning)
    {
        _lifetimeTimer = new Timer(_ =>
        {
            if (isRunning() == null) Dispose();
        }, null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
    }

    public async Task HandleAsync(HttpListenerContext context)
    {
        var requestId = Convert.ToHexString(RandomNumberGenerator.GetBytes(8));
        var response = context.Response;
        response.Headers["x-amz-request-id"] = requestId;
        var resource = context.Request.Url?.AbsolutePath ?? Prefix;
        try
        {
            if (!_config.S3GatewayEnabled || !_config.EnableAuth)
                throw S3Errors.AccessDenied("The S3 gateway is switched off on this server.");

            var request = new S3Request(context.Request);
            var auth = S3SigV4.ParseAuth(request, _config.S3Region, DateTime.UtcNow);
            var key = _keys.Find(auth.AccessKeyId) ?? throw new S3Exception(403, "InvalidAccessKeyId", "The AWS Access Key Id you provided does not exist in our records.");
            var secret = _keys.GetSecret(key) ?? throw S3Errors.AccessDenied("Access Denied");
            var computed = S3SigV4.Compute(request, auth, secret);
            if (!S3SigV4.SignatureMatches(computed.Signature, auth.Signature))
                throw new S3Exception(403, "SignatureDoesNotMatch", "The request signature we calculated does not match the signature you provided.");
            if (S3SigV4.FirstUnsignedSensitiveHeader(request, auth) is { } unsigned)
                throw S3Errors.AccessDenied("There were headers present in the request which were not signed").With("HeadersNotSigned", unsigned);
            if (!_keys.IsUsable(key, DateTime.UtcNow, out var owner) || owner == null)
                throw S3Errors.AccessDenied("Access Denied");
            _keys.Touch(key);

            var (bucket, objectKey) = SplitPath(context.Request.Url?.AbsolutePath ?? Prefix);
            if (bucket == null)
            {
                if (request.Method != "GET") throw new S3Exception(405, "MethodNotAllowed", "The specified method is not allowed against this resource.");
                await SendXmlAsync(response, 200, ListBuckets(key, owner));
                return;
            }

            var mapping = key.Buckets.FirstOrDefault(b => string.Equals(b.Name, bucket, StringComparison.Ordinal))
                ?? throw new S3Exception(404, "NoSuchBucket", "The specified bucket does not exist.");
            var write = request.Method is "PUT" or "POST" or "DELETE";
            if (write && key.ReadOnly) throw S3Errors.AccessDenied("This access key is read-only.");
            var permission = request.Method switch
            {
                "PUT" or "POST" => FilePermission.Upload,
                "DELETE" => FilePermission.Delete,
                _ => objectKey == null ? FilePermission.View : FilePermission.Download
            };

            RequestAccess.Begin(owner, permission, _rbac);
            try
            {
                var bucketPath = RequestAccess.Require(mapping.Path, FilePermission.View);
                if (objectKey == null)
                {
                    switch (request.Method)
                    {
                        case "HEAD":
                            response.StatusCode = 200;
                            response.Close();
                            return;
                        case "GET":
                            await SendXmlAsync(response, 200, ListObjects(request, bucket, bucketPath));
                            return;
                        default:
                            throw new S3Exception(501, "NotImplemented", "A header you provided implies functionality that is not implemented.");
                    }
                }

                var path = PathGuard.NormalizeRelative(bucketPath.TrimEnd('/') + "/" + objectKey)
                    ?? throw S3Errors.InvalidArgument("Invalid object key");
                if (!PathGuard.IsWithin(_files.GetFullPath(path), _files.GetFullPath(bucketPath)))
                    throw S3Errors.AccessDenied("Access Denied");
                path = RequestAccess.Require(path, permission);
                if (_files.IsInsideEncryptedFolder(path))
                    throw S3Errors.AccessDenied("Objects inside encrypted folders are not available over S3.");

                switch (request.Method)
                {
                    case "GET":
                    case "HEAD":
                        await GetObjectAsync(context, path);
                        return;
                    case "PUT":
                        if (request.Header("x-amz-copy-source") != null)
                            throw new S3Exception(501, "NotImplemented", "CopyObject is not implemented.");
                        await PutObjectAsync(context, auth, path, owner);
                        return;
                    case "DELETE":
                        if (_files.GetFileInfo(path) is { IsDirectory: false })
                        {
                            _files.Delete(path);
                            _cache.InvalidatePath(ParentOf(path));
                            _events.Publish(ServerEventTypes.FileDeleted, owner.Username, path, "deleted over S3");
                        }
                        response.StatusCode = 204;
                        response.Close();
                        return;
                    default:
                        throw new S3Exception(501, "NotImplemented", "A header you provided implies functionality that is not implemented.");
                }
            }
            finally
            {
                RequestAccess.End();
            }
        }
        catch (S3Exception ex)
        {
            await SendXmlAsync(response, ex.StatusCode, S3Xml.Error(ex, requestId, resource));
        }
        catch (RequestRejectedException ex)
        {
            var error = ex.StatusCode switch
            {
                404 => new S3Exception(404, "NoSuchKey", ex.Message),
                413 => new S3Exception(400, "EntityTooLarge", ex.Message),
                507 => new S3Exception(507, "InsufficientStorage", ex.Message),
                400 => S3Errors.InvalidArgument(ex.Message),
                _ => S3Errors.AccessDenied(ex.Message)
            };
            await SendXmlAsync(response, error.StatusCode, S3Xml.Error(error, requestId, resource));
        }
    }

    private static (string? Bucket, string? Key) SplitPath(string absolutePath)
    {
        var rest = absolutePath.Length > Prefix.Length ? absolutePath[Prefix.Length..].TrimStart('/') : string.Empty;
        if (rest.Length == 0) return (null, null);
        var slash = rest.IndexOf('/');
        if (slash < 0) return (rest, null);
        var key = rest[(slash + 1)..];
        return (rest[..slash], key.Length == 0 ? null : key);
    }

    private static string ParentOf(string path)
    {
        var slash = path.LastIndexOf('/');
        return slash > 0 ? path[..slash] : "/";
    }

    private byte[] ListBuckets(S3KeyRecord key, User owner) => S3Xml.Build(w =>
    {
        w.WriteStartElement("ListAllMyBucketsResult", S3Xml.Namespace);
        w.WriteStartElement("Owner");
        S3Xml.Element(w, "ID", owner.Username);
        S3Xml.Element(w, "DisplayName", owner.Username);
        w.WriteEndElement();
        w.WriteStartElement("Buckets");
        foreach (var b in key.Buckets)
        {
            w.WriteStartElement("Bucket");
            S3Xml.Element(w, "Name", b.Name);
            S3Xml.Element(w, "CreationDate", S3Time.Iso(key.CreatedUtc));
            w.WriteEndElement();
        }
        w.WriteEndElement();
        w.WriteEndElement();
    });

    /// <summary>ListObjectsV2 (and the v1 form) with prefix, delimiter, max-keys and start-after/continuation.</summary>
    private byte[] ListObjects(S3Request request, string bucket, string bucketPath)
    {
        var prefix = request.Q("prefix") ?? string.Empty;
        var delimiter = request.Q("delimiter");
        var maxKeys = int.TryParse(request.Q("max-keys"), out var mk) ? Math.Clamp(mk, 0, 1000) : 1000;
        var after = request.Q("continuation-token") is { } token
            ? Encoding.UTF8.GetString(Convert.FromBase64String(token))
            : request.Q("start-after") ?? request.Q("marker") ?? string.Empty;
        var root = _files.GetFullPath(bucketPath);
        var entries = new List<(string Key, FileInfo Info)>();
        if (Directory.Exists(root))
        {
            foreach (var file in Directory.EnumerateFiles(root, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true }))
            {
                var rel = Path.GetRelativePath(root, file).Replace(Path.DirectorySeparatorChar, '/');
                if (rel.Split('/').Any(s => s.StartsWith('.'))) continue;
                if (!rel.StartsWith(prefix, StringComparison.Ordinal)) continue;
                entries.Add((rel, new FileInfo(file)));
            }
        }
        entries.Sort((a, b) => string.CompareOrdinal(a.Key, b.Key));

        var contents = new List<(string Key, FileInfo Info)>();
        var prefixes = new SortedSet<string>(StringComparer.Ordinal);
        string? last = null;
        var truncated = false;
        foreach (var entry in entries)
        {
            if (string.CompareOrdinal(entry.Key, after) <= 0) continue;
            string? common = null;
            if (!string.IsNullOrEmpty(delimiter))
            {
                var idx = entry.Key.IndexOf(delimiter, prefix.Length, StringComparison.Ordinal);
                if (idx >= 0) common = entry.Key[..(idx + delimiter.Length)];
            }
            if (common != null && prefixes.Contains(common)) continue;
            if (contents.Count + prefixes.Count >= maxKeys)
            {
                truncated = true;
                break;
            }
            if (common != null) prefixes.Add(common); else contents.Add(entry);
            last = common ?? entry.Key;
        }

        var v2 = request.Q("list-type") == "2";
        return S3Xml.Build(w =>
        {
            w.WriteStartElement("ListBucketResult", S3Xml.Namespace);
            S3Xml.Element(w, "Name", bucket);
            S3Xml.Element(w, "Prefix", prefix);
            if (!string.IsNullOrEmpty(delimiter)) S3Xml.Element(w, "Delimiter", delimiter);
            S3Xml.Element(w, "MaxKeys", maxKeys);
            S3Xml.Element(w, "IsTruncated", truncated);
            if (v2)
            {
                S3Xml.Element(w, "KeyCount", contents.Count + prefixes.Count);
                if (truncated && last != null) S3Xml.Element(w, "NextContinuationToken", Convert.ToBase64String(Encoding.UTF8.GetBytes(last)));
            }
            else if (truncated && last != null)
            {
                S3Xml.Element(w, "NextMarker", last);
            }
            foreach (var (k, info) in contents)
            {
                w.WriteStartElement("Contents");
                S3Xml.Element(w, "Key", k);
                S3Xml.Element(w, "LastModified", S3Time.Iso(info.LastWriteTimeUtc));
                S3Xml.Element(w, "ETag", _store.GetEtag(bucketPath.TrimEnd('/') + "/" + k, info.Length, info.LastWriteTimeUtc));
                S3Xml.Element(w, "Size", info.Length);
                S3Xml.Element(w, "StorageClass", "STANDARD");
                w.WriteEndElement();
            }
            foreach (var p in prefixes)
            {
                w.WriteStartElement("CommonPrefixes");
                S3Xml.Element(w, "Prefix", p);
                w.WriteEndElement();
            }
            w.WriteEndElement();
        });
    }

    private async Task GetObjectAsync(HttpListenerContext context, string path)
    {
        var info = _files.GetFileInfo(path);
        if (info == null || info.IsDirectory)
            throw new S3Exception(404, "NoSuchKey", "The specified key does not exist.");
        var full = _files.GetFullPath(path);
        var fileInfo = new FileInfo(full);
        var meta = _store.GetMeta(path, fileInfo.Length, fileInfo.LastWriteTimeUtc);
        await RangeResponder.ServeFileAsync(context, full, null, meta?.ContentType ?? MimeTypeService.GetMimeType(full));
    }

    private async Task PutObjectAsync(HttpListenerContext context, S3AuthInfo auth, string path, User owner)
    {
        if (S3SigV4.IsStreamingPayload(auth.PayloadHash))
            throw new S3Exception(501, "NotImplemented", "Streaming (aws-chunked) uploads are not supported; send the payload hash or UNSIGNED-PAYLOAD.");
        var request = context.Request;
        var max = _config.S3MaxObjectBytes > 0 ? _config.S3MaxObjectBytes : long.MaxValue;
        if (request.ContentLength64 > max)
            throw new S3Exception(400, "EntityTooLarge", "Your proposed upload exceeds the maximum allowed object size.");
        var name = path[(path.LastIndexOf('/') + 1)..];
        if (!PathGuard.IsSafeFileName(name) || !_files.IsFileNameAllowed(name, out _))
            throw S3Errors.InvalidArgument("This object key cannot be stored.");
        var folder = ParentOf(path);
        EnsureFolders(folder);

        var temp = Path.Combine(Path.GetTempPath(), "fsmultipart_s3_" + Guid.NewGuid().ToString("N"));
        try
        {
            string sha256Hex, md5Hex;
            long length = 0;
            await using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, useAsync: true))
            using (var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            using (var md5 = IncrementalHash.CreateHash(HashAlgorithmName.MD5))
            {
                var buffer = new byte[81920];
                int n;
                while ((n = await request.InputStream.ReadAsync(buffer)) > 0)
                {
                    length += n;
                    if (length > max) throw new S3Exception(400, "EntityTooLarge", "Your proposed upload exceeds the maximum allowed object size.");
                    sha.AppendData(buffer, 0, n);
                    md5.AppendData(buffer, 0, n);
                    await output.WriteAsync(buffer.AsMemory(0, n));
                }
                sha256Hex = S3Url.Hex(sha.GetHashAndReset());
                md5Hex = S3Url.Hex(md5.GetHashAndReset());
            }
            if (auth.PayloadHash != S3SigV4.UnsignedPayload && !string.Equals(auth.PayloadHash, sha256Hex, StringComparison.OrdinalIgnoreCase))
                throw new S3Exception(400, "XAmzContentSHA256Mismatch", "The provided 'x-amz-content-sha256' header does not match what was computed.");
            if (request.Headers["Content-MD5"] is { Length: > 0 } contentMd5
                && !string.Equals(Convert.ToBase64String(Convert.FromHexString(md5Hex)), contentMd5, StringComparison.Ordinal))
                throw new S3Exception(400, "BadDigest", "The Content-MD5 you specified did not match what we received.");

            await using (var input = File.OpenRead(temp))
            {
                if (!await _files.SaveUploadedFileAsync(folder, name, input))
                    throw new S3Exception(500, "InternalError", "The object could not be stored.");
            }
            var full = _files.GetFullPath(path);
            var stored = new FileInfo(full);
            var etag = "\"" + md5Hex + "\"";
            _store.SetEtag(path, stored.Length, stored.LastWriteTimeUtc, etag);
            if (!string.IsNullOrEmpty(request.ContentType))
                _store.SetMeta(path, stored.Length, stored.LastWriteTimeUtc, new S3ObjectMeta { ContentType = request.ContentType });
            _cache.InvalidatePath(folder);
            _events.Publish(ServerEventTypes.FileUploaded, owner.Username, path, "uploaded over S3");
            context.Response.StatusCode = 200;
            context.Response.Headers["ETag"] = etag;
            context.Response.Close();
        }
        finally
        {
            try { File.Delete(temp); } catch { }
        }
    }

    /// <summary>Creates the missing folders of an object key, each checked for CreateFolder.</summary>
    private void EnsureFolders(string folder)
    {
        var current = "/";
        foreach (var segment in folder.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            var next = PathGuard.Combine(current, segment) ?? throw S3Errors.InvalidArgument("Invalid object key");
            var existing = _files.GetFileInfo(next);
            if (existing == null)
            {
                RequestAccess.Require(next, FilePermission.CreateFolder);
                if (!_files.CreateFolder(current, segment)) throw S3Errors.InvalidArgument("Invalid object key");
            }
            else if (!existing.IsDirectory)
            {
                throw S3Errors.InvalidArgument("A file is in the way of this object key.");
            }
            current = next;
        }
    }

    private static async Task SendXmlAsync(HttpListenerResponse response, int status, byte[] xml)
    {
        try
        {
            response.StatusCode = status;
            response.ContentType = "application/xml";
            response.ContentLength64 = xml.Length;
            await response.OutputStream.WriteAsync(xml);
        }
        catch (HttpListenerException) { }
        catch (InvalidOperationException) { }
        finally
        {
            try { response.Close(); } catch { }
        }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _lifetimeTimer?.Dispose();
        _store.Dispose();
    }
}
