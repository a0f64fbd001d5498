using System.Collections.Concurrent;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;

namespace FileServerLib.Services;

/// <summary>An admin notification channel: server events are POSTed as JSON to a webhook URL.</summary>
public sealed class NotificationChannel
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    /// <summary>Signs each body as "sha256=" + HMAC-SHA256 in X-Notification-Signature when set.</summary>
    public string? Secret { get; set; }
    /// <summary>Event types or prefixes ("backup." matches every backup event); "*" matches all.</summary>
    public List<string> Events { get; set; } = new() { "*" };
    public bool IsEnabled { get; set; } = true;
}

/// <summary>
/// Delivers server events to the admin's notification channels (<c>.fsdata/notification-channels.json</c>)
/// through the same SSRF guard as webhooks. A delivery is tried up to three times; one that never
/// goes through counts as dead.
/// </summary>
public sealed class NotificationService : IDisposable
{
    private const int MaxQueue = 1000;
    private const int MaxAttempts = 3;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly string _storePath;
    private readonly Func<string> _title;
    private readonly HttpClient _http;
    private readonly Channel<(NotificationChannel Channel, string Body)> _queue =
        Channel.CreateBounded<(NotificationChannel, string)>(new BoundedChannelOptions(MaxQueue) { FullMode = BoundedChannelFullMode.DropWrite });
    private readonly CancellationTokenSource _cts = new();
    private readonly object _lock = new();
    private List<NotificationChannel> _channels;
    private long _sent, _failed, _dead;
    private int _queued;

    public NotificationService(string rootDirectory, Func<bool> allowPrivateNetworks, Func<string> title, ServerEventHub hub)
    {
        _storePath = Path.Combine(rootDirectory, ".fsdata", "notification-channels.json");
        Directory.CreateDirectory(Path.GetDirectoryName(_storePath)!);
        _title = title;
        _channels = AtomicFile.ReadJson<List<NotificationChannel>>(_storePath, Json) ?? new();
        _http = new HttpClient(GuardedNetwork.CreateHandler(allowPrivateNetworks), disposeHandler: true) { Timeout = TimeSpan.FromSeconds(10) };
        _ = Task.Run(WorkerAsync);
    }

    public (long sent, long failed, long dead) Totals => (Interlocked.Read(ref _sent), Interlocked.Read(ref _failed), Interlocked.Read(ref _dead));

    public int ChannelCount { get { lock (_lock) return _channels.Count(c => c.IsEnabled); } }

    public int QueueLength => Volatile.Read(ref _queued);

    public List<NotificationChannel> ListChannels()
    {
        lock (_lock) return _channels.Select(c => new NotificationChannel { Id = c.Id, Name = c.Name, Url = c.Url, Events = c.Events.ToList(), IsEnabled = c.IsEnabled, Secret = string.IsNullOrEmpty(c.Secret) ? null : "********" }).ToList();
    }

    public NotificationChannel SaveChannel(NotificationChannel channel, bool allowPrivate)
    {
        var problem = GuardedNetwork.ValidateHttpUrl(channel.Url, allowPrivate);
        if (problem != null) throw new ArgumentException(problem);
        lock (_lock)
        {
            var existing = _channels.FindIndex(c => c.Id == channel.Id);
            if (existing >= 0)
            {
                if (channel.Secret == "********") channel.Secret = _channels[existing].Secret;
                _channels[existing] = channel;
            }
            else _channels.Add(channel);
            AtomicFile.WriteJson(_storePath, _channels, Json);
            return channel;
        }
    }

    public bool DeleteChannel(string id)
    {
        lock (_lock)
        {
            if (_channels.RemoveAll(c => c.Id == id) == 0) return false;
            AtomicFile.WriteJson(_storePath, _channels, Json);
            return true;
        }
    }

    private static bool Matches(NotificationChannel channel, string type)
        => channel.Events.Count == 0 || channel.Events.Any(e => e == "*" || type.Equals(e, StringComparison.OrdinalIgnoreCase)
            || (e.EndsWith('.') && type.StartsWith(e, StringComparison.OrdinalIgnoreCase)));

    public void Enqueue(ServerEvent evt, string? ip)
    {
        List<NotificationChannel> targets;
        lock (_lock) targets = _channels.Where(c => c.IsEnabled && Matches(c, evt.Type)).ToList();
        if (targets.Count == 0) return;
        var body = JsonSerializer.Serialize(new
        {
            server = _title(),
            type = evt.Type,
            atUtc = evt.AtUtc,
            actor = evt.Actor,
            subject = evt.Subject,
            detail = evt.Detail,
            ip,
            data = evt.Data
        });
        foreach (var channel in targets)
        {
            if (_queue.Writer.TryWrite((channel, body))) Interlocked.Increment(ref _queued);
            else Interlocked.Increment(ref _dead);
        }
    }

    private async Task WorkerAsync()
    {
        try
        {
            await foreach (var (channel, body) in _queue.Reader.ReadAllAsync(_cts.Token))
            {
                Interlocked.Decrement(ref _queued);
                SendOutcome outcome = SendOutcome.Fail("not sent", true);
                for (int attempt = 1; attempt <= MaxAttempts && !_cts.IsCancellationRequested; attempt++)
                {
                    outcome = await SendAsync(channel, body);
                    if (outcome.Ok) break;
                    Interlocked.Increment(ref _failed);
                    if (!outcome.Retryable) break;
                    try { await Task.Delay(TimeSpan.FromSeconds(attempt * 2), _cts.Token); } catch (OperationCanceledException) { return; }
                }
                if (outcome.Ok) Interlocked.Increment(ref _sent);
                else Interlocked.Increment(ref _dead);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task<SendOutcome> SendAsync(NotificationChannel channel, string body)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, channel.Url)
            {
                Content = new StringContent(body, Encoding.UTF8, "application/json")
            };
            if (!string.IsNullOrEmpty(channel.Secret))
            {
                var mac = HMACSHA256.HashData(Encoding.UTF8.GetBytes(channel.Secret), Encoding.UTF8.GetBytes(body));
                req.Headers.Add("X-Notification-Signature", "sha256=" + Convert.ToHexStringLower(mac));
            }
            using var resp = await _http.SendAsync(req, _cts.Token);
            var status = (int)resp.StatusCode;
            if (status is >= 200 and < 300) return SendOutcome.Delivered;
            return SendOutcome.Fail($"HTTP {status}", status >= 500 || status == 429);
        }
        catch (HttpRequestException ex)
        {
            return SendOutcome.Fail(ex.Message, true);
        }
        catch (TaskCanceledException) when (!_cts.IsCancellationRequested)
        {
            return SendOutcome.Fail("timed out", true);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return SendOutcome.Fail(ex.Message, false);
        }
    }

    public void Dispose()
    {
        _cts.Cancel();
        _queue.Writer.TryComplete();
        _http.Dispose();
    }
}
