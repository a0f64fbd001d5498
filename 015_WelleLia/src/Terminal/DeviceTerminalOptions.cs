namespace WelleLia.Terminal;

/// <summary>The settings a terminal host is created with.</summary>
public sealed class DeviceTerminalOptions
{
    /// <summary>The device identity the host presents.</summary>
    public required DeviceTerminalIdentity Identity { get; init; }

    /// <summary>Checks the ticket a client presents for a session.</summary>
    public DeviceTicketValidator? ValidateTicket { get; init; }

    /// <summary>Supplies the public keys allowed to authenticate.</summary>
    public Func<IReadOnlyCollection<byte[]>>? GetAuthorizedKeys { get; init; }

    /// <summary>The user account the session runs as.</summary>
    public string? RunAsUser { get; init; }

    /// <summary>Whether a privileged shell may be started.</summary>
    public bool AllowPrivilegedShell { get; init; }

    /// <summary>Whether port forwarding is allowed.</summary>
    public bool AllowPortForwarding { get; init; }

    /// <summary>Whether file transfer is allowed.</summary>
    public bool AllowFileTransfer { get; init; }

    /// <summary>Receives diagnostic lines.</summary>
    public Action<string>? Log { get; init; }

    /// <summary>The executable started as the session helper.</summary>
    public string? HelperExecutable { get; init; } = Environment.ProcessPath;

    /// <summary>The most connections served at once.</summary>
    public int MaxConnections { get; init; } = 32;
}
