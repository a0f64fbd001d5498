/*
 * Parses and validates outbound proxy URLs into ProxyOptions, relays a local socket over an
 * upstream stream that is already open, and adapts a socket for the message broker client.
 * ProxySocketBridge.AttachAsync connects the consumer socket to a one-shot loopback listener and
 * accepts that connection. It then hands the accepted socket and the upstream stream to a
 * background pump, which copies both directions until either side ends. ProxyTcpClient keeps one
 * socket for its whole life and routes its connect through OutboundProxy.ConnectSocketAsync, using
 * the host given at construction.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using WelleLia.Services;

namespace WelleLia.Networking;

public sealed class ProxyOptions
{
    // Expose only the scheme/endpoint. Proxy auth must remain opaque and never be serialized.
    public string Scheme { get; }
    public string Host { get; }
    public int Port { get; }
    internal string Username { get; }
    internal string Password { get; }
    /// <summary>
    /// True only when the URL or WithCredentials supplied user info; Parse leaves both credential
    /// fields null otherwise.
    /// </summary>
    public bool HasCredentials => Username != null;
    public bool SupportsUdp => Scheme is "socks5" or "socks5h";

    // Only classic SOCKS5 leaves the target as an IP; socks5h sends the hostname to the proxy.
    public bool ResolveDnsLocally => Scheme == "socks5";

    private ProxyOptions(Uri uri, int port, string username, string password)
    {
        // Surrounding square brackets are trimmed from IdnHost so an IPv6 literal is held bare,
        // and a non-ASCII host is kept in its ASCII IDN form.
        Scheme = uri.Scheme; Host = uri.IdnHost.Trim('[', ']'); Port = port;
        Username = username; Password = password;
    }

    /// <summary>
    /// Checks run from plain text tests through Uri parsing to credential rules, and each failure
    /// throws the same ArgumentException, whose message does not include the rejected value.
    /// </summary>
    public static ProxyOptions Parse(string value)
    {
        static ArgumentException Invalid() => new ArgumentException(
            "Invalid proxy URL. Use http://, https://, socks5:// or socks5h://[user:password@]host:port; encode special characters in credentials.");

        // Besides limiting the scheme, this refuses whitespace anywhere, backslashes, an unknown
        // host type, a path other than "/", and any query or fragment.
        if (string.IsNullOrWhiteSpace(value) || value.Any(char.IsWhiteSpace) || value.Contains('\\') ||
            !Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
            uri.Scheme is not ("http" or "https" or "socks5" or "socks5h") ||
            string.IsNullOrEmpty(uri.Host) || uri.HostNameType == UriHostNameType.Unknown ||
            uri.AbsolutePath is not ("" or "/") || uri.Query.Length > 0 || uri.Fragment.Length > 0)
            throw Invalid();
        var raw = value[(value.IndexOf("://", StringComparison.Ordinal) + 3)..].TrimEnd('/');
        if (raw.Contains('/') || raw.EndsWith(':') || raw.Count(c => c == '@') > 1) throw Invalid();
        // Each '%' must begin a full two-hex-digit escape, so "p%4" at the end or "%zz" fails here
        // before UnescapeDataString sees it.
        for (int i = 0; i < value.Length; i++)
            if (value[i] == '%' && (i + 2 >= value.Length || !Uri.IsHexDigit(value[i + 1]) || !Uri.IsHexDigit(value[i + 2]))) throw Invalid();
        int port = uri.Port < 0 ? 1080 : uri.Port;
        if (port is < 1 or > 65535) throw Invalid();
        string username = null, password = null;
        if (uri.UserInfo.Length > 0)
        {
            // The first ':' splits user from password, so a password may hold ':' but a username
            // may not; -1 (no colon, "user@h") and 0 (empty name, ":pw@h") are rejected.
            int separator = uri.UserInfo.IndexOf(':');
            if (separator < 1) throw Invalid();
            username = Uri.UnescapeDataString(uri.UserInfo[..separator]);
            password = Uri.UnescapeDataString(uri.UserInfo[(separator + 1)..]);
            // Checked after unescaping, so control characters sent as %0A are caught; an http or
            // https username holding an escaped colon (%3A) is refused too.
            if (username.Any(char.IsControl) || password.Any(char.IsControl) ||
                uri.Scheme is "http" or "https" && username.Contains(':')) throw Invalid();
            if (uri.Scheme.StartsWith("socks", StringComparison.Ordinal))
            {
                // Limits count UTF-8 bytes, not characters: 100 three-byte characters make 300
                // bytes and are rejected.
                int nb = System.Text.Encoding.UTF8.GetByteCount(username);
                if (nb is < 1 or > 255)
                    throw Invalid();

                nb = System.Text.Encoding.UTF8.GetByteCount(password);
                if (nb is < 1 or > 255)
                    throw Invalid();
            }
        }
        else if (value.Contains('@')) throw Invalid();
        return new ProxyOptions(uri, port, username, password);
    }

    /// <summary>
    /// Returns a copy with the same scheme, host and port and new credentials; SupportsUdp stands
    /// for the two SOCKS schemes, so SOCKS gets the byte limits and http or https gets the no-colon
    /// username rule.
    /// </summary>
    internal ProxyOptions WithCredentials(string username, string password)
    {
        if (string.IsNullOrEmpty(username) || username.Any(char.IsControl) || password.Any(char.IsControl) ||
            !SupportsUdp && username.Contains(':') ||
            SupportsUdp && (System.Text.Encoding.UTF8.GetByteCount(username) is < 1 or > 255 ||
                            System.Text.Encoding.UTF8.GetByteCount(password) is < 1 or > 255))
            throw new ArgumentException("Invalid proxy credentials. SOCKS5 requires 1-255 UTF-8 bytes each for username and password; control characters are not allowed.");
        return new ProxyOptions(new UriBuilder(Scheme, Host, Port).Uri, Port, username, password);
    }

    /// <summary>
    /// Built from scheme, host and port alone, so credentials never appear in the text.
    /// </summary>
    public override string ToString() => new UriBuilder(Scheme, Host, Port).Uri.GetLeftPart(UriPartial.Authority);
}

internal static class ProxySocketBridge
{
    /// <summary>
    /// The consumer must not be connected yet; on return it is connected to a loopback peer whose
    /// traffic is relayed to upstream, and the pump owns both the accepted socket and upstream.
    /// </summary>
    internal static async Task AttachAsync(Socket consumer, Stream upstream, CancellationToken token)
    {
        // Windows rejects connect-from-Any, so continue to expose the OS-selected address to
        // the higher-level connection object while connecting the private relay from loopback.
        var address = (consumer.LocalEndPoint as IPEndPoint)?.Address ??
                      (consumer.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Loopback : IPAddress.Loopback);
        if (address.Equals(IPAddress.Any)) address = IPAddress.Loopback;
        if (address.Equals(IPAddress.IPv6Any)) address = IPAddress.IPv6Loopback;
        var listener = new TcpListener(address, 0);
        // Backlog of one, since a single connection is expected.
        listener.Start(1);
        Socket accepted = null;
        try
        {
            // Connecting also gives an unbound consumer its local endpoint, which the accept loop
            // compares against.
            await consumer.ConnectAsync(listener.LocalEndpoint, token).ConfigureAwait(false);
            // A stray localhost client is dropped; keep waiting until the consumer's own
            // connection arrives.
            do { accepted?.Dispose(); accepted = await listener.AcceptSocketAsync(token).ConfigureAwait(false); }
            while (!Equals(accepted.RemoteEndPoint, consumer.LocalEndPoint));
            accepted.NoDelay = true;
            // Not awaited: AttachAsync returns once the relay is wired, and PumpAsync swallows its
            // own errors.
            _ = PumpAsync(accepted, upstream, token);
            // Ownership has moved to the pump, so the finally block must not dispose this socket;
            // stopping the listener does not close accepted connections.
            accepted = null;
        }
        finally { listener.Stop(); accepted?.Dispose(); }
    }

    /// <summary>
    /// Both directions share one linked source, so an end or error in either cancels the other;
    /// afterwards the socket, upstream and the local stream are disposed and any exception is
    /// dropped.
    /// </summary>
    private static async Task PumpAsync(Socket socket, Stream upstream, CancellationToken token)
    {
        using (socket)
        using (upstream)
        using (var local = new NetworkStream(socket, false))
        {
            using var stop = CancellationTokenSource.CreateLinkedTokenSource(token);
            try
            {
                await Task.WhenAll(
                    CopyAsync(local, upstream, stop),
                    CopyBackAsync(upstream, local, socket, stop)
                ).ConfigureAwait(false);
            }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// Consumer-to-upstream direction: once the consumer stops sending, upstream is half-closed in
    /// the way its type allows, and the 30-second timer caps how long the reverse copy may keep
    /// running.
    /// </summary>
    private static async Task CopyAsync(Stream source, Stream destination, CancellationTokenSource stop)
    {
        try
        {
            await source.CopyToAsync(destination, stop.Token).ConfigureAwait(false);
            stop.CancelAfter(TimeSpan.FromSeconds(30)); // Let the peer's final response drain first.
            if (destination is Jalvolor.HttpTransport.IHttpTransportHalfClose halfClose)
                await halfClose.CompleteWritesAsync(stop.Token).ConfigureAwait(false);
            else if (destination is System.Net.Security.SslStream secure)
                await secure.ShutdownAsync().ConfigureAwait(false);
            else if (destination is NetworkStream network)
                network.Socket.Shutdown(SocketShutdown.Send);
        }
        catch { stop.Cancel(); throw; }
    }

    /// <summary>
    /// Upstream-to-consumer direction: when upstream ends, sending on the local socket is shut down
    /// so the consumer reads end-of-stream, and the finally cancels the other direction whether
    /// this copy finished or failed.
    /// </summary>
    private static async Task CopyBackAsync(Stream source, NetworkStream destination, Socket socket, CancellationTokenSource stop)
    {
        try
        {
            await source.CopyToAsync(destination, stop.Token).ConfigureAwait(false);
            socket.Shutdown(SocketShutdown.Send);
        }
        finally { stop.Cancel(); }
    }
}

/// <summary>
/// Message broker TCP client that opens its connection via the outbound proxy.
/// </summary>
internal sealed class ProxyTcpClient : RabbitMQ.Client.ITcpClient
{
    private readonly string _host;

    public ProxyTcpClient(string host)
    {
        _host = host;
        // The same socket serves every call until Close or Dispose; the property is get-only, so
        // it is never replaced.
        Client = MySocket.GetSocket();
    }

    public Socket Client { get; }
    public bool Connected => Client.Connected;

    public TimeSpan ReceiveTimeout
    {
        get => TimeSpan.FromMilliseconds(Client.ReceiveTimeout);
        // Socket.ReceiveTimeout holds whole milliseconds, so fractions are truncated, and 0 means
        // no timeout.
        set => Client.ReceiveTimeout = (int)value.TotalMilliseconds;
    }

    /// <summary>
    /// The address argument is ignored; the proxy path gets the stored host name instead of the
    /// address the caller resolved.
    /// </summary>
    public Task ConnectAsync(IPAddress address, int port, CancellationToken cancellationToken)
        => OutboundProxy.ConnectSocketAsync(Client, _host, port, cancellationToken);

    /// <summary>
    /// ownsSocket is false, so disposing the returned stream leaves Client open; Close and Dispose
    /// both dispose Client.
    /// </summary>
    public NetworkStream GetStream() => new(Client, false);

    public void Close() => Client.Dispose();
    public void Dispose() => Client.Dispose();
}
