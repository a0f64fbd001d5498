/*
 * Handles TLS tunnel connections for one ClientRelayPort. A TlsTunnelHelper is created with the
 * port and token. Then the acceptor is started, and each channel or stream it raises is passed
 * with its Ip to HandleTlsConnection.
 */
using WelleLia.Models;
using WelleLia.Tunnels.Helpers;
 

namespace WelleLia.Tunnels
{
    public class TlsTunnelClient
    {
        /// <summary>
        /// Must be assigned before StartAcceptor, since the callbacks use it without a null check.
        /// </summary>
        TlsTunnelHelper _tlsTunnelHelper;
        public async Task StartTlsClient(ClientRelayPort clientRelayPort, CancellationToken cancellationToken)
        {
            _tlsTunnelHelper = new TlsTunnelHelper(clientRelayPort, cancellationToken);
            AcceptorHelper.StartAcceptor(clientRelayPort, cancellationToken,
                MultiPlexingChannelEventArgs,
                NonMultiStreamEventArgs);

            // Cancellation stops only the acceptor for this UserDomainGuidId, and exceptions are
            // caught and dropped.
            cancellationToken.Register(async () =>
            {
                try
                {
                    AcceptorHelper.StopAcceptor(clientRelayPort.UserDomainGuidId);  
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
                _tlsTunnelHelper.HandleTlsConnection(e.Ip, e.channel);
            }
        }

        void NonMultiStreamEventArgs(object sender, Event.NonMultiStreamEventArgs e)
        {
            if (e != null)
            {
                _tlsTunnelHelper.HandleTlsConnection(e.Ip, e.stream);
            }
        }
    }
}
