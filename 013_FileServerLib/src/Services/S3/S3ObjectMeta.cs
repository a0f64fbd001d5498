namespace FileServerLib.Services.S3;

/// <summary>What an S3 client stored with an object beyond its bytes: user metadata (x-amz-meta-*) and content headers.</summary>
public sealed class S3ObjectMeta
{
    public Dictionary<string, string> User { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public string? ContentType { get; set; }
    public string? ContentEncoding { get; set; }
    public string? ContentDisposition { get; set; }
    public string? ContentLanguage { get; set; }
    public string? CacheControl { get; set; }
    public string? Expires { get; set; }

    public bool IsEmpty => (User == null || User.Count == 0) && ContentType == null && ContentEncoding == null &&
                           ContentDisposition == null && ContentLanguage == null && CacheControl == null && Expires == null;
}
