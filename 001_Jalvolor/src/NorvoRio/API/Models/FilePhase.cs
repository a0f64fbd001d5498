namespace NorvoRio.API.Models;

/// <summary>Where an incoming file offer stands.</summary>
public enum FilePhase
{
    Pending,
    Receiving,
    Done,
    Declined,
    TimedOut,
    Failed
}
