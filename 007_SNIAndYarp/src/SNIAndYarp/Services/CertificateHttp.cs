using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SNIAndYarp.Services;

/// <summary>
/// JSON calls to the certificate providers. Every failure (transport, timeout, HTTP status, body
/// that is not a JSON object) becomes a CertificateProviderException naming only the operation, so
/// no URL, key or response body reaches the logs.
/// </summary>
internal static class CertificateHttp
{
    internal static TimeSpan RequestTimeout { get; } = TimeSpan.FromSeconds(30);

    internal static async Task<JObject> JsonAsync(HttpClient client, Func<HttpRequestMessage> createRequest, string operation, CancellationToken cancellationToken)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeout.CancelAfter(RequestTimeout);
        string body;
        try
        {
            using var request = createRequest();
            using var response = await client.SendAsync(request, timeout.Token);
            if (!response.IsSuccessStatusCode)
                throw new CertificateProviderException($"{operation}: HTTP {(int)response.StatusCode}.");
            body = await response.Content.ReadAsStringAsync(timeout.Token);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            throw new CertificateProviderException($"{operation}: request timed out.");
        }
        catch (HttpRequestException ex)
        {
            throw new CertificateProviderException($"{operation}: connection failed ({ex.HttpRequestError}).");
        }
        try
        {
            return JToken.Parse(body) as JObject ?? throw new CertificateProviderException($"{operation}: response is not a JSON object.");
        }
        catch (JsonException)
        {
            throw new CertificateProviderException($"{operation}: response is not valid JSON.");
        }
    }

    /// <summary>The provider's error.type (ZeroSSL form), else error.code, else "unknown_error".</summary>
    internal static string ErrorType(JObject response) =>
        response["error"]?["type"]?.ToString() is { Length: > 0 } type ? type
        : response["error"]?["code"]?.ToString() is { Length: > 0 } code ? code
        : "unknown_error";
}
