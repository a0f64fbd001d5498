/*
 * Holds pool routes per frontend in process-wide concurrent dictionaries and uses them to reroute
 * YARP traffic through PoolIngressClient tunnels. Apply stores or replaces a route and prunes
 * stale failure records. Overlay rewrites a cluster's destinations to synthetic
 * "{backendId:N}-{version}.pool.invalid" hosts. SelectAsync narrows each request to one
 * destination, and ConnectAsync parses that host back into a backend id to open the tunnel.
 * Recorded failures deprioritise a backend for five seconds until its deployment, version or
 * generation changes. MCP session ids are wrapped with the backend id and an HMAC so that later
 * requests return to the same backend.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using Jalvolor.TunnelPools;
using Jalvolor.TunnelPools.Transport;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using Yarp.ReverseProxy.Configuration;

namespace SNIAndYarp.Services;

public static class PoolHttpRouting
{
    /// <summary>
    /// Keyed by FrontendId, but Overlay and SelectAsync look it up by ClusterId, so pool handling
    /// only applies when the two match.
    /// </summary>
    private static readonly ConcurrentDictionary<string, PoolHttpRoute> routes = new(StringComparer.Ordinal);
    /// <summary>
    /// Round-robin cursor per frontend: the first request stores 0, and each later one adds 1.
    /// </summary>
    private static readonly ConcurrentDictionary<string, long> cursors = new(StringComparer.Ordinal);
    /// <summary>
    /// One failure record per backend per frontend; a newer failure overwrites the older one.
    /// </summary>
    private static readonly ConcurrentDictionary<string, ConcurrentDictionary<Guid, Failure>> failures = new(StringComparer.Ordinal);
    /// <summary>
    /// Request option that carries the client endpoint to ConnectAsync, which falls back to
    /// loopback port 0 when it is absent.
    /// </summary>
    public static readonly HttpRequestOptionsKey<IPEndPoint> SourceKey = new("Jalvolor.Pool.Source");
    /// <summary>
    /// Until is an Environment.TickCount64 deadline in milliseconds. The other fields snapshot the
    /// route identity so that a record stops matching once that identity changes.
    /// </summary>
    private sealed record Failure(Guid Deployment, long Version, Guid Generation, long Until);

    public static void Apply(PoolHttpRoute route)
    {
        // An equal version replaces the stored route and a lower one is ignored: with 7 stored, an
        // incoming 6 keeps 7, while an incoming 7 replaces it.
        routes.AddOrUpdate(route.FrontendId, route, (_, old) => route.Definition.Version >= old.Definition.Version ? route : old);
        // Re-reads the stored route, because the route just passed in may have lost to a higher
        // version.
        if (routes.TryGetValue(route.FrontendId, out var current)
            && failures.TryGetValue(route.FrontendId, out var frontendFailures))
        {
            foreach (var entry in frontendFailures)
            {
                var failure = entry.Value;
                // A record is dropped if the frontend is no longer owned, the record has expired,
                // the deployment or version differs, or the backend is gone or has a new
                // generation.
                if (!current.OwnsFrontend || failure.Until <= Environment.TickCount64
                    || failure.Deployment != current.Endpoint.DeploymentId
                    || failure.Version != current.Definition.Version
                    || !current.Backends.Any(x => x.BackendId == entry.Key && x.Generation == failure.Generation))
                {
                    ((ICollection<KeyValuePair<Guid, Failure>>)frontendFailures).Remove(entry);
                }
            }
        }
    }
    /// <summary>
    /// Checks that an address built by Overlay targets a listed backend of the current route
    /// version, and returns that backend id.
    /// </summary>
    internal static bool TryReadRoute(string frontendId, Uri address, out PoolHttpRoute route, out Guid backend)
    {
        backend = default;
        if (!routes.TryGetValue(frontendId, out route) || !route.OwnsFrontend || !route.AcceptNewConnections
            || route.ExpiresUtc <= DateTime.UtcNow
            || route.Definition.ProtocolType is not (1 or 15) || address is null || !address.Host.EndsWith(".pool.invalid", StringComparison.Ordinal))
        {
            return false;
        }
        // For example, "<32 hex digits>-7.pool.invalid" splits into the id and "7". The N format
        // has no hyphens, so a valid host gives exactly two parts.
        var parts = address.Host[..^".pool.invalid".Length].Split('-');
        if (parts.Length != 2 || !Guid.TryParseExact(parts[0], "N", out backend) || !long.TryParse(parts[1], out var version) || version != route.Definition.Version)
        {
            return false;
        }
        // An out parameter cannot be captured by a lambda, hence the local copy.
        var id = backend;
        // Only membership in the definition is checked here; health and Enabled are not.
        return route.Definition.Backends.Any(x => x.BackendId == id);
    }
    internal static void RecordFailure(PoolHttpRoute route, Guid backend)
    {
        // A failure is ignored if the route has since moved to another deployment or version.
        if (!routes.TryGetValue(route.FrontendId, out var current)
            || current.Endpoint.DeploymentId != route.Endpoint.DeploymentId
            || current.Definition.Version != route.Definition.Version)
        {
            return;
        }
        // A backend missing from the live list gets Guid.Empty, which only matches a backend that
        // reports that generation.
        var generation = route.Backends.FirstOrDefault(x => x.BackendId == backend)?.Generation ?? Guid.Empty;
        // Each failure restarts the 5,000 ms window for that backend.
        failures.GetOrAdd(route.FrontendId, _ => new())[backend] = new(route.Endpoint.DeploymentId, route.Definition.Version,
            generation, Environment.TickCount64 + 5_000);
    }
    /// <summary>
    /// Expired records still sit in the map until Apply prunes them; this check ignores them.
    /// </summary>
    private static bool Suppressed(PoolHttpRoute route, Guid backend)
    {
        return failures.TryGetValue(route.FrontendId, out var byBackend) && byBackend.TryGetValue(backend, out var failure)
            && failure.Deployment == route.Endpoint.DeploymentId && failure.Version == route.Definition.Version
            && failure.Until > Environment.TickCount64
            && route.Backends.Any(x => x.BackendId == backend && x.Generation == failure.Generation);
    }
    internal static bool TryAlternate(PoolHttpRoute attemptedRoute, HashSet<Guid> attempted, out Guid backend)
    {
        backend = default;
        // A retry is only offered while the live route still uses the same endpoint and version as
        // the failed attempt.
        if (!routes.TryGetValue(attemptedRoute.FrontendId, out var current) || !current.OwnsFrontend || !current.AcceptNewConnections
            || current.ExpiresUtc <= DateTime.UtcNow || current.Endpoint != attemptedRoute.Endpoint
            || current.Definition.Version != attemptedRoute.Definition.Version
            || current.Definition.ProtocolType is not (1 or 15))
        {
            return false;
        }
        // false sorts before true, so unsuppressed backends come first. Suppressed ones are still
        // picked when nothing else is left, ordered by Priority and then by id.
        var candidate = current.Definition.Backends
            .Where(x => x.Enabled && !x.Draining && !attempted.Contains(x.BackendId)
                && current.Backends.Any(b => b.BackendId == x.BackendId && b.Health == BackendHealth.Healthy))
            .OrderBy(x => Suppressed(current, x.BackendId)).ThenBy(x => x.Priority).ThenBy(x => x.BackendId).FirstOrDefault();
        if (candidate is null)
        {
            return false;
        }
        backend = candidate.BackendId;
        return true;
    }

    public static ClusterConfig Overlay(ClusterConfig original)
    {
        if (!routes.TryGetValue(original.ClusterId, out var route) || !route.OwnsFrontend)
        {
            return original;
        }
        // The copy disables affinity because SelectAsync chooses the backend. Destination keys are
        // the N-form ids that SelectAsync matches on, and the metadata marker is what IsPool
        // tests.
        return original with
        {
            SessionAffinity = new SessionAffinityConfig { Enabled = false },
            Destinations = route.Definition.Backends.ToDictionary(
                x => x.BackendId.ToString("N"), x => new DestinationConfig { Address = $"http://{x.BackendId:N}-{route.Definition.Version}.pool.invalid/" },
                StringComparer.Ordinal),
            Metadata = new Dictionary<string, string>(original.Metadata ?? new Dictionary<string, string>()) { ["Jalvolor.Pool"] = "1" }
        };
    }
    public static bool IsPool(ClusterConfig config) => config.Metadata?.ContainsKey("Jalvolor.Pool") == true;
    /// <summary>
    /// Maps a destination prefix to a local HTTP port by taking the GUID before the first hyphen in
    /// its host.
    /// </summary>
    public static string? HttpHost(string frontendId, string destinationPrefix)
    {
        if (!routes.TryGetValue(frontendId, out var route) || !route.OwnsFrontend || !Uri.TryCreate(destinationPrefix, UriKind.Absolute, out var uri)
            || !Guid.TryParseExact(uri.Host.Split('-')[0], "N", out var id) || !route.HttpPorts.TryGetValue(id, out var port))
        {
            return null;
        }
        return $"127.0.0.1:{port}";
    }

    public static bool OwnsStream(string? id) => id is not null && routes.TryGetValue(id, out var route) && route.OwnsFrontend
        && route.Definition.ProtocolType is 19 or 21 or 22 or 23;
    /// <summary>
    /// Throws synchronously rather than returning a faulted task, because the method is not async.
    /// </summary>
    public static Task<Stream> OpenStreamAsync(string id, IPEndPoint source, CancellationToken ct)
    {
        if (!routes.TryGetValue(id, out var route) || !route.OwnsFrontend || !route.AcceptNewConnections || route.ExpiresUtc <= DateTime.UtcNow)
        {
            throw new IOException("Pool stream route is unavailable.");
        }
        var request = new PoolStreamRequest("tcp", source.Address.ToString(), source.Port);
        return PoolIngressClient.OpenAsync(route.Endpoint, request, ct);
    }

    public static ValueTask<Stream> ConnectAsync(string frontendId, SocketsHttpConnectionContext connection, CancellationToken ct)
    {
        if (!routes.TryGetValue(frontendId, out var route) || !route.OwnsFrontend || !route.AcceptNewConnections || route.ExpiresUtc <= DateTime.UtcNow)
        {
            throw new IOException("Pool route is unavailable.");
        }
        var host = connection.DnsEndPoint.Host;
        // A host that is not a pool host yields an empty array and fails the length check.
        var parts = host.EndsWith(".pool.invalid", StringComparison.Ordinal) ? host[..^".pool.invalid".Length].Split('-') : [];
        if (parts.Length != 2 || !Guid.TryParseExact(parts[0], "N", out var id) || !long.TryParse(parts[1], out var version) || version != route.Definition.Version
            || route.Definition.Backends.All(x => x.BackendId != id))
        {
            throw new IOException("Invalid pool destination.");
        }
        var source = connection.InitialRequestMessage.Options.TryGetValue(SourceKey, out var value) ? value : new IPEndPoint(IPAddress.Loopback, 0);
        // Passing the backend id makes the ingress target that backend.
        return new(PoolIngressClient.OpenAsync(route.Endpoint, new("tcp", source.Address.ToString(), source.Port), ct, id));
    }

    public static async Task SelectAsync(Microsoft.AspNetCore.Http.HttpContext context, Func<Task> next)
    {
        var feature = context.Features.Get<Yarp.ReverseProxy.Model.IReverseProxyFeature>();
        // Requests outside pool-owned clusters pass through untouched.
        if (feature is null || !routes.TryGetValue(feature.Cluster.Config.ClusterId, out var route) || !route.OwnsFrontend)
        {
            await next();
            return;
        }
        if (!route.AcceptNewConnections || route.ExpiresUtc <= DateTime.UtcNow)
        {
            context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
            return;
        }
        // Candidates are sorted by priority and then by id, so round-robin indexes stay stable
        // between requests.
        var candidates = route.Definition.Backends.Where(x => x.Enabled && !x.Draining
                && route.Backends.Any(b => b.BackendId == x.BackendId && b.Health == BackendHealth.Healthy))
            .OrderBy(x => x.Priority).ThenBy(x => x.BackendId).ToArray();
        var protocol = route.Definition.ProtocolType;
        if (protocol is 1 or 15)
        {
            // Suppression only narrows the list; if every candidate is suppressed, the full list
            // is kept rather than failing.
            var unsuppressed = candidates.Where(x => !Suppressed(route, x.BackendId)).ToArray();
            if (unsuppressed.Length > 0)
            {
                candidates = unsuppressed;
            }
        }
        if (candidates.Length == 0)
        {
            context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
            return;
        }
        var mcp = protocol is 24 or 25;
        var sessionBackend = Guid.Empty;
        if (mcp && context.Request.Headers.TryGetValue(PoolMcpSession.Header, out var requestedSession))
        {
            // Several header values or a token that fails verification returns 400.
            if (requestedSession.Count != 1 || !PoolMcpSession.Unwrap(route, requestedSession.ToString(), out sessionBackend, out var decodedSession))
            {
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                return;
            }
            // A pinned backend that is no longer a candidate returns 503 instead of moving the
            // session to another backend.
            if (candidates.All(x => x.BackendId != sessionBackend))
            {
                context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
                return;
            }
            // The backend receives its own unwrapped session id.
            context.Request.Headers[PoolMcpSession.Header] = decodedSession;
        }
        var index = route.Definition.Algorithm == PoolAlgorithm.RoundRobin
            ? (int)(unchecked((ulong)cursors.AddOrUpdate(route.FrontendId, 0L, (_, current) => current + 1)) % (uint)candidates.Length) : 0;
        var selectedId = sessionBackend == Guid.Empty ? candidates[index].BackendId : sessionBackend;
        var selected = selectedId.ToString("N");
        // YARP may have filtered the destination out (for example by its own health checks), which
        // gives 503.
        var destination = feature.AvailableDestinations.FirstOrDefault(x => x.DestinationId == selected);
        if (destination is null)
        {
            context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
            return;
        }
        // With a single available destination left, YARP can only forward to the chosen backend.
        feature.AvailableDestinations = [destination];
        if (mcp)
        {
            // Wraps the backend's session id just before the headers are sent, so the client only
            // ever sees the signed form.
            context.Response.OnStarting(() =>
            {
                if (context.Response.Headers.TryGetValue(PoolMcpSession.Header, out var sessionId) && !StringValues.IsNullOrEmpty(sessionId))
                {
                    context.Response.Headers[PoolMcpSession.Header] = PoolMcpSession.Wrap(route, selectedId, sessionId.ToString());
                }
                return Task.CompletedTask;
            });
        }
        await next();
    }
}

internal static class PoolMcpSession
{
    internal const string Header = "Mcp-Session-Id";
    internal static string Wrap(PoolHttpRoute route, Guid backend, string session)
    {
        // Gives "ltp1.{id}.{base64}.{hex mac}". Neither the N form nor base64 contains '.', so
        // Unwrap gets exactly four parts.
        var encoded = backend.ToString("N") + "." + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(session));
        return "ltp1." + encoded + "." + Convert.ToHexString(Sign(route, encoded));
    }
    internal static bool Unwrap(PoolHttpRoute route, string value, out Guid backend, out string session)
    {
        backend = default;
        session = "";
        // Oversized values are rejected before any split or decode.
        if (value.Length > 16 * 1024)
        {
            return false;
        }
        var parts = value.Split('.');
        if (parts.Length != 4 || parts[0] != "ltp1" || !Guid.TryParseExact(parts[1], "N", out backend))
        {
            return false;
        }
        try
        {
            // Bad hex or base64 throws FormatException, caught below. Comparing MACs of different
            // lengths returns false.
            if (!CryptographicOperations.FixedTimeEquals(Sign(route, parts[1] + "." + parts[2]), Convert.FromHexString(parts[3])))
            {
                return false;
            }
            session = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(parts[2]));
            // The decoded session must be non-empty printable ASCII, with no spaces or control
            // characters.
            return session.Length > 0 && session.All(c => c >= '!' && c <= '~');
        }
        catch (FormatException)
        {
            return false;
        }
    }
    private static byte[] Sign(PoolHttpRoute route, string payload)
    {
        // The key is the base64-decoded endpoint secret. Because the frontend id is in the signed
        // data, a token from one frontend fails on another.
        return HMACSHA256.HashData(Convert.FromBase64String(route.Endpoint.Secret), System.Text.Encoding.UTF8.GetBytes(route.FrontendId + ":" + payload));
    }
}
