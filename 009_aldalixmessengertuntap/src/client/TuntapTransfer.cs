namespace aldalix.messenger.tuntap.client;

public enum TuntapStatus
{
    /// <summary>No tunnel.</summary>
    Normal,
    /// <summary>Being set up or torn down.</summary>
    Operating,
    Running,
}

/// <summary>The network of the tunnel device: whether the platform's VPN layer manages the host network itself.</summary>
public sealed class TuntapDeviceNetwork
{
    public bool ManagesHostNetwork { get; init; }
}

/// <summary>The state of the tunnel device, with events when it comes up and after it went down.</summary>
public sealed class TuntapTransfer
{
    public TuntapStatus Status { get; private set; } = TuntapStatus.Normal;
    public TuntapDeviceNetwork? DeviceNetwork { get; set; }

    public event Action? OnSetupSuccess;
    public event Action? OnShutdownAfter;

    public void SetStatus(TuntapStatus status)
    {
        var previous = Status;
        Status = status;
        if (status == TuntapStatus.Running && previous != TuntapStatus.Running)
            OnSetupSuccess?.Invoke();
        else if (status == TuntapStatus.Normal && previous != TuntapStatus.Normal)
            OnShutdownAfter?.Invoke();
    }
}
