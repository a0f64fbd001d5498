/*
 * Decides, for the partial FileServer class, whether a request should be refused as cross-site.
 * IsBlockedCrossSiteRequest only blocks when auth and same-site enforcement are both on and the
 * request carries a session_token cookie, and it lets read-only methods on View or Download routes
 * pass. Otherwise it relies on Sec-Fetch-Site when present, else on Origin, and defers to
 * IsAllowedOrigin. IsAllowedOrigin matches the Origin's host and port against the request's Host
 * header and configured origins. IsCredentialEndpoint separately matches login and token paths by
 * exact text, prefix or suffix, ignoring case.
 */
using System.Net;
using System.Security.Cryptography;
using FileServerLib.Models;
using FileServerLib.Services;
using Jalvolor.ProxyProtocol;
using System.Threading.Channels;

namespace FileServerLib;

public partial class FileServer : IDisposable
{
    private static bool IsCredentialEndpoint(string path)
    {
        return path.Equals("/login", StringComparison.OrdinalIgnoreCase) ||
               path.Equals("/api/login", StringComparison.OrdinalIgnoreCase) ||
               path.Equals("/api/fs/login", StringComparison.OrdinalIgnoreCase) ||
               path.Equals("/api/login/2fa", StringComparison.OrdinalIgnoreCase) ||
               path.Equals("/api/fs/login/2fa", StringComparison.OrdinalIgnoreCase) ||
               path.Equals("/api/auth/login", StringComparison.OrdinalIgnoreCase) ||
               path.Equals("/auth/login", StringComparison.OrdinalIgnoreCase) ||
               path.Equals("/identity/connect/token", StringComparison.OrdinalIgnoreCase) ||
               path.StartsWith("/api/login/passkey/", StringComparison.OrdinalIgnoreCase) ||
               path.StartsWith("/api/fs/login/passkey/", StringComparison.OrdinalIgnoreCase) ||
               path.EndsWith("/accounts/prelogin", StringComparison.OrdinalIgnoreCase);
    }

    private bool IsBlockedCrossSiteRequest(HttpListenerRequest request, FilePermission? routePermission)
    {
        if (!_config.EnableAuth || !_config.EnforceSameSiteApi)
        {
            return false;
        }

        // Requests without the session_token cookie are never blocked here, whatever their origin.
        if (request.Cookies["session_token"] == null)
        {
            return false;
        }

        var method = request.HttpMethod;
        // Both parts must hold, so a GET on a route needing a higher permission, or with a null
        // permission, still goes through the origin checks.
        var isSafeRead = (method.Equals("GET", StringComparison.OrdinalIgnoreCase) ||
                          method.Equals("HEAD", StringComparison.OrdinalIgnoreCase) ||
                          method.Equals("OPTIONS", StringComparison.OrdinalIgnoreCase))
                         && routePermission is FilePermission.View or FilePermission.Download;
        if (isSafeRead)
        {
            return false;
        }

        var fetchSite = request.Headers["Sec-Fetch-Site"];
        if (!string.IsNullOrEmpty(fetchSite))
        {
            // "same-origin" and "none" pass outright; any other value passes only with an allowed
            // Origin, so "cross-site" with no Origin header is blocked.
            return !(fetchSite.Equals("same-origin", StringComparison.OrdinalIgnoreCase) ||
                     fetchSite.Equals("none", StringComparison.OrdinalIgnoreCase)) &&
                   !IsAllowedOrigin(request);
        }

        // Without Sec-Fetch-Site, a request lacking Origin passes, while one carrying Origin must
        // match.
        return !string.IsNullOrEmpty(request.Headers["Origin"]) && !IsAllowedOrigin(request);
    }

    private bool IsAllowedOrigin(HttpListenerRequest request)
    {
        var originHeader = request.Headers["Origin"];
        if (string.IsNullOrEmpty(originHeader) || !Uri.TryCreate(originHeader, UriKind.Absolute, out var originUri))
        {
            return false;
        }

        // Accept same-origin against the Host the browser itself sent, so page
        // load is never itself treated as cross-origin.
        var sameHost = request.Headers["Host"];
        if (!string.IsNullOrWhiteSpace(sameHost))
        {
            // Only the first comma-separated Host value is used, and the Origin's scheme is
            // borrowed, so this comparison checks host and port only.
            var hostPort = sameHost.Split(',')[0].Trim();
            if (Uri.TryCreate(originUri.Scheme + "://" + hostPort, UriKind.Absolute, out var hostUri) &&
                Same(hostUri.Host, hostUri.IsDefaultPort ? null : hostUri.Port))
            {
                return true;
            }
        }

        // Also accept any explicitly configured public origin: the operator
        // may reach this server through its public domain/IP, which need not
        // match the Host the listener was bound to.
        var trusted = _config.AllowedOrigins.AsEnumerable();
        if (!string.IsNullOrWhiteSpace(_config.BitwardenPublicUrl))
        {
            trusted = trusted.Append(_config.BitwardenPublicUrl);
        }

        foreach (var candidate in trusted)
        {
            // Entries without a scheme get https, so "files.local:8443" yields port 8443, while
            // "files.local" yields the default port.
            var raw = candidate.Contains("://", StringComparison.Ordinal) ? candidate : "https://" + candidate;
            if (!Uri.TryCreate(raw, UriKind.Absolute, out var configured))
            {
                continue;
            }

            if (Same(configured.Host, configured.IsDefaultPort ? null : configured.Port))
            {
                return true;
            }
        }

        return false;

        // A null port means the candidate used its default port, so the Origin must also use its
        // own scheme's default; schemes themselves are never compared.
        bool Same(string host, int? port) =>
            originUri.Host.Equals(host, StringComparison.OrdinalIgnoreCase)
            && (port is null ? originUri.IsDefaultPort : originUri.Port == port);
    }
}
