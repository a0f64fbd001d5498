using System.Security.Cryptography;
using SNIAndYarp.Helpers;

namespace SNIAndYarp.Services;

/// <summary>
/// REALITY protokolü için ClientHello paketi içindeki SessionId alanını
/// X25519 + HKDF ile türetilen anahtarla AEAD üzerinden çözerek ShortId değerini çıkartan sınıf.
/// Nonce: Client Random'ın 20..31 baytları, şifreli metin: SessionId'nin ilk 16 baytı,
/// tag: SessionId'nin son 16 baytı. ShortId, çözülen metnin 8..15 baytlarıdır.
/// </summary>
public static class RealityDecryptor
{
    // TLS record header ham olarak: Type(1) + Version Major(1) + Version Minor(1) + Length(2) = 5 byte
    private const int TlsRecordHeaderSize = 5;

    // ML-KEM 768 (X25519MLKEM768) için sabit boyutlar
    private const int MlkemEncapsKeySize768 = 1184;

    // KeyShare grup numaraları
    private const ushort X25519Group = 0x001D;       // 29
    private const ushort X25519MLKEM768Group = 0x6399; // 25497

    /// <summary>
    /// TLS ClientHello paketi içinden gelen SessionId alanını X25519 + HKDF ile çözer.
    /// Ham MSG içeriği üzerinde okuma yapar (TLS record header + ClientHello mesaj başlığı ayrı ele alınır).
    /// </summary>
    public static string? TryExtractRealityShortId(byte[] data, int length, byte[] serverPrivateKey)
    {
        // Client Random (called salt here) gives the HKDF salt in its first 20 bytes and the AEAD
        // nonce in bytes 20..31. The 32-byte SessionId (gcmNonce) gives the ciphertext in bytes
        // 0..15 and the tag in bytes 16..31.
        byte[] salt, gcmNonce, serverPubKey, aad;
        List<ushort> cipherSuites;

        try
        {
            var parseResult = ParseClientHello(data, length);
            if (!parseResult.HasValue)
            {
                AppLogger.LogDebug("REALITY: ParseClientHello null");
                return null;
            }
            (salt, gcmNonce, serverPubKey, aad, cipherSuites) = parseResult.Value;

            // The server private key combined with the client's X25519 key share gives the shared
            // secret, which is the HKDF input key material.
            var shared = X25519.ComputeSecret(serverPrivateKey, serverPubKey);

            var aeadKey = HKDF.DeriveKey(
                HashAlgorithmName.SHA256,
                shared,
                32,
                salt[..20],
                "REALITY"u8.ToArray()
            );

            // AEAD algoritması istemcinin cipher suite listesine göre seçilir.
            bool useAesGcm = IsAesGcmPreferred(cipherSuites);
            AppLogger.LogDebug(() => $"REALITY: cipher={(useAesGcm ? "AES-GCM" : "ChaCha20")}");

            var plainText = new byte[16];
            // Both branches use the same key, nonce, ciphertext, tag and AAD. Only the cipher
            // changes.
            if (useAesGcm)
            {
                using var aesGcm = new AesGcm(aeadKey, 16);
                // A tag mismatch throws CryptographicException, which returns null. This happens
                // for a wrong key, a changed ClientHello, or a client that is not REALITY.
                aesGcm.Decrypt(salt[20..32], gcmNonce[..16], gcmNonce[16..32], plainText, aad);
            }
            else
            {
                using var decryptor = new ChaCha20Poly1305(aeadKey);
                decryptor.Decrypt(salt[20..32], gcmNonce[..16], gcmNonce[16..32], plainText, aad);
            }

            var shortIdBytes = plainText[8..16];
            // Trailing zero bytes are trimmed, so ab cd 00 00 00 00 00 00 becomes "abcd". An id
            // whose last byte is 00 yields the same string as its shorter form.
            var shortIdHex = Convert.ToHexString(shortIdBytes.AsSpan().TrimEnd((byte)0)).ToLowerInvariant();
            AppLogger.LogDebug(() => $"REALITY ✅ shortId={shortIdHex}");
            return shortIdHex;
        }
        catch (CryptographicException ex)
        {
            AppLogger.LogDebug(() => $"REALITY: CryptographicException: {ex.Message}");
            return null;
        }
        catch (Exception ex)
        {
            AppLogger.LogDebug(() => $"REALITY: Exception: {ex.GetType().Name}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// cipher_suites listesinden AES-GCM'in tercih edilip edilmediğini belirler.
    /// Listede ilk rastlanan AES-GCM veya ChaCha20 suite'ine göre karar verilir.
    /// </summary>
    private static bool IsAesGcmPreferred(List<ushort> cipherSuites)
    {
        // AES-GCM cipher suite'leri
        var tls13Aes = new HashSet<ushort> { 0x1301, 0x1302, 0x009C, 0x009D, 0xC02B, 0xC02C, 0xC02F, 0xC030 };
        // ChaCha20 cipher suite'leri
        var tls13ChaCha = new HashSet<ushort> { 0x1303, 0xCCA8, 0xCCA9 };

        // The first suite from either set decides. For [0x1303, 0x1301] this picks ChaCha20.
        foreach (var cs in cipherSuites)
        {
            if (tls13Aes.Contains(cs)) return true;
            if (tls13ChaCha.Contains(cs)) return false;
        }

        // Hiçbiri bulunamadıysa varsayılan olarak AES-GCM
        return true;
    }

    /// <summary>
    /// TLS KeyShare uzantı verisinden X25519 public key'i çıkarır.
    /// Destekli gruplar: X25519 (0x001D), X25519MLKEM768 (0x6399).
    /// </summary>
    private static byte[]? ExtractX25519PublicKey(byte[] data, int ksPos, int ksEnd, int length)
    {
        // Pass 1: Saf X25519
        var pos = ksPos;
        // Pass 1 runs over every entry first, so a plain X25519 share wins even when a hybrid
        // entry comes before it.
        while (pos + 4 <= ksEnd && pos + 4 <= length)
        {
            var grp = (data[pos] << 8) | data[pos + 1];
            var kl = (data[pos + 2] << 8) | data[pos + 3];
            pos += 4;

            if (grp == X25519Group && kl == 32 && pos + 32 <= length)
            {
                AppLogger.LogDebug("PARSE: X25519 KeyShare bulundu (saf)");
                return data[pos..(pos + 32)];
            }

            // Skip this entry's key. The loop ends once the next 4-byte entry header no longer
            // fits.
            pos += kl;
        }

        // Pass 2: X25519MLKEM768 — ML-KEM anahtarından sonraki 32 bayt X25519 anahtarıdır
        pos = ksPos;
        while (pos + 4 <= ksEnd && pos + 4 <= length)
        {
            var grp = (data[pos] << 8) | data[pos + 1];
            var kl = (data[pos + 2] << 8) | data[pos + 3];
            pos += 4;

            var expectedHybridKeyLength = MlkemEncapsKeySize768 + 32; // 1216

            if (grp == X25519MLKEM768Group && kl == expectedHybridKeyLength && pos + kl <= length)
            {
                // The hybrid key is 1184 + 32 = 1216 bytes. The X25519 part is at offset 1184 from
                // the key start.
                var x25519Offset = pos + MlkemEncapsKeySize768;
                AppLogger.LogDebug($"PARSE: X25519 KeyShare bulundu (X25519MLKEM768 içinden)");
                return data[x25519Offset..(x25519Offset + 32)];
            }

            pos += kl;
        }

        return null;
    }

    /// <summary>
    /// TLS ClientHello paketi içinden REALITY SessionId ve KeyShare alanlarını ayrıştırır.
    /// AAD, record header'dan sonraki tüm ClientHello mesajıdır (handshake tipi 0x01 dahil);
    /// içindeki SessionId alanı sıfırlanır.
    /// </summary>
    private static (byte[] salt, byte[] gcmNonce, byte[] serverPubKey, byte[] aad, List<ushort> cipherSuites)? ParseClientHello(byte[] data, int length)
    {
        try
        {
            AppLogger.LogDebug(() => $"PARSE: length={length}, data[0]=0x{data[0]:X2}, data[1]=0x{data[1]:X2}");

            // 9 bytes cover the 5-byte record header plus the handshake type and its 3-byte
            // length.
            if (length < 9)
            {
                AppLogger.LogDebug("PARSE: length < 9");
                return null;
            }
            // 0x16 is the TLS handshake content type and 0x03 is the major version byte.
            if (data[0] != 0x16 || data[1] != 0x03)
            {
                AppLogger.LogDebug($"PARSE: TLS değil {data[0]:X2} {data[1]:X2}");
                return null;
            }

            // TLS Record Header: Type(1) + Version(2) + Length(2)
            // Length: TLS record payload uzunluğu (handshake mesajının tüm byte'ları)
            var tlsRecordPayloadLen = (data[3] << 8) | data[4];
            // For a payload length of 512, 517 bytes must already be in the buffer. A ClientHello
            // spread over more than one record is rejected here.
            var totalNeeded = TlsRecordHeaderSize + tlsRecordPayloadLen;

            AppLogger.LogDebug(() => $"PARSE: tlsRecordPayloadLen={tlsRecordPayloadLen}, totalNeeded={totalNeeded}");

            // Tüm TLS record'ın okunmuş olması gerekiyor.
            if (length < totalNeeded)
            {
                AppLogger.LogDebug(() => $"PARSE: Eksik veri! Gerekli={totalNeeded}, Mevcut={length}");
                return null;
            }

            // Reads stop at the end of this first record, even when the buffer holds more data.
            var parseLimit = totalNeeded; // Hiçbir zaman sonraki paketlere taşma

            // ClientHello mesaj başlığı offset 5'ten başlar
            var pos = TlsRecordHeaderSize;

            AppLogger.LogDebug(() => $"PARSE: data[5]=0x{data[pos]:X2}");
            // 0x01 is the ClientHello handshake type.
            if (data[pos] != 0x01) // ClientHello tipi
            {
                AppLogger.LogDebug("PARSE: ClientHello değil");
                return null;
            }

            pos += 4; // handshake type + length(3) = 4 bytes
            pos += 2; // client version = 2 bytes

            // Client Random (32 bytes)
            if (pos + 32 > parseLimit)
            {
                AppLogger.LogDebug("PARSE: Random yok");
                return null;
            }
            var salt = data[pos..(pos + 32)];
            pos += 32;

            // SessionId Length + Value
            if (pos >= parseLimit)
            {
                AppLogger.LogDebug("PARSE: SessionIdLen yok");
                return null;
            }
            // Offset is 5 + 4 + 2 + 32 = 43, so the SessionId itself starts at 44.
            var sessionIdLen = data[pos++];
            AppLogger.LogDebug(() => $"PARSE: sessionIdLen={sessionIdLen}");

            // Only a 32-byte SessionId is accepted, because it must hold 16 ciphertext bytes plus
            // a 16-byte tag.
            if (sessionIdLen != 32 || pos + 32 > parseLimit)
            {
                AppLogger.LogDebug(() => $"PARSE: SessionId geçersiz, len={sessionIdLen}");
                return null;
            }

            var gcmNonce = data[pos..(pos + 32)];
            // The offset is taken relative to the payload because the AAD starts there, for
            // example 44 - 5 = 39.
            var rawSidOffset = pos - TlsRecordHeaderSize; // payload içindeki SessionId offset'i
            pos += 32;

            // Cipher Suites Length + Suite List sırasıyla ayrıştırma
            if (pos + 2 > parseLimit) return null;
            var cipherSuiteListLen = (data[pos] << 8) | data[pos + 1];
            pos += 2;

            // Client'ın gönderdiği cipher suite listesini kaydet
            var cipherSuites = new List<ushort>();
            // The loop stops at the declared list end or at the record end. An odd trailing byte
            // is ignored.
            for (var i = 0; i + 1 < cipherSuiteListLen && pos + i + 2 <= parseLimit; i += 2)
            {
                cipherSuites.Add((ushort)((data[pos + i] << 8) | data[pos + i + 1]));
            }

            // This may move past parseLimit. The next bounds check then returns null.
            pos += cipherSuiteListLen;

            // Compression methods atlanıp extensions bölümüne geçiyoruz
            if (pos >= parseLimit) return null;
            var compLen = data[pos++];
            pos += compLen;

            if (pos + 2 > parseLimit) return null;
            var extsLen = (data[pos] << 8) | data[pos + 1];
            pos += 2;
            // exEnd comes from the message and is not clamped, so the loop below checks parseLimit
            // as well.
            var exEnd = pos + extsLen;

            byte[]? serverPubKey = null;

            while (pos + 4 <= exEnd && pos + 4 <= parseLimit)
            {
                var extType = (data[pos] << 8) | data[pos + 1];
                var extLen = (data[pos + 2] << 8) | data[pos + 3];
                pos += 4;

                // Uzantının gerçekten payload aralığına sığdığından emin ol
                if (pos + extLen > parseLimit)
                {
                    AppLogger.LogDebug(() => $"PARSE: Extension verisi kesilmiş! extType=0x{extType:X4}, pos={pos}, extLen={extLen}, parseLimit={parseLimit}");
                    break;
                }

                // KeyShare (0x33) bul — saf X25519 veya X25519MLKEM768 içinden çıkar
                if (extType == 0x33 && extLen >= 6 && serverPubKey == null)
                {
                    var ksEnd = pos + extLen;
                    var ksPos = pos + 2;
                    serverPubKey = ExtractX25519PublicKey(data, ksPos, ksEnd, parseLimit);
                }

                pos += extLen;
            }

            if (serverPubKey == null)
            {
                AppLogger.LogDebug("PARSE: X25519 KeyShare bulunamadı");
                return null;
            }

            // REALITY AAD: TLS record payload'u, SessionId alanı sıfırlanmış halde.
            var aad = new byte[tlsRecordPayloadLen];

            // TLS record payload'unu kopyala (ClientHello handshake tipi (0x01) dahil)
            Array.Copy(data, TlsRecordHeaderSize, aad, 0, tlsRecordPayloadLen);

            // AAD'deki SessionId bölgesini sıfırla
            var rawSidStart = rawSidOffset;
            // The client authenticates the ClientHello with its SessionId bytes all zero, so the
            // AAD must zero the same 32 bytes to verify.
            Array.Clear(aad, rawSidStart, 32);

            AppLogger.LogDebug(() => $"PARSE: AAD boyutu={tlsRecordPayloadLen}, rawSidOffset={rawSidOffset}, cipherSuites={cipherSuites.Count}");

            return (salt, gcmNonce, serverPubKey, aad, cipherSuites);
        }
        catch (Exception ex)
        {
            AppLogger.LogDebug(() => $"PARSE: exception {ex.GetType().Name}: {ex.Message}");
            return null;
        }
    }
}
