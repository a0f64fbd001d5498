using System;
using System.Collections.Generic;

namespace FileServerLib.Services;

/// <summary>One thing that happened on the server (see <see cref="ServerEventTypes"/>).</summary>
public sealed class ServerEvent
{
    public string Type { get; init; } = string.Empty;
    public string? Actor { get; init; }
    public string? Subject { get; init; }
    public string? Detail { get; init; }
    public DateTime AtUtc { get; init; } = DateTime.UtcNow;
    public Dictionary<string, object?> Data { get; init; } = new();
}

/// <summary>
/// In-process fan-out of server events to audit, metrics, notifications and the guards.
/// A failing subscriber never reaches the publisher or the other subscribers.
/// </summary>
public sealed class ServerEventHub
{
    public event Action<ServerEvent>? Published;

    public void Publish(string type, string? actor, string? subject, string? detail, IDictionary<string, object?>? data = null)
    {
        var evt = new ServerEvent
        {
            Type = type,
            Actor = actor,
            Subject = subject,
            Detail = detail,
            AtUtc = DateTime.UtcNow,
            Data = data == null ? new Dictionary<string, object?>() : new Dictionary<string, object?>(data)
        };
        var handlers = Published;
        if (handlers == null) return;
        foreach (Action<ServerEvent> handler in handlers.GetInvocationList())
        {
            try { handler(evt); } catch { }
        }
    }
}
