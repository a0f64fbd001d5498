using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using FileServerLib.Http;
using FileServerLib.Models;

namespace FileServerLib.Services.Passkeys;

/// <summary>
/// Works out which relying party id, and which origins, the passkey ceremonies use for
/// a request.
///
/// The relying party id is the hostname a passkey is scoped to — the browser refuses any
/// assertion whose rpId is not registrable from the page that asks for it. The default
/// is the request's host, so the site works at whatever address it is reached
/// on without configuration. <c>PasskeyRelyingPartyId</c> can pin it to one name.
///
/// Origins are gathered in this order:
///   (a) X-Forwarded-Host, from loopback peers only — that is how a reverse proxy
///       keeps the host the user typed, and the header is client-settable from
///       anywhere else, so it is never trusted off the loopback interface;
///   (b) the request's own Host header, port included.
/// With an explicit rpId, <c>AllowedOrigins</c> joins the list as well, for a server
/// that is reached under several names.
/// </summary>
internal static class PasskeyOrigin
{
    /// <summary>The message returned when the request is not in a secure context.
    /// WebAuthn refuses to run there; plain http on a LAN address qualifies.</summary>
    public const string InsecureMessage =
        "Passkeys need a secure connection (https). Open this site over https, or use localhost.";

    /// <summary>The origin set for a request.</summary>
    public static PasskeyOriginInfo Resolve(HttpListenerRequest request, FileServerConfig config)
    {
        // The header is honoured only from a loopback peer, and only its first comma-separated
        // entry is used.
        var forwarded = IsLoopbackPeer(request) ? FirstToken(request.Headers["X-Forwarded-Host"]) : null;
        return Resolve(
            request.Headers["Host"],
            forwarded,
            secure: HttpHelpers.IsSecureRequest(request),
            config);
    }

