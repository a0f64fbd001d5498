using System.Net;

namespace FileServerLib.Services;

/// <summary>
/// Raised for protocol-level refusals, carrying the HTTP status and the S3 error code.
/// </summary>
public sealed class S3RequestException : Exception
{
    public S3RequestException(HttpStatusCode statusCode, string errorCode, string message)
        : base(message)
    {
        StatusCode = statusCode;
        ErrorCode = errorCode;
    }

    public HttpStatusCode StatusCode { get; }

    public string ErrorCode { get; }

    /// <summary>
    /// Internal and init-only, so only this assembly sets it, through an object initializer at the
    /// throw site.
    /// </summary>
    internal string Region { get; init; }

    internal string BucketRegionHeader { get; init; }
}
