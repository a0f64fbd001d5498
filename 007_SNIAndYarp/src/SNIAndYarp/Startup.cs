using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using SNIAndYarp.Helpers;
using SNIAndYarp.Middleware;
using SNIAndYarp.Services;
using SNIAndYarp.WAF;
using Yarp.ReverseProxy.Configuration;
using Yarp.ReverseProxy.Transforms;

namespace SNIAndYarp;

/// <summary>
/// The Kestrel pipeline behind :80 and the loopback TLS listener: certificate challenge files,
/// HTTPS redirect, per-host IP restriction, WAF, basic auth, tunnel SSO, trusted/abuse notice
/// pages, request logging and finally YARP with the tunnel routes from ProxyConfigHub.
/// </summary>
public class Startup
{
    private static readonly HttpRequestOptionsKey<string> PoolFrontendKey = new("Jalvolor.Pool.Frontend");
    private static readonly HttpClient _authClient = new() { Timeout = TimeSpan.FromSeconds(10) };
    private const string SsoCookie = "_tunnel_auth";

    public void ConfigureServices(IServiceCollection services)
    {
        services.AddReverseProxy()
            .LoadFromMemory(Array.Empty<RouteConfig>(), Array.Empty<ClusterConfig>())
            .ConfigureHttpClient((_, handler) =>
            {
                // Pool clusters reach their backends through the pool ingress instead of a socket.
                handler.ConnectCallback = async (connection, ct) =>
                {
                    if (connection.InitialRequestMessage.Options.TryGetValue(PoolFrontendKey, out var frontendId))
                        return await PoolHttpRouting.ConnectAsync(frontendId, connection, ct);
                    var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
                    try
                    {
                        await socket.ConnectAsync(connection.DnsEndPoint, ct);
                        return new NetworkStream(socket, ownsSocket: true);
                    }
                    catch
                    {
                        socket.Dispose();
                        throw;
                    }
                };
            })
            .AddTransforms(builder =>
            {
                if (builder.Cluster is null || !PoolHttpRouting.IsPool(builder.Cluster)) return;
                var frontendId = builder.Cluster.ClusterId;
                builder.AddRequestTransform(transform =>
                {
                    transform.ProxyRequest.Options.Set(PoolFrontendKey, frontendId);
                    var connection = transform.HttpContext.Connection;
                    if (connection.RemoteIpAddress is not null)
                        transform.ProxyRequest.Options.Set(PoolHttpRouting.SourceKey, new IPEndPoint(connection.RemoteIpAddress, connection.RemotePort));
                    return ValueTask.CompletedTask;
                });
            });
    }

    public void Configure(IApplicationBuilder app)
    {
        ProxyConfigHub.Attach(app.ApplicationServices.GetRequiredService<InMemoryConfigProvider>());
        WafDashboardApi.Configure(Secrets.TryGet("WAF_DASHBOARD_KEY") ?? string.Empty);
        WafViewLoader.Initialize();

        app.Use(ServeChallengeFileAsync);
        app.Use(RedirectToHttpsAsync);
        app.Use(EnforceIpRestrictionAsync);
        app.UseMiddleware<WafMiddleware>();
        app.Use(EnforceBasicAuthAsync);
        app.Use(EnforceTunnelSsoAsync);
        app.Use(ShowNoticePagesAsync);
        app.UseMiddleware<RequestResponseLoggingMiddleware>();
        app.UseRouting();
        app.UseEndpoints(endpoints =>
        {
            endpoints.MapReverseProxy(pipeline =>
            {
                pipeline.UseMiddleware<Http3RequestBodyMiddleware>();
                pipeline.Use((context, next) => PoolHttpRouting.SelectAsync(context, () => next()));
                pipeline.UseSessionAffinity();
                pipeline.UseLoadBalancing();
                pipeline.UsePassiveHealthChecks();
            });
        });
    }

