namespace aldalix.messenger.tuntap.client;

/// <summary>How a send ended; Error is the receiver's or the sender's reason word when not Ok.</summary>
public sealed record FileDropResult(bool Ok, string Error);

/// <summary>A device files can be sent to.</summary>
public sealed record FileDropTarget(string Id, string Name, string Ip);
