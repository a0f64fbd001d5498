using System.Text.Json;

namespace WelleLia.Terminal;

/// <summary>Configuration for an outbound browser-terminal device endpoint.</summary>
public sealed class DeviceTerminalOptions
{
    public required DeviceTerminalIdentity Identity { get; init; }

    public DeviceTicketValidator? ValidateTicket { get; init; }

    /// <summary>
    /// Defaults to the running executable.
    /// </summary>
    public string HelperExecutable { get; init; } = Environment.ProcessPath;

    /// <summary>
    /// Additional authorized public keys the device trusts, or null to trust
    /// only the tenant's copy.
    /// </summary>
    public Func<IReadOnlyCollection<byte[]>>? GetAuthorizedKeys { get; init; }

    /// <summary>
    /// The account to run a shell as, when the agent holds the privilege to
    /// change identities - root or LocalSystem. Otherwise the device's own account.
    /// </summary>
    public string? RunAsUser { get; init; }

    /// <summary>
    /// Upper bound on concurrent connections the host is configured with.
    /// </summary>
    public int MaxConnections { get; init; } = 32;

    /// <summary>Run commands and transfer files as a privileged user.</summary>
    public bool AllowPrivilegedShell { get; init; }

    /// <summary>Port-forwarding channels through an admitted session.</summary>
    public bool AllowPortForwarding { get; init; }

    /// <summary>SFTP subsystem channels through the same admission - the
    /// browser's file manager.</summary>
    public bool AllowFileTransfer { get; init; }

    public Action<string>? Log { get; init; }
}

/// <summary>
/// Device-agent configuration from disk. The agent writes terminal.json on
/// pair; the SDK reads it to start the terminal endpoint.
/// </summary>
public sealed class DeviceTerminalConfig
{
    /// <summary>
    /// The same file name is read from and written to every candidate directory.
    /// </summary>
    const string FileName   = "terminal.json";
    /// <summary>
    /// Where the agent keeps this host's configuration - the machine's
    /// directory when it runs elevated, the user's own folder otherwise.
    /// </summary>
    public static string TargetDirectory =>
        OverrideDirectory ?? (DeviceTerminalRuntime.IsElevated ? MachineDirectory : UserDirectory);

    static string MachineDirectory =>
        OperatingSystem.IsWindows()
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Jalvolor", "terminal")
            : "/etc/jalvolor/terminal";

    static string UserDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".jalvolor", "terminal");

    /// <summary>
    /// When set, this directory is the only one read or written.
    /// </summary>
    static string? OverrideDirectory => Environment.GetEnvironmentVariable("JALVOLOR_TERMINAL_DIR");

    /// <summary>The agent's configuration, whichever directory it lives in.</summary>
    public static DeviceTerminalConfig? Load()
    {
        // The machine directory is tried before the user's, so an elevated pairing takes
        // precedence.
        foreach (var directory in OverrideDirectory is { } overridden
            ? new[] { overridden }
            : new[] { MachineDirectory, UserDirectory })
        {
            var file = Path.Combine(directory, FileName);
            try
            {
                // A missing, unreadable or malformed file falls through to the next directory.
                if (!File.Exists(file))
                    continue;
                var value = JsonSerializer.Deserialize<DeviceTerminalConfig>(File.ReadAllText(file));
                if (value is not null)
                {
                    // Records where it was found so that a later Save or Delete targets the same
                    // file.
                    value.Directory = directory;
                    return value;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
            }
        }
        return null;
    }

    public void Save(string directory)
    {
        System.IO.Directory.CreateDirectory(directory);
        // Written through the identity's secret-file writer because it holds the ticket secret.
        DeviceTerminalIdentity.WriteSecret(
            Path.Combine(directory, FileName), JsonSerializer.SerializeToUtf8Bytes(this));
        Directory = directory;
    }

    /// <summary>
    /// Directory is empty until Load or Save has run.
    /// </summary>
    public void Delete() => File.Delete(Path.Combine(Directory, FileName));

    public string DeviceId { get; set; } = string.Empty;

    public string TicketSecret { get; set; } = string.Empty;

    public string RunAsUser { get; set; } = string.Empty;

    /// <summary>
    /// Runtime-only; never serialized into the file.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string Directory { get; private set; } = string.Empty;
}
