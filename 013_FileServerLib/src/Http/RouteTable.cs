using System.Net;
using FileServerLib.Models;

namespace FileServerLib.Http;

public delegate Task RouteHandlerDelegate(HttpListenerContext context, User? user);

/// <summary>One API route. Method "*" accepts every method.</summary>
public sealed class RouteDefinition
{
    public string Method { get; init; } = "*";
    public string Path { get; init; } = "/";
    public FilePermission? RequiredPermission { get; init; }
    public RouteHandlerDelegate Handler { get; init; } = null!;
}

public enum RouteMatchKind
{
    NotFound,
    Found,
    MethodNotAllowed
}

public readonly record struct RouteMatch(RouteMatchKind Kind, RouteDefinition? Route);

/// <summary>Collects routes in the order they are mapped.</summary>
public sealed class RouteTableBuilder
{
    private readonly List<RouteDefinition> _routes = new();

    public RouteTableBuilder Map(string method, string path, FilePermission? requiredPermission, RouteHandlerDelegate handler)
    {
        _routes.Add(new RouteDefinition { Method = method.ToUpperInvariant(), Path = path, RequiredPermission = requiredPermission, Handler = handler });
        return this;
    }

    public RouteTableBuilder MapAnyMethod(string path, FilePermission? requiredPermission, RouteHandlerDelegate handler)
        => Map("*", path, requiredPermission, handler);

    public IReadOnlyList<RouteDefinition> Build() => _routes.ToList();
}

/// <summary>Exact, case-insensitive path lookup; a known path with another method is 405.</summary>
public sealed class RouteTable
{
    private readonly Dictionary<string, List<RouteDefinition>> _byPath = new(StringComparer.OrdinalIgnoreCase);

    public RouteTable(IReadOnlyList<RouteDefinition> routes)
    {
        foreach (var route in routes)
        {
            if (!_byPath.TryGetValue(route.Path, out var list))
                _byPath[route.Path] = list = new List<RouteDefinition>();
            list.Add(route);
        }
    }

    public RouteMatch Resolve(string method, string path)
    {
        if (!_byPath.TryGetValue(path, out var candidates))
            return new RouteMatch(RouteMatchKind.NotFound, null);
        var m = method.ToUpperInvariant();
        var route = candidates.FirstOrDefault(r => r.Method == m)
            ?? (m == "HEAD" ? candidates.FirstOrDefault(r => r.Method == "GET") : null)
            ?? candidates.FirstOrDefault(r => r.Method == "*");
        return route == null
            ? new RouteMatch(RouteMatchKind.MethodNotAllowed, null)
            : new RouteMatch(RouteMatchKind.Found, route);
    }
}
