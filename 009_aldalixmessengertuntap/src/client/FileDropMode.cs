namespace aldalix.messenger.tuntap.client;

/// <summary>What happens to a file another device offers: refused, asked about, or taken.</summary>
public enum FileDropMode
{
    Off,
    Ask,
    Auto,
}
