/*
 * Turns bearer tokens into stored accounts and reads and writes the HTTP bodies for the module's
 * handlers. BwAuth validates a token, rejects refresh-scoped ones and looks up the subject's
 * account. BwHttp parses JSON or form bodies and writes JSON or empty replies. Every write method
 * sets status and length, writes the body and closes the response, so a request is answered once.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FileServerLib.Bitwarden;

/// <summary>Shared request/response + auth helpers for the Bitwarden module.</summary>
internal static class BwAuth
{
    /// <summary>Resolves the authenticated Bitwarden account from the request, or null.</summary>
    public static Models.BwAccount? Resolve(
        HttpListenerContext ctx,
        Services.BitwardenTokenService tokens,
        Services.BitwardenAccountService accounts)
    {
        // A missing or non-Bearer Authorization header gives a null token here.
        string? bearer = BwHttp.GetBearer(ctx.Request);
        return ResolveToken(bearer, tokens, accounts);
    }

    public static Models.BwAccount? ResolveToken(
        string? token,
        Services.BitwardenTokenService tokens,
        Services.BitwardenAccountService accounts)
    {
        // Null claims mean validation failed, which ends resolution with null.
        JsonObject? claims = tokens.Validate(token);
        if (claims is null) return null;
        // The subject claim is the account id looked up at the end.
        string? sub = claims["sub"]?.GetValue<string>();
        // Only a string scope equal to "refresh" is rejected; a missing scope, or one in another
        // JSON form such as an array, passes this check.
        JsonNode? scope = claims["scope"];
        // Refresh tokens must not authenticate API/hub calls.
        if (scope?.GetValueKind() == JsonValueKind.String && scope.GetValue<string>() == "refresh") return null;
        return accounts.GetById(sub);
    }
}

internal static class BwHttp
{
    /// <summary>
    /// Writes names in camelCase, so a property Name serializes as "name".
    /// </summary>
    internal static readonly JsonSerializerOptions ApiJson = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    /// <summary>Serializer options that keep property and key names as written.</summary>
    internal static readonly JsonSerializerOptions VerbatimJson = new();
    /// <summary>
    /// Case-insensitive reads let "email" and "Email" bind to the same property.
    /// </summary>
    private static readonly JsonSerializerOptions ReadJson = new() { PropertyNameCaseInsensitive = true };

    public static async Task WriteJsonAsync(HttpListenerContext ctx, object data, int status = 200)
    {
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        // Serializes with the runtime type, so the properties of a derived object are written even
        // when it is passed as object.
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(data, data.GetType(), ApiJson);
        // The length is set before the single write, and the response is then closed, so no
        // further output can follow on this context.
        ctx.Response.ContentLength64 = bytes.Length;
        await ctx.Response.OutputStream.WriteAsync(bytes);
        ctx.Response.Close();
    }

    public static async Task WriteNodeAsync(HttpListenerContext ctx, JsonNode node, int status = 200)
    {
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        byte[] bytes = Encoding.UTF8.GetBytes(node.ToJsonString());
        ctx.Response.ContentLength64 = bytes.Length;
        await ctx.Response.OutputStream.WriteAsync(bytes);
        ctx.Response.Close();
    }

    public static async Task WriteDictAsync(HttpListenerContext ctx, System.Collections.Generic.IDictionary<string, object?> data, int status = 200)
    {
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        // VerbatimJson leaves dictionary keys as written, so "error_description" and "ErrorModel"
        // are sent exactly.
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(data, VerbatimJson);
        ctx.Response.ContentLength64 = bytes.Length;
        await ctx.Response.OutputStream.WriteAsync(bytes);
        ctx.Response.Close();
    }

    public static async Task WriteEmptyAsync(HttpListenerContext ctx, int status = 200)
    {
        ctx.Response.StatusCode = status;
        // No content type is set; the reply is headers only.
        ctx.Response.ContentLength64 = 0;
        ctx.Response.Close();
    }

    public static Task WriteIdentityErrorAsync(HttpListenerContext ctx, string error, string description, int status = 400)
    {
        // Identity errors carry a snake_case error code and description, plus a nested ErrorModel
        // with the same description.
        Dictionary<string, object?> data = new()
        {
            ["error"] = error,
            ["error_description"] = description,
            ["ErrorModel"] = new Dictionary<string, object?>
            {
                ["Message"] = description,
                ["Object"] = "error",
            }
        };
        return WriteDictAsync(ctx, data, status);
    }

    public static Task WriteApiErrorAsync(HttpListenerContext ctx, string message, int status = 400)
    {
        // The message appears both at the top level and as the only entry of validationErrors.
        Dictionary<string, object?> data = new()
        {
            ["message"] = message,
            ["validationErrors"] = new Dictionary<string, string[]> { [""] = new[] { message } },
            ["object"] = "error",
        };
        return WriteDictAsync(ctx, data, status);
    }

    public static async Task<T?> ReadJsonBodyAsync<T>(HttpListenerContext ctx)
    {
        try
        {
            // Any failure, including malformed JSON or an empty body, yields default, so callers
            // cannot tell a bad body from an absent one.
            return await JsonSerializer.DeserializeAsync<T>(ctx.Request.InputStream, ReadJson);
        }
        catch { return default; }
    }

    public static async Task<JsonObject?> ReadJsonObjectAsync(HttpListenerContext ctx)
    {
        try
        {
            using StreamReader reader = new(ctx.Request.InputStream, Encoding.UTF8);
            string body = await reader.ReadToEndAsync();
            // Blank bodies and valid JSON that is not an object, such as an array, both give null.
            if (string.IsNullOrWhiteSpace(body)) return null;
            return JsonNode.Parse(body) as JsonObject;
        }
        catch { return null; }
    }

    public static async Task<Dictionary<string, string>> ReadFormAsync(HttpListenerContext ctx)
    {
        // Keys ignore case, and a repeated key keeps its last value.
        Dictionary<string, string> result = new(StringComparer.OrdinalIgnoreCase);
        using StreamReader reader = new(ctx.Request.InputStream, ctx.Request.ContentEncoding ?? Encoding.UTF8);
        string body = await reader.ReadToEndAsync();
        if (string.IsNullOrWhiteSpace(body)) return result;
        foreach (string pair in body.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            int idx = pair.IndexOf('=');
            if (idx < 0)
            {
                // A pair without "=" becomes a key with an empty value; its "+" signs are not
                // turned into spaces, unlike in the branch below.
                result[Uri.UnescapeDataString(pair)] = "";
            }
            else
            {
                // "+" is replaced before unescaping, so "a+b%2B" decodes to "a b+" and the escaped
                // plus survives as a plus.
                string key = Uri.UnescapeDataString(pair[..idx].Replace('+', ' '));
                string value = Uri.UnescapeDataString(pair[(idx + 1)..].Replace('+', ' '));
                result[key] = value;
            }
        }
        return result;
    }

    public static string? GetBearer(HttpListenerRequest request)
    {
        string? header = request.Headers["Authorization"];
        if (string.IsNullOrWhiteSpace(header)) return null;
        // The scheme match ignores case; "Bearer abc " yields "abc" after skipping the seven
        // characters of "Bearer " and trimming.
        if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
        return header[7..].Trim();
    }
}
