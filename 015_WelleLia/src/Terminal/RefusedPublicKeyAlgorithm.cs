using Microsoft.DevTunnels.Ssh;
using Microsoft.DevTunnels.Ssh.Algorithms;
using Buffer = Microsoft.DevTunnels.Ssh.Buffer;

namespace WelleLia.Terminal;

/// <summary>
/// A public-key algorithm that can never succeed, registered under a name
/// the package does not implement so that negotiation does not fail on it.
/// There is no signer behind it, so it never verifies.
/// </summary>
internal sealed class RefusedPublicKeyAlgorithm(string name) : PublicKeyAlgorithm(name, name, "none")
{
    /// <summary>
    /// The key pair keeps whatever blob it is handed, so negotiation can carry the key.
    /// </summary>
    public override IKeyPair CreateKeyPair() => new OpaqueKeyPair(KeyAlgorithmName);
    public override IKeyPair GenerateKeyPair(int? keySizeInBits = null) => throw new NotSupportedException();
    public override ISigner CreateSigner(IKeyPair keyPair) => throw new NotSupportedException();
    /// <summary>
    /// Signing and key generation throw, but verification is allowed and always fails.
    /// </summary>
    public override IVerifier CreateVerifier(IKeyPair keyPair) => new RefusingVerifier();

    private sealed class RefusingVerifier : IVerifier
    {
        /// <summary>
        /// No digest is ever produced.
        /// </summary>
        public int DigestLength => 0;
        public bool Verify(Buffer data, Buffer signature) => false;

        public void Dispose()
        {
        }
    }
}
