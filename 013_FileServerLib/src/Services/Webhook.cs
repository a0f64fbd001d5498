namespace FileServerLib.Services;

/// <summary>A user webhook; deliveries are signed with Secret (HMAC-SHA256).</summary>
public class Webhook
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Url { get; set; } = string.Empty;
    public string? Secret { get; set; }
    public List<string> Events { get; set; } = new() { "*" };
    public string? PathPrefix { get; set; }
    public bool IsActive { get; set; } = true;
    public long FireCount { get; set; }
    public long FailCount { get; set; }
    public DateTime? LastFiredUtc { get; set; }
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
}

public class CreateWebhookRequest
{
    public string Url { get; set; } = string.Empty;
    public string? Secret { get; set; }
    public List<string>? Events { get; set; }
    public string? PathPrefix { get; set; }
}
