using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace FileServerLib.Services;

/// <summary>
/// HTTP for the OIDC back channel (discovery, JWKS, token endpoint) through the SSRF guard, with a
/// size cap on every answer. Failures surface as <see cref="OidcException"/>.
/// </summary>
public sealed class OidcHttp : IDisposable
{
    private readonly HttpClient _http;

    public OidcHttp(Func<bool> allowPrivate)
    {
        _http = new HttpClient(GuardedNetwork.CreateHandler(allowPrivate), disposeHandler: true) { Timeout = TimeSpan.FromSeconds(15) };
        _http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
    }

    public async Task<string> GetStringAsync(string url, int maxBytes, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        var (status, body) = await SendAsync(req, maxBytes, ct).ConfigureAwait(false);
        if (status != 200)
            throw new OidcException("http_" + status, $"The provider answered HTTP {status}.");
        return body;
    }

    public async Task<(int status, string body)> PostFormAsync(string url, IEnumerable<KeyValuePair<string, string>> form,
        string? basicUser, string? basicPass, int maxBytes, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, url) { Content = new FormUrlEncodedContent(form) };
        if (basicUser != null)
        {
            // RFC 6749 §2.3.1: both parts are form-url-encoded before joining.
            var raw = Uri.EscapeDataString(basicUser) + ":" + Uri.EscapeDataString(basicPass ?? string.Empty);
            req.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(raw)));
        }
        return await SendAsync(req, maxBytes, ct).ConfigureAwait(false);
    }

    private async Task<(int, string)> SendAsync(HttpRequestMessage req, int maxBytes, CancellationToken ct)
    {
        try
        {
            using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            if (resp.Content.Headers.ContentLength > maxBytes)
                throw new OidcException("response_too_large", "The provider's answer is too large.");
            await using var stream = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            using var ms = new MemoryStream();
            var buffer = new byte[16384];
            int n;
            while ((n = await stream.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
            {
                if (ms.Length + n > maxBytes)
                    throw new OidcException("response_too_large", "The provider's answer is too large.");
                ms.Write(buffer, 0, n);
            }
            return ((int)resp.StatusCode, Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length));
        }
        catch (HttpRequestException e)
        {
            throw new OidcException("network", "The provider could not be reached: " + e.Message, e);
        }
        catch (TaskCanceledException e) when (!ct.IsCancellationRequested)
        {
            throw new OidcException("timeout", "The provider did not answer in time.", e);
        }
    }

    public void Dispose() => _http.Dispose();
}
