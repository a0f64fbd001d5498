using aldalix.messenger.tuntap.client;
using NorvoRio.Helpers;
using WelleLia.Networking;
using WelleLia.VPN;

namespace NorvoRio.Services;

/// <summary>Hands the command line's connection options to the client library before it starts.</summary>
internal static class ClientOptions
{
    /// <summary>
    /// Throws ArgumentException for a value the client cannot use. Returns the file drop choice,
    /// which the VPN's file drop now follows.
    /// </summary>
    public static FileDropOptions Apply(IReadOnlyDictionary<string, string> arguments, bool interactive)
    {
        if (arguments.ContainsKey("--debug"))
        {
            ProxyDiagnostics.Enabled = true;
        }

        // The options stand in for the environment variables of the same meaning.
        var httpTransport = HttpTransportOptions.FromEnvironment(name =>
            name == HttpTransportOptions.EnvironmentVariable && arguments.TryGetValue("--http-transport-url", out var url) ? url
            : name == HttpTransportOptions.ModeEnvironmentVariable && arguments.TryGetValue("--http-transport", out var mode) ? mode
            : Environment.GetEnvironmentVariable(name));

        var proxy = ProxyConfiguration.Direct;
        if (arguments.TryGetValue("--proxy", out var proxyUrl))
        {
            if (arguments.TryGetValue("--proxy-user", out var user))
            {
                proxyUrl = WithUser(proxyUrl, user);
            }
            proxy = ProxyConfiguration.Explicit(ProxyOptions.Parse(proxyUrl));
        }
        else if (arguments.ContainsKey("--proxy-user"))
        {
            throw new ArgumentException("--proxy-user needs --proxy.");
        }
        OutboundProxy.Configure(proxy, httpTransport);

        var fileDrop = FileDropOptions.Read(arguments, Environment.GetEnvironmentVariable, interactive);
        VpnFactory.FileDropMode = fileDrop.Mode switch
        {
            FileDropChoice.Auto => FileDropMode.Auto,
            FileDropChoice.Off => FileDropMode.Off,
            _ => FileDropMode.Ask
        };
        if (fileDrop.Directory != null)
        {
            VpnFactory.FileDropDirectory = fileDrop.Directory;
        }
        return fileDrop;
    }

    /// <summary>"user:password" goes into the proxy URL, escaped, where ProxyOptions.Parse reads it.</summary>
    private static string WithUser(string proxyUrl, string user)
    {
        int colon = user.IndexOf(':');
        int scheme = proxyUrl.IndexOf("://", StringComparison.Ordinal);
        if (colon < 1 || scheme < 0 || proxyUrl.Contains('@'))
        {
            throw new ArgumentException("--proxy-user must be USER:PASSWORD, with --proxy URL carrying no credentials.");
        }
        return proxyUrl[..(scheme + 3)]
               + Uri.EscapeDataString(user[..colon]) + ":" + Uri.EscapeDataString(user[(colon + 1)..]) + "@"
               + proxyUrl[(scheme + 3)..];
    }
}
