using System.Security.Cryptography;
using System.Text;

namespace FileServerLib.Services;

/// <summary>
/// Seals small secrets (OIDC client secret, S3 secret keys) at rest with AES-256-GCM under a random
/// key kept in <c>.fsdata/ops-secrets.key</c>. The purpose string is bound as associated data, so a
/// blob sealed for one purpose does not open for another. Format: "v1:" + base64(nonce | tag | ciphertext).
/// </summary>
public sealed class OpsSecretBox
{
    private readonly string _keyPath;
    private readonly object _lock = new();
    private byte[]? _key;

    public OpsSecretBox(string fsdataDir)
    {
        Directory.CreateDirectory(fsdataDir);
        _keyPath = Path.Combine(fsdataDir, "ops-secrets.key");
    }

    private byte[] Key()
    {
        lock (_lock)
        {
            if (_key != null) return _key;
            if (File.Exists(_keyPath))
            {
                var existing = File.ReadAllBytes(_keyPath);
                if (existing.Length == 32) return _key = existing;
                throw new CryptographicException("The secret key file is damaged.");
            }
            var fresh = RandomNumberGenerator.GetBytes(32);
            AtomicFile.WriteAllBytes(_keyPath, fresh, keepBackup: false);
            if (!OperatingSystem.IsWindows())
            {
                try { File.SetUnixFileMode(_keyPath, UnixFileMode.UserRead | UnixFileMode.UserWrite); } catch { }
            }
            return _key = fresh;
        }
    }

    public string Protect(string plain, string purpose)
    {
        var data = Encoding.UTF8.GetBytes(plain);
        var nonce = RandomNumberGenerator.GetBytes(12);
        var tag = new byte[16];
        var cipher = new byte[data.Length];
        using (var aes = new AesGcm(Key(), 16))
        {
            aes.Encrypt(nonce, data, cipher, tag, Encoding.UTF8.GetBytes(purpose));
        }
        return "v1:" + Convert.ToBase64String([.. nonce, .. tag, .. cipher]);
    }

    /// <summary>Null when the blob is malformed, sealed for another purpose or under another key.</summary>
    public string? Unprotect(string? sealedValue, string purpose)
    {
        if (string.IsNullOrEmpty(sealedValue) || !sealedValue.StartsWith("v1:", StringComparison.Ordinal)) return null;
        try
        {
            var raw = Convert.FromBase64String(sealedValue[3..]);
            if (raw.Length < 28) return null;
            var plain = new byte[raw.Length - 28];
            using var aes = new AesGcm(Key(), 16);
            aes.Decrypt(raw.AsSpan(0, 12), raw.AsSpan(28), raw.AsSpan(12, 16), plain, Encoding.UTF8.GetBytes(purpose));
            return Encoding.UTF8.GetString(plain);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or IOException)
        {
            return null;
        }
    }
}
