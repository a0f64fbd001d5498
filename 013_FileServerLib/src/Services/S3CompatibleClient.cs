using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace FileServerLib.Services;

/// <summary>
/// Minimal outbound S3 client (AWS Signature Version 4, header form) for the backup provider:
/// put, get, head, delete and ListObjectsV2, path-style or virtual-hosted.
/// </summary>
internal sealed class S3CompatibleClient : IDisposable
{
    /// <summary>Longest wait for bytes on a transfer before it counts as stalled.</summary>
    public static readonly TimeSpan UploadIdleTimeout = TimeSpan.FromMinutes(2);

    private const string EmptySha256 = "e3b0c44298fc1c149afbf4c8996fb92427ae41e4649b934ca495991b7852b855";
    private readonly string _accessKey;
    private readonly string _secretKey;
    private readonly Uri _endpoint;
    private readonly string _region;
    private readonly bool _forcePathStyle;
    private readonly HttpClient _http;

    public S3CompatibleClient(string accessKey, string secretKey, string? endpoint, string region, bool forcePathStyle, HttpMessageHandler? handler)
    {
        _accessKey = accessKey;
        _secretKey = secretKey;
        _region = string.IsNullOrWhiteSpace(region) ? "us-east-1" : region;
        var ep = string.IsNullOrWhiteSpace(endpoint) ? $"https://s3.{_region}.amazonaws.com" : endpoint.Trim();
        if (!ep.Contains("://", StringComparison.Ordinal))
        {
            ep = "https://" + ep;
        }
        _endpoint = new Uri(ep.TrimEnd('/') + "/");
        _forcePathStyle = forcePathStyle;
        _http = handler is null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);
        _http.Timeout = Timeout.InfiniteTimeSpan;
    }

    public async Task PutObjectAsync(string bucket, string key, Stream content, CancellationToken ct)
    {
        var start = content.CanSeek ? content.Position : 0;
        string payloadHash;
        if (content.CanSeek)
        {
            payloadHash = Convert.ToHexStringLower(await SHA256.HashDataAsync(content, ct));
            content.Position = start;
        }
        else
        {
            payloadHash = "UNSIGNED-PAYLOAD";
        }
        var body = new StreamContent(new NonDisposingStream(content));
        if (content.CanSeek)
        {
            body.Headers.ContentLength = content.Length - start;
        }
        body.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        using var resp = await SendAsync(HttpMethod.Put, bucket, key, null, body, payloadHash, ct);
        await EnsureSuccessAsync(resp, ct);
    }

    /// <summary>The caller disposes the response and reads its body.</summary>
    public async Task<HttpResponseMessage> GetObjectAsync(string bucket, string key, CancellationToken ct)
    {
        var resp = await SendAsync(HttpMethod.Get, bucket, key, null, null, EmptySha256, ct, HttpCompletionOption.ResponseHeadersRead);
        try
        {
            await EnsureSuccessAsync(resp, ct);
        }
        catch
        {
            resp.Dispose();
            throw;
        }
        return resp;
    }

    public async Task<long?> HeadObjectAsync(string bucket, string key, CancellationToken ct)
    {
        using var resp = await SendAsync(HttpMethod.Head, bucket, key, null, null, EmptySha256, ct);
        if (resp.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }
        await EnsureSuccessAsync(resp, ct);
        return resp.Content.Headers.ContentLength ?? -1;
    }

    public async Task DeleteObjectAsync(string bucket, string key, CancellationToken ct)
    {
        using var resp = await SendAsync(HttpMethod.Delete, bucket, key, null, null, EmptySha256, ct);
        if (resp.StatusCode == HttpStatusCode.NotFound)
        {
            return;
        }
        await EnsureSuccessAsync(resp, ct);
    }

    public async Task<S3ListPage> ListObjectsV2Async(string bucket, string prefix, string? delimiter, string? continuationToken, CancellationToken ct)
    {
        var query = new SortedDictionary<string, string>(StringComparer.Ordinal) { ["list-type"] = "2" };
        if (!string.IsNullOrEmpty(prefix)) query["prefix"] = prefix;
        if (!string.IsNullOrEmpty(delimiter)) query["delimiter"] = delimiter;
        if (!string.IsNullOrEmpty(continuationToken)) query["continuation-token"] = continuationToken;
        using var resp = await SendAsync(HttpMethod.Get, bucket, null, query, null, EmptySha256, ct);
        await EnsureSuccessAsync(resp, ct);
        var xml = XDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
        var root = xml.Root!;
        IEnumerable<XElement> Children(XElement e, string name) => e.Elements().Where(x => x.Name.LocalName == name);
        string? Value(XElement e, string name) => Children(e, name).FirstOrDefault()?.Value;

        var keys = new List<string>();
        var sizes = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        foreach (var c in Children(root, "Contents"))
        {
            var k = Value(c, "Key");
            if (k == null) continue;
            keys.Add(k);
            if (long.TryParse(Value(c, "Size"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var size)) sizes[k] = size;
        }
        var prefixes = Children(root, "CommonPrefixes").Select(p => Value(p, "Prefix")).Where(p => p != null).Select(p => p!).ToList();
        var truncated = string.Equals(Value(root, "IsTruncated"), "true", StringComparison.OrdinalIgnoreCase);
        return new S3ListPage(keys, prefixes, truncated, Value(root, "NextContinuationToken") ?? string.Empty, sizes);
    }

    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string bucket, string? key,
        SortedDictionary<string, string>? query, HttpContent? content, string payloadHash, CancellationToken ct,
        HttpCompletionOption completion = HttpCompletionOption.ResponseContentRead)
    {
        var host = _endpoint.IsDefaultPort ? _endpoint.Host : $"{_endpoint.Host}:{_endpoint.Port}";
        var basePath = _endpoint.AbsolutePath.TrimEnd('/');
        string path;
        if (_forcePathStyle)
        {
            path = basePath + "/" + UriEncode(bucket, false) + (key is null ? "/" : "/" + UriEncode(key.TrimStart('/'), true));
        }
        else
        {
            host = bucket + "." + host;
            path = basePath + "/" + (key is null ? "" : UriEncode(key.TrimStart('/'), true));
        }
        var canonicalQuery = query is null ? "" : string.Join("&", query.Select(kv => UriEncode(kv.Key, false) + "=" + UriEncode(kv.Value, false)));
        var uri = new Uri($"{_endpoint.Scheme}://{host}{path}{(canonicalQuery.Length > 0 ? "?" + canonicalQuery : "")}");

        var now = DateTime.UtcNow;
        var amzDate = now.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
        var date = now.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        var canonicalHeaders = $"host:{host}\nx-amz-content-sha256:{payloadHash}\nx-amz-date:{amzDate}\n";
        const string signedHeaders = "host;x-amz-content-sha256;x-amz-date";
        var canonicalRequest = $"{method.Method}\n{path}\n{canonicalQuery}\n{canonicalHeaders}\n{signedHeaders}\n{payloadHash}";
        var scope = $"{date}/{_region}/s3/aws4_request";
        var stringToSign = $"AWS4-HMAC-SHA256\n{amzDate}\n{scope}\n{Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(canonicalRequest)))}";
        var kDate = HMACSHA256.HashData(Encoding.UTF8.GetBytes("AWS4" + _secretKey), Encoding.UTF8.GetBytes(date));
        var kRegion = HMACSHA256.HashData(kDate, Encoding.UTF8.GetBytes(_region));
        var kService = HMACSHA256.HashData(kRegion, "s3"u8.ToArray());
        var kSigning = HMACSHA256.HashData(kService, "aws4_request"u8.ToArray());
        var signature = Convert.ToHexStringLower(HMACSHA256.HashData(kSigning, Encoding.UTF8.GetBytes(stringToSign)));

        var request = new HttpRequestMessage(method, uri) { Content = content };
        request.Headers.Host = host;
        request.Headers.TryAddWithoutValidation("x-amz-date", amzDate);
        request.Headers.TryAddWithoutValidation("x-amz-content-sha256", payloadHash);
        request.Headers.TryAddWithoutValidation("Authorization",
            $"AWS4-HMAC-SHA256 Credential={_accessKey}/{scope}, SignedHeaders={signedHeaders}, Signature={signature}");
        using (request)
        {
            return await _http.SendAsync(request, completion, ct);
        }
    }

    private static async Task EnsureSuccessAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        if (resp.IsSuccessStatusCode)
        {
            return;
        }
        string code = resp.StatusCode.ToString();
        string message = $"S3 request failed with HTTP {(int)resp.StatusCode}";
        string? region = null;
        try
        {
            var text = await resp.Content.ReadAsStringAsync(ct);
            if (!string.IsNullOrWhiteSpace(text))
            {
                var root = XDocument.Parse(text).Root;
                code = root?.Elements().FirstOrDefault(e => e.Name.LocalName == "Code")?.Value ?? code;
                var m = root?.Elements().FirstOrDefault(e => e.Name.LocalName == "Message")?.Value;
                if (!string.IsNullOrWhiteSpace(m)) message = $"{message}: {m}";
                region = root?.Elements().FirstOrDefault(e => e.Name.LocalName == "Region")?.Value;
            }
        }
        catch
        {
            // HEAD responses and proxies may carry no XML body
        }
        throw new S3RequestException(resp.StatusCode, code, message)
        {
            Region = region!,
            BucketRegionHeader = resp.Headers.TryGetValues("x-amz-bucket-region", out var v) ? v.FirstOrDefault()! : null!
        };
    }

    private static string UriEncode(string value, bool keepSlash)
    {
        var sb = new StringBuilder(value.Length * 2);
        foreach (var b in Encoding.UTF8.GetBytes(value))
        {
            var c = (char)b;
            if (c is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or '-' or '_' or '.' or '~' || (keepSlash && c == '/'))
            {
                sb.Append(c);
            }
            else
            {
                sb.Append('%').Append(b.ToString("X2", CultureInfo.InvariantCulture));
            }
        }
        return sb.ToString();
    }

    public void Dispose() => _http.Dispose();

    /// <summary>Keeps HttpClient from closing the caller's stream.</summary>
    private sealed class NonDisposingStream(Stream inner) : Stream
    {
        public override bool CanRead => inner.CanRead;
        public override bool CanSeek => inner.CanSeek;
        public override bool CanWrite => false;
        public override long Length => inner.Length;
        public override long Position { get => inner.Position; set => inner.Position = value; }
        public override void Flush() { }
        public override int Read(byte[] buffer, int offset, int count) => inner.Read(buffer, offset, count);
        public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default) => inner.ReadAsync(buffer, cancellationToken);
        public override long Seek(long offset, SeekOrigin origin) => inner.Seek(offset, origin);
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
