using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SNIAndYarp.Helpers;

namespace SNIAndYarp.WAF;

/// <summary>
/// Posts blocked/CAPTCHA decisions as JSON to the domain's WebhookUrl, signed with
/// X-WAF-Signature (hex HMAC-SHA256 of the body with WebhookSecret). At most one notification per
/// domain and IP per minute; sending runs in the background.
/// </summary>
public static class WafWebhookService
{
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(10) };
    private static readonly ConcurrentDictionary<string, DateTime> _lastSent = new();

    public static void Notify(WafRequestContext context, WafResult result)
    {
        var url = context.Config.WebhookUrl;
        if (string.IsNullOrEmpty(url)) return;

        var key = context.Host + "|" + context.RemoteIp;
        var now = DateTime.UtcNow;
        if (_lastSent.TryGetValue(key, out var last) && now - last < TimeSpan.FromMinutes(1)) return;
        _lastSent[key] = now;

        var body = JsonSerializer.Serialize(new
        {
            timestamp = now,
            host = context.Host,
            remoteIp = context.RemoteIp,
            method = context.Method,
            path = context.Path,
            userAgent = context.UserAgent,
            action = result.Action.ToString(),
            score = result.TotalScore,
            reason = result.BlockReason,
            rules = result.Matches.Select(m => m.RuleId).ToList()
        });
        var secret = context.Config.WebhookSecret;

        _ = Task.Run(async () =>
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, url)
                {
                    Content = new StringContent(body, Encoding.UTF8, "application/json")
                };
                if (!string.IsNullOrEmpty(secret))
                    request.Headers.Add("X-WAF-Signature", Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(body))).ToLowerInvariant());
                using var response = await _http.SendAsync(request);
            }
            catch (Exception ex)
            {
                AppLogger.LogDebug($"[WAF] Webhook error for {context.Host}: {ex.Message}");
            }
        });
    }

    public static void Cleanup()
    {
        var cutoff = DateTime.UtcNow.AddMinutes(-5);
        foreach (var (key, at) in _lastSent)
            if (at < cutoff) _lastSent.TryRemove(key, out _);
    }
}
