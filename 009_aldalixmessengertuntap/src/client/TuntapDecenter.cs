using System.Collections.Concurrent;

namespace aldalix.messenger.tuntap.client;

/// <summary>The other devices of the VPN by machine id, and what this device advertises to them.</summary>
public sealed class TuntapDecenter
{
    public ConcurrentDictionary<string, TuntapInfo> Infos { get; } = new();

    /// <summary>Whether this device tells the others it takes files.</summary>
    public bool FileDropAdvertised { get; set; }

    public event Action? OnChanged;

    /// <summary>Adds or replaces a device.</summary>
    public void Set(TuntapInfo info)
    {
        Infos[info.MachineId] = info;
        OnChanged?.Invoke();
    }

    /// <summary>Removes a device.</summary>
    public void Remove(string machineId)
    {
        if (Infos.TryRemove(machineId, out _))
            OnChanged?.Invoke();
    }

    /// <summary>Publishes a change of what this device advertises.</summary>
    public void Refresh() => OnChanged?.Invoke();
}