    /// <summary>ZeroSSL (pki-validation) and ACME (acme-challenge) HTTP validation files.</summary>
    private static async Task ServeChallengeFileAsync(HttpContext context, Func<Task> next)
    {
        var path = context.Request.Path.Value ?? string.Empty;
        foreach (var prefix in new[] { "/.well-known/pki-validation/", "/.well-known/acme-challenge/" })
        {
            if (path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                && ZeroSslService._verifyValues.TryGetValue(path[prefix.Length..], out var content))
            {
                context.Response.ContentType = "text/plain";
                await context.Response.WriteAsync(content);
                return;
            }
        }
        await next();
    }

    private static Task RedirectToHttpsAsync(HttpContext context, Func<Task> next)
    {
        var request = context.Request;
        if (!request.IsHttps && StaticValues.redirectHttpsDomains.TryGetValue(request.Host.Host, out var redirect) && redirect)
        {
            context.Response.Redirect("https://" + request.Host.Host + request.PathBase + request.Path + request.QueryString, permanent: true, preserveMethod: true);
            return Task.CompletedTask;
        }
        return next();
    }

    private static Task EnforceIpRestrictionAsync(HttpContext context, Func<Task> next)
    {
        var remote = context.Connection.RemoteIpAddress;
        if (remote is not null && StaticValues.ipRestrictions.TryGetValue(context.Request.Host.Host, out var restriction))
        {
            if (remote.IsIPv4MappedToIPv6) remote = remote.MapToIPv4();
            var listed = restriction.IPAddresses.Any(network => network.Contains(remote));
            if (listed != restriction.IsAllowIpRestriction)
            {
                AppLogger.LogWarning($"IP reddedildi ({(restriction.IsAllowIpRestriction ? "allow-list" : "block-list")}): {remote}", null, context.Request.Host.Host);
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
                return Task.CompletedTask;
            }
        }
        return next();
    }

