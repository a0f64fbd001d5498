using System.Text;
using Newtonsoft.Json;
using RabbitMQ.Client;
using WelleLia.Diagnostics;
using WelleLia.Interfaces;
using WelleLia.Models;
using WelleLia.Networking;
using WelleLia.StaticContent;

namespace WelleLia.Services
{
    /// <summary>
    /// Delivers the visitor request logs (StaticValues.requestLogs) in batches, and keeps the
    /// RabbitMQ backplane to the web panel when JALVOLOR_RABBITMQ_URL names a broker.
    /// </summary>
    public sealed class RequestLogService : IRequestLogService
    {
        public const string BrokerEnvironmentVariable = "JALVOLOR_RABBITMQ_URL";
        private const string WebQueue = "jalvolor-web";

        private static CancellationTokenSource lifetime = new();
        private static IConnection connection;
        private static IChannel channel;
        private static readonly SemaphoreSlim publishGate = new(1, 1);

        internal static bool IsBackPlaneConnected => channel is { IsOpen: true };

        public void QueueLogAsync()
        {
            var token = lifetime.Token;
            _ = Task.Run(async () =>
            {
                var batch = new List<RequestLog>();
                try
                {
                    while (await StaticValues.requestLogs.Reader.WaitToReadAsync(token).ConfigureAwait(false))
                    {
                        while (batch.Count < 100 && StaticValues.requestLogs.Reader.TryRead(out var log)) batch.Add(log);
                        var json = JsonConvert.SerializeObject(batch);
                        if (IsBackPlaneConnected)
                            await SendToBackPlaneAsync(JsonConvert.SerializeObject(new MetaData { Id = Guid.NewGuid(), Process = "RequestLog", Data = json, Date = DateTime.Now })).ConfigureAwait(false);
                        else
                            SocketClientToWeb.Send("RequestLog", json);
                        batch.Clear();
                        await Task.Delay(1000, token).ConfigureAwait(false);
                    }
                }
                catch (OperationCanceledException) { }
                catch (Exception ex) { AppLog.Error(nameof(RequestLogService), ex, "Request log delivery stopped"); }
            });
        }

        public void StartBackPlane(string token)
        {
            var url = Environment.GetEnvironmentVariable(BrokerEnvironmentVariable);
            if (string.IsNullOrWhiteSpace(url)) return;
            var stop = lifetime.Token;
            _ = Task.Run(async () =>
            {
                while (!stop.IsCancellationRequested && !IsBackPlaneConnected)
                {
                    try
                    {
                        var uri = new Uri(url);
                        var factory = new ConnectionFactory
                        {
                            Uri = uri,
                            ClientProvidedName = "jalvolor-" + token,
                            SocketFactory = _ => new ProxyTcpClient(uri.Host),
                        };
                        connection = await factory.CreateConnectionAsync(stop).ConfigureAwait(false);
                        channel = await connection.CreateChannelAsync(cancellationToken: stop).ConfigureAwait(false);
                        await channel.QueueDeclareAsync(WebQueue, durable: true, exclusive: false, autoDelete: false, cancellationToken: stop).ConfigureAwait(false);
                    }
                    catch (Exception ex) when (!stop.IsCancellationRequested)
                    {
                        AppLog.WarningThrottled(nameof(RequestLogService), "backplane", TimeSpan.FromMinutes(5), "RabbitMQ backplane unavailable: " + ex.Message);
                        try { await Task.Delay(TimeSpan.FromSeconds(30), stop).ConfigureAwait(false); } catch { }
                    }
                }
            });
        }

        public Task SendMessageToQueueForWebAsync(string metaData) => SendToBackPlaneAsync(metaData);

        internal static async Task SendToBackPlaneAsync(string metaData)
        {
            var target = channel;
            if (target is null) return;
            await publishGate.WaitAsync().ConfigureAwait(false);
            try
            {
                await target.BasicPublishAsync(string.Empty, WebQueue, Encoding.UTF8.GetBytes(metaData)).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                AppLog.WarningThrottled(nameof(RequestLogService), "publish", TimeSpan.FromMinutes(1), "Backplane publish failed: " + ex.Message);
            }
            finally
            {
                publishGate.Release();
            }
        }

        public static void Stop()
        {
            var old = Interlocked.Exchange(ref lifetime, new CancellationTokenSource());
            try { old.Cancel(); } catch { }
            try { channel?.Dispose(); } catch { }
            try { connection?.Dispose(); } catch { }
            channel = null;
            connection = null;
        }
    }
}
