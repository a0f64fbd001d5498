using System.Security.Cryptography;

namespace WelleLia.Terminal;

/// <summary>The device's Ed25519 SSH host key, kept as a secret file in the terminal directory.</summary>
public sealed class DeviceTerminalIdentity : IDisposable
{
    private const string FileName = "host_ed25519";

    private DeviceTerminalIdentity(Ed25519PublicKeyAlgorithm.KeyPair keyPair)
    {
        KeyPair = keyPair;
        HostKeyBlob = keyPair.GetPublicKeyBytes().ToArray();
    }

    internal Ed25519PublicKeyAlgorithm.KeyPair KeyPair { get; }

    public string HostKeyAlgorithm => Ed25519PublicKeyAlgorithm.AlgorithmName;

    public byte[] HostKeyBlob { get; }

    public static DeviceTerminalIdentity LoadOrCreate(string directory)
    {
        var path = Path.Combine(directory, FileName);
        byte[] seed;
        if (File.Exists(path) && File.ReadAllBytes(path) is { Length: 32 } stored)
        {
            seed = stored;
        }
        else
        {
            seed = RandomNumberGenerator.GetBytes(32);
            Directory.CreateDirectory(directory);
            WriteSecret(path, seed);
        }
        return new DeviceTerminalIdentity(Ed25519PublicKeyAlgorithm.KeyPair.FromSeed(seed));
    }

    /// <summary>Writes a file only its owner may read.</summary>
    public static void WriteSecret(string path, byte[] bytes)
    {
        var temporary = path + ".tmp";
        if (OperatingSystem.IsWindows())
        {
            File.WriteAllBytes(temporary, bytes);
        }
        else
        {
            using (var stream = new FileStream(temporary, new FileStreamOptions
            {
                Mode = FileMode.Create, Access = FileAccess.Write, UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
            }))
            {
                stream.Write(bytes);
            }
            File.SetUnixFileMode(temporary, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        File.Move(temporary, path, true);
    }

    public void Dispose() => KeyPair.Dispose();
}