    private static Task EnforceBasicAuthAsync(HttpContext context, Func<Task> next)
    {
        if (!StaticValues.basicAuthentications.TryGetValue(context.Request.Host.Host, out var credentials))
            return next();

        var header = context.Request.Headers.Authorization.ToString();
        if (header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                var expected = Encoding.UTF8.GetBytes(credentials.Username + ":" + credentials.Password);
                var given = Convert.FromBase64String(header[6..].Trim());
                if (CryptographicOperations.FixedTimeEquals(expected, given))
                    return next();
            }
            catch (FormatException)
            {
            }
        }
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        context.Response.Headers.WWWAuthenticate = "Basic realm=\"" + context.Request.Host.Host + "\", charset=\"UTF-8\"";
        return Task.CompletedTask;
    }

    /// <summary>
    /// Tunnel SSO: protected paths need a session token (cookie, or the tunnel_auth_token query
    /// parameter the login page returns with), which the service API verifies for the tunnel. The
    /// decision is cached per tunnel and token. Without a valid token the visitor is sent to the
    /// service's login page.
    /// </summary>
    private static async Task EnforceTunnelSsoAsync(HttpContext context, Func<Task> next)
    {
        var request = context.Request;
        if (!StaticValues.tunnelAuthSettings.TryGetValue(request.Host.Host, out var setting))
        {
            await next();
            return;
        }

        var path = request.Path.Value ?? "/";
        if (!string.IsNullOrEmpty(setting.LogoutPath) && path.Equals(setting.LogoutPath, StringComparison.OrdinalIgnoreCase))
        {
            context.Response.Cookies.Delete(SsoCookie);
            context.Response.Redirect("/");
            return;
        }
        var isProtected = setting.Path.Length == 0 || setting.Path.Any(prefix => prefix == "/"
            || path.Equals(prefix, StringComparison.OrdinalIgnoreCase) || path.StartsWith(prefix + "/", StringComparison.OrdinalIgnoreCase));
        if (!isProtected)
        {
            await next();
            return;
        }

        var fromQuery = request.Query["tunnel_auth_token"].ToString();
        var token = fromQuery.Length > 0 ? fromQuery : request.Cookies[SsoCookie];
        if (!string.IsNullOrEmpty(token) && await IsTunnelAccessAllowedAsync(setting.TunnelId, token, context.RequestAborted))
        {
            if (fromQuery.Length > 0)
            {
                // The token moves from the URL into a cookie, and the URL is cleaned.
                context.Response.Cookies.Append(SsoCookie, token, new CookieOptions { HttpOnly = true, Secure = request.IsHttps, SameSite = SameSiteMode.Lax, Path = "/" });
                var query = QueryString.Create(request.Query.Where(q => q.Key != "tunnel_auth_token"));
                context.Response.Redirect(request.PathBase + request.Path + query);
                return;
            }
            await next();
            return;
        }

        var returnUrl = request.Scheme + "://" + request.Host + request.PathBase + request.Path + request.QueryString;
        context.Response.Redirect($"{StaticValues.ServiceApiUrl}/tunnelauth/login?tunnelId={setting.TunnelId}&returnUrl={Uri.EscapeDataString(returnUrl)}");
    }

    private static async Task<bool> IsTunnelAccessAllowedAsync(Guid tunnelId, string token, CancellationToken ct)
    {
        var key = tunnelId + ":" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token)));
        if (TunnelAuthDecisionCache.TryGet(key, out var cached))
            return cached!.Allowed;
        try
        {
            var url = $"{StaticValues.ServiceApiUrl}/tunnelauth/verify?tunnelId={tunnelId}&token={Uri.EscapeDataString(token)}";
            var decision = await _authClient.GetFromJsonAsync<TunnelAuthDecision>(url, ct);
            var allowed = decision?.Allowed == true;
            TunnelAuthDecisionCache.Set(key, new AuthDecisionEntry
            {
                Allowed = allowed,
                Reason = decision?.Reason,
                ExpiresAt = DateTimeOffset.UtcNow.Add(allowed ? TimeSpan.FromMinutes(5) : TimeSpan.FromSeconds(30))
            });
            return allowed;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            AppLogger.LogWarning("Tunnel SSO doğrulaması yapılamadı: " + ex.GetType().Name, tunnelId.ToString());
            return false;
        }
    }

    private sealed record TunnelAuthDecision(bool Allowed, string? Reason);

    /// <summary>
    /// Free-plan hosts show a one-time "you are visiting a tunnel" notice, hosts under an abuse
    /// report a warning; continuing sets a cookie so the page is shown once per browser.
    /// </summary>
    private static async Task ShowNoticePagesAsync(HttpContext context, Func<Task> next)
    {
        var request = context.Request;
        var host = request.Host.Host;
        var abuse = StaticValues.abuseWarningHosts.ContainsKey(host);
        var trusted = StaticValues.isShowTrustedPage.ContainsKey(host);
        if ((!abuse && !trusted) || !HttpMethods.IsGet(request.Method)
            || !request.Headers.Accept.ToString().Contains("text/html", StringComparison.OrdinalIgnoreCase))
        {
            await next();
            return;
        }

        var cookie = abuse ? "_tunnel_abuse_ack" : "_tunnel_trusted";
        if (request.Cookies.ContainsKey(cookie))
        {
            await next();
            return;
        }
        if (request.Query["__tunnel_continue"] == "1")
        {
            context.Response.Cookies.Append(cookie, "1", new CookieOptions { Path = "/", MaxAge = TimeSpan.FromDays(7), SameSite = SameSiteMode.Lax });
            context.Response.Redirect(request.PathBase + request.Path + QueryString.Create(request.Query.Where(q => q.Key != "__tunnel_continue")));
            return;
        }

        var continueUrl = request.Path + QueryString.Create(request.Query.Append(new("__tunnel_continue", "1")));
        var safeHost = WebUtility.HtmlEncode(host);
        var message = abuse
            ? $"<h1>Warning</h1><p>The site <b>{safeHost}</b> has been reported for abuse. It may try to steal your information.</p>"
            : $"<h1>You are visiting a tunnel</h1><p><b>{safeHost}</b> is served through a public tunnel. Only continue if you trust whoever sent you this link.</p>";
        context.Response.StatusCode = abuse ? StatusCodes.Status403Forbidden : StatusCodes.Status200OK;
        context.Response.ContentType = "text/html; charset=utf-8";
        context.Response.Headers.CacheControl = "no-store";
        await context.Response.WriteAsync($"<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>{safeHost}</title></head><body>{message}<p><a href=\"{WebUtility.HtmlEncode(continueUrl)}\">Continue to {safeHost}</a></p></body></html>");
    }
}
