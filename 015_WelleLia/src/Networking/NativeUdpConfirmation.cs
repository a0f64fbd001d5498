using System;
using System.Threading;

namespace WelleLia.Networking;

/// <summary>
/// Network-generation memo for the user-mode UDP liveness probe. A confirmation
/// stays valid only while the runtime's network generation is unchanged; any
/// change advances it and invalidates the state, forcing a fresh probe.
/// </summary>
internal sealed class NativeUdpConfirmation(Func<long>? networkGeneration = null)
{
    private readonly Func<long>? _networkGeneration = networkGeneration;
    /// <summary>
    /// -1 means no confirmation yet; generations from the supplier are never expected to be
    /// negative.
    /// </summary>
    private long confirmedGeneration = -1;

    /// <summary>
    /// Without a supplier the generation is always 0, so one confirmation holds for good.
    /// </summary>
    private long CurrentGeneration => _networkGeneration?.Invoke() ?? 0;

    internal bool IsConfirmed
        => Volatile.Read(ref confirmedGeneration) == CurrentGeneration;

    /// <summary>Records this generation's confirmation; false if it was already held.</summary>
    internal bool Confirm()
    {
        var generation = CurrentGeneration;
        var previous = Interlocked.Exchange(ref confirmedGeneration, generation);
        // Only the first caller for a given generation gets true, even when several confirm at the
        // same time.
        return previous != generation;
    }
}
