/*
 * Encrypts text with AES under a key hashed from a password and returns Base64 that Decrypt turns
 * back into text. Encrypt uses CBC with PKCS7 padding and puts a fresh random IV before the
 * ciphertext. Decrypt reads that first block as the IV, so it needs the same password and the
 * whole Base64 string.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Jalvolor.Vpn.Shared
{
    public static class EncryptionHelper
    {
        /// <summary>
        /// The key is the SHA-256 hash of the UTF-8 password, cut to keySize bytes. The default of
        /// 32 gives an AES-256 key, and a keySize above 32 makes the range throw.
        /// </summary>
        private static byte[] DeriveKey(string password, int keySize = 32)
        {
            using SHA256 sha = SHA256.Create();
            var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(password));
            return hash[..keySize];
        }

        public static string Encrypt(string plainText, string password)
        {
            var key = DeriveKey(password);

            using var aes = Aes.Create();
            aes.Key = key;
            // The IV is random per call, so equal inputs give different output.
            aes.GenerateIV();
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;

            using var encryptor = aes.CreateEncryptor();
            byte[] plainBytes = Encoding.UTF8.GetBytes(plainText);
            byte[] cipherBytes = encryptor.TransformFinalBlock(plainBytes, 0, plainBytes.Length);

            // IV + veri birleşimi
            var combined = new byte[aes.IV.Length + cipherBytes.Length];
            aes.IV.CopyTo(combined, 0);
            cipherBytes.CopyTo(combined, aes.IV.Length);

            return Convert.ToBase64String(combined);
        }

        public static string Decrypt(string encryptedText, string password)
        {
            var key = DeriveKey(password);
            var fullCipher = Convert.FromBase64String(encryptedText);

            using var aes = Aes.Create();
            aes.Key = key;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;

            // İlk 16 bayt IV
            var iv = new byte[aes.BlockSize / 8];
            // Input shorter than one block makes this copy throw.
            Array.Copy(fullCipher, iv, iv.Length);
            aes.IV = iv;

            using var decryptor = aes.CreateDecryptor();
            var plainBytes = decryptor.TransformFinalBlock(fullCipher, iv.Length, fullCipher.Length - iv.Length);

            return Encoding.UTF8.GetString(plainBytes);
        }
    }
}
