namespace Jalvolor.Vpn.Shared
{
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true)]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Jalvolor.Vpn.Shared.VpnConfig))]
    internal sealed partial class VpnSharedJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
