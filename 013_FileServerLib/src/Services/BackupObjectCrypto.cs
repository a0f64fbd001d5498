using System.Security.Cryptography;
using System.Text;

namespace FileServerLib.Services;

/// <summary>
/// Encryption of backup objects and signing of manifests under the backup data key.
/// Object format: "FSB1" | 16-byte IV | AES-256-CBC ciphertext (PKCS7) | HMAC-SHA256(magic | IV | ciphertext).
/// Encrypt-then-MAC; the encryption and MAC keys are derived from the data key with HKDF.
/// </summary>
public static class BackupObjectCrypto
{
    private static readonly byte[] Magic = "FSB1"u8.ToArray();
    private const int IvLength = 16;
    private const int MacLength = 32;

    public readonly record struct EncryptResult(string Sha256Hex, long PlainLength);

    private static (byte[] EncKey, byte[] MacKey) DeriveKeys(string dataKey)
    {
        var ikm = Encoding.UTF8.GetBytes(dataKey ?? throw new ArgumentNullException(nameof(dataKey)));
        var enc = HKDF.DeriveKey(HashAlgorithmName.SHA256, ikm, 32, info: "fs-backup-object-enc"u8.ToArray());
        var mac = HKDF.DeriveKey(HashAlgorithmName.SHA256, ikm, 32, info: "fs-backup-object-mac"u8.ToArray());
        return (enc, mac);
    }

    /// <summary>Encrypts <paramref name="source"/> into <paramref name="destination"/>; returns the SHA-256 (upper hex) and length of the plain bytes read.</summary>
    public static async Task<EncryptResult> EncryptAsync(Stream source, Stream destination, string dataKey, CancellationToken ct)
    {
        var (encKey, macKey) = DeriveKeys(dataKey);
        var iv = RandomNumberGenerator.GetBytes(IvLength);
        using var hmac = IncrementalHash.CreateHMAC(HashAlgorithmName.SHA256, macKey);
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        using var aes = Aes.Create();
        aes.Key = encKey;
        aes.IV = iv;
        using var encryptor = aes.CreateEncryptor();

        await destination.WriteAsync(Magic, ct);
        await destination.WriteAsync(iv, ct);
        hmac.AppendData(Magic);
        hmac.AppendData(iv);

        var buffer = new byte[81920];
        var outBuf = new byte[buffer.Length + 32];
        long plainLength = 0;
        int read;
        var pending = Array.Empty<byte>();
        while ((read = await source.ReadAsync(buffer, ct)) > 0)
        {
            sha.AppendData(buffer, 0, read);
            plainLength += read;
            // TransformBlock needs whole blocks; the remainder is carried to the next read.
            var combined = new byte[pending.Length + read];
            pending.CopyTo(combined, 0);
            Buffer.BlockCopy(buffer, 0, combined, pending.Length, read);
            var whole = combined.Length - combined.Length % 16;
            if (whole > 0)
            {
                if (outBuf.Length < whole) outBuf = new byte[whole];
                var n = encryptor.TransformBlock(combined, 0, whole, outBuf, 0);
                hmac.AppendData(outBuf, 0, n);
                await destination.WriteAsync(outBuf.AsMemory(0, n), ct);
            }
            pending = combined[whole..];
        }
        var final = encryptor.TransformFinalBlock(pending, 0, pending.Length);
        hmac.AppendData(final);
        await destination.WriteAsync(final, ct);
        await destination.WriteAsync(hmac.GetHashAndReset(), ct);
        await destination.FlushAsync(ct);
        return new EncryptResult(Convert.ToHexString(sha.GetHashAndReset()), plainLength);
    }