    /// <summary>
    /// The pure policy, with no request attached.
    ///
    /// The id is either the explicitly configured rpId or the request host. With no
    /// explicit rpId, candidate origins are derived from the request host only. With
    /// an explicit rpId, any AllowedOrigins entry whose host matches/suffixes the
    /// rpId is also accepted — the user opted into those names and a valid assertion
    /// for them is still scoped to those names.
    /// </summary>
    internal static PasskeyOriginInfo Resolve(
        string? hostHeader,
        string? forwardedHost,
        bool secure,
        FileServerConfig config)
    {
        var scheme = secure ? "https" : "http";
        var host = ParseHost(hostHeader);
        var forwardedHostParsed = ParseHost(forwardedHost);
        // A forwarded host takes precedence over Host as the default rpId, so behind a local proxy
        // the name the user typed wins.
        var request = forwardedHostParsed ?? host;
        var overrideId = NormalizeHostName(config.PasskeyRelyingPartyId);

        var rpId = overrideId ?? request?.Host;
        if (string.IsNullOrEmpty(rpId))
            return new PasskeyOriginInfo(string.Empty, Array.Empty<string>(), "The request has no usable Host header.");

        // Secure context cannot be relaxed by an override. A non-secure browser must
        // reach this server over localhost; otherwise the error stays explicit.
        if (!secure && !IsLocalHost(rpId))
            return new PasskeyOriginInfo(rpId, Array.Empty<string>(), InsecureMessage);

        var origins = new List<string>();

        // (a) + (b) forwarded host and request host (with a port, when there is one)
        foreach (var candidate in new[] { forwardedHostParsed, host })
        {
            // Without an override only an exact rpId match counts, so behind a proxy the
            // Host-header origin is kept only when it names the same host.
            if (candidate is null || !MatchesRp(candidate.Host))
                continue;
            var origin = candidate.Port is { } port
                ? $"{scheme}://{candidate.Host}:{port}"
                : $"{scheme}://{candidate.Host}";
            Add(origin);
        }

        if (overrideId is not null)
        {
            // The bare https origin of the pinned id is always offered, whatever port the request
            // arrived on.
            Add("https://" + rpId);
            foreach (var entry in config.AllowedOrigins)
            {
                if (string.IsNullOrWhiteSpace(entry))
                    continue;
                // Entries without a scheme are read as https.
                var raw = entry.Contains("://", StringComparison.Ordinal) ? entry.Trim() : "https://" + entry.Trim();
                if (WebAuthn.NormalizeOrigin(raw) is not { } normalized)
                    continue;
                var allowedHost = WebAuthn.HostOf(new Uri(normalized));
                if (!MatchesRp(allowedHost))
                    continue;
                Add(normalized);
            }
        }

        if (origins.Count == 0)
            return new PasskeyOriginInfo(rpId, origins, "This address does not match the passkey relying party id.");

        return new PasskeyOriginInfo(rpId, origins, null);

        void Add(string origin)
        {
            // Entries are compared after normalising, so the same origin reached through both
            // headers is listed once.
            if (WebAuthn.NormalizeOrigin(origin) is { } normalized && !origins.Contains(normalized, StringComparer.Ordinal))
                origins.Add(normalized);
        }

        bool MatchesRp(string hostName)
        {
            if (overrideId is null)
                return hostName == rpId;
            // The leading dot keeps the match on a label boundary: with rpId "example.com",
            // "a.example.com" matches and "badexample.com" does not.
            return hostName == rpId || hostName.EndsWith("." + rpId, StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// Both the bracketed and the bare IPv6 loopback forms are accepted.
    /// </summary>
    public static bool IsLocalHost(string host) =>
        host is "localhost" or "127.0.0.1" or "[::1]" or "::1" || host.EndsWith(".localhost", StringComparison.Ordinal);

    private sealed record HostPort(string Host, int? Port);

    private static HostPort? ParseHost(string? value)
    {
        // Over-long values are rejected before parsing.
        if (string.IsNullOrWhiteSpace(value) || value.Length > 300)
            return null;
        value = value.Trim();
        // Any of these characters would let Uri read part of the value as user info, a path or a
        // query, so "a@b" would become host "b"; such values are rejected outright.
        if (value.IndexOfAny(new[] { '/', '\\', '@', '?', '#', ' ', '\t' }) >= 0)
            return null;
        if (!Uri.TryCreate("http://" + value + "/", UriKind.Absolute, out var uri) || uri.Host.Length == 0)
            return null;
        var host = WebAuthn.HostOf(uri);
        // The port is taken only when written out, because uri.Port reports 80 for a bare name:
        // "files.lan" gives no port, "files.lan:8443" gives 8443. Bracketed IPv6 hosts contain
        // colons, so only "]:" marks their port.
        var port = value.StartsWith('[')
            ? value.Contains("]:", StringComparison.Ordinal)
                ? value[(value.LastIndexOf("]:", StringComparison.Ordinal) + 2)..]
                : null
            : value.Contains(':', StringComparison.Ordinal)
                ? value[(value.LastIndexOf(':') + 1)..]
                : null;
        return new HostPort(host, port is { Length: > 0 } ? uri.Port : null);
    }

    private static string? NormalizeHostName(string? value) => string.IsNullOrWhiteSpace(value) ? null : ParseHost(value)?.Host;

    private static string? FirstToken(string? header) =>
        string.IsNullOrWhiteSpace(header)
            ? null
            : header.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();

    private static bool IsLoopbackPeer(HttpListenerRequest request)
    {
        // With no remote endpoint the peer is treated as non-loopback, so forwarded headers are
        // ignored.
        var endpoint = request.RemoteEndPoint?.Address;
        if (endpoint is null)
            return false;
        if (endpoint.IsIPv4MappedToIPv6)
            endpoint = endpoint.MapToIPv4();
        return IPAddress.IsLoopback(endpoint);
    }
}

/// <summary>
/// A failed step of a ceremony. NOT a server error: it carries a code, a message and
/// the HTTP status for the client, and is returned rather than thrown.
/// </summary>
internal sealed record PasskeyFailure(string Code, string Message, int Status = 400);

internal sealed class PasskeyResult<T>
{
    public T? Value { get; private init; }
    public PasskeyFailure? Failure { get; private init; }
    /// <summary>
    /// Success is determined by Failure alone; a Success holding a null value still reports Ok.
    /// </summary>
    public bool Ok => Failure is null;

    public static PasskeyResult<T> Success(T value) => new() { Value = value };
    public static PasskeyResult<T> Fail(PasskeyFailure failure) => new() { Failure = failure };
    public static PasskeyResult<T> Fail(string code, string message, int status = 400) =>
        new() { Failure = new PasskeyFailure(code, message, status) };
}

/// <summary>The outcome of a passkey login step that can end in a session.</summary>
internal sealed class PasskeyLoginOutcome
{
    public bool Ok { get; init; }
    public string? Username { get; init; }
    public string? SessionToken { get; init; }
    /// <summary>Whether the passkey attested user verification.</summary>
    public bool UserVerified { get; init; }
    public PasskeyFailure? Failure { get; init; }
}
