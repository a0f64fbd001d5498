/*
 * Plain request shapes bound by System.Text.Json through the camelCase names in the
 * JsonPropertyName attributes. Every property is nullable, so a missing field becomes null and
 * callers must check it. The register request nests its key pair under keys as a BwKeyPair, while
 * BwKeysRequest, which HandleKeysAsync reads on POST, carries the same two fields at the top
 * level.
 */
using System.Text.Json.Serialization;

namespace FileServerLib.Bitwarden.Models;

public sealed class BwPreloginRequest
{
    [JsonPropertyName("email")] public string? Email { get; set; }
}

public sealed class BwRegisterRequest
{
    [JsonPropertyName("email")]
    public string? Email { get; set; }
    [JsonPropertyName("name")]
    public string? Name { get; set; }
    [JsonPropertyName("masterPasswordHash")]
    public string? MasterPasswordHash { get; set; }
    [JsonPropertyName("masterPasswordHint")]
    public string? MasterPasswordHint { get; set; }
    [JsonPropertyName("key")]
    public string? Key { get; set; }
    [JsonPropertyName("kdf")]             public int? Kdf { get; set; }
    [JsonPropertyName("kdfIterations")]   public int? KdfIterations { get; set; }
    [JsonPropertyName("kdfMemory")]       public int? KdfMemory { get; set; }
    [JsonPropertyName("kdfParallelism")]  public int? KdfParallelism { get; set; }
    [JsonPropertyName("keys")]            public BwKeyPair? Keys { get; set; }
}

public sealed class BwKeyPair
{
    [JsonPropertyName("publicKey")] public string? PublicKey { get; set; }
    [JsonPropertyName("encryptedPrivateKey")] public string? EncryptedPrivateKey { get; set; }
}

public sealed class BwKeysRequest
{
    [JsonPropertyName("publicKey")] public string? PublicKey { get; set; }
    [JsonPropertyName("encryptedPrivateKey")] public string? EncryptedPrivateKey { get; set; }
}
