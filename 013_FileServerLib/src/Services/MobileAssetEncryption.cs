using System.Security.Cryptography;

namespace FileServerLib.Services;

/// <summary>
/// AES-256-CBC encryption/decryption for mobile asset files.
/// File format:  [SaltSize (16)][IvSize (16)][EncryptedData (N)].
/// The key is derived from the passphrase and the per-file salt with PBKDF2-SHA256.
/// </summary>
public static class MobileAssetEncryption
{
    private const int SaltSize = 16;
    private const int IvSize = 16;
    private const int KeySize = 32;
    /// <summary>
    /// Every call to DeriveKey runs this many PBKDF2 rounds, so each method pays that CPU cost once
    /// per call.
    /// </summary>
    private const int Iterations = 100000;

    /// <summary>
    /// Encrypts plain file bytes for transport to a mobile client.
    /// Returns the combined blob: [salt][iv][ciphertext].
    /// </summary>
    public static byte[] Encrypt(byte[] plainData, string passphrase)
    {
        // A fresh salt per file gives each file its own key, and a fresh IV keeps equal plaintexts
        // from producing equal ciphertexts.
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        var iv = RandomNumberGenerator.GetBytes(IvSize);
        var key = DeriveKey(passphrase, salt);

        using var aes = Aes.Create();
        aes.Key = key;
        aes.IV = iv;
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;

        using var enc = aes.CreateEncryptor();
        var encrypted = enc.TransformFinalBlock(plainData, 0, plainData.Length);

        var result = new byte[SaltSize + IvSize + encrypted.Length];
        Buffer.BlockCopy(salt, 0, result, 0, SaltSize);
        Buffer.BlockCopy(iv, 0, result, SaltSize, IvSize);
        Buffer.BlockCopy(encrypted, 0, result, SaltSize + IvSize, encrypted.Length);
        return result;
    }

