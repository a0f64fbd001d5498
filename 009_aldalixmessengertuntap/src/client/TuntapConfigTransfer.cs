namespace aldalix.messenger.tuntap.client;

/// <summary>Holds this device's VPN settings and tells its users when they change.</summary>
public sealed class TuntapConfigTransfer
{
    public TuntapConfigInfo Info { get; private set; } = new();

    public event Action? OnUpdate;

    public void Update(TuntapConfigInfo info)
    {
        Info = info;
        OnUpdate?.Invoke();
    }
}
