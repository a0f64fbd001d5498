/*
 * Shared base for the HTTP handlers in this namespace: it works out who is calling, builds the
 * public base URL, writes JSON replies and shapes the user and duration values those replies
 * carry. GetAuthenticatedUser looks for credentials in a fixed order: a bearer or x-immich-token
 * header, then a token query parameter, then a cookie, then Basic credentials. A handler then
 * answers with Unauthorized or one of the SendJson overloads, and each of these closes the
 * response, so nothing can be written after it. The serializer options and the per-flow client
 * capabilities kept by ImmichRequestContext are shared state. Set must run in the same async flow
 * before FormatImmichDurationForCurrentClient, or the Unknown capabilities are used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using FileServerLib.Models;
using FileServerLib.Services;

namespace FileServerLib.Handlers.Immich
{
    // ============================================================
    // BASE + SHARED HELPERS
    // ============================================================

    public abstract class ImmichHandlerBase
    {
        /// <summary>
        /// Checks session tokens and username/password pairs for GetAuthenticatedUser; it is
        /// dereferenced without a null check, so it must be set before any request that carries
        /// credentials.
        /// </summary>
        protected readonly UserManager _userManager;
        /// <summary>
        /// May be null, since the constructor parameter defaults to null, so any code that reads it
        /// must allow for that.
        /// </summary>
        protected readonly StorageRouter _router;

        protected const int MajorVersion = 2;
        protected const int MinorVersion = 7;
        protected const int PatchVersion = 5;


        /// <summary>
        /// One options instance shared by every handler. It writes camelCase names for object
        /// properties, compact output, and null properties are kept. Dictionary keys, such as those
        /// from BuildUserDto, are not renamed by PropertyNamingPolicy and go out exactly as
        /// spelled.
        /// </summary>
        protected static readonly JsonSerializerOptions _jsonOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = false,
            DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        };
        /// <summary>
        /// Receives the authentication trace lines from GetAuthenticatedUser; with no subscriber,
        /// OnLog does nothing.
        /// </summary>
        public event EventHandler<string>? LogMessage;
        protected void OnLog(string msg) => LogMessage?.Invoke(this, msg);

        protected ImmichHandlerBase(UserManager userManager, StorageRouter router = null)
        {
            _userManager = userManager;
            _router = router;
        }


        // Returns the effective public server URL considering reverse proxy headers.
        // Priority: X-Forwarded-Proto + X-Forwarded-Host > Forwarded header > standard Host header.
        protected static string GetPublicServerUrl(HttpListenerRequest request)
        {
            // Option A: X-Forwarded-Proto + X-Forwarded-Host (most common with Nginx/Caddy/Apache)
            var fwdProto = request.Headers["X-Forwarded-Proto"]?.Split(',')[0].Trim();
            // Only the first entry of a comma-separated list is used, because each proxy hop
            // appends its own value; for example, "https, http" yields https.
            var fwdHost = request.Headers["X-Forwarded-Host"]?.Split(',')[0].Trim();
            // Both headers must be present; a proto without a host falls through to the later
            // options rather than mixing sources.
            if (!string.IsNullOrEmpty(fwdProto) && !string.IsNullOrEmpty(fwdHost))
            {
                return $"{fwdProto}://{fwdHost}";
            }

            // Option B: RFC 7239 standard Forwarded header
            var fwd = request.Headers["Forwarded"];
            if (!string.IsNullOrEmpty(fwd))
            {
                var protoMatch = System.Text.RegularExpressions.Regex.Match(fwd, @"proto=(\w+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                var hostMatch = System.Text.RegularExpressions.Regex.Match(fwd, @"host=([^;,\s]+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                if (protoMatch.Success && hostMatch.Success)
                {
                    return $"{protoMatch.Groups[1].Value}://{hostMatch.Groups[1].Value}";
                }
            }

            // Option C: standard Host header (direct connection)
            var host = request.Headers["Host"];
            if (!string.IsNullOrEmpty(host))
            {
                var proto = request.IsSecureConnection ? "https" : "http";
                return $"{proto}://{host}";
            }

            // Option D: Fallback to request URL
            {
                var proto = request.IsSecureConnection ? "https" : "http";
                // Url.Authority includes a non-default port; localhost is used only when Url is
                // null.
                var host2 = request.Url?.Authority ?? "localhost";
                return $"{proto}://{host2}";
            }
        }
    
        /// <summary>
        /// Returns the first user that validates, or null when every source fails. A token that
        /// fails validation does not stop the search, so an invalid bearer header can still be
        /// followed by a valid cookie.
        /// </summary>
        protected User GetAuthenticatedUser(HttpListenerRequest request)
        {
            // 1. Try Authorization: Bearer
            var auth = ExtractBearerTokenFromHeader(request);
            if (!string.IsNullOrEmpty(auth))
            {
                var user = _userManager.ValidateSession(auth);
                OnLog($"[AUTH] Bearer result={user?.Username ?? "NULL"}");
                if (user != null) return user;
            }

            // 2. Try query string ?token=
            var queryToken = request.QueryString["token"];
            if (!string.IsNullOrEmpty(queryToken))
            {
                var user = _userManager.ValidateSession(queryToken);
                OnLog("[AUTH] QueryToken result=" + (user?.Username ?? "NULL"));
                if (user != null) return user;
            }

            // 3. Try Cookie
            var cookie = ExtractCookieToken(request);
            if (!string.IsNullOrEmpty(cookie))
            {
                var user = _userManager.ValidateSession(cookie);
                OnLog("[AUTH] CookieToken result=" + (user?.Username ?? "NULL"));
                if (user != null) return user;
            }

            // 4. Try Authorization: Basic (fallback for builtin-user login flow)
            var basicAuth = request.Headers["Authorization"];
            // Reached only when no token source produced a user. These credentials go through
            // Authenticate rather than ValidateSession, so no session is looked up.
            if (basicAuth?.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase) == true)
            {
                try
                {
                    // 6 is the length of "Basic ". Bad base64 throws a FormatException, which the
                    // empty catch turns into a null result.
                    var encoded = basicAuth.Substring(6);
                    var decoded = Encoding.UTF8.GetString(Convert.FromBase64String(encoded));
                    // At most two parts, so a password containing ':' stays whole: "ann:a:b" gives
                    // user ann and password "a:b". With no colon at all, the method returns null.
                    var parts = decoded.Split(':', 2);
                    if (parts.Length == 2)
                    {
                        var result = _userManager.Authenticate(parts[0], parts[1]);
                        return result.Success ? result.User : null;
                    }
                }
                catch { }
            }

            return null;
        }

        /// <summary>
        /// Returns the text after "Bearer " (7 characters) trimmed, otherwise the raw
        /// x-immich-token header, otherwise null. When both headers are sent, the Authorization
        /// header wins.
        /// </summary>
        protected static string ExtractBearerTokenFromHeader(HttpListenerRequest request)
        {
            var auth = request.Headers["Authorization"];
            if (auth?.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) == true)
            {
                return auth.Substring(7).Trim();
            }

            var xImmich = request.Headers["x-immich-token"];
            if (!string.IsNullOrEmpty(xImmich)) return xImmich;

            return null;
        }

        protected static string ExtractCookieToken(HttpListenerRequest request)
        {
            var cookieHeader = request.Headers["Cookie"];
            if (string.IsNullOrEmpty(cookieHeader)) return null;

            // Pairs are split on ';' and then at the first '=', so values containing '=' survive
            // whole. The first cookie named immich_access_token or session_token wins, in header
            // order.
            foreach (var part in cookieHeader.Split(';'))
            {
                var kv = part.Trim().Split('=', 2);
                if (kv.Length != 2) continue;
                if (kv[0].Trim().Equals("immich_access_token", StringComparison.OrdinalIgnoreCase)
                    || kv[0].Trim().Equals("session_token", StringComparison.OrdinalIgnoreCase))
                {
                    // Values are percent-decoded; if decoding throws, the trimmed raw value is
                    // returned instead.
                    try { return Uri.UnescapeDataString(kv[1].Trim()); }
                    catch { return kv[1].Trim(); }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the first token present, in the order Bearer, x-immich-token, token query,
        /// cookie, without validating it. Unlike GetAuthenticatedUser, it stops at the first value
        /// found even if that token would be rejected.
        /// </summary>
        protected static string? GetBearerToken(HttpListenerRequest request)
        {
            var auth = request.Headers["Authorization"];
            if (auth?.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) == true)
            {
                return auth.Substring(7).Trim();
            }

            // Also check x-immich-token (Immich uses this)
            var xImmichToken = request.Headers["x-immich-token"];
            if (!string.IsNullOrEmpty(xImmichToken)) return xImmichToken;

            // Also check query string
            var queryToken = request.QueryString["token"];
            if (!string.IsNullOrEmpty(queryToken)) return queryToken;

            // Also check cookies
            var cookieHeader = request.Headers["Cookie"];
            if (!string.IsNullOrEmpty(cookieHeader))
            {
                foreach (var part in cookieHeader.Split(';'))
                {
                    var kv = part.Trim().Split('=', 2);
                    if (kv.Length == 2 && (kv[0].Trim().Equals("immich_access_token", StringComparison.OrdinalIgnoreCase)
                        || kv[0].Trim().Equals("session_token", StringComparison.OrdinalIgnoreCase)))
                    {
                        try { return Uri.UnescapeDataString(kv[1].Trim()); }
                        catch { return kv[1].Trim(); }
                    }
                }
            }
            return null;
        }

        protected async Task Unauthorized(HttpListenerContext ctx)
        {
            // The status must be set before SendJson writes, because headers go out with the first
            // body bytes.
            ctx.Response.StatusCode = 401;
            await SendJson(ctx.Response, new { message = "Unauthorized", statusCode = 401, error = "Unauthorized" });
        }

        /// <summary>
        /// Serializes with the shared options and without compression. The runtime type of data is
        /// used, so every member of anonymous or derived objects is written; null data becomes JSON
        /// null.
        /// </summary>
        protected static async Task SendJson(HttpListenerResponse response, object data)
        {
            response.ContentType = "application/json; charset=utf-8";
            // DO NOT use ContentLength64 — causes ERR_CONTENT_LENGTH_MISMATCH when
            // mobile WebView disconnects mid-download, HttpListener retries and body
            // gets split across two chunks (Content-Length mismatch → ERR_FAILED).
            response.SendChunked = true;
            try
            {
                await JsonSerializer.SerializeAsync(response.OutputStream, data, data?.GetType() ?? typeof(object), _jsonOptions);
                await response.OutputStream.FlushAsync();
            }
            finally
            {
                // Close runs even when serialization throws, releasing the connection; the
                // exception still propagates to the caller.
                response.Close();
            }
        }
        /// <summary>
        /// Writes JSON bytes that are already serialized. They are gzipped when Accept-Encoding
        /// contains "gzip" anywhere, tested case-insensitively as a plain substring.
        /// </summary>
        protected static async Task SendJson(HttpListenerContext ctx, byte[] jsonBytes)
        {
            var acceptEncoding = ctx.Request.Headers["Accept-Encoding"] ?? "";
            ctx.Response.ContentType = "application/json; charset=utf-8";
            // DO NOT use ContentLength64 — causes ERR_CONTENT_LENGTH_MISMATCH when
            // mobile WebView disconnects mid-download, HttpListener retries and body
            // gets split across two chunks (Content-Length mismatch → ERR_FAILED).
            ctx.Response.SendChunked = true;

            if (acceptEncoding.Contains("gzip", StringComparison.OrdinalIgnoreCase))
            {
                ctx.Response.Headers["Content-Encoding"] = "gzip";
                try
                {
                    // leaveOpen keeps OutputStream open for Close. The await using disposes the
                    // GZipStream at the end of the try block, before the finally runs, which
                    // writes the gzip trailer while the response is still open.
                    await using var gz = new GZipStream(ctx.Response.OutputStream, CompressionLevel.Fastest, leaveOpen: true);
                    await gz.WriteAsync(jsonBytes, 0, jsonBytes.Length);
                    await gz.FlushAsync();
                }
                finally
                {
                    ctx.Response.Close();
                }
                return;
            }

            try
            {
                await ctx.Response.OutputStream.WriteAsync(jsonBytes, 0, jsonBytes.Length);
                await ctx.Response.OutputStream.FlushAsync();
            }
            finally
            {
                ctx.Response.Close();
            }
        }


        /// <summary>
        /// Streams a JSON file from disk. If the file cannot be opened, the exception leaves this
        /// method, and the finally still closes the response.
        /// </summary>
        protected static async Task SendJson(HttpListenerContext ctx, string jsonPath)
        {
            var acceptEncoding = ctx.Request.Headers["Accept-Encoding"] ?? "";
            ctx.Response.ContentType = "application/json; charset=utf-8";

            try
            {
                // PERF: always stream from file — never load 50+ MB timeline JSON into RAM at once
                await using var fs = new FileStream(jsonPath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.SequentialScan | FileOptions.Asynchronous);

                if (acceptEncoding.Contains("gzip", StringComparison.OrdinalIgnoreCase))
                {
                    // Gzip output length is not known in advance, so this branch must be chunked;
                    // the return still disposes gz and then runs the finally Close.
                    ctx.Response.SendChunked = true;
                    ctx.Response.Headers["Content-Encoding"] = "gzip";
                    await using var gz = new GZipStream(ctx.Response.OutputStream, CompressionLevel.Fastest, leaveOpen: true);
                    await fs.CopyToAsync(gz);
                    await gz.FlushAsync();
                    return;
                }

                // Uncompressed, the file length is known before copying, so this is the only
                // overload that sends Content-Length.
                ctx.Response.SendChunked = false;
                ctx.Response.ContentLength64 = fs.Length;
                await fs.CopyToAsync(ctx.Response.OutputStream);
                await ctx.Response.OutputStream.FlushAsync();
            }
            finally
            {
                ctx.Response.Close();
            }
        }

        /// <summary>
        /// Like the response-only overload, but it honours Accept-Encoding and lets the caller
        /// replace the serializer options; null options falls back to _jsonOptions.
        /// </summary>
        protected static async Task SendJson(HttpListenerContext ctx, object data, JsonSerializerOptions options = null)
        {
            var acceptEncoding = ctx.Request.Headers["Accept-Encoding"] ?? "";
            ctx.Response.ContentType = "application/json; charset=utf-8";
            // DO NOT use ContentLength64 — causes ERR_CONTENT_LENGTH_MISMATCH when
            // mobile WebView disconnects mid-download, HttpListener retries and body
            // gets split across two chunks (Content-Length mismatch → ERR_FAILED).
            ctx.Response.SendChunked = true;

            if (acceptEncoding.Contains("gzip", StringComparison.OrdinalIgnoreCase))
            {
                ctx.Response.Headers["Content-Encoding"] = "gzip";
                try
                {
                    await using var gz = new GZipStream(ctx.Response.OutputStream, CompressionLevel.Fastest, leaveOpen: true);
                    // Serializing straight into the GZipStream compresses on the fly, without
                    // holding the whole JSON text in memory.
                    await JsonSerializer.SerializeAsync(gz, data, data?.GetType() ?? typeof(object), options ?? _jsonOptions);
                    await gz.FlushAsync();
                }
                finally
                {
                    ctx.Response.Close();
                }
                return;
            }

            try
            {
                await JsonSerializer.SerializeAsync(ctx.Response.OutputStream, data, data?.GetType() ?? typeof(object), options ?? _jsonOptions);
                await ctx.Response.OutputStream.FlushAsync();
            }
            finally
            {
                ctx.Response.Close();
            }
        }

        /// <summary>
        /// Returns up to maxBytes of the request body as text and consumes the rest. Afterwards the
        /// body is fully read and can't be read again; maxBytes of zero or less returns empty
        /// without touching the stream.
        /// </summary>
        protected static async Task<string> ReadRequestPreviewAsync(
            HttpListenerRequest request,
            int maxBytes)
        {
            if (maxBytes <= 0)
                return string.Empty;

            var previewBuffer = new byte[maxBytes];
            int totalRead = 0;

            // One ReadAsync can return fewer bytes than asked, hence the loop. With maxBytes 100,
            // reads of 60 and 40 fill the buffer; a 30-byte body gets 30 and then 0, so totalRead
            // is 30.
            while (totalRead < maxBytes)
            {
                var read = await request.InputStream.ReadAsync(
                    previewBuffer.AsMemory(totalRead, maxBytes - totalRead));

                if (read == 0)
                    break;

                totalRead += read;
            }

            // Drain the remaining body bytes so the stream can be closed cleanly.
            await request.InputStream.CopyToAsync(Stream.Null);

            if (totalRead == 0)
                return string.Empty;

            // Uses the request's declared encoding, or UTF-8 if that is null. Text cut at maxBytes
            // in the middle of a multi-byte character may end in a replacement character.
            var encoding = request.ContentEncoding ?? Encoding.UTF8;
            return encoding.GetString(previewBuffer, 0, totalRead);
        }

        /// <summary>SHA256-based UUID from username</summary>
        protected static string UsernameToUuid(string username)
        {
            // The same username always gives the same id, and case matters because the raw name is
            // hashed. Only the first 16 of the 32 SHA-256 bytes appear in the result.
            using var sha = SHA256.Create();
            var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(username));
            // Format as UUID v4-like (deterministic)
            bytes[6] = (byte)((bytes[6] & 0x0F) | 0x40);
            bytes[8] = (byte)((bytes[8] & 0x3F) | 0x80);
            // Because byte 6 was forced to 0x4_ and byte 8 to a value from 0x80 to 0xBF, the third
            // group always starts with 4 and the fourth with 8, 9, a or b. Bytes print in array
            // order as lower-case hex.
            return $"{bytes[0]:x2}{bytes[1]:x2}{bytes[2]:x2}{bytes[3]:x2}-" +
                   $"{bytes[4]:x2}{bytes[5]:x2}-" +
                   $"{bytes[6]:x2}{bytes[7]:x2}-" +
                   $"{bytes[8]:x2}{bytes[9]:x2}-" +
                   $"{bytes[10]:x2}{bytes[11]:x2}{bytes[12]:x2}{bytes[13]:x2}{bytes[14]:x2}{bytes[15]:x2}";
        }

        /// <summary>MD5-based GUID from the lower-cased username</summary>
        protected static string UsernameToUuidStatic(string username)
        {
            using var md5 = MD5.Create();
            // Lower-casing first makes "Ann" and "ann" map to the same value. The Guid byte-array
            // constructor reads its first three fields little-endian, so those printed groups show
            // the hash bytes reversed; the result also differs from UsernameToUuid for the same
            // name.
            var hash = md5.ComputeHash(Encoding.UTF8.GetBytes(username.ToLowerInvariant()));
            // Format as standard UUID string
            var guid = new Guid(hash);
            return guid.ToString();
        }

        /// <summary>
        /// Builds the user as a dictionary, so the keys are written exactly as spelled and null
        /// values are kept. Only id, name, email and isAdmin depend on the user; every other entry
        /// is fixed.
        /// </summary>
        protected static object BuildUserDto(User user)
        {
            // A name already containing '@' is used as the email; otherwise "@localhost" is
            // appended, so ann becomes ann@localhost.
            var email = user.Username.Contains('@') ? user.Username : $"{user.Username}@localhost";
            // Derived from UsernameToUuid, so the same user gets the same id on every call.
            var uuid = UsernameToUuid(user.Username);
            return new Dictionary<string, object>
            {
                ["id"] = uuid,
                ["name"] = user.Username,
                ["email"] = email,
                ["profileImagePath"] = "",
                ["profileChangedAt"] = "2024-01-01T00:00:00.000Z",
                ["isAdmin"] = user.Permissions == FilePermission.Admin,
                ["shouldChangePassword"] = false,
                ["deletedAt"] = null,
                ["createdAt"] = "2024-01-01T00:00:00.000Z",
                ["updatedAt"] = "2024-01-01T00:00:00.000Z",
                ["memoriesEnabled"] = true,
                ["avatarColor"] = "primary",
                ["license"] = null,
                ["oauthId"] = "",
                ["quotaSizeInBytes"] = null,
                ["quotaUsageInBytes"] = 0L,
                ["status"] = "active",
                ["storageLabel"] = null,
                ["pinCode"] = null,
            };
        }

        /// <summary>
        /// Derives the OS, device kind and client version from User-Agent by substring tests, and
        /// the first match wins. An empty or missing agent gives Unknown, browser and a null
        /// version.
        /// </summary>
        public static (string? OsType, string? DeviceType, string? Version) ParseSessionClientInfo(HttpListenerRequest request)
        {
            var userAgent = request.UserAgent ?? string.Empty;

            string? osType = "Unknown";
            // Android is tested before Linux because Android agents also contain Linux. iPhone and
            // iOS come before Mac because iOS agents mention Mac OS X.
            if (userAgent.Contains("Android", StringComparison.OrdinalIgnoreCase))
                osType = "Android";
            else if (userAgent.Contains("iPhone", StringComparison.OrdinalIgnoreCase) ||
                     userAgent.Contains("iOS", StringComparison.OrdinalIgnoreCase))
                osType = "iOS";
            else if (userAgent.Contains("Windows", StringComparison.OrdinalIgnoreCase))
                osType = "Windows";
            else if (userAgent.Contains("Mac", StringComparison.OrdinalIgnoreCase))
                osType = "macOS";
            else if (userAgent.Contains("Linux", StringComparison.OrdinalIgnoreCase))
                osType = "Linux";

            // Any agent containing Immich counts as mobile, even on a desktop OS.
            string? deviceType = osType == "Android" || osType == "iOS" ||
                                 userAgent.Contains("Immich", StringComparison.OrdinalIgnoreCase)
                ? "mobile"
                : "browser";

            string? version = null;
            var immichIndex = userAgent.IndexOf("Immich/", StringComparison.OrdinalIgnoreCase);
            if (immichIndex >= 0)
            {
                // Takes the text after "Immich/" up to the next space or the end: "Immich/abc def"
                // gives "abc". If a space directly follows the slash, end equals start, so the
                // whole remainder is taken. An agent ending in "Immich/" gives an empty string,
                // which becomes null below.
                var start = immichIndex + "Immich/".Length;
                var end = userAgent.IndexOf(' ', start);
                version = end > start
                    ? userAgent[start..end]
                    : userAgent[start..];
            }

            return (osType, deviceType, string.IsNullOrWhiteSpace(version) ? null : version);
        }

        /// <summary>
        /// Converts a duration in seconds into Immich's duration string format.
        /// Immich exposes durations as e.g. "0:01:11.280000".
        /// </summary>
        protected static string FormatImmichDuration(double? durationSeconds)
        {
            // Null, zero, negative and NaN values all give the zero string, because !(x > 0) is
            // also true for NaN.
            if (!durationSeconds.HasValue || !(durationSeconds.Value > 0))
                return "0:00:00.000000";

            // For example, 3725.5 seconds becomes 1:02:05.500000 with the format below.
            var ts = TimeSpan.FromSeconds(durationSeconds.Value);

            // h:mm:ss.ffffff
            return ts.ToString(@"h\:mm\:ss\.ffffff");
        }

        protected static object FormatImmichDuration(double? durationSeconds, ImmichClientCapabilities capabilities)
        {
            // For millisecond clients, the result is a long rounded with Math.Round's default
            // to-even rule, so 71.28 s gives 71280. A missing or non-positive duration gives null,
            // which serializes as JSON null instead of the zero string.
            if (capabilities.DurationAsMilliseconds)
            {
                if (!durationSeconds.HasValue || !(durationSeconds.Value > 0))
                    return null!;

                return (long)Math.Round(durationSeconds.Value * 1000.0);
            }

            return FormatImmichDuration(durationSeconds);
        }

        protected static object FormatImmichDurationForCurrentClient(double? durationSeconds)
        {
            // Uses the capabilities stored for this async flow; without a prior
            // ImmichRequestContext.Set, Unknown is used.
            return FormatImmichDuration(durationSeconds, ImmichRequestContext.Current);
        }
    }

    /// <summary>
    /// Carries the current request's client capabilities through async calls without passing them
    /// as arguments.
    /// </summary>
    public static class ImmichRequestContext
    {
        /// <summary>
        /// An AsyncLocal value flows to continuations and tasks started after Set. A Set inside an
        /// awaited async method is not seen by its caller once that method returns, so Set must run
        /// in the request's own flow before the formatting calls.
        /// </summary>
        private static readonly AsyncLocal<ImmichClientCapabilities?> _current = new();

        /// <summary>
        /// Never null: when nothing was set in this flow, ImmichClientCapabilities.Unknown is
        /// returned.
        /// </summary>
        public static ImmichClientCapabilities Current => _current.Value ?? ImmichClientCapabilities.Unknown;

        public static void Set(ImmichClientCapabilities capabilities)
        {
            _current.Value = capabilities;
        }
    }
}
