/*
 * Shared base for handlers that emulate an Immich server API over HttpListener. It works out who
 * is calling by trying tokens in a fixed order (Authorization/x-immich-token header, then the
 * token query parameter, then a cookie), and only then Basic credentials, which are checked
 * against LoginThrottle before UserManager sees them. It writes JSON replies from an object, from
 * prebuilt bytes or from a file on disk, gzip-compressed when the client asks; every SendJson
 * overload closes the response. Duration formatting reads per-request client capabilities from
 * ImmichRequestContext, which must be Set earlier in the same async flow, or Unknown capabilities
 * apply.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using FileServerLib.Models;
using FileServerLib.Services;

namespace FileServerLib.Handlers.Immich;

/// <summary>
/// Immich API handler base class.
/// Depends on UserManager (user/permission authority) and StorageRouter (storage).
/// </summary>
public abstract class ImmichHandlerBase
{
    /// <summary>
    /// Authority for session validation, credential checks and failed-login reporting; every
    /// authentication path here goes through it.
    /// </summary>
    protected readonly UserManager _userManager;

    /// <summary>
    /// Nullable because the constructor makes the router optional, so derived handlers must cope
    /// with null.
    /// </summary>
    protected readonly StorageRouter? _router;

    // ── Immich client compatibility versions ───────────────────────────────────
    protected const int MajorVersion = 2;
    protected const int MinorVersion = 7;
    protected const int PatchVersion = 5;

    //Free attempts before login throttling starts. By IP and account.
    protected const int LoginIpFreeAttempts = 20;
    /// <summary>
    /// Passed to LoginThrottle.RecordFailure as the allowance for the account key, next to the
    /// separate, larger allowance for the IP key.
    /// </summary>
    protected const int LoginUserFreeAttempts = 5;

    /// <summary>
    /// Handler events - log output.
    /// </summary>
    public event EventHandler<string>? LogMessage;

    /// <summary>
    /// With no subscribers the null-conditional call does nothing, so logging never fails a
    /// request.
    /// </summary>
    protected void OnLog(string msg) => LogMessage?.Invoke(this, msg);

    protected ImmichHandlerBase(UserManager userManager, StorageRouter? router = null)
    {
        _userManager = userManager;
        _router = router;
    }

    // ── Auth helpers ──────────────────────────────────────────────────────────

    protected static string GetPublicServerUrl(HttpListenerRequest request)
    {
        // Only the first comma-separated entry is used, which is the value from the proxy nearest
        // the client; for "https, http" the scheme is "https".
        string? forwardedProto = request.Headers["X-Forwarded-Proto"]?.Split(',')[0].Trim();
        string? forwardedHost = request.Headers["X-Forwarded-Host"]?.Split(',')[0].Trim();

        // Both forwarded headers must be present; one alone falls through to the Forwarded header.
        if (!string.IsNullOrEmpty(forwardedProto) && !string.IsNullOrEmpty(forwardedHost))
        {
            return forwardedProto + "://" + forwardedHost;
        }

        string? forwarded = request.Headers["Forwarded"];
        if (!string.IsNullOrEmpty(forwarded))
        {
            var protoMatch = Regex.Match(forwarded, @"proto=(\w+)", RegexOptions.IgnoreCase);
            var hostMatch = Regex.Match(forwarded, @"host=([^;,\s]+)", RegexOptions.IgnoreCase);
            if (protoMatch.Success && hostMatch.Success)
            {
                return protoMatch.Groups[1].Value + "://" + hostMatch.Groups[1].Value;
            }
        }

        // Without proxy headers the Host header is combined with the scheme of the direct
        // connection.
        string? hostHeader = request.Headers["Host"];
        if (!string.IsNullOrEmpty(hostHeader))
        {
            string scheme = request.IsSecureConnection ? "https" : "http";
            return scheme + "://" + hostHeader;
        }

        // Last resort: the request URL authority, or "localhost" when the URL is missing.
        string fallbackScheme = request.IsSecureConnection ? "https" : "http";
        string fallbackHost = request.Url?.Authority ?? "localhost";
        return fallbackScheme + "://" + fallbackHost;
    }

    /// <summary>
    /// Authenticates the user through UserManager.
    /// </summary>
    protected User? GetAuthenticatedUser(HttpListenerRequest request)
    {
        // A token that fails validation does not end the check; the next source is tried, and each
        // attempt is logged with its outcome.
        string? bearer = ExtractBearerTokenFromHeader(request);
        if (!string.IsNullOrEmpty(bearer))
        {
            var user = _userManager.ValidateSession(bearer);
            OnLog($"[AUTH] Bearer result={user?.Username ?? "NULL"}");
            if (user != null) return user;
        }

        var queryToken = request.QueryString["token"];
        if (!string.IsNullOrEmpty(queryToken))
        {
            var user = _userManager.ValidateSession(queryToken);
            OnLog($"[AUTH] QueryToken result={user?.Username ?? "NULL"}");
            if (user != null) return user;
        }

        var cookieToken = ExtractCookieToken(request);
        if (!string.IsNullOrEmpty(cookieToken))
        {
            var user = _userManager.ValidateSession(cookieToken);
            OnLog($"[AUTH] CookieToken result={(user?.Username ?? "NULL")}");
            if (user != null) return user;
        }

        // Basic credentials come last, and the password out value is thrown away because only the
        // user matters here.
        return CheckBasicCredentials(request, out _);
    }

    /// <summary>
    /// Přečte Basic Auth z hlavičky Authorization.
    /// </summary>
    protected static bool TryParseBasicAuth(HttpListenerRequest request,
                                            out string username, out string password)
    {
        // The outputs are set before any return, so callers get empty strings rather than null
        // when parsing fails.
        username = string.Empty;
        password = string.Empty;

        string? auth = request.Headers["Authorization"];
        // The "!= true" test also rejects a missing header, where the null-conditional gives null.
        if (auth?.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase) != true) return false;

        try
        {
            // Substring(6) drops "Basic "; invalid Base64 throws FormatException, which the catch
            // turns into false.
            string decoded = Encoding.UTF8.GetString(Convert.FromBase64String(auth.Substring(6).Trim()));
            // The split limit of 2 keeps colons in the password: "u:p:q" gives user "u" and
            // password "p:q".
            var parts = decoded.Split(new[] { ':' }, 2);
            // A missing colon, an empty user name or an empty password counts as no credentials.
            if (parts.Length != 2 || parts[0].Length == 0 || parts[1].Length == 0) return false;

            username = parts[0];
            password = parts[1];
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    ///Basic Auth is traditionally implemented by various HTTP-based
    /// services (e.g. WebDAV sync, proxy clients).
    /// </summary>
    protected User? CheckBasicCredentials(HttpListenerRequest request, out string? password)
    {
        password = null;
        if (!TryParseBasicAuth(request, out string user, out string pass)) return null;

        // The throttle has two keys: one for the client address and one for the account name.
        string ip = Http.ClientIp.Get(request);
        string ipKey = LoginThrottle.IpKey(ip);
        string userKey = LoginThrottle.UserKey(user);
        // A blocked key returns null before CheckCredentials runs, so blocked attempts add no
        // further failures; the caller cannot tell a block from a wrong password.
        if (LoginThrottle.Shared.IsBlocked(new[] { ipKey, userKey }, out int retryAfter))
        {
            return null;
        }

        var check = _userManager.CheckCredentials(user, pass, ip);

        if (!check.Success || check.User == null)
        {
            // These failure reasons return without recording throttle failures or reporting a
            // failed login.
            if (check.FailureReason is AuthFailureReason.AccountDisabled
                or AuthFailureReason.AppPasswordRequired or AuthFailureReason.TwoFactorSetupRequired)
            {
                return null;
            }

            // Every other failure charges both keys, each against its own free-attempt allowance.
            LoginThrottle.Shared.RecordFailure(ipKey, LoginIpFreeAttempts);
            LoginThrottle.Shared.RecordFailure(userKey, LoginUserFreeAttempts);
            _userManager.ReportFailedLogin(user, ip, "basic", "password");
            return null;
        }

        // Success is recorded only for the account key; the IP key's record is not touched here.
        LoginThrottle.Shared.RecordSuccess(userKey);
        // The password is handed out only on success, so callers can use it after a valid login.
        password = pass;
        return check.User;
    }

    /// <summary>
    /// Vytiahne token z Authorization hlavičky alebo z x-immich-token.
    /// </summary>
    protected static string? ExtractBearerTokenFromHeader(HttpListenerRequest request)
    {
        string? auth = request.Headers["Authorization"];
        // Substring(7) drops "Bearer " and the rest is trimmed.
        if (auth?.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) == true)
            return auth.Substring(7).Trim();

        string? customHdr = request.Headers["x-immich-token"];
        // The custom header value is returned as is, without trimming.
        if (!string.IsNullOrEmpty(customHdr)) return customHdr;

        return null;
    }

    /// <summary>
    /// Vytiahne immich_access_token alebo session_token z Cookie hlavičky.
    /// </summary>
    protected static string? ExtractCookieToken(HttpListenerRequest request)
    {
        string? cookieHeader = request.Headers["Cookie"];
        if (string.IsNullOrEmpty(cookieHeader)) return null;

        // Cookies are checked in header order, and the first one whose name matches either
        // accepted name wins.
        foreach (string cookie in cookieHeader.Split(';'))
        {
            var parts = cookie.Trim().Split(new[] { '=' }, 2);
            if (parts.Length == 2)
            {
                string cName = parts[0].Trim();
                if (cName.Equals("immich_access_token", StringComparison.OrdinalIgnoreCase) ||
                    cName.Equals("session_token", StringComparison.OrdinalIgnoreCase))
                {
                    // Cookie values may be percent-encoded; if unescaping throws, the raw trimmed
                    // value is returned.
                    try { return Uri.UnescapeDataString(parts[1].Trim()); }
                    catch { return parts[1].Trim(); }
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Extract Bearer token from Authorization header, custom header, query string or cookie.
    /// </summary>
    protected static string? GetBearerToken(HttpListenerRequest request)
    {
        // Same sources and order as GetAuthenticatedUser, but it returns the first non-empty value
        // without validating it, so an invalid header token hides any query or cookie token.
        string? auth = request.Headers["Authorization"];
        if (auth?.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) == true)
            return auth.Substring(7).Trim();

        string? customHdr = request.Headers["x-immich-token"];
        if (!string.IsNullOrEmpty(customHdr)) return customHdr;


        // The query parameter is checked before the cookie, matching the order in
        // GetAuthenticatedUser.
        string? queryParam = request.QueryString["token"];
        if (!string.IsNullOrEmpty(queryParam)) return queryParam;

        string? cookieHeader = request.Headers["Cookie"];
        if (!string.IsNullOrEmpty(cookieHeader))
        {
            foreach (string cookie in cookieHeader.Split(';'))
            {
                var parts = cookie.Trim().Split(new[] { '=' }, 2);
                if (parts.Length == 2 &&
                    (parts[0].Trim().Equals("immich_access_token", StringComparison.OrdinalIgnoreCase) ||
                     parts[0].Trim().Equals("session_token", StringComparison.OrdinalIgnoreCase)))
                {
                    try { return Uri.UnescapeDataString(parts[1].Trim()); }
                    catch { return parts[1].Trim(); }
                }
            }
        }

        return null;
    }

    /// <summary>
    /// The status is set before SendJson writes the body, because it cannot change once output has
    /// started.
    /// </summary>
    protected async Task Unauthorized(HttpListenerContext ctx)
    {
        ctx.Response.StatusCode = 401;
        await SendJson(ctx.Response, new { error = "Unauthorized", statusCode = 401, message = "Unauthorized" });
    }

    /// <summary>
    /// Universal sender.
    /// </summary>
    protected static async Task SendJson(HttpListenerResponse response, object data)
    {
        // Chunked transfer is used because the serialized length is not known before writing.
        response.ContentType = "application/json; charset=utf-8";
        response.SendChunked = true;
        try
        {
            // Serializing by runtime type keeps all properties of anonymous and derived objects;
            // null data is written as JSON null.
            await JsonSerializer.SerializeAsync(response.OutputStream, data, data?.GetType() ?? typeof(object), _jsonOptions);
            await response.OutputStream.FlushAsync();
        }
        finally
        {
            // Closing in finally ends the response even when serialization throws, and the
            // exception still reaches the caller.
            response.Close();
        }
    }

    /// <summary>
    /// Pošle raw UTF-8 bytes jako JSON, volitelně s gzip kompresí podle Accept-Encoding.
    /// </summary>
    protected static async Task SendJson(HttpListenerContext ctx, byte[] jsonBytes)
    {
        // Any occurrence of "gzip" in Accept-Encoding selects compression.
        string acceptEnc = ctx.Request.Headers["Accept-Encoding"] ?? string.Empty;
        bool gzip = acceptEnc.Contains("gzip", StringComparison.OrdinalIgnoreCase);

        ctx.Response.ContentType = "application/json; charset=utf-8";
        ctx.Response.SendChunked = true;

        if (gzip)
        {
            // The Content-Encoding header is set before the first byte of the body goes out.
            ctx.Response.Headers["Content-Encoding"] = "gzip";
            try
            {
                // leaveOpen keeps OutputStream usable; disposing gz at the end of the try block
                // writes the gzip trailer before finally closes the response.
                await using var gz = new System.IO.Compression.GZipStream(
                    ctx.Response.OutputStream,
                    System.IO.Compression.CompressionLevel.Fastest, leaveOpen: true);
                await gz.WriteAsync(jsonBytes, 0, jsonBytes.Length);
                await gz.FlushAsync();
            }
            finally
            {
                ctx.Response.Close();
            }
        }
        else
        {
            try
            {
                // Uncompressed path: the bytes are copied unchanged, still chunked.
                await ctx.Response.OutputStream.WriteAsync(jsonBytes, 0, jsonBytes.Length);
                await ctx.Response.OutputStream.FlushAsync();
            }
            finally
            {
                ctx.Response.Close();
            }
        }
    }

    /// <summary>
    /// Pošle JSON soubor, čte z disku přímo - žádný buffer v paměti.
    /// </summary>
    protected static async Task SendJson(HttpListenerContext ctx, string jsonPath)
    {
        string acceptEnc = ctx.Request.Headers["Accept-Encoding"] ?? string.Empty;
        bool gzip = acceptEnc.Contains("gzip", StringComparison.OrdinalIgnoreCase);

        ctx.Response.ContentType = "application/json; charset=utf-8";

        try
        {
            // Opening the file can throw, for example when it is missing; finally then closes the
            // response, and the exception reaches the caller, who can no longer write an error
            // body.
            await using var src = new System.IO.FileStream(
                jsonPath,
                System.IO.FileMode.Open,
                System.IO.FileAccess.Read,
                System.IO.FileShare.Read,
                bufferSize: 65536,
                FileOptions.SequentialScan | FileOptions.Asynchronous);

            if (gzip)
            {
                ctx.Response.SendChunked = true;
                ctx.Response.Headers["Content-Encoding"] = "gzip";

                {
                    // The copy's exception is held until the GZipStream has been disposed and has
                    // written its trailer, then rethrown with its original stack trace; if
                    // disposal throws, that exception goes up instead.
                    Exception? gzFault = null;
                    await using (var gz = new System.IO.Compression.GZipStream(
                        ctx.Response.OutputStream,
                        System.IO.Compression.CompressionLevel.Fastest, leaveOpen: true))
                    {
                        try
                        {
                            await src.CopyToAsync(gz);
                            await gz.FlushAsync();
                        }
                        catch (Exception ex)
                        {
                            gzFault = ex;
                        }
                    }

                    if (gzFault != null)
                    {
                        System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(gzFault).Throw();
                    }
                }
            }
            else
            {
                // Without compression the length is known from the file, so chunking is turned off
                // and ContentLength64 is set before copying.
                ctx.Response.SendChunked = false;
                ctx.Response.ContentLength64 = src.Length;
                await src.CopyToAsync(ctx.Response.OutputStream);
                await ctx.Response.OutputStream.FlushAsync();
            }
        }
        finally
        {
            ctx.Response.Close();
        }
    }

    /// <summary>
    /// Serializuje objekt a pošle jako gzip-kompresovaný JSON podle Accept-Encoding.
    /// </summary>
    protected static async Task SendJson(HttpListenerContext ctx, object data, JsonSerializerOptions? options = null)
    {
        // When options are given they replace the shared _jsonOptions for this one reply.
        string acceptEnc = ctx.Request.Headers["Accept-Encoding"] ?? string.Empty;
        bool gzip = acceptEnc.Contains("gzip", StringComparison.OrdinalIgnoreCase);

        ctx.Response.ContentType = "application/json; charset=utf-8";
        ctx.Response.SendChunked = true;

        if (gzip)
        {
            ctx.Response.Headers["Content-Encoding"] = "gzip";
            try
            {
                await using var gz = new System.IO.Compression.GZipStream(
                    ctx.Response.OutputStream,
                    System.IO.Compression.CompressionLevel.Fastest, leaveOpen: true);
                await JsonSerializer.SerializeAsync(gz, data, data?.GetType() ?? typeof(object), options ?? _jsonOptions);
                await gz.FlushAsync();
            }
            finally
            {
                ctx.Response.Close();
            }
        }
        else
        {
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
    }

    /// <summary>
    /// Read a small request preview for diagnostics, then drain the rest of the body.
    /// </summary>
    protected static async Task<string> ReadRequestPreviewAsync(HttpListenerRequest request, int maxBytes)
    {
        // Zero or negative maxBytes returns at once and leaves the body unread.
        if (maxBytes <= 0)
        {
            return string.Empty;
        }

        byte[] previewBuffer = new byte[maxBytes];
        int totalRead = 0;

        // Reads repeat because one ReadAsync may return fewer bytes than asked; the loop ends at
        // maxBytes or at end of stream.
        while (totalRead < maxBytes)
        {
            int read = await request.InputStream.ReadAsync(previewBuffer.AsMemory(totalRead, maxBytes - totalRead));
            if (read == 0)
            {
                break;
            }

            totalRead += read;
        }

        // The rest of the body is read and discarded, so the stream is at its end even though only
        // the preview is kept.
        await request.InputStream.CopyToAsync(Stream.Null);

        // The request's declared charset is used, with UTF-8 as default; a preview cut inside a
        // multibyte character decodes that tail as a replacement character.
        Encoding encoding = request.ContentEncoding ?? Encoding.UTF8;
        return totalRead == 0 ? string.Empty : encoding.GetString(previewBuffer, 0, totalRead);
    }

    /// <summary>
    /// Default options for every SendJson overload: camelCase names, compact output, and null
    /// properties still written.
    /// </summary>
    protected static readonly JsonSerializerOptions _jsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.Never
    };

    /// <summary>
    /// UUID (version 4 layout) derived from the SHA-256 of the username - for user id from handlers.
    /// </summary>
    protected static string UsernameToUuid(string username)
    {
        // Deterministic and case-sensitive: the same username always gives the same id, taken from
        // the first 16 of the 32 hash bytes.
        using var sha = SHA256.Create();
        byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(username));
        // UUID v4 mask (version 4 = 0100 in high nibble of byte 6, variant 10xx in byte 8)
        hash[6] = (byte)((hash[6] & 0x0F) | 0x40);
        // Example: byte 6 of 0xAB becomes (0xAB & 0x0F) | 0x40 = 0x4B, and byte 8 of 0xFF becomes
        // 0x3F | 0x80 = 0xBF.
        hash[8] = (byte)((hash[8] & 0x3F) | 0x80);
        // Bytes are printed in array order, unlike Guid.ToString, which reorders the first three
        // fields.
        return string.Format(
            "{0:x2}{1:x2}{2:x2}{3:x2}-{4:x2}{5:x2}-{6:x2}{7:x2}-{8:x2}{9:x2}-{10:x2}{11:x2}{12:x2}{13:x2}{14:x2}{15:x2}",
            hash[0], hash[1], hash[2], hash[3],
            hash[4], hash[5], hash[6], hash[7],
            hash[8], hash[9], hash[10], hash[11], hash[12], hash[13], hash[14], hash[15]);
    }

    /// <summary>
    /// Differs from UsernameToUuid: MD5 of the lower-cased name, with no version bits set, and
    /// Guid(byte[]) reads the first three fields little-endian; the two ids for one name do not
    /// match.
    /// </summary>
    protected static string UsernameToUuidStatic(string username)
    {
        using var md5 = System.Security.Cryptography.MD5.Create();
        byte[] hash = md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(username.ToLowerInvariant()));
        var guid = new Guid(hash);
        return guid.ToString();
    }

    protected static object BuildUserDto(User user)
    {
        // Names without '@' get a synthetic "@localhost" address so the email field is always
        // filled.
        string email = user.Username.Contains('@') ? user.Username : user.Username + "@localhost";
        // The id comes from the SHA-256 variant, so it matches other ids built with
        // UsernameToUuid.
        string uuidStr = UsernameToUuid(user.Username);
        return new System.Collections.Generic.Dictionary<string, object?>
        {
            ["id"] = uuidStr,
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
            ["pinCode"] = null
        };
    }

    /// <summary>
    /// Returns the OS label, "mobile" or "browser", and the version after "Immich/" in the
    /// User-Agent, or null when there is none.
    /// </summary>
    public static (string deviceOS, string clientType, string? appVersion) ParseSessionClientInfo(HttpListenerRequest request)
    {
        string ua = request.UserAgent ?? string.Empty;
        string deviceOS = "Unknown";

        // Order matters: Android user agents also contain "Linux" and iPhone ones contain "Mac",
        // so the mobile checks must come first.
        if (ua.Contains("Android", StringComparison.OrdinalIgnoreCase)) deviceOS = "Android";
        else if (ua.Contains("iPhone", StringComparison.OrdinalIgnoreCase) || ua.Contains("iOS", StringComparison.OrdinalIgnoreCase)) deviceOS = "iOS";
        else if (ua.Contains("Windows", StringComparison.OrdinalIgnoreCase)) deviceOS = "Windows";
        else if (ua.Contains("Mac", StringComparison.OrdinalIgnoreCase)) deviceOS = "macOS";
        else if (ua.Contains("Linux", StringComparison.OrdinalIgnoreCase)) deviceOS = "Linux";

        // A User-Agent that names Immich counts as mobile even on a desktop OS.
        string clientType = deviceOS == "Android" || deviceOS == "iOS" ||
                            ua.Contains("Immich", StringComparison.OrdinalIgnoreCase)
                            ? "mobile" : "browser";

        string? appVersion = null;
        const string marker = "Immich/";
        // For "Immich/1.9.0 (build)" the version is "1.9.0"; with no space after the marker,
        // everything after it is taken.
        int idx = ua.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
        if (idx >= 0)
        {
            int start = idx + marker.Length;
            int end = ua.IndexOf(' ', start);
            appVersion = end > start ? ua[start..end] : ua[start..];
        }

        // A marker at the very end gives an empty string, which is turned into null.
        return (deviceOS, clientType, string.IsNullOrWhiteSpace(appVersion) ? null : appVersion);
    }

    protected static string FormatImmichDuration(double? durationSeconds)
    {
        // Null, zero and negative durations all give the zero string.
        if (!durationSeconds.HasValue || durationSeconds.Value <= 0)
        {
            return "0:00:00.000000";
        }

        // Example: 3723.5 seconds becomes "1:02:03.500000".
        return TimeSpan.FromSeconds(durationSeconds.Value).ToString(@"h\:mm\:ss\.ffffff");
    }

    /// <summary>
    /// Formats a duration (seconds) for the given client capabilities:
    /// raw milliseconds integer, or h:mm:ss.ffffff string.
    /// </summary>
    protected static object? FormatImmichDuration(double? durationSeconds, ImmichClientCapabilities capabilities)
    {
        if (capabilities.DurationAsMilliseconds)
        {
            // In millisecond mode a missing or non-positive duration is null rather than 0; 2.5
            // seconds becomes 2500.
            if (!durationSeconds.HasValue || durationSeconds.Value <= 0) return null;
            return (long)Math.Round(durationSeconds.Value * 1000);
        }
        return FormatImmichDuration(durationSeconds);
    }

    protected static object? FormatImmichDurationForCurrentClient(double? durationSeconds)
    {
        // Reads the capabilities stored by ImmichRequestContext.Set for this async flow.
        return FormatImmichDuration(durationSeconds, ImmichRequestContext.Current);
    }
}

/// <summary>
/// Holds the client capabilities for the current request in an AsyncLocal, so concurrent requests
/// do not see each other's values.
/// </summary>
public static class ImmichRequestContext
{
    private static readonly AsyncLocal<ImmichClientCapabilities?> _current = new();

    /// <summary>
    /// Before Set is called in a flow, Unknown is returned instead of null.
    /// </summary>
    public static ImmichClientCapabilities Current => _current.Value ?? ImmichClientCapabilities.Unknown;

    /// <summary>
    /// A value set here flows into later awaits and child tasks of the same flow, but not back into
    /// a caller that invoked Set inside an awaited async method.
    /// </summary>
    public static void Set(ImmichClientCapabilities capabilities)
    {
        _current.Value = capabilities;
    }
}
