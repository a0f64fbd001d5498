namespace SNIAndYarp.Services;

/// <summary>
/// Where the router sends a connection. IsSSLStream: after terminating the client's TLS, open TLS
/// to the backend as well. SetProxyProtocolHeader: send a PROXY v1 line with the client address
/// first (the loopback Kestrel listener reads it).
/// </summary>
public sealed class BackendEndpoint(string host, int port, bool isSslStream, bool setProxyProtocolHeader)
{
    public string Host { get; } = host;
    public int Port { get; } = port;
    public bool IsSSLStream { get; } = isSslStream;
    public bool SetProxyProtocolHeader { get; } = setProxyProtocolHeader;

    public override string ToString() => Host + ":" + Port;
}
