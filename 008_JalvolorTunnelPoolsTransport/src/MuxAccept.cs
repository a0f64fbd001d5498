using Nerdbank.Streams;

namespace Jalvolor.TunnelPools.Transport;

/// <summary>
/// Accepting channels that a remote multiplexer offers.
/// </summary>
public static class MuxAccept
{
    /// <summary>Waits for, and accepts, the remote's offer of a channel with this name.</summary>
    public static async Task<MultiplexingStream.Channel> ByNameAsync(MultiplexingStream mux, string name, CancellationToken ct)
        => await mux.AcceptChannelAsync(name, ct).ConfigureAwait(false);

    /// <summary>
    /// Accepts the offer raised by <see cref="MultiplexingStream.ChannelOffered"/>; null when it
    /// was already accepted elsewhere, withdrawn, or the multiplexer is gone.
    /// </summary>
    public static MultiplexingStream.Channel? Offered(MultiplexingStream mux, MultiplexingStream.ChannelOfferEventArgs offer)
    {
        try
        {
            return mux.AcceptChannel(offer.QualifiedId.Id);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ObjectDisposedException)
        {
            return null;
        }
    }
}