    /// <summary>
    /// Checks the MAC, then decrypts into <paramref name="destination"/>. Returns the SHA-256 (upper hex)
    /// of the plain bytes. Throws <see cref="CryptographicException"/> for a damaged or foreign object.
    /// </summary>
    public static async Task<string> DecryptAsync(Stream source, Stream destination, string dataKey, CancellationToken ct)
    {
        var (encKey, macKey) = DeriveKeys(dataKey);
        if (!source.CanSeek)
        {
            var copy = new MemoryStream();
            await source.CopyToAsync(copy, ct);
            copy.Position = 0;
            source = copy;
        }
        var total = source.Length - source.Position;
        if (total < Magic.Length + IvLength + 16 + MacLength)
        {
            throw new CryptographicException("The backup object is truncated.");
        }
        var start = source.Position;
        var header = new byte[Magic.Length + IvLength];
        await source.ReadExactlyAsync(header, ct);
        if (!header.AsSpan(0, Magic.Length).SequenceEqual(Magic))
        {
            throw new CryptographicException("The backup object has an unknown format.");
        }
        var cipherLength = total - header.Length - MacLength;
        if (cipherLength % 16 != 0)
        {
            throw new CryptographicException("The backup object is damaged.");
        }

        // First pass: the MAC over header and ciphertext.
        using (var hmac = IncrementalHash.CreateHMAC(HashAlgorithmName.SHA256, macKey))
        {
            hmac.AppendData(header);
            var buffer = new byte[81920];
            long left = cipherLength;
            while (left > 0)
            {
                var n = await source.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, left)), ct);
                if (n <= 0) throw new CryptographicException("The backup object is truncated.");
                hmac.AppendData(buffer, 0, n);
                left -= n;
            }
            var mac = new byte[MacLength];
            await source.ReadExactlyAsync(mac, ct);
            if (!CryptographicOperations.FixedTimeEquals(mac, hmac.GetHashAndReset()))
            {
                throw new CryptographicException("The backup object failed its integrity check (wrong key or damaged data).");
            }
        }

        // Second pass: decrypt.
        source.Position = start + header.Length;
        using var aes = Aes.Create();
        aes.Key = encKey;
        aes.IV = header[Magic.Length..];
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        using var decryptor = aes.CreateDecryptor();
        var inBuf = new byte[81920];
        var outBuf = new byte[inBuf.Length + 16];
        long remaining = cipherLength;
        while (remaining > 0)
        {
            var want = (int)Math.Min(inBuf.Length, remaining);
            await source.ReadExactlyAsync(inBuf.AsMemory(0, want), ct);
            remaining -= want;
            var n = decryptor.TransformBlock(inBuf, 0, want, outBuf, 0);
            sha.AppendData(outBuf, 0, n);
            await destination.WriteAsync(outBuf.AsMemory(0, n), ct);
        }
        var last = decryptor.TransformFinalBlock([], 0, 0);
        sha.AppendData(last);
        await destination.WriteAsync(last, ct);
        await destination.FlushAsync(ct);
        return Convert.ToHexString(sha.GetHashAndReset());
    }

    private static byte[] ManifestMacInput(BackupManifest manifest)
    {
        var sb = new StringBuilder();
        sb.Append("fs-backup-manifest-v1\n");
        sb.Append(manifest.SnapshotId).Append('\n');
        sb.Append(manifest.ProviderId ?? string.Empty).Append('\n');
        sb.Append(manifest.CreatedUtc.ToUniversalTime().Ticks).Append('\n');
        foreach (var f in manifest.Files ?? [])
        {
            sb.Append(f.RelativePath).Append('\0')
              .Append(f.ObjectKey).Append('\0')
              .Append(f.Sha256.ToUpperInvariant()).Append('\0')
              .Append(f.OriginalSize).Append('\0')
              .Append(f.EncryptedSize).Append('\n');
        }
        return Encoding.UTF8.GetBytes(sb.ToString());
    }

    public static string ComputeManifestMac(BackupManifest manifest, string dataKey)
    {
        var key = HKDF.DeriveKey(HashAlgorithmName.SHA256, Encoding.UTF8.GetBytes(dataKey), 32, info: "fs-backup-manifest-mac"u8.ToArray());
        return Convert.ToHexString(HMACSHA256.HashData(key, ManifestMacInput(manifest)));
    }

    public static bool VerifyManifestMac(BackupManifest manifest, string dataKey)
    {
        if (string.IsNullOrWhiteSpace(manifest.Mac))
        {
            return false;
        }
        byte[] stored;
        try { stored = Convert.FromHexString(manifest.Mac); }
        catch (FormatException) { return false; }
        return CryptographicOperations.FixedTimeEquals(stored, Convert.FromHexString(ComputeManifestMac(manifest, dataKey)));
    }
}
