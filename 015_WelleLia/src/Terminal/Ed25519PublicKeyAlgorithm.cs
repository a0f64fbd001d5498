/*
 * Implements the SSH ssh-ed25519 public-key algorithm for the DevTunnels SSH library, with
 * BouncyCastle doing the key math and signatures. The algorithm object hands out KeyPair
 * instances: empty ones that a peer's wire blob fills through SetPublicKeyBytes, or generated ones
 * built from a random seed. CreateSigner and CreateVerifier wrap a KeyPair in one SignerVerifier
 * that signs with the private half and verifies with the public half. KeyPair parses and writes
 * the SSH public key blob, which is the algorithm name followed by the raw key.
 */
using Microsoft.DevTunnels.Ssh;
using Microsoft.DevTunnels.Ssh.Algorithms;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Buffer = Microsoft.DevTunnels.Ssh.Buffer;

namespace WelleLia.Terminal;

/// <summary>
/// Ed25519 host-key support for DevTunnels SSH.
///
/// The package's host-key support omits Ed25519, so clients that advertise
/// only it cannot authenticate. BouncyCastle supplies the on-the-wire Ed25519.
/// </summary>
public sealed class Ed25519PublicKeyAlgorithm : PublicKeyAlgorithm
{
    public const string AlgorithmName = "ssh-ed25519";
    private const int PublicKeySize = 32;
    private const int SignatureSize = 64;
    /// <summary>
    /// The blob is an SSH string plus an SSH binary: 4 + 11 bytes for "ssh-ed25519", then 4 + 32
    /// for the key, giving 51.
    /// </summary>
    private const int PublicKeyBlobSize = 51;

    public Ed25519PublicKeyAlgorithm()
        : base(AlgorithmName, AlgorithmName, "none")
    {
    }
    public override IKeyPair CreateKeyPair() => new KeyPair();

    public override IKeyPair GenerateKeyPair(int? keySizeInBits = null)
    {
        // Null or 256 is accepted; any other size throws, because Ed25519 has no size choice.
        if (keySizeInBits is not null and not 256)
            throw new ArgumentException("Ed25519 keys are always 256 bits.");

        // An Ed25519 private key is a 32-byte seed, the same length as the public key, so this
        // constant is reused for the seed size.
        return KeyPair.FromSeed(RandomNumberGenerator.GetBytes(PublicKeySize));
    }

    public override ISigner CreateSigner(IKeyPair keyPair)
        => new SignerVerifier(Expect(keyPair));

    public override IVerifier CreateVerifier(IKeyPair keyPair)
        => new SignerVerifier(Expect(keyPair));

    /// <summary>
    /// Rejects a key pair made by another algorithm, which would carry no BouncyCastle parameters.
    /// </summary>
    private static KeyPair Expect(IKeyPair keyPair) =>
        keyPair as KeyPair ?? throw new ArgumentException("Ed25519 key pair object expected.");

    public sealed class KeyPair : IKeyPair
    {
        private Ed25519PublicKeyParameters? _public;
        private Ed25519PrivateKeyParameters? _private;

        internal Ed25519PublicKeyParameters? Public => _public;

        internal Ed25519PrivateKeyParameters? Private => _private;

        public string KeyAlgorithmName => AlgorithmName;

        public bool HasPrivateKey => _private is not null;

        public string? Comment { get; set; }

        public static KeyPair FromSeed(byte[] seed)
        {
            var privateKey = new Ed25519PrivateKeyParameters(seed, 0);
            return new KeyPair { _private = privateKey, _public = privateKey.GeneratePublicKey() };
        }

        public void SetPublicKeyBytes(Buffer keyBytes)
        {
            // The length is checked before parsing, so a blob that is too short or too long is
            // refused up front.
            if (keyBytes.Count != PublicKeyBlobSize)
                throw new ArgumentException("Invalid Ed25519 public key size.");

            var reader = new Microsoft.DevTunnels.Ssh.IO.SshDataReader(keyBytes);
            var name = reader.ReadString(Encoding.ASCII);
            if (name != AlgorithmName)
                throw new ArgumentException("Invalid Ed25519 key algorithm: " + name);

            var raw = reader.ReadBinary().ToArray();
            if (raw.Length != PublicKeySize)
                throw new ArgumentException("Invalid Ed25519 public key length.");

            _public = new Ed25519PublicKeyParameters(raw, 0);
            // Loading a public key drops any private half, which leaves a verify-only pair where
            // HasPrivateKey is false.
            _private = null;
        }

        public Buffer GetPublicKeyBytes(string? algorithmName = null)
        {
            if (_public is null)
                throw new InvalidOperationException("Key is not present.");

            var writer = new Microsoft.DevTunnels.Ssh.IO.SshDataWriter(new Buffer(PublicKeyBlobSize));
            writer.Write(algorithmName ?? AlgorithmName, Encoding.ASCII);
            writer.WriteBinary(Buffer.From(_public.GetEncoded()));
            return writer.ToBuffer();
        }

        public void Dispose()
        {
        }
    }

    private sealed class SignerVerifier(KeyPair keyPair) : ISigner, IVerifier
    {
        public int DigestLength => SignatureSize;

        public void Sign(Buffer data, Buffer signature)
        {
            if (keyPair.Private is null)
                throw new InvalidOperationException("A private key is required for signing.");
            // Signing writes into a buffer the caller supplies, so a wrongly sized buffer is the
            // caller's error and throws.
            if (signature.Count != SignatureSize)
                throw new ArgumentException("Invalid signature buffer size.");

            var signer = new Ed25519Signer();
            signer.Init(true, keyPair.Private);
            var bytes = data.ToArray();
            signer.BlockUpdate(bytes, 0, bytes.Length);
            Buffer.From(signer.GenerateSignature()).CopyTo(signature, 0);
        }

        public bool Verify(Buffer data, Buffer signature)
        {
            if (keyPair.Public is null)
                throw new InvalidOperationException("Key is not present.");
            // A peer's signature of the wrong length counts as a plain verification failure
            // instead of an exception.
            if (signature.Count != SignatureSize)
                return false;

            var verifier = new Ed25519Signer();
            verifier.Init(false, keyPair.Public);
            var bytes = data.ToArray();
            verifier.BlockUpdate(bytes, 0, bytes.Length);
            return verifier.VerifySignature(signature.ToArray());
        }

        public void Dispose()
        {
        }
    }
}
