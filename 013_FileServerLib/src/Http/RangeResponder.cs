using System.Globalization;
using System.Net;

namespace FileServerLib.Http;

/// <summary>What <see cref="RangeResponder.ServeFileAsync"/> sent.</summary>
public readonly record struct RangeServeResult(int StatusCode, long BytesSent, bool CountsAsDownload);

/// <summary>Serves files with ETag revalidation and single byte ranges (HTTP 206).</summary>
public static class RangeResponder
{
    public static async Task<RangeServeResult> ServeFileAsync(HttpListenerContext context, string fullPath, string? downloadName,
        string contentType, bool forceAttachment = false, string? cacheControl = null)
    {
        var response = context.Response;
        var info = new FileInfo(fullPath);
        if (!info.Exists)
        {
            response.StatusCode = 404;
            await HttpHelpers.SendJsonAsync(response, Models.ApiResponse.Error("File not found"));
            return new RangeServeResult(404, 0, false);
        }

        var etag = BuildETag(info, null);
        response.Headers["ETag"] = etag;
        response.Headers["Accept-Ranges"] = "bytes";
        response.Headers["Last-Modified"] = info.LastWriteTimeUtc.ToString("R", CultureInfo.InvariantCulture);
        if (!string.IsNullOrEmpty(cacheControl)) response.Headers["Cache-Control"] = cacheControl;
        if (context.Request.Headers["If-None-Match"] == etag)
        {
            response.StatusCode = 304;
            response.Close();
            return new RangeServeResult(304, 0, false);
        }

        response.ContentType = contentType;
        var name = downloadName ?? info.Name;
        if (downloadName != null || forceAttachment)
            response.Headers["Content-Disposition"] = HttpHelpers.BuildContentDisposition(forceAttachment ? "attachment" : "inline", name);
        HttpHelpers.ApplyUserContentSafety(response, name);

        long length = info.Length;
        long start = 0, end = length - 1;
        int status = 200;
        var range = context.Request.Headers["Range"];
        var ifRange = context.Request.Headers["If-Range"];
        if (!string.IsNullOrEmpty(range) && (string.IsNullOrEmpty(ifRange) || ifRange == etag))
        {
            if (!TryParseRange(range, length, out start, out end))
            {
                response.StatusCode = 416;
                response.Headers["Content-Range"] = $"bytes */{length}";
                response.Close();
                return new RangeServeResult(416, 0, false);
            }
            status = 206;
            response.StatusCode = 206;
            response.Headers["Content-Range"] = $"bytes {start}-{end}/{length}";
        }

        long toSend = length == 0 ? 0 : end - start + 1;
        response.ContentLength64 = toSend;
        long sent = 0;
        if (!string.Equals(context.Request.HttpMethod, "HEAD", StringComparison.OrdinalIgnoreCase) && toSend > 0)
        {
            await using var stream = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 81920, useAsync: true);
            stream.Seek(start, SeekOrigin.Begin);
            var buffer = new byte[81920];
            try
            {
                while (sent < toSend)
                {
                    int read = await stream.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, toSend - sent)));
                    if (read <= 0) break;
                    await response.OutputStream.WriteAsync(buffer.AsMemory(0, read));
                    sent += read;
                }
            }
            catch (HttpListenerException)
            {
                return new RangeServeResult(status, sent, false);
            }
        }
        try { response.Close(); } catch { }
        // A whole-file answer or a range that starts at byte 0 counts as one download.
        return new RangeServeResult(status, sent, status == 200 || start == 0);
    }

    /// <summary>Answers 304 when the client's ETag matches the file (plus <paramref name="etagSalt"/>).</summary>
    public static bool TryRespondNotModified(HttpListenerContext context, string path, string etagSalt)
    {
        var info = new FileInfo(path);
        if (!info.Exists) return false;
        var etag = BuildETag(info, etagSalt);
        context.Response.Headers["ETag"] = etag;
        if (context.Request.Headers["If-None-Match"] != etag) return false;
        context.Response.StatusCode = 304;
        context.Response.Close();
        return true;
    }

    /// <summary>True for a range request that resumes past the first byte.</summary>
    public static bool IsContinuationRequest(HttpListenerRequest request)
    {
        var range = request.Headers["Range"];
        if (string.IsNullOrEmpty(range) || !range.StartsWith("bytes=", StringComparison.OrdinalIgnoreCase)) return false;
        var spec = range.Substring(6).Split(',')[0].Trim();
        var dash = spec.IndexOf('-');
        if (dash <= 0) return dash == 0;
        return long.TryParse(spec.AsSpan(0, dash), out var first) && first > 0;
    }

    private static string BuildETag(FileInfo info, string? salt)
        => $"\"{info.Length:x}-{info.LastWriteTimeUtc.Ticks:x}{(string.IsNullOrEmpty(salt) ? "" : "-" + salt)}\"";

    private static bool TryParseRange(string header, long length, out long start, out long end)
    {
        start = 0;
        end = length - 1;
        if (!header.StartsWith("bytes=", StringComparison.OrdinalIgnoreCase) || length == 0) return false;
        var spec = header.Substring(6).Split(',')[0].Trim();
        var dash = spec.IndexOf('-');
        if (dash < 0) return false;
        var a = spec.Substring(0, dash).Trim();
        var b = spec.Substring(dash + 1).Trim();
        if (a.Length == 0)
        {
            if (!long.TryParse(b, out var suffix) || suffix <= 0) return false;
            start = Math.Max(0, length - suffix);
            return true;
        }
        if (!long.TryParse(a, out start) || start >= length) return false;
        if (b.Length > 0)
        {
            if (!long.TryParse(b, out end) || end < start) return false;
            end = Math.Min(end, length - 1);
        }
        return true;
    }
}
