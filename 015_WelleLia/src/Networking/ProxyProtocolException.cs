namespace WelleLia.Networking;

/// <summary>A proxy answered outside its protocol (bad SOCKS5 or CONNECT reply).</summary>
public sealed class ProxyProtocolException(string message) : IOException(message)
{
}
