/*
 * Buffers request logs in the shared StaticValues.requestLogs queue and publishes them to the
 * RabbitMQ queue "webRequestLog" from a single background loop. CreateRequestLogAndAddQueue
 * notifies the OnRequestLogged listener, enqueues with backpressure, and then starts the dispatch
 * loop if it is not already running. The loop makes sure a connection exists, dequeues one log,
 * serializes it with MessagePack and publishes it with a 10 second timeout. A failed publish drops
 * that log and resets the connection. Static counters for queued, dropped and published logs are
 * shared by all methods and read by GetStats.
 */
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Channels;
using MessagePack;
using RabbitMQ.Client;
using SNIAndYarp.Helpers;

namespace SNIAndYarp.Services;

public class RequestLogService
{
    /// <summary>
    /// Once the counter passes 1000, the queue is trimmed down to TrimTargetLogs; for example, the
    /// 1001st buffered log triggers removal of 251 logs if nothing is dequeued meanwhile.
    /// </summary>
    private const int MaxBufferedLogs = 1_000;

    private const int TrimTargetLogs = 750;


    public static IChannel channel;

    public static IConnection connection;
    /// <summary>
    /// Holds 0 or 1; the compare-exchange in QueueLogAsync lets only one dispatch loop run at a
    /// time.
    /// </summary>
    private static int _running = 0;
    /// <summary>
    /// Lets one thread trim at a time; concurrent callers skip trimming.
    /// </summary>
    private static int _trimInProgress = 0;
    /// <summary>
    /// Kept beside the queue instead of reading its size: incremented after each Enqueue and
    /// decremented after each successful TryDequeue, so it can briefly lag the real contents.
    /// </summary>
    private static long _queuedCount;
    private static long _droppedLogCount;
    private static long _publishedLogCount;

    /// <summary>
    /// Gözlemlenen trafik istatistiklerini WebSocket üzerinden yayınlamak amacıyla kullanılan olay.
    /// </summary>
    public static Action<WebRequestLog>? OnRequestLogged;

    public static (long Queued, long Dropped, long Published, bool Running, bool RabbitReady) GetStats()
    {
        var queued = Interlocked.Read(ref _queuedCount);
        var dropped = Interlocked.Read(ref _droppedLogCount);
        var published = Interlocked.Read(ref _publishedLogCount);
        var running = Volatile.Read(ref _running) == 1;
        // False whenever either field is null, for example right after ResetConnection.
        var rabbitReady = connection?.IsOpen == true && channel?.IsOpen == true;
        return (queued, dropped, published, running, rabbitReady);
    }

    public static void CreateRequestLogAndAddQueue(WebRequestLog webRequestLog)
    {
        try
        {
            // Listener exceptions are swallowed so a failing subscriber never stops the log from
            // being queued.
            OnRequestLogged?.Invoke(webRequestLog);
        }
        catch
        {
        }

        EnqueueWithBackpressure(webRequestLog);
        // Called for every log; when the loop is already running, this costs only one
        // compare-exchange.
        QueueLogAsync();
    }

    public static void QueueLogAsync()
    {
        int oldValue = Interlocked.CompareExchange(ref _running, 1, 0);
        if (oldValue != 0)
        {
            return;
        }

        AppLogger.LogInformation("RequestLogService: dispatch döngüsü başlatılıyor.");

        _ = Task.Run(async () =>
        {
            try
            {
                await RunDispatchLoopAsync();
            }
            catch (Exception ex)
            {
                AppLogger.LogError(ex, "RequestLogService: dispatch döngüsü beklenmedik hatayla durdu.");
            }
            finally
            {
                // Clearing the flag lets a later QueueLogAsync call start a new loop.
                Interlocked.Exchange(ref _running, 0);
                AppLogger.LogWarning("RequestLogService: dispatch döngüsü sonlandı, flag sıfırlandı.");
            }
        });
    }

    private static async Task RunDispatchLoopAsync()
    {
        while (true)
        {
            try
            {
                // 1) CONNECT: bağlantı yoksa/kapandıysa kur, hazır olmayı bekle
                if (!await EnsureConnectionAsync())
                {
                    AppLogger.LogWarning(
                        "RequestLogService: RabbitMQ bağlantısı kurulamadı, 60s sonra yeniden denenecek.");
                    // Logs keep accumulating while disconnected and are capped by
                    // EnqueueWithBackpressure.
                    await Task.Delay(TimeSpan.FromMilliseconds(60_000));
                    continue;
                }

                // 2) DEQUEUE: channel hazır, tüketilmeye başla
                if (!StaticValues.requestLogs.TryDequeue(out var webRequestLog))
                {
                    // Boşsa çok CPU yiyen busy-wait'ten kaçın
                    await Task.Delay(1000);
                    continue;
                }
                // The counter drops before publishing, so a log that fails to publish is counted
                // as dropped and is not requeued.
                Interlocked.Decrement(ref _queuedCount);
                var body = MessagePackSerializer.Serialize(webRequestLog);

                // 3) PUBLISH: kısa timeout ile, sonsuz bloklama yok
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                try
                {
                    await channel.BasicPublishAsync(
                        exchange: string.Empty,
                        routingKey: "webRequestLog",
                        body: body,
                        cancellationToken: cts.Token);
                    Interlocked.Increment(ref _publishedLogCount);
                }
                catch (OperationCanceledException)
                {
                    // Publish 10 sn'de gitmediyse broker/bağlantı sorunlu olabilir; bağlantı sıfırlanır.
                    RecordDroppedLogs(1, "BasicPublish timeout (10s), mesaj düşürüldü");
                    // The next iteration reconnects through EnsureConnectionAsync.
                    ResetConnection();
                }
                catch (Exception publishEx)
                {
                    RecordDroppedLogs(1, "BasicPublish hatası nedeniyle mesaj düşürüldü");
                    AppLogger.LogError(publishEx, "RequestLogService: publish sırasında hata, bağlantı sıfırlanıyor.");
                    ResetConnection();
                    await Task.Delay(TimeSpan.FromSeconds(5));
                }

                // Hot loop'ta diğerlerini aç
                await Task.Yield();
            }
            catch (Exception whileProcessingQueuesEx)
            {
                AppLogger.LogError(whileProcessingQueuesEx, "RequestLogService: publish döngüsünde hata, 5s bekleniyor.");
                ResetConnection();
                await Task.Delay(TimeSpan.FromSeconds(5));
            }
        }
    }

