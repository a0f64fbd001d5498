using System.IO;
using System.Net.Http.Json;
using System.Text.Json;
using Jalvolor.ProtocolV3;

namespace WelleLia.Terminal;

/// <summary>
/// The agent's JSON calls into the web service's device terminal endpoints.
/// </summary>
public static class DeviceTerminalApi
{
    private static string BaseUrl
    {
        get
        {
            // The environment value replaces the default root, and trailing slashes are trimmed so
            // exactly one separator precedes the path.
            string root = Environment.GetEnvironmentVariable("JALVOLOR_WEB_URL") ?? "https://tunnel-service.example";
            return root.TrimEnd('/') + "/commonapi/device/";
        }
    }

    /// <summary>Posts a request and reads the reply, reporting transport failures rather than hiding them.</summary>
    /// <exception cref="HttpRequestException">The server was unreachable or answered with an error status.</exception>
    public static async Task<TResponse> PostAsync<TRequest, TResponse>(string path, TRequest request, CancellationToken cancellation)
    {
        using HttpClient client = WelleLia.Networking.OutboundProxy.CreateHttpClient();
        using HttpResponseMessage response = await client.PostAsJsonAsync(BaseUrl + path, request, V3Protocol.JsonOptions, cancellation).ConfigureAwait(false);
        // An error status throws here, before any body is read.
        response.EnsureSuccessStatusCode();
        // A JSON null body throws rather than returning null to the caller.
        return await response.Content.ReadFromJsonAsync<TResponse>(V3Protocol.JsonOptions, cancellation).ConfigureAwait(false)
               ?? throw new InvalidDataException("The server returned an empty response.");
    }
}
