using System.Collections.Concurrent;
using WelleLia.Connections;
using WelleLia.Diagnostics;
using WelleLia.Event;
using WelleLia.Interfaces;
using WelleLia.Models;

namespace WelleLia.Tunnels.Helpers
{
    /// <summary>
    /// Starts the relay acceptor a tunnel's TcpModel names and hands the visitor streams it accepts
    /// to the tunnel front end:
    /// "V1" (or none) TcpMultiplexing, "V2" TcpNonMulti, "V3" TcpMultiplexingV2, "V4" KcpClientAcceptor,
    /// "V5" TcpNonMulti2, "V6" KcpClientAcceptorV2.
    /// </summary>
    public static class AcceptorHelper
    {
        private static readonly ConcurrentDictionary<Guid, IClientAcceptor> acceptors = new();

        public static void StartAcceptor(ClientRelayPort clientRelayPort, CancellationToken cancellationToken,
            EventHandler<MultiPlexingChannelEventArgs> multiPlexingChannel, EventHandler<NonMultiStreamEventArgs> nonMultiStream)
        {
            IClientAcceptor acceptor;
            switch ((clientRelayPort.TcpModel ?? string.Empty).ToUpperInvariant())
            {
                case "V2":
                    acceptor = new TcpNonMulti { _nonMultiStreamEventArgs = nonMultiStream };
                    break;
                case "V3":
                    acceptor = new TcpMultiplexingV2 { _multiPlexingChannelEventArgs = multiPlexingChannel };
                    break;
                case "V4":
                    acceptor = new KcpClientAcceptor { _multiPlexingChannelEventArgs = multiPlexingChannel };
                    break;
                case "V5":
                    acceptor = new TcpNonMulti2 { _multiPlexingChannelEventArgs = multiPlexingChannel };
                    break;
                case "V6":
                    acceptor = new KcpClientAcceptorV2 { _kcpChannelEventArgs = multiPlexingChannel };
                    break;
                default:
                    acceptor = new TcpMultiplexing { _multiPlexingChannelEventArgs = multiPlexingChannel };
                    break;
            }

            var id = clientRelayPort.UserDomainGuidId;
            acceptor.OnDispose = () => ((ICollection<KeyValuePair<Guid, IClientAcceptor>>)acceptors).Remove(new(id, acceptor));
            if (acceptors.TryRemove(id, out var previous))
            {
                try { previous.Dispose(); } catch { }
            }
            acceptors[id] = acceptor;
            try
            {
                acceptor.Start(clientRelayPort, cancellationToken);
                if (acceptor is KcpClientAcceptor kcp) _ = PollAsync(kcp, cancellationToken);
                AppLog.Information(nameof(AcceptorHelper), $"Tunnel {id}: {acceptor.GetType().Name} started for {clientRelayPort.ConnectionInfo?.Host}:{clientRelayPort.ConnectionInfo?.Port}");
            }
            catch (Exception ex)
            {
                AppLog.Error(nameof(AcceptorHelper), ex, $"Tunnel {id}: acceptor failed to start");
                StopAcceptor(id);
                throw;
            }
        }

        public static void StopAcceptor(Guid userDomainGuidId)
        {
            if (acceptors.TryRemove(userDomainGuidId, out var acceptor))
            {
                try { acceptor.Dispose(); } catch { }
            }
        }

        public static void StopAll()
        {
            foreach (var id in acceptors.Keys.ToList()) StopAcceptor(id);
        }

        /// <summary>The first KCP acceptor delivers its events on poll; this drives it.</summary>
        private static async Task PollAsync(KcpClientAcceptor acceptor, CancellationToken cancellationToken)
        {
            try
            {
                while (!cancellationToken.IsCancellationRequested && acceptors.Values.Contains(acceptor))
                {
                    try { acceptor.PollOnce(); } catch (ObjectDisposedException) { break; } catch { }
                    await Task.Delay(5, cancellationToken).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) { }
        }
    }
}
