namespace aldalix.messenger.tuntap.client;

/// <summary>How the client's DNS is handled: left alone, only the mesh zone, or every name.</summary>
public enum DnsMode
{
    None,
    Zone,
    Full,
}
