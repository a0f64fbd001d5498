namespace aldalix.messenger.tuntap.client;

/// <summary>The exit-node state in force: what this device offers and which peer it routes through.</summary>
public sealed class ExitNodeTransfer
{
    public bool Offering { get; private set; }
    public bool OfferingIpv6 { get; private set; }
    /// <summary>The exit peer's machine id while routing through it.</summary>
    public string? ExitPeerId { get; private set; }

    public void Apply(ExitDesired desired)
    {
        Offering = desired.Offer;
        OfferingIpv6 = desired.Offer && desired.Subnet6.Length > 0;
        ExitPeerId = desired.ExitPeerId;
    }
}