    private static void EnqueueWithBackpressure(WebRequestLog webRequestLog)
    {
        StaticValues.requestLogs.Enqueue(webRequestLog);

        // Only the increment that takes the count above MaxBufferedLogs leads to trimming.
        if (Interlocked.Increment(ref _queuedCount) <= MaxBufferedLogs)
        {
            return;
        }

        TrimQueueIfNeeded();
    }

    private static void TrimQueueIfNeeded()
    {
        if (Interlocked.CompareExchange(ref _trimInProgress, 1, 0) != 0)
        {
            return;
        }

        try
        {
            long dropped = 0;
            // Removes from the same end the dispatcher reads, and stops at 750 or when the queue
            // is empty.
            while (Interlocked.Read(ref _queuedCount) > TrimTargetLogs &&
                   StaticValues.requestLogs.TryDequeue(out _))
            {
                Interlocked.Decrement(ref _queuedCount);
                dropped++;
            }

            if (dropped > 0)
            {
                RecordDroppedLogs(dropped, "kuyruk üst sınırı aşıldı, en eski loglar düşürüldü");
            }
        }
        finally
        {
            // Releases the trim flag even if dequeuing throws.
            Volatile.Write(ref _trimInProgress, 0);
        }
    }

    private static async Task<bool> EnsureConnectionAsync()
    {
        var openers = connection?.IsOpen == true && channel?.IsOpen == true;

        if (openers)
        {
            return true;
        }

        // CreateFactoryAsync catches its own errors and leaves the fields null on failure, so the
        // state is checked again afterwards.
        await CreateFactoryAsync();

        if (connection?.IsOpen == true && channel?.IsOpen == true)
        {
            AppLogger.LogInformation("RequestLogService: RabbitMQ bağlantısı kuruldu, publish döngüsü başlıyor.");
            return true;
        }

        return false;
    }

    private static void ResetConnection()
    {
        // Channel önce dispose edilir, her zaman ch -> conn


        // 1) Channel dispose
        try { channel?.Dispose(); } catch { }

        // 2) Connection dispose
        try { connection?.Dispose(); } catch { }

        // Setting the fields to null makes the IsOpen checks fail, which forces a fresh connection
        // on the next check.
        channel = null;
        connection = null;
    }

    private static void RecordDroppedLogs(long count, string reason)
    {
        // Zero or negative counts leave the counter unchanged and write no warning.
        if (count <= 0)
        {
            return;
        }

        var totalDropped = Interlocked.Add(ref _droppedLogCount, count);
        AppLogger.LogWarning(
            $"RequestLogService: {reason}. dropped={count}, buffered={Interlocked.Read(ref _queuedCount)}, totalDropped={totalDropped}");
    }

    public static async Task CreateFactoryAsync()
    {
        try
        {
            AppLogger.LogInformation("RequestLogService: RabbitMQ bağlantısı kuruluyor...");

            // Eski bağlantıları temizle
            ResetConnection();

            // The host falls back to "queue.example" when the secret is missing. Client-side
            // automatic recovery retries every 5 seconds.
            var factory = new ConnectionFactory
            {
                HostName = Secrets.TryGet("RABBITMQ_HOST") ?? "queue.example",
                AutomaticRecoveryEnabled = true,
                UserName = Secrets.Get("RABBITMQ_LOG_USER"),
                Password = Secrets.Get("RABBITMQ_LOG_PASSWORD"),
                NetworkRecoveryInterval = TimeSpan.FromSeconds(5)
            };

            connection = await factory.CreateConnectionAsync();
            // This channel is kept for all publishes by the dispatch loop.
            channel = await connection.CreateChannelAsync();

            // A second, short-lived channel only declares the queue and is disposed afterwards.
            var channelBackPlane = await connection.CreateChannelAsync();

            await using (channelBackPlane)
            {

                // Declared non-durable, non-exclusive and without auto-delete; publishing to the
                // default exchange with this name as the routing key sends messages into this
                // queue.
                await channelBackPlane.QueueDeclareAsync("webRequestLog", false, false, false,
                    cancellationToken: default);

                AppLogger.LogInformation("RequestLogService: RabbitMQ bağlantısı başarılı ({Host}).", factory.HostName);
            }
        }
        catch (Exception ex)
        {
            AppLogger.LogError(ex, "RequestLogService: RabbitMQ bağlantı kurma hatası.");
            ResetConnection();
        }
    }

    public static void CreateFactory()
    {
        // Fire-and-forget; failures are logged inside CreateFactoryAsync.
        _ = CreateFactoryAsync();
    }
}
