/*
 * Serves SOCKS5 for one ClientRelayPort through a Socks5Helper. The helper is created before the
 * acceptor starts. Each channel or stream the acceptor raises is passed, with its Ip, to the
 * helper's Start. Cancelling the token stops the acceptor by UserDomainGuidId and then awaits the
 * helper's StopAsync.
 */
using WelleLia.Models;
using WelleLia.Tunnels.Helpers;
 

namespace WelleLia.Tunnels
{
    public class Socks5ProxyClient
    {
        /// <summary>
        /// Shared by the start method and both callbacks, and a second start call replaces it.
        /// </summary>
        Socks5Helper _socks5Helper;
        public async Task StartTcpSocks5ProxyClient(ClientRelayPort clientRelayPort, int udpPort, CancellationToken cancellationToken)
        {
            _socks5Helper = new Socks5Helper(clientRelayPort, udpPort, cancellationToken);
            AcceptorHelper.StartAcceptor(clientRelayPort, cancellationToken,
                MultiPlexingChannelEventArgs,
                NonMultiStreamEventArgs);

            cancellationToken.Register(async () =>
            {
                try
                {
                    AcceptorHelper.StopAcceptor(clientRelayPort.UserDomainGuidId);
                    await _socks5Helper.StopAsync();                     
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
                _socks5Helper.Start(e.Ip, e.channel);
            }
        }

        void NonMultiStreamEventArgs(object sender, Event.NonMultiStreamEventArgs e)
        {
            if (e != null)
            {
                _socks5Helper.Start(e.Ip, e.stream);
            }
        }

    }
}
