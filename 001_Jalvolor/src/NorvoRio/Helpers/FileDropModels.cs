using System;
using NorvoRio.API.Models;

namespace NorvoRio.Helpers;

/// <summary>The offer with whatever belongs on screen next to it.</summary>
internal sealed record FileOfferView(
    string Id,
    string Peer,
    string Name,
    long Size,
    long Done,
    FilePhase Phase,
    string? Reason,
    string? SavedAs,
    DateTimeOffset ExpiresAt);

/// <summary>A send target the way a person recognises it; Ip is what it is sent to.</summary>
internal sealed record FileTargetView(string Ip, string Name);

/// <summary>
/// Reason may be null, so code that displays the outcome needs a fallback.
/// </summary>
internal sealed record FileSendOutcome(bool Ok, string? Reason);

internal sealed record FileProbe(bool Exists, bool IsDirectory, long Length);
