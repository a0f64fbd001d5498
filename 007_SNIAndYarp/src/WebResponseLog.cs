/*
 * Response record stored as a six-element MessagePack array in Key order; Body has no default, so
 * a short array leaves it null.
 */
using System.Net;
using MessagePack;

[MessagePackObject(false)]
public class WebResponseLog
{
    [Key(0)]
    public Guid Id { get; set; }

    [Key(1)]
    public Guid WebRequestLogId { get; set; }

    [Key(2)]
    public HttpStatusCode StatusCode { get; set; }

    [Key(3)]
    public Dictionary<string, string> Headers { get; set; } = new();

    [Key(4)]
    public TimeSpan Duration { get; set; }

    [Key(5)]
    public string Body { get; set; }
}
