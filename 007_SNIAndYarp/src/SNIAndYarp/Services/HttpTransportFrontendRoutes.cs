using SNIAndYarp.Helpers;
using System.Text.Json;
using Jalvolor.HttpTransport;

namespace SNIAndYarp.Services;

/// <summary>
/// HTTPS transport alias map; reserved aliases are derived from the node ID.
/// </summary>
internal static class HttpTransportFrontendRoutes
{
    internal const string EnvironmentVariable = "JALVOLOR_HTTP_TRANSPORT_ROUTES";

    /// <summary>
    /// Expects an object that maps alias to port, for example {"transport-a.example.com": 8443}. A
    /// bad entry is logged and skipped while the rest still load; malformed JSON or a root that is
    /// not an object yields an empty map, and nothing is thrown. Names are lowercased, so
    /// "Transport-A.example.com" after "transport-a.example.com" counts as a duplicate and the
    /// first one wins.
    /// </summary>
    internal static Dictionary<string, int> Parse(string? json, Action<string>? log = null)
    {
        var result = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(json)) return result;

        try
        {
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                log?.Invoke("HTTPS transport routes must be a JSON object of DNS aliases and loopback ports.");
                return result;
            }

            foreach (var property in document.RootElement.EnumerateObject())
            {
                if (!IsValidAlias(property.Name) ||
                    property.Value.ValueKind != JsonValueKind.Number ||
                    !property.Value.TryGetInt32(out var port) ||
                    port is < 1 or > 65535)
                {
                    log?.Invoke("An invalid HTTPS transport alias or loopback port was ignored.");
                    continue;
                }

                if (!result.TryAdd(property.Name.ToLowerInvariant(), port))
                    log?.Invoke("A duplicate HTTPS transport alias was ignored.");
            }
        }
        catch (JsonException)
        {
            log?.Invoke("Invalid HTTPS transport route JSON; existing SNI routes continue.");
        }
        catch (InvalidOperationException)
        {
            log?.Invoke("Invalid HTTPS transport route entry; existing SNI routes continue.");
        }

        return result;
    }

    /// <summary>
    /// Example: "transport-a.example.com" passes, "transport-a" fails because it has only one
    /// label, and "transport-a.-x.com" fails because a label starts with a hyphen. Each label must
    /// be 1 to 63 ASCII letters, digits or hyphens.
    /// </summary>
    internal static bool IsValidAlias(string host)
    {
        if (host.Length is < 1 or > 253 || !host.StartsWith("transport-", StringComparison.OrdinalIgnoreCase))
            return false;
        if (Uri.CheckHostName(host) != UriHostNameType.Dns || System.Net.IPAddress.TryParse(host, out _))
            return false;

        var labels = host.Split('.');
        return labels.Length >= 2 && labels.All(label =>
            label.Length is >= 1 and <= 63 &&
            label[0] is not '-' &&
            label[^1] is not '-' &&
            label.All(character =>
                character is (>= 'a' and <= 'z') or (>= 'A' and <= 'Z') or (>= '0' and <= '9') or '-'));
    }

    internal static void InstallForNode(SniTcpRouter router)
    {
        // The stored ID is used first; the file is read only on a YARP server whose ID is still
        // blank.
        var serverId = StaticValues._serverId;
        if (string.IsNullOrWhiteSpace(serverId) && StaticValues.isYarpServer)
            serverId = CommonService.LoadServerIdFromTextFile();

        Install(router, serverId, Environment.GetEnvironmentVariable(EnvironmentVariable));
    }

    internal static Dictionary<string, (string Host, int Port)> CreateRoutes(
        string? serverId,
        string? json,
        Action<string>? log = null)
    {
        var result = new Dictionary<string, (string Host, int Port)>(StringComparer.OrdinalIgnoreCase);
        // A blank ID adds no reserved aliases and logs nothing; a non-blank ID that yields no
        // aliases logs a warning.
        if (HttpTransportServerIdentity.TryGetAliases(serverId, out var sourceAlias, out var destinationAlias))
        {
            result[sourceAlias] = ("127.0.0.1", 994);
            result[destinationAlias] = ("127.0.0.2", 994);

            if (HttpTransportServerIdentity.TryGetSecondaryAliases(serverId, out var filesAlias, out var cloudAlias))
            {
                result[filesAlias] = ("127.0.0.1", 994);
                result[cloudAlias] = ("127.0.0.2", 994);
            }
        }
        else if (!string.IsNullOrWhiteSpace(serverId))
        {
            log?.Invoke("Invalid node ID; automatic HTTPS transport aliases were skipped.");
        }

        foreach (var (host, port) in Parse(json, log))
            result[host] = ("127.0.0.1", port);

        return result;
    }

    internal static void Install(SniTcpRouter router, string? serverId, string? json)
    {
        foreach (var (sni, route) in CreateRoutes(serverId, json, message => AppLogger.LogWarning(message)))
        {
            // Checking allHost first keeps an alias from taking over a hostname that already
            // belongs to a tunnel. The router may also refuse the route, and both cases give the
            // same warning.
            if (StaticValues.allHost.ContainsKey(sni) ||
                !router.AddHttpTransportRoute(sni, route.Port, route.Host))
            {
                AppLogger.LogWarning($"HTTPS transport alias {sni} collides with an existing tunnel route; alias rejected.");
                continue;
            }

            AppLogger.LogInformation($"HTTPS transport TLS route: {sni} -> {route.Host}:{route.Port}");
        }
    }
}
