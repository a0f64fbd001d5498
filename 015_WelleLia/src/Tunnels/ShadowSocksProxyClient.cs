/*
 * Relays connections for one ClientRelayPort through a ShadowSocksHelper. The helper is built
 * first. Then an acceptor is started whose two callbacks pass each multiplexed channel or plain
 * stream, with its Ip, to the helper. Cancelling the token stops the acceptor for the port's
 * UserDomainGuidId and then stops the helper.
 */
using WelleLia.Models;
using WelleLia.Tunnels.Helpers;

namespace WelleLia.Tunnels
{
    public class ShadowSocksProxyClient
    {
        /// <summary>
        /// Set before the acceptor starts, because both callbacks use it without a null check.
        /// </summary>
        ShadowSocksHelper ShadowSocksHelper;
        public async Task StartShadowsocksProxyAsync(ClientRelayPort clientRelayPort, int udpPort, CancellationToken cancellationToken)
        {
            ShadowSocksHelper = new ShadowSocksHelper(clientRelayPort, udpPort, cancellationToken);
            AcceptorHelper.StartAcceptor(clientRelayPort, cancellationToken,
                MultiPlexingChannelEventArgs,
                NonMultiStreamEventArgs);

            // Teardown is tied only to the token, and any exception raised while stopping is
            // caught and dropped.
            cancellationToken.Register(async () =>
            {
                try
                {
                    AcceptorHelper.StopAcceptor(clientRelayPort.UserDomainGuidId);
                    await ShadowSocksHelper.StopAsync().ConfigureAwait(false);
                }
                catch (Exception ex)
                {                  
                     
                }
            });
        }

        void MultiPlexingChannelEventArgs(object sender, Event.MultiPlexingChannelEventArgs e)
        {
            if (e != null)
            {
                // The returned task is not awaited, so the callback returns while the helper keeps
                // handling the channel.
                ShadowSocksHelper.StartAsync(e.Ip, e.channel).ConfigureAwait(false);
            }
        }

        void NonMultiStreamEventArgs(object sender, Event.NonMultiStreamEventArgs e)
        {
            if (e != null)
            {
                ShadowSocksHelper.StartAsync(e.Ip, e.stream).ConfigureAwait(false);
            }
        }

    }
}
