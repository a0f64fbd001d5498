namespace aldalix.messenger.tuntap;

/// <summary>Variable-length subnet handling of a lease: one way (this side only) or both ways.</summary>
public enum TuntapVlsmStatus
{
    OneWay,
    TwoWay,
}
