/*
 * Forwards raw TCP for one ClientRelayPort. A TCPTunnelHelper is built with the port and token.
 * Then an acceptor is started whose callbacks hand each multiplexed channel or plain stream, with
 * its Ip, to CopyToAsyncWithFlushAsync.
 */
using WelleLia.Models;
using WelleLia.Tunnels.Helpers;
 

namespace WelleLia.Tunnels
{
    public class TCPTunnel
    {
        /// <summary>
        /// Assigned before the acceptor starts, because both callbacks use it with no null check.
        /// </summary>
        TCPTunnelHelper _tCPTunnelHelper;
        public async Task StartTcpClient(ClientRelayPort clientRelayPort, CancellationToken cancellationToken)
        {
            _tCPTunnelHelper = new TCPTunnelHelper(clientRelayPort, cancellationToken);
            AcceptorHelper.StartAcceptor(clientRelayPort, cancellationToken,
                MultiPlexingChannelEventArgs,
                NonMultiStreamEventArgs);

            // Only the acceptor is stopped here, since the helper has no stop call and gets the
            // token at construction.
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
                _tCPTunnelHelper.CopyToAsyncWithFlushAsync(e.Ip, e.channel);
            }
        }
        void NonMultiStreamEventArgs(object sender, Event.NonMultiStreamEventArgs e)
        {
            if (e != null)
            {
                _tCPTunnelHelper.CopyToAsyncWithFlushAsync(e.Ip, e.stream);
            }
        }

    }
}
