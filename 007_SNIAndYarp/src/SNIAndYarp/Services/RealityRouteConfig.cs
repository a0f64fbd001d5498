using System.Collections.Concurrent;
using System.Collections.Generic;
namespace SNIAndYarp.Services;

/// <summary>
/// Keys ignore case, so upper-case hex in config still matches the lower-case ids the decryptor
/// returns.
/// </summary>
public class RealityRouteConfig
{
    /// <summary>
    /// The X25519 private key that TryExtractRealityShortId uses to derive every connection's AEAD
    /// key.
    /// </summary>
    public required byte[] ServerPrivateKey { get; init; }
    /// <summary>
    /// ShortId -> hedef sunucu eşleme tablosu (case-insensitive hex).
    /// </summary>
    public Dictionary<string, RealityBackendConfig> ShortIdBackends { get; init; } =
        new(StringComparer.OrdinalIgnoreCase);
}
