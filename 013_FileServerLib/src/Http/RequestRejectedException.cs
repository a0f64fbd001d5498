namespace FileServerLib.Http;

/// <summary>A request refused with an HTTP status; the dispatcher turns it into that status.</summary>
public class RequestRejectedException : Exception
{
    public int StatusCode { get; }

    /// <summary>Body to answer with instead of the plain message, when a handler has one.</summary>
    public object? Payload { get; set; }

    public RequestRejectedException(int statusCode, string message) : base(message)
    {
        StatusCode = statusCode;
    }

    public RequestRejectedException(System.Net.HttpStatusCode status, string message) : this((int)status, message)
    {
    }
}
