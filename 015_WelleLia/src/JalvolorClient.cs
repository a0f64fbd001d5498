using WelleLia.Services;
using WelleLia.StaticContent;
using WelleLia.Diagnostics;
using WelleLia.Enums;
using WelleLia.Models;
using Newtonsoft.Json;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using WelleLia.Helpers;
using WelleLia.Terminal;
using WelleLia.Tunnels.Helpers;

namespace WelleLia
{
    public class JalvolorClient
    {
        private readonly SocketClient socketClient = new();
        private readonly RequestLogService requestLogService = new();

        public static ConnectionStatus ConnectionStatus { get; internal set; }


        public void StopJalvolor()
        {
            try
            {
                StaticValues.stopForce = true;
                ConnectionStatus = ConnectionStatus.NotStarted;
                StaticValues.lastDisconnectedTime = DateTime.Now;
                socketClient.Stop();
                RelayClientServer.StopAll();
                AcceptorHelper.StopAll();
                RequestLogService.Stop();
                StaticValues.userInfoStatic = new UserInfo();
                StaticValues.sessionStatus = new SessionStatus();
                StaticValues.accessControlListDic.Clear();
                StaticValues.accessControlDomainListDic.Clear();
                ArgumentHelper.ClearAll();
                StaticValues.ClearTunnelCount();
                StaticValues._inFlight.Clear();
                StaticValues.isServiceStarted = false;
                StaticValues.tunnelCountCalled = false;
                StaticValues.authTokenStatic = string.Empty;
                TelemetryService.Disable();
            }
            catch (Exception ex)
            {
                AppLog.Error(nameof(JalvolorClient), ex, "Client cleanup failed");
            }
        }

        public void StartJalvolor(string authToken)
        {
            // Spaces are stripped so a token pasted with stray spaces still matches the server's
            // copy.
            authToken = authToken.Replace(" ", "");
            NetworkChangeMonitor.EnsureStarted();
            _ = Task.Run(async () =>
            {
                await DownloadRidBootstrap.InitializeAsync().ConfigureAwait(false);
            });

            // Each start adds another handler, so a restart leaves several registered; stopping
            // relays must therefore tolerate being called more than once.
            AppDomain.CurrentDomain.ProcessExit += (_, _) =>
            {
                try
                {
                    foreach (var relay in WelleLia.Services.RelayClientServer.activeRelayServers) { WelleLia.Services.RelayClientServer.StopRelay(relay.Key, true); }
                }
                catch { }
            };

            ConnectionStatus = ConnectionStatus.Connecting;
            DeviceTerminalRuntime.Start();

            // A failed socket start leaves the status at Connecting and skips every background
            // loop below.
            bool startOk = socketClient?.Start(authToken) ?? false;
            if (!startOk)
            {
                return;
            }

            try
            {
                requestLogService?.QueueLogAsync();
                requestLogService?.StartBackPlane(authToken);
            }
            catch { }


            bool isCanAirplaneMode = false;
            string clientModel = Environment.OSVersion.VersionString;

            isCanAirplaneMode = StaticValues.hostCanAirplaneMode;
            // The reported version depends on whether the host can toggle airplane mode, and the
            // same value is sent with GetDomain.
            StaticValues.version = isCanAirplaneMode ? "v11.1" : "v8.6";

            try
            {
                // Cleared before the watchers start, because CheckTunnelCount exits as soon as it
                // sees stopForce set.
                StaticValues.stopForce = false;
                Services.Adb.ToggleAirplaneMode.AutoIsAirPlaneModeOn();
                
                if (isCanAirplaneMode)
                {
                    StaticValues.fistbuffer = Encoding.ASCII.GetBytes("android");
                }
                StaticValues.isCanAirplaneMode = isCanAirplaneMode;

                var osNameAndVersion = new OsNameAndVersion();
                osNameAndVersion.isCanAirplaneMode = isCanAirplaneMode.ToString();
                osNameAndVersion.ClientVersion = StaticValues.version;
                osNameAndVersion.IsRooted = StaticValues.isRooted;
                osNameAndVersion.Name = RuntimeInformation.RuntimeIdentifier;
                osNameAndVersion.Model = clientModel;

                _ = Task.Run(async () =>
                {
                    // Nothing is sent until the socket reports Connected; this wait has no
                    // timeout, but ends once this client's connection is stopped or replaced.
                    while (ConnectionStatus != ConnectionStatus.Connected)
                    {
                        if (SocketClient.Current != socketClient) return;
                        await Task.Delay(1000).ConfigureAwait(false);
                    }

                    Guid commandId = Guid.NewGuid();
                    Guid commandId2 = Guid.NewGuid();
                    int countForGetDomain = 0;
                    // Both requests are resent until a reply fills in AuthTokenName, so one cycle
                    // takes about 18 seconds (3 s + 15 s).
                    while (StaticValues.userInfoStatic == null || string.IsNullOrEmpty(StaticValues.userInfoStatic.AuthTokenName))
                    {
                        countForGetDomain++;
                        // After more than 10 unanswered cycles, about three minutes, an
                        // airplane-mode toggle is tried to get a fresh network, and the counter
                        // starts again.
                        if (countForGetDomain > 10 && StaticValues.isCanAirplaneMode)
                        {
                            CommandCheckService.StartJob("ToogleAirplaneMode", string.Empty, DateTime.Now);
                            countForGetDomain = 0;
                            await Task.Delay(5000).ConfigureAwait(false);
                        }

                        await Task.Delay(3000).ConfigureAwait(false);

                        // The same command ids are reused on every retry, so repeated sends share
                        // one id per command.
                        SocketClientToWeb.Send("OsNameAndVersion", JsonConvert.SerializeObject(osNameAndVersion), commandId);
                        // The payload is a tuple, so it serialises as Item1..Item4 rather than
                        // named fields.
                        SocketClientToWeb.Send("GetDomain", JsonConvert.SerializeObject((authToken, string.Empty, 0, StaticValues.version)), commandId2);
                        await Task.Delay(15000).ConfigureAwait(false);
                    }
                }).ConfigureAwait(false);

                // A new random device id is made on every start, including recovery restarts.
                StaticValues.deviceId = Encoding.ASCII.GetBytes(Guid.NewGuid().ToString());

                CheckTunnelCount();
                CheckUserTunnelIsCorrect();
            }
            catch (Exception ex)
            {
                AppLog.Error(nameof(JalvolorClient), ex, "Client startup initialization failed");
            }
        }

