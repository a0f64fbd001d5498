/*
 * Encrypts and decrypts UTF-8 text with AES in CBC mode with PKCS7 padding, using a key hashed
 * from a password. Encrypt puts the random IV in front of the ciphertext and Base64-encodes both,
 * and Decrypt reads the IV back from the front, so both sides need the same password.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Jalvolor.Vpn.Shared
{
    public static class EncryptionHelper
    {
        private static byte[] DeriveKey(string password, int keySize = 32)
        {
            using var sha256 = SHA256.Create();
            // SHA-256 yields 32 bytes, so the default keySize takes the whole hash as an AES-256
            // key; a keySize above 32 would make the slice throw.
            return sha256.ComputeHash(Encoding.UTF8.GetBytes(password))[..keySize];
        }

        public static string Encrypt(string plainText, string password)
        {
            byte[] key = DeriveKey(password);
            using Aes aes = Aes.Create();
            aes.Key = key;
            aes.GenerateIV();
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;

            using ICryptoTransform encryptor = aes.CreateEncryptor();
            byte[] plainBytes = Encoding.UTF8.GetBytes(plainText);
            byte[] encryptedBytes = encryptor.TransformFinalBlock(plainBytes, 0, plainBytes.Length);

            byte[] combined = new byte[aes.IV.Length + encryptedBytes.Length];
            aes.IV.CopyTo(combined, 0);
            encryptedBytes.CopyTo(combined, aes.IV.Length);

            return Convert.ToBase64String(combined);
        }

        public static string Decrypt(string encryptedText, string password)
        {
            byte[] key = DeriveKey(password);
            byte[] combined = Convert.FromBase64String(encryptedText);

            using Aes aes = Aes.Create();
            aes.Key = key;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;

            // BlockSize is 128 bits, so the first 16 bytes are read as the IV, the length Encrypt
            // wrote.
            byte[] iv = new byte[aes.BlockSize / 8];
            Array.Copy(combined, iv, iv.Length);
            aes.IV = iv;

            using ICryptoTransform decryptor = aes.CreateDecryptor();
            byte[] cipherText = combined[iv.Length..];
            byte[] plainBytes = decryptor.TransformFinalBlock(cipherText, 0, cipherText.Length);

            return Encoding.UTF8.GetString(plainBytes);
        }
    }
}
