using Newtonsoft.Json;

namespace WelleLia.Services
{
    /// <summary>
    /// Reports a tunnel's traffic to the server every 30 seconds while it has any: the bytes since
    /// the previous report and the open connection count ("TunnelTraffic").
    /// </summary>
    public static class TrafficReportingLoop
    {
        private static readonly TimeSpan Interval = TimeSpan.FromSeconds(30);

        public static void Start(CancellationToken token, Guid tunnelId, bool isClientRelay, string userRelayId, Func<(long up, long down)> takeCounters)
        {
            _ = Task.Run(async () =>
            {
                while (!token.IsCancellationRequested)
                {
                    try { await Task.Delay(Interval, token).ConfigureAwait(false); }
                    catch (OperationCanceledException) { }
                    var (up, down) = takeCounters();
                    if (up == 0 && down == 0 || !TelemetryService.IsEnabled) continue;
                    SocketClientToWeb.Send("TunnelTraffic", JsonConvert.SerializeObject(new
                    {
                        UserDomainGuidId = tunnelId,
                        UserRelayId = userRelayId,
                        IsClientRelay = isClientRelay,
                        Upload = up,
                        Download = down,
                        Connections = TunnelConnectionTracker.Count(tunnelId),
                    }));
                }
            });
        }
    }
}