    /// <summary>
    /// Streams encrypted bytes from <paramref name="input"/> to <paramref name="output"/>.
    /// Output format: [salt (16)][iv (16)][AES-CBC ciphertext].
    /// </summary>
    public static async Task EncryptStreamAsync(Stream input, Stream output, string passphrase)
    {
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        var iv = RandomNumberGenerator.GetBytes(IvSize);
        var key = DeriveKey(passphrase, salt);

        // Salt and IV are written before the ciphertext so the stream layout matches Encrypt.
        await output.WriteAsync(salt);
        await output.WriteAsync(iv);

        using var aes = Aes.Create();
        aes.Key = key;
        aes.IV = iv;
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;

        // leaveOpen keeps the caller's output stream open after the CryptoStream is disposed.
        await using var cryptoStream = new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write, leaveOpen: true);
        await input.CopyToAsync(cryptoStream);
        // Flushing the final block writes the PKCS7 padding; without it the last partial block
        // would never reach output.
        await cryptoStream.FlushFinalBlockAsync();
    }

    /// <summary>
    /// Reads all bytes from <paramref name="input"/>, encrypts them, and writes the
    /// ciphertext to <paramref name="output"/>. Returns the SHA-1 (base64) checksum of the
    /// original plaintext.
    /// </summary>
    public static async Task<string> EncryptStreamAndComputeChecksumAsync(Stream input, Stream output, string passphrase)
    {
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        var iv = RandomNumberGenerator.GetBytes(IvSize);
        var key = DeriveKey(passphrase, salt);

        await output.WriteAsync(salt);
        await output.WriteAsync(iv);

        using var aes = Aes.Create();
        aes.Key = key;
        aes.IV = iv;
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;

        using var sha1 = SHA1.Create();
        // 128 KiB is a multiple of 16, but CryptoStream buffers partial blocks anyway.
        var buffer = new byte[128 * 1024];

        await using var cryptoStream = new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write, leaveOpen: true);
        while (true)
        {
            var read = await input.ReadAsync(buffer);
            if (read <= 0) break;
            // The hash covers the plaintext as read, before encryption.
            sha1.TransformBlock(buffer, 0, read, null, 0);
            await cryptoStream.WriteAsync(buffer, 0, read);
        }

        // Hash is only set after TransformFinalBlock, so this must run before it is read.
        sha1.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
        await cryptoStream.FlushFinalBlockAsync();

        return Convert.ToBase64String(sha1.Hash ?? Array.Empty<byte>());
    }

    /// <summary>
    /// Decrypts a combined blob produced by <see cref="Encrypt"/>.
    /// </summary>
    public static byte[] Decrypt(byte[] encryptedData, string passphrase)
    {
        // A blob of exactly 32 bytes passes this check but has no ciphertext, so the decryptor
        // then rejects it for missing padding.
        if (encryptedData.Length < SaltSize + IvSize)
            throw new InvalidDataException("Encrypted data too short.");

        var salt = encryptedData[..SaltSize];
        var iv = encryptedData[SaltSize..(SaltSize + IvSize)];
        var ciphertext = encryptedData[(SaltSize + IvSize)..];

        var key = DeriveKey(passphrase, salt);

        using var aes = Aes.Create();
        aes.Key = key;
        aes.IV = iv;
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;

        using var dec = aes.CreateDecryptor();
        return dec.TransformFinalBlock(ciphertext, 0, ciphertext.Length);
    }

    /// <summary>
    /// Streams decrypted bytes from <paramref name="encryptedStream"/>
    /// to <paramref name="output"/>.
    /// </summary>
    public static async Task DecryptStreamAsync(Stream encryptedStream, Stream output, string passphrase)
    {
        var salt = new byte[SaltSize];
        var iv = new byte[IvSize];

        // ReadExactlyAsync throws EndOfStreamException if the header is shorter than 32 bytes.
        await encryptedStream.ReadExactlyAsync(salt);
        await encryptedStream.ReadExactlyAsync(iv);

        var key = DeriveKey(passphrase, salt);

        using var aes = Aes.Create();
        aes.Key = key;
        aes.IV = iv;
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;

        await using var cryptoStream = new CryptoStream(encryptedStream, aes.CreateDecryptor(), CryptoStreamMode.Read, leaveOpen: true);
        // A wrong passphrase usually shows up as a padding error at the end of the copy, after
        // some output has already been written.
        await cryptoStream.CopyToAsync(output);
    }

    /// <summary>
    /// Determines the exact decrypted plaintext length without downloading the whole file.
    /// Reads only the header and the final ciphertext blocks, so O(1) regardless of size.
    /// </summary>
    public static async Task<long> GetDecryptedLengthAsync(Stream encryptedStream, string passphrase)
    {
        // Needs a seekable stream with a known Length, since it seeks back to the header and then
        // to the end.
        var totalLen = encryptedStream.Length;
        var cipherLen = totalLen - SaltSize - IvSize;
        // Valid output is never empty and is always whole 16-byte blocks, so any other length is
        // returned as it is without deriving a key.
        if (cipherLen <= 0 || cipherLen % 16 != 0)
            return Math.Max(0, cipherLen);

        var numBlocks = cipherLen / 16;
        var salt = new byte[SaltSize];
        var iv = new byte[IvSize];

        encryptedStream.Seek(0, SeekOrigin.Begin);
        await encryptedStream.ReadExactlyAsync(salt);
        await encryptedStream.ReadExactlyAsync(iv);

        var lastBlock = new byte[16];
        byte[] prevBlock;

        if (numBlocks == 1)
        {
            // Single encrypted block: previous ciphertext block is the IV
            prevBlock = iv;
            await encryptedStream.ReadExactlyAsync(lastBlock);
        }
        else
        {
            // Read last two 16-byte blocks
            encryptedStream.Seek(-(32), SeekOrigin.End);
            prevBlock = new byte[16];
            await encryptedStream.ReadExactlyAsync(prevBlock);
            await encryptedStream.ReadExactlyAsync(lastBlock);
        }

        // CBC: P_last = Decrypt(C_last) XOR C_prev
        var key = DeriveKey(passphrase, salt);
        using var aes = Aes.Create();
        aes.Key = key;
        // Using the previous ciphertext block as the IV makes a one-block CBC decrypt give the
        // real last plaintext block without decrypting anything before it.
        aes.IV = prevBlock;
        aes.Mode = CipherMode.CBC;
        // Padding must be None here, because a PKCS7 decryptor would strip the pad bytes this
        // method needs to read.
        aes.Padding = PaddingMode.None;
        using var dec = aes.CreateDecryptor();
        var lastPlainBlock = dec.TransformFinalBlock(lastBlock, 0, 16);

        // PKCS7 stores the pad count in every pad byte, so the last byte alone gives the length:
        // 48 cipher bytes ending in pad 5 give 43 plaintext bytes.
        var padByte = lastPlainBlock[15];
        if (padByte is < 1 or > 16)
            return cipherLen; // unexpected padding — report full cipher length

        return cipherLen - padByte;
    }

    /// <summary>
    /// Decrypts starting from <paramref name="plainStart"/> plaintext bytes, writing the
    /// result directly into <paramref name="output"/>.
    /// Decrypts only the blocks from the appropriate start, so seek cost is O(1).
    /// </summary>
    public static async Task DecryptFromAsync(Stream encryptedStream, Stream output, string passphrase, long plainStart)
    {
        var salt = new byte[SaltSize];
        var iv = new byte[IvSize];
        encryptedStream.Seek(0, SeekOrigin.Begin);
        await encryptedStream.ReadExactlyAsync(salt);
        await encryptedStream.ReadExactlyAsync(iv);
        var key = DeriveKey(passphrase, salt);

        // Example: plainStart 37 gives block 2 with 5 bytes to skip, and the IV is cipher block 1
        // at offset 32 + 16 = 48.
        var startBlock = plainStart / 16;
        var skipInBlock = (int)(plainStart % 16);

        byte[] startIv;
        if (startBlock == 0)
        {
            startIv = iv;
        }
        else
        {
            // IV for block startBlock is the ciphertext of block startBlock-1
            encryptedStream.Seek(SaltSize + IvSize + (startBlock - 1) * 16, SeekOrigin.Begin);
            startIv = new byte[16];
            await encryptedStream.ReadExactlyAsync(startIv);
        }

        using var aes = Aes.Create();
        aes.Key = key;
        aes.IV = startIv;
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;

        // The CryptoStream reads on to the end of the file, so PKCS7 is removed from the true last
        // block.
        await using var cs = new CryptoStream(encryptedStream, aes.CreateDecryptor(), CryptoStreamMode.Read, leaveOpen: true);

        if (skipInBlock > 0)
        {
            var discard = new byte[skipInBlock];
            await cs.ReadExactlyAsync(discard);
        }

        await cs.CopyToAsync(output);
    }

    /// <summary>
    /// Decrypts a specific plaintext range [<paramref name="plainStart"/>, <paramref name="plainStart"/>+<paramref name="plainLength"/>)
    /// from the encrypted stream without reading the whole file.
    /// O(plainLength) in data transfer regardless of total file size.
    /// </summary>
    public static async Task DecryptRangeAsync(Stream encryptedStream, Stream output, string passphrase,
        long plainStart, long plainLength)
    {
        // A zero or negative length writes nothing and reads nothing, not even the header.
        if (plainLength <= 0) return;

        var salt = new byte[SaltSize];
        var iv = new byte[IvSize];
        encryptedStream.Seek(0, SeekOrigin.Begin);
        await encryptedStream.ReadExactlyAsync(salt);
        await encryptedStream.ReadExactlyAsync(iv);
        var key = DeriveKey(passphrase, salt);

        var totalEncLen = encryptedStream.Length;
        var numCipherBlocks = (totalEncLen - SaltSize - IvSize) / 16;

        // Example: plainStart 20 and plainLength 30 give blocks 1 to 3, so the IV is read from
        // cipher block 0 at offset 32 and 48 bytes are decrypted.
        var blockStart = plainStart / 16;
        // Include the last block so PKCS7 padding is properly handled
        var blockEnd = (plainStart + plainLength - 1) / 16;
        // Clamping keeps a range that runs past the plaintext end from reading beyond the file.
        if (blockEnd >= numCipherBlocks)
            blockEnd = numCipherBlocks - 1;

        // IV = ciphertext of block before the first needed block
        byte[] startIv;
        if (blockStart == 0)
        {
            startIv = iv;
            encryptedStream.Seek(SaltSize + IvSize, SeekOrigin.Begin);
        }
        else
        {
            encryptedStream.Seek(SaltSize + IvSize + (blockStart - 1) * 16, SeekOrigin.Begin);
            startIv = new byte[16];
            await encryptedStream.ReadExactlyAsync(startIv);
        }

        var numBlocksToRead = blockEnd - blockStart + 1;
        var cipherBuffer = new byte[numBlocksToRead * 16];
        await encryptedStream.ReadExactlyAsync(cipherBuffer);

        var isLastBlock = blockEnd == numCipherBlocks - 1;

        using var aes = Aes.Create();
        aes.Key = key;
        aes.IV = startIv;
        aes.Mode = CipherMode.CBC;
        // Only the file's final block carries PKCS7 padding, so any earlier block must be
        // decrypted raw or the decryptor would reject or strip real data.
        aes.Padding = isLastBlock ? PaddingMode.PKCS7 : PaddingMode.None;
        using var dec = aes.CreateDecryptor();
        var plainBlocks = dec.TransformFinalBlock(cipherBuffer, 0, cipherBuffer.Length);

        var offsetInFirst = (int)(plainStart % 16);
        // In the example the offset is 4 and 44 bytes are available, so min(30, 44) writes 30;
        // near the end of the file, padding removal can make fewer bytes available.
        var writeLen = (int)Math.Min(plainLength, plainBlocks.Length - offsetInFirst);
        if (writeLen > 0)
            await output.WriteAsync(plainBlocks, offsetInFirst, writeLen);
    }

    /// <summary>
    /// Returns true if the file exists and is at least as long as the salt and IV header (heuristic only).
    /// </summary>
    public static bool IsEncryptedFile(string filePath)
    {
        // Only the length is checked, so any file of 32 bytes or more counts.
        var fi = new FileInfo(filePath);
        return fi.Exists && fi.Length >= SaltSize + IvSize;
    }

    // ── Key derivation ────────────────────────────────────────────────────────

    private static byte[] DeriveKey(string passphrase, byte[] salt)
        => Rfc2898DeriveBytes.Pbkdf2(
            System.Text.Encoding.UTF8.GetBytes(passphrase),
            salt,
            Iterations,
            HashAlgorithmName.SHA256,
            KeySize);
    /// <summary>
    /// Decrypts only enough blocks to yield at least <paramref name="maxBytes"/> plaintext bytes,
    /// then returns exactly those bytes.  O(maxBytes) in CPU regardless of file size.
    /// With padding the last block may be partially occupied, so after trimming the result length
    /// is always &lt;= maxBytes.
    /// </summary>
    public static async Task<byte[]> DecryptFirstBytesAsync(Stream encryptedStream, string passphrase, int maxBytes)
    {
        var salt = new byte[SaltSize];
        var iv   = new byte[IvSize];
        encryptedStream.Seek(0, SeekOrigin.Begin);
        await encryptedStream.ReadExactlyAsync(salt);
        await encryptedStream.ReadExactlyAsync(iv);
        var key = DeriveKey(passphrase, salt);

        // How many cipher blocks do we need to read to get at least maxBytes plaintext?
        // Each block is 16 bytes; plaintext is ≤ ciphertext - padding in the worst case,
        // but we can decrypt N blocks and get at most N*16 bytes — trim to maxBytes after.
        var blocksNeeded   = ((long)maxBytes + 15) / 16;
        var totalCipherLen = encryptedStream.Length - SaltSize - IvSize;
        var totalBlocks    = totalCipherLen / 16;
        // A file shorter than maxBytes is capped at its own block count; the int cast relies on
        // blocksNeeded fitting, which it does because maxBytes is an int.
        var readBlocks     = (int)Math.Min(blocksNeeded, totalBlocks);
        // Zero blocks happens for a file that holds only the header, or when maxBytes is 0 or
        // less.
        if (readBlocks == 0) return [];

        var cipherBuf = new byte[readBlocks * 16];
        await encryptedStream.ReadExactlyAsync(cipherBuf);

        using var aes = Aes.Create();
        aes.Key     = key;
        aes.IV      = iv;
        aes.Mode    = CipherMode.CBC;
        // Decrypting from block 0 with the stored IV needs no seek past the header.
        aes.Padding = readBlocks == totalBlocks ? PaddingMode.PKCS7 : PaddingMode.None; // the final block carries PKCS7 padding
        // Decrypt the first block using the stored IV (IV is the IV for block 0 in CBC)
        using var dec    = aes.CreateDecryptor();
        var plainBuf     = dec.TransformFinalBlock(cipherBuf, 0, cipherBuf.Length);
        return plainBuf.Length > maxBytes ? plainBuf[..maxBytes] : plainBuf;
    }}
