using System.Security.Cryptography;
using System.Text;
using Microsoft.DevTunnels.Ssh;
using Microsoft.DevTunnels.Ssh.Algorithms;
using Microsoft.DevTunnels.Ssh.IO;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Buffer = Microsoft.DevTunnels.Ssh.Buffer;
using ISigner = Microsoft.DevTunnels.Ssh.Algorithms.ISigner;
using IVerifier = Microsoft.DevTunnels.Ssh.Algorithms.IVerifier;

namespace WelleLia.Terminal;

/// <summary>The SSH session setup shared by the embedded terminal server and the agent's outbound clients.</summary>
public static class DeviceTerminalSsh
{
    /// <summary>
    /// Builds a client configuration with the engine's default negotiation and Ed25519 public key
    /// signing provided by this assembly.
    /// </summary>
    /// <remarks>
    /// DevTunnels.Ssh ships no Ed25519 signing algorithm, so it is supplied here on the BouncyCastle primitives.
    /// </remarks>
    public static SshSessionConfiguration CreateClientConfiguration()
    {
        // Ed25519 is added after the engine's defaults, so a peer that supports it can negotiate
        // it while the other algorithms stay available.
        SshSessionConfiguration config = new(true, false, false);
        config.PublicKeyAlgorithms.Add(new Ed25519PublicKeyAlgorithm());
        return config;
    }

    // Key types the server refuses: legacy RSA and DSA, the security-key variants, and every certificate type.
    private static readonly string[] RefusedKeyTypes =
    [
        "ssh-rsa", "ssh-dss", "sk-ssh-ed25519@openssh.com", "sk-ecdsa-sha2-nistp256@openssh.com",
        "ssh-ed25519-cert-v01@openssh.com", "sk-ssh-ed25519-cert-v01@openssh.com", "sk-ecdsa-sha2-nistp256-cert-v01@openssh.com",
        "ecdsa-sha2-nistp256-cert-v01@openssh.com", "ecdsa-sha2-nistp384-cert-v01@openssh.com",
        "ecdsa-sha2-nistp521-cert-v01@openssh.com", "rsa-sha2-256-cert-v01@openssh.com",
        "rsa-sha2-512-cert-v01@openssh.com", "ssh-rsa-cert-v01@openssh.com", "ssh-dss-cert-v01@openssh.com",
    ];

    /// <summary>The client configuration plus a refusing entry for each other key type a peer may present.</summary>
    internal static SshSessionConfiguration CreateServerConfiguration()
    {
        SshSessionConfiguration config = CreateClientConfiguration();
        // A key of a refused type is still parsed into an opaque pair, but its verifier always
        // fails, so it never authenticates.
        foreach (string unsupported in RefusedKeyTypes)
        {
            config.PublicKeyAlgorithms.Add(new RefusedPublicKeyAlgorithm(unsupported));
        }

        return config;
    }
}

/// <summary>Ed25519 public key signing and key handling, implemented on BouncyCastle primitives.</summary>
public sealed class Ed25519PublicKeyAlgorithm : PublicKeyAlgorithm
{
    /// <summary>The public key algorithm name of the <c>RFC 8709</c> encoding.</summary>
    public const string AlgorithmName = "ssh-ed25519";

    private const int PublicKeySize = 32;
    private const int SignatureSize = 64;
    /// <summary>
    /// Each field carries a 4 byte length prefix: 4 + 11 ("ssh-ed25519") + 4 + 32 = 51 bytes.
    /// </summary>
    private static readonly int PublicKeyBlobSize = 4 + AlgorithmName.Length + 4 + PublicKeySize;

    /// <summary>Initializes an instance that produces and verifies Ed25519 signatures.</summary>
    public Ed25519PublicKeyAlgorithm()
        : base(AlgorithmName, AlgorithmName, "none")
    {
    }

    /// <inheritdoc/>
    public override IKeyPair CreateKeyPair() => new KeyPair();

    /// <inheritdoc/>
    public override IKeyPair GenerateKeyPair(int? keySizeInBits = null)
    {
        // A null size means the caller left it open; any size other than 256 is refused rather
        // than ignored.
        if (keySizeInBits.HasValue && keySizeInBits.Value != 256)
        {
            throw new ArgumentException("Ed25519 keys are always 256 bits.");
        }

        // The 32 byte random seed is the whole private key, and the public key is derived from it.
        return KeyPair.FromSeed(RandomNumberGenerator.GetBytes(PublicKeySize));
    }

    /// <inheritdoc/>
    public override ISigner CreateSigner(IKeyPair keyPair) => new SignerVerifier(Expect(keyPair));

    /// <inheritdoc/>
    public override IVerifier CreateVerifier(IKeyPair keyPair) => new SignerVerifier(Expect(keyPair));

    /// <summary>
    /// A null pair or a pair of another algorithm is refused here, before a signer or verifier is
    /// built around it.
    /// </summary>
    private static KeyPair Expect(IKeyPair? keyPair) =>
        keyPair as KeyPair ?? throw new ArgumentException("Ed25519 key pair object expected.");

    /// <summary>An Ed25519 key pair, public only when no seed has been supplied.</summary>
    public sealed class KeyPair : IKeyPair
    {
        /// <summary>The public key, or <see langword="null"/> before one has been generated or supplied.</summary>
        internal Ed25519PublicKeyParameters? Public { get; private set; }

        /// <summary>The private key, or <see langword="null"/> for a public-only pair.</summary>
        internal Ed25519PrivateKeyParameters? Private { get; private set; }

        /// <inheritdoc/>
        public string KeyAlgorithmName => AlgorithmName;

