namespace aldalix.libs;

/// <summary>
/// The AEAD cipher of a <see cref="SecureSession"/>.
/// </summary>
public enum SecureCipher
{
    Aes256Gcm,
    ChaCha20Poly1305,
}
