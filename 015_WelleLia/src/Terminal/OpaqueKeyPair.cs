using Microsoft.DevTunnels.Ssh;
using Microsoft.DevTunnels.Ssh.Algorithms;
using Buffer = Microsoft.DevTunnels.Ssh.Buffer;

namespace WelleLia.Terminal;

/// <summary>
/// A public key the SDK carries without being able to use: it only keeps the
/// key blob it was given and hands it back unchanged.
/// </summary>
internal sealed class OpaqueKeyPair(string keyAlgorithmName) : IKeyPair
{
    /// <summary>
    /// Empty until a blob is set; an unset pair hands back an empty buffer.
    /// </summary>
    private byte[] _blob = [];

    public string KeyAlgorithmName { get; } = keyAlgorithmName;

    public bool HasPrivateKey => false;

    public string? Comment { get; set; }

    /// <summary>
    /// The bytes are copied, so later changes to the caller's buffer do not reach this pair.
    /// </summary>
    public void SetPublicKeyBytes(Buffer keyBytes) => _blob = keyBytes.ToArray();

    public Buffer GetPublicKeyBytes(string? algorithmName = null) => Buffer.From(_blob);

    public void Dispose()
    {
    }
}
