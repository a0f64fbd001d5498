using VlessServer.Configuration;
using WelleLia.Interfaces;

namespace VlessServer;

/// <summary>Fluent setup of a VLESS server (raw TCP, plain WebSocket and REALITY transports).</summary>
public class VlessServerBuilder
{
    private readonly VlessServerOptions options = new();

    public VlessServerBuilder UseInterface(string address) { options.ListenAddress = address; return this; }
    public VlessServerBuilder UsePort(int port) { options.Port = port; return this; }
    public VlessServerBuilder ClientRelayPort(WelleLia.Models.ClientRelayPort clientRelayPort) { options.ClientRelayPort = clientRelayPort; return this; }
    public VlessServerBuilder AddUser(string id) { options.Users.Add(VlessUser.ToUuid(id)); return this; }
    public VlessServerBuilder EnableTcp(bool enabled = true) { options.EnableTcp = enabled; return this; }
    public VlessServerBuilder EnableUdp(bool enabled = true) { options.EnableUdp = enabled; return this; }
    public VlessServerBuilder EnablePlainWs(bool enabled = true) { options.EnablePlainWs = enabled; return this; }
    public VlessServerBuilder WithVerboseLogging(bool enabled) { options.VerboseLogging = enabled; return this; }
    public VlessServerBuilder WithProxyEgress(IProxyEgress egress) { options.ProxyEgress = egress; return this; }

    public VlessServerBuilder WithReality(string privateKey, string serverName, string destination, int port, string[] shortIds)
    {
        options.Reality = new RealityOptions { PrivateKey = privateKey, ServerName = serverName, Destination = destination, Port = port, ShortIds = shortIds };
        return this;
    }

    public VlessServerInstance Build()
    {
        if (options.Users.Count == 0) throw new InvalidOperationException("A VLESS server needs at least one user.");
        return new VlessServerInstance(options);
    }
}

internal static class VlessUser
{
    /// <summary>A UUID as given, or the UUID v5 mapping of any other text (as VLESS clients map ids).</summary>
    public static Guid ToUuid(string id)
    {
        if (Guid.TryParse(id, out var uuid)) return uuid;
        var hash = System.Security.Cryptography.SHA1.HashData([.. new byte[16], .. System.Text.Encoding.UTF8.GetBytes(id ?? string.Empty)]);
        hash[6] = (byte)((hash[6] & 0x0F) | 0x50);
        hash[8] = (byte)((hash[8] & 0x3F) | 0x80);
        return new Guid(hash.AsSpan(0, 16), bigEndian: true);
    }
}
