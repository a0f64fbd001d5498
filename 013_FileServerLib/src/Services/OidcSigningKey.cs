using System.Security.Cryptography;
using System.Text.Json;

namespace FileServerLib.Services;

/// <summary>One verification key from a provider's JWKS.</summary>
public sealed class OidcSigningKey
{
    public string? Kid { get; init; }
    public string Kty { get; init; } = string.Empty;
    public string? Alg { get; init; }
    public RSAParameters? Rsa { get; init; }
    public ECParameters? Ec { get; init; }
}

/// <summary>A split, decoded JWS compact token. Owns <see cref="Payload"/>.</summary>
public sealed class OidcParsedJwt : IDisposable
{
    public string Algorithm { get; init; } = string.Empty;
    public string? Kid { get; init; }
    public byte[] SigningInput { get; init; } = [];
    public byte[] Signature { get; init; } = [];
    public JsonDocument Payload { get; init; } = null!;

    public void Dispose() => Payload?.Dispose();
}

/// <summary>What an ID token's claims must match.</summary>
public sealed class OidcExpectations
{
    public string Issuer { get; init; } = string.Empty;
    public string ClientId { get; init; } = string.Empty;
    public string? Nonce { get; init; }
    public TimeSpan Skew { get; init; } = TimeSpan.FromMinutes(2);
}