        /// <summary>
        /// Watches until the server-reported tunnel count is met, or restarts the session when no
        /// count ever arrives.
        /// </summary>
        private void CheckTunnelCount()
        {
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    try
                    {
                        await Task.Delay(3000).ConfigureAwait(false);

                        if (StaticValues.stopForce || (ConnectionStatus == ConnectionStatus.NotStarted))
                        {
                            break;
                        }

                        if (StaticValues.HasTunnelCount())
                        {
                            // The wait grows with the expected count: for 3 tunnels it is 24
                            // seconds before they are compared.
                            await Task.Delay(StaticValues.TunnelCountValue * 8000).ConfigureAwait(false);

                            if (StaticValues.sessionStatus.UserTunnel.Count != StaticValues.TunnelCountValue)
                            {
                                // Reports only the expected ids that have no matching user tunnel;
                                // extra tunnels are not reported.
                                var missingServices = StaticValues.GetTunnelCountSnapshot().Except(StaticValues.sessionStatus.UserTunnel.Select(x => x.Value.UserDomainGuidId)).ToList();
                                if (missingServices.Any())
                                {
                                    SocketClientToWeb.Send("NotWorkingTunnel", JsonConvert.SerializeObject(missingServices), null);
                                }
                            }
                            else
                            {
                                // Once all tunnels are up the expected count is dropped and the
                                // watcher ends, so it runs only once per start.
                                StaticValues.ClearTunnelCount();
                                break;
                            }
                        }
                        else
                        {
                            await Task.Delay(60000).ConfigureAwait(false);

                            // Rechecked after the minute-long wait, since a stop or a late tunnel
                            // count may have arrived in the meantime.
                            if (StaticValues.stopForce == false && ConnectionStatus != ConnectionStatus.NotStarted && StaticValues.tunnelCountCalled == false && StaticValues.HasTunnelCount() == false)
                            {
                                socketClient.StopForRecovery();
                                // Setting this to null makes the new instance's GetDomain loop run
                                // again until a fresh reply fills it in.
                                StaticValues.userInfoStatic = null;
                                // A fresh client, with its own socket, runs the full start
                                // sequence again using the saved token.
                                var client = new JalvolorClient();
                                client.StartJalvolor(StaticValues.authTokenStatic);
                                break;
                            }
                        }
                    }
                    catch
                    {
                    }
                    finally
                    {
                        // Also runs after break, adding 2 seconds before the task ends.
                        await Task.Delay(2000).ConfigureAwait(false);
                    }
                }
            });
        }

        /// <summary>
        /// Asks the server to recheck tunnels stuck in Connecting. This loop never exits, even
        /// after StopJalvolor.
        /// </summary>
        private void CheckUserTunnelIsCorrect()
        {
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    try
                    {
                        if (StaticValues.HasTunnelCount() == false)
                        {
                            await Task.Delay(5000).ConfigureAwait(false);
                            continue;
                        }

                        await Task.Delay(10000).ConfigureAwait(false);

                        if (StaticValues.HasTunnelCount() && StaticValues.sessionStatus.UserTunnel.Any() && ConnectionStatus == ConnectionStatus.Connected)
                        {
                            var connectionStatusTunnel = StaticValues.sessionStatus.UserTunnel.Values.Where(x => x.TunnelStatus == "Connecting");
                            if (connectionStatusTunnel.Any())
                            {
                                foreach (var userTunnel in connectionStatusTunnel)
                                {
                                    SocketClientToWeb.Send("CheckUserTunnelIsCorrect", JsonConvert.SerializeObject(userTunnel), null);
                                    // Sends are spaced one second apart so the requests are not
                                    // sent in a burst.
                                    await Task.Delay(1000).ConfigureAwait(false);
                                }

                                await Task.Delay(10000).ConfigureAwait(false);
                            }
                            else
                            {
                                await Task.Delay(TimeSpan.FromSeconds(30)).ConfigureAwait(false);
                            }
                        }
                    }
                    catch
                    {

                    }
                    finally
                    {
                        await Task.Delay(TimeSpan.FromSeconds(20)).ConfigureAwait(false);
                    }
                }
            });
        }
    }
}
