/*
 * Returns X25519 keys and shared secrets as plain 32-byte arrays, so callers never handle
 * BouncyCastle parameter objects.
 */
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace SNIAndYarp.Services
{
    /// <summary>
    /// X25519 key exchange (Curve25519 ECDH) via BouncyCastle
    /// <c>X25519PrivateKeyParameters</c> API.
    /// </summary>
    public static class X25519
    {
        /// <summary>
        /// The size of Curve25519 private keys and shared secrets.
        /// </summary>
        private const int KeySize = 32;

        public static (byte[] PrivateKey, byte[] PublicKey) GenerateKeyPair()
        {
            // The private key is drawn from SecureRandom.
            var privParams = new X25519PrivateKeyParameters(new SecureRandom());
            var pubParams = privParams.GeneratePublicKey();

            var privateKey = new byte[KeySize];
            privParams.Encode(privateKey, 0);

            var publicKey = pubParams.GetEncoded();
            return (privateKey, publicKey);
        }

        public static byte[] ComputeSecret(byte[] privateKey, byte[] publicKey)
        {
            // Both keys are read from offset 0 of the given arrays.
            var priv = new X25519PrivateKeyParameters(privateKey, 0);
            var pub = new X25519PublicKeyParameters(publicKey, 0);

            var shared = new byte[KeySize];
            priv.GenerateSecret(pub, shared, 0);
            return shared;
        }

        /// <summary>
        /// Gives the same public key that GenerateKeyPair returns for this private key.
        /// </summary>
        public static byte[] GetPublicKey(byte[] privateKey)
        {
            var priv = new X25519PrivateKeyParameters(privateKey, 0);
            return priv.GeneratePublicKey().GetEncoded();
        }
    }
}
