using System.Net;

namespace FileServerLib.Services.S3;

/// <summary>
/// One request to the S3 endpoint: the raw (still percent-encoded) path and query as the client
/// sent them, which SigV4 canonicalizes, plus decoded access to headers and query parameters.
/// </summary>
public sealed class S3Request
{
    private readonly Dictionary<string, string> _query = new(StringComparer.Ordinal);

    public S3Request(HttpListenerRequest request)
    {
        Request = request;
        Method = request.HttpMethod.ToUpperInvariant();
        var raw = request.RawUrl ?? "/";
        var q = raw.IndexOf('?');
        RawPath = q < 0 ? raw : raw[..q];
        RawQuery = q < 0 ? "" : raw[(q + 1)..];
        foreach (var pair in RawQuery.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = pair.IndexOf('=');
            var rawName = eq < 0 ? pair : pair[..eq];
            var rawValue = eq < 0 ? "" : pair[(eq + 1)..];
            var name = S3Url.DecodeBytes(rawName, formUnescape: true);
            var value = S3Url.DecodeBytes(rawValue, formUnescape: true);
            if (name == null || value == null) continue;
            // The first occurrence of a name wins.
            _query.TryAdd(System.Text.Encoding.UTF8.GetString(name), System.Text.Encoding.UTF8.GetString(value));
        }
    }

    public HttpListenerRequest Request { get; }
    public string Method { get; }
    public string RawPath { get; }
    public string RawQuery { get; }

    public string? Header(string name) => Request.Headers[name];

    /// <summary>The decoded value of a query parameter ("" for a bare name), or null when absent.</summary>
    public string? Q(string name) => _query.TryGetValue(name, out var v) ? v : null;
}