        /// <inheritdoc/>
        public bool HasPrivateKey => Private is not null;

        /// <inheritdoc/>
        public string? Comment { get; set; }

        /// <summary>Derives the key pair from its 32 byte seed, as OpenSSH stores a private key.</summary>
        public static KeyPair FromSeed(byte[] seed)
        {
            // Reads 32 bytes from offset 0, so the seed must hold at least that many.
            Ed25519PrivateKeyParameters privateKey = new(seed, 0);
            return new KeyPair { Private = privateKey, Public = privateKey.GeneratePublicKey() };
        }

        /// <inheritdoc/>
        public void SetPublicKeyBytes(Buffer keyBytes)
        {
            // The exact size check refuses short blobs and trailing bytes before any field is
            // read.
            if (keyBytes.Count != PublicKeyBlobSize)
            {
                throw new ArgumentException("Invalid Ed25519 public key size.");
            }

            SshDataReader reader = new(keyBytes);
            string algorithm = reader.ReadString(Encoding.ASCII);
            if (algorithm != AlgorithmName)
            {
                throw new ArgumentException("Invalid Ed25519 key algorithm: " + algorithm);
            }

            // The whole blob can be 51 bytes while its inner length field names another size, so
            // the key length is checked separately.
            byte[] publicKey = reader.ReadBinary().ToArray();
            if (publicKey.Length != PublicKeySize)
            {
                throw new ArgumentException("Invalid Ed25519 public key length.");
            }

            Public = new Ed25519PublicKeyParameters(publicKey, 0);
            // The private key is cleared, so a pair reused for a peer's key reports HasPrivateKey
            // as false.
            Private = null;
        }

        /// <inheritdoc/>
        public Buffer GetPublicKeyBytes(string? algorithmName = null)
        {
            if (Public is null)
            {
                throw new InvalidOperationException("Key is not present.");
            }

            SshDataWriter writer = new(new Buffer(PublicKeyBlobSize));
            writer.Write(algorithmName ?? AlgorithmName, Encoding.ASCII);
            writer.WriteBinary(Buffer.From(Public.GetEncoded()));
            return writer.ToBuffer();
        }

        /// <summary>Disposes the key material.</summary>
        public void Dispose()
        {
            // BouncyCastle's Ed25519 key parameters hold no disposable resources.
        }
    }

    private sealed class SignerVerifier(KeyPair keyPair) : ISigner, IVerifier
    {
        public int DigestLength => SignatureSize;

        public void Sign(Buffer data, Buffer signature)
        {
            if (keyPair.Private is null)
            {
                throw new InvalidOperationException("A private key is required for signing.");
            }

            // The caller must size the buffer to exactly DigestLength, which is 64.
            if (signature.Count != SignatureSize)
            {
                throw new ArgumentException("Invalid signature buffer size.");
            }

            Ed25519Signer signer = new();
            signer.Init(true, keyPair.Private);
            // BouncyCastle takes arrays, so the data is copied out of the engine's buffer.
            byte[] bytes = data.ToArray();
            signer.BlockUpdate(bytes, 0, bytes.Length);
            Buffer.From(signer.GenerateSignature()).CopyTo(signature, 0);
        }

        public bool Verify(Buffer data, Buffer signature)
        {
            if (keyPair.Public is null)
            {
                throw new InvalidOperationException("Key is not present.");
            }

            // A wrong-length signature fails verification instead of throwing, so a malformed peer
            // signature ends as a plain authentication failure.
            if (signature.Count != SignatureSize)
            {
                return false;
            }

            Ed25519Signer verifier = new();
            verifier.Init(false, keyPair.Public);
            byte[] bytes = data.ToArray();
            verifier.BlockUpdate(bytes, 0, bytes.Length);
            return verifier.VerifySignature(signature.ToArray());
        }

        public void Dispose()
        {
            // The signer holds no disposable resources.
        }
    }
}

/// <summary>A public key algorithm that is listed but whose signatures never verify.</summary>
internal sealed class RefusedPublicKeyAlgorithm(string name) : PublicKeyAlgorithm(name, name, "none")
{
    /// <summary>
    /// The blob is kept unparsed, so the engine can hold a key of a type it will never accept.
    /// </summary>
    public override IKeyPair CreateKeyPair() => new OpaqueKeyPair(KeyAlgorithmName);

    /// <summary>
    /// Keys of refused types are never generated or used for signing.
    /// </summary>
    public override IKeyPair GenerateKeyPair(int? keySizeInBits = null) => throw new NotSupportedException();

    public override ISigner CreateSigner(IKeyPair keyPair) => throw new NotSupportedException();

    public override IVerifier CreateVerifier(IKeyPair keyPair) => new RefusingVerifier();

    private sealed class RefusingVerifier : IVerifier
    {
        public int DigestLength => 0;

        /// <summary>
        /// Every signature is rejected whatever its content.
        /// </summary>
        public bool Verify(Buffer data, Buffer signature) => false;

        public void Dispose()
        {
        }
    }
}

/// <summary>A key whose blob the engine stores but whose algorithm the server refuses.</summary>
internal sealed class OpaqueKeyPair(string keyAlgorithmName) : IKeyPair
{
    private byte[] _blob = [];
    public string KeyAlgorithmName { get; } = keyAlgorithmName;
    public bool HasPrivateKey => false;
    public string? Comment { get; set; }

    public void SetPublicKeyBytes(Buffer keyBytes) => _blob = keyBytes.ToArray();

    public Buffer GetPublicKeyBytes(string? algorithmName = null) => Buffer.From(_blob);

    public void Dispose()
    {
    }
}
