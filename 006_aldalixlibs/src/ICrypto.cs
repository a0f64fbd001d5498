namespace aldalix.libs;

/// <summary>
/// Encrypts outgoing and decrypts incoming datagrams of one peer session.
/// </summary>
public interface ICrypto : IDisposable
{
    byte[] Encode(byte[] buffer);
    byte[] Encode(byte[] buffer, int offset, int length);
    Memory<byte> Decode(byte[] buffer);
    Memory<byte> Decode(byte[] buffer, int offset, int length);
}
