using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelleLia.Terminal;

/// <summary>The agent's copy of the terminal configuration, written by the client the user trusts.</summary>
/// <remarks>
/// It holds the device identifier, the ticket secret that authorizes opening a session, and the account
/// the session runs as.
/// </remarks>
public sealed class DeviceTerminalConfig
{
    private const string FileName = "terminal.json";

    private static string MachineDirectory => OperatingSystem.IsWindows()
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Jalvolor", "terminal")
        : "/etc/jalvolor/terminal";

    private static string UserDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".jalvolor", "terminal");

    /// <summary>The directory a configuration written by this process belongs in.</summary>
    public static string TargetDirectory => OverrideDirectory ?? (DeviceTerminalRuntime.IsElevated ? MachineDirectory : UserDirectory);

    /// <summary>A directory named in the environment, which replaces both default locations.</summary>
    private static string? OverrideDirectory => Environment.GetEnvironmentVariable("JALVOLOR_TERMINAL_DIR");

    /// <summary>The configured client, the machine copy first then the user one; <see langword="null"/> when neither exists.</summary>
    public static DeviceTerminalConfig? Load()
    {
        // A file that is missing, unreadable or not valid JSON is skipped and the next directory
        // tried; a file holding JSON null is skipped too.
        foreach (string directory in OverrideDirectory is { } selected ? [selected] : (IEnumerable<string>)[MachineDirectory, UserDirectory])
        {
            string path = Path.Combine(directory, FileName);
            try
            {
                if (!File.Exists(path))
                {
                    continue;
                }

                DeviceTerminalConfig? loaded = JsonSerializer.Deserialize<DeviceTerminalConfig>(File.ReadAllText(path));
                if (loaded is not null)
                {
                    // The directory is remembered, so Delete and the identity key use the same
                    // place the file came from.
                    loaded.Directory = directory;
                    return loaded;
                }
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
            {
            }
        }

        return null;
    }

    /// <summary>Writes the configuration so that the account the service runs as, and only that account, may read it.</summary>
    public void Save(string directory)
    {
        // Missing parent directories are created; an existing directory is left as it is.
        System.IO.Directory.CreateDirectory(directory);

        // The ticket secret is the whole terminal authorization, so the file is written as a secret.
        DeviceTerminalIdentity.WriteSecret(
            Path.Combine(directory, FileName),
            JsonSerializer.SerializeToUtf8Bytes(this));
        // This is set only after the write succeeds, so a failed save leaves the previous
        // directory in place.
        Directory = directory;
    }

    /// <summary>Removes the configuration file, which withdraws remote terminal access.</summary>
    public void Delete() => File.Delete(Path.Combine(Directory, FileName));

    /// <summary>The client device identifier, or the empty string when the terminal is not configured.</summary>
    public string DeviceId { get; set; } = string.Empty;

    /// <summary>The base64 device ticket secret that tickets and open commands are verified against.</summary>
    public string TicketSecret { get; set; } = string.Empty;

    /// <summary>The user account the session runs as.</summary>
    public string RunAsUser { get; set; } = string.Empty;

    /// <summary>The directory the file was loaded from, or will be written to.</summary>
    [JsonIgnore]
    public string Directory { get; private set; } = string.Empty;
}
