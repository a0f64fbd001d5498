using WelleLia.Diagnostics;
using WelleLia.Event;
using WelleLia.Interfaces;
using WelleLia.Models;
using WelleLia.StaticContent;
using WelleLia.Services;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace WelleLia.Connections
{
    /// <summary>
    /// Provides methods and properties for managing a TCP non-multiplexed connection with server.
    /// </summary>
    /// <remarks>The TcpNonMulti class supports registration with a server, connection monitoring, and
    /// resource cleanup. It is designed for scenarios where a single TCP connection is used per client, without
    /// multiplexing.</remarks>
    public class TcpNonMulti : IClientAcceptor, IDisposable
    {
        private CancellationTokenSource _cts;
        private CancellationToken token;
        private DateTime _lastHeartBeatReceived = DateTime.MinValue;
        private byte[] key = [0, 8, 0, 0, 0, 34, 77, 0, 0, 0];
        /// <summary>
        /// Gets or sets the action to invoke when the TcpNonMulti instance is disposed.
        /// </summary>
        /// <remarks>Assign a delegate to this property to perform custom cleanup logic when the
        /// TcpNonMulti object is disposed. The delegate is invoked during the disposal process, allowing for resource
        /// release or finalization tasks to be performed automatically.</remarks>
        public Action OnDispose { get; set; }
        private ConnectionInfo connectionInfo;
        private ClientRelayPort _clientRelayPortMain;
        /// <summary>
        /// Receives each visitor's relay stream and address. Raised from pool threads.
        /// </summary>
        public EventHandler<NonMultiStreamEventArgs> _nonMultiStreamEventArgs;
        private int _idleHandlers;

        public void Start(ClientRelayPort clientRelayPortMain, CancellationToken cancellationToken)
        {
            // A linked source lets Stop cancel this instance without cancelling the caller's
            // token.
            _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            token = _cts.Token;
            _clientRelayPortMain = clientRelayPortMain;
            connectionInfo = clientRelayPortMain.ConnectionInfo;
            PingServer();
            ConnectServer();

        }

        /// <summary>
        /// Number of standby accept loops kept in the pool. Every time a loop successfully
        /// receives a visitor, it spawns a fresh loop to replenish the pool (see
        /// <see cref="SpawnHandler"/>), so an incoming visitor finds an already-dialed relay
        /// connection waiting.
        /// </summary>
        private int IdleHandlerTarget => _clientRelayPortMain.MaxConnectionForSocket;

        /// <summary>
        /// Starts one standby accept loop (fire-and-forget). The loop dials out via
        /// <see cref="ConnectServerAndClientAsync"/> and returns once a visitor
        /// connects; a replacement is spawned at that point. A loop that fails just
        /// exits -- the reconcile loop in <see cref="ConnectServer"/> respawns up to
        /// <see cref="IdleHandlerTarget"/> every two seconds.
        /// </summary>
        private void SpawnHandler()
        {
            // The count goes up before the task is queued. The reconcile loop therefore sees the
            // new loop at once and does not spawn an extra one.
            Interlocked.Increment(ref _idleHandlers);
            _ = Task.Run(async () =>
            {
                try
                {
                    await ConnectServerAndClientAsync().ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                }
                catch (IOException exception)
                {
                    // An unavailable network can fail every loop in turn, so this error is logged
                    // at most once a minute.
                    AppLog.ErrorThrottled(
                        nameof(TcpNonMulti),
                        "network-unavailable",
                        TimeSpan.FromMinutes(1),
                        exception,
                        "Selected network is unavailable; relay connection not opened");
                }
                catch (Exception exception)
                {
                    AppLog.Error(nameof(TcpNonMulti), exception, "Acceptor pool loop failed");
                }
                finally
                {
                    // Every exit path decrements the count, including success, cancellation and
                    // failure, so the count follows the number of live loops.
                    Interlocked.Decrement(ref _idleHandlers);
                }
            });
        }

        void ConnectServer()
        {
            // Keeps up to MaxConnectionForSocket accept loops alive. SpawnHandler spawns a
            // replacement as soon as a loop receives a visitor; this reconcile loop restores
            // the count when a loop ends some other way.
            _ = Task.Run(async () =>
            {
                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        if (!token.IsCancellationRequested &&
                            Volatile.Read(ref _idleHandlers) < IdleHandlerTarget)
                        {
                            // At most one loop is added per two-second pass, so the pool refills
                            // gradually after mass failures.
                            SpawnHandler();
                        }
                    }
                    catch
                    {
                    }
                    finally
                    {
                        // Check the count every two seconds.
                        await NetworkChangeMonitor.DelayAsync(2000, token).ConfigureAwait(false);
                    }
                }
            }, token).ConfigureAwait(false);
        }

        private static readonly TimeSpan connectTimeout = TimeSpan.FromSeconds(15);
        private static readonly TimeSpan parkTimeout = TimeSpan.FromSeconds(240);

        /// <summary>
        /// Dials the relay server, registers, and waits for an incoming visitor. When a
        /// visitor arrives, a replacement loop is spawned and the relay stream is handed
        /// to the stream event together with the visitor's address.
        /// </summary>
        private async Task ConnectServerAndClientAsync()
        {
            Socket serverSocket = MySocket.GetServerSocket(_clientRelayPortMain, connectionInfo.AddressFamily);
            // The dial and the registration send together share one 15-second budget. The token is
            // linked, so Stop also aborts them.
            using var stepTimeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            stepTimeout.CancelAfter(connectTimeout);
            try
            {
                await WifiSplitRouting.ConnectServerAsync(serverSocket, connectionInfo.Host, connectionInfo.Port,
                    _clientRelayPortMain, stepTimeout.Token, forceFreshDial: true).ConfigureAwait(false);
                // Records a successful dial. PingServer uses this time to choose between
                // "Connecting" and "OK".
                _lastHeartBeatReceived = DateTime.Now;
                await serverSocket.SendAsync(key, SocketFlags.None, stepTimeout.Token).ConfigureAwait(false);

                // A registered-but-idle relay stream waits for its next visitor for up to
                // the park timeout instead of the short connect timeout.
                stepTimeout.Dispose();
                using CancellationTokenSource relayParkTimeout = CancellationTokenSource.CreateLinkedTokenSource(token);
                relayParkTimeout.CancelAfter(parkTimeout);
                // The park wait uses its own 240-second limit, measured from registration.
                byte[] incomingConnectionInfo = new byte[16];
                int received = 0;
                while (received < incomingConnectionInfo.Length)
                {
                    int read = await serverSocket.ReceiveAsync(incomingConnectionInfo.AsMemory(received), SocketFlags.None, relayParkTimeout.Token)
                        .ConfigureAwait(false);
                    if (read == 0)
                    {
                        // The peer closed before sending a full address; there is no visitor.
                        serverSocket?.Dispose();
                        return;
                    }
                    received += read;
                }
                string newIp = new IPAddress(incomingConnectionInfo).ToString().Replace("::ffff:", "");
                // An all-zero address prints as "::" and is treated as no visitor. The stream is
                // handed out only while the socket still looks open.
                if (serverSocket.Connected && SocketConnected(serverSocket) && !string.IsNullOrEmpty(newIp) && !newIp.Equals("::"))
                {
                    // The replacement loop starts before the handler runs, so the pool refills
                    // while the application is still using this stream.
                    SpawnHandler();
                    var args = new NonMultiStreamEventArgs
                    {
                        stream = new NetworkStream(serverSocket, ownsSocket: true),
                        Ip = newIp,
                    };
                    // Subscribers always receive a null sender and must get everything they need
                    // from the arguments.
                    _nonMultiStreamEventArgs?.Invoke(null, args);
                }
                else
                {
                    // Without a valid visitor the socket is closed and this loop ends. The
                    // reconcile loop replaces it on its next pass.
                    serverSocket?.Dispose();
                }
            }
            catch (OperationCanceledException)
            {
                serverSocket?.Dispose();
                return;
            }
            catch (Exception ex)
            {
                serverSocket?.Dispose();
                AppLog.Error(nameof(TcpNonMulti), ex, "Server accept connection failed");
            }
        }

        private bool SocketConnected(Socket s)
        {
            // A socket that is readable but has nothing available means the peer closed it. Only
            // that combination reports the socket as disconnected.
            bool part1 = s.Poll(0, SelectMode.SelectRead);
            bool part2 = (s.Available == 0);

            return !(part1 && part2);
        }

        public void PingServer()
        {
            _ = Task.Run(async () =>
            {
                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        var result = await PingCoordinator.GetRoundtripAsync(connectionInfo.Host, connectionInfo.Port, token)
                            .ConfigureAwait(false);

                        if (StaticValues.sessionStatus.UserTunnel.TryGetValue(_clientRelayPortMain.UserDomainGuidId, out var outResultNew))
                        {
                            // Reported as "Connecting" until a relay connection has been
                            // dialed within the last 240 seconds, otherwise "OK".
                            outResultNew.TunnelStatus = _lastHeartBeatReceived.AddSeconds(240) < DateTime.Now
                                ? "Connecting"
                                : "OK";
                            outResultNew.Ping = result;

                            // The stored entry was already changed in place, so both the add and
                            // update paths write the same object back.
                            StaticValues.sessionStatus.UserTunnel.AddOrUpdate(
                                 _clientRelayPortMain.UserDomainGuidId,
                                 outResultNew,
                                 (key, existingVal) =>
                                 {

                                     return outResultNew;
                                 });
                        }

                    }
                    catch { }
                    finally
                    {
                        // Status and round-trip time refresh every 15 seconds. On cancellation the
                        // delay throws and the loop ends.
                        await Task.Delay(15 * 1000, token).ConfigureAwait(false);
                    }
                }
            }, token).ConfigureAwait(false);
        }

        public void Stop()
        {
            _cts?.Cancel();
        }

        public void Dispose()
        {
            Stop();
            
            // The callback runs after cancellation is requested but before the token source is
            // disposed.
            OnDispose?.Invoke();
            _cts?.Dispose();
            AppLog.Information(nameof(TcpNonMulti), "TCP non-multiplexed acceptor disposed");
        }
    }
}
