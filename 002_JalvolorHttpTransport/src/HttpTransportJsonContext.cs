using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Jalvolor.HttpTransport.Records;

namespace Jalvolor.HttpTransport;

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true)]
[JsonSerializable(typeof(HttpTransportCapabilities))]
[JsonSerializable(typeof(HttpTransportSessionRequest))]
[JsonSerializable(typeof(HttpTransportSessionResponse))]
[JsonSerializable(typeof(HttpTransportEndpoint))]
[JsonSerializable(typeof(HttpTransportDiscoveryServer))]
[JsonSerializable(typeof(HttpTransportDiscoveryResponse))]
[JsonSerializable(typeof(List<string>))]
internal partial class HttpTransportJsonContext : JsonSerializerContext
{
}
