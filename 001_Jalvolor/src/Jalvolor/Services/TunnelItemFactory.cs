using System.Collections.Concurrent;
using System.Globalization;
using Jalvolor.Models;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls;
using WelleLia;
using WelleLia.Enums;
using WelleLia.Models;
using WelleLia.Services;
using WelleLia.StaticContent;

namespace Jalvolor.Services;

/// <summary>
/// Builds one dashboard snapshot from the client's state: connection, account, address and a row
/// per running tunnel with its rates since the previous snapshot.
/// </summary>
public static class TunnelItemFactory
{
    /// <summary>The byte totals each tunnel had at the previous snapshot, for the rates.</summary>
    private static readonly ConcurrentDictionary<Guid, (long Received, long Sent, DateTime At)> LastTotals = new();

    public static TunnelDashboardSnapshot Build()
    {
        var status = JalvolorClient.ConnectionStatus;
        var snapshot = new TunnelDashboardSnapshot
        {
            State = status.ToString(),
            ConnectionColor = ThemeService.GetColor(status switch
            {
                ConnectionStatus.Connected => "LtGreen",
                ConnectionStatus.Disconnected => "LtRed",
                _ => "LtAmber"
            }),
            TokenName = StaticValues.userInfoStatic?.AuthTokenName ?? string.Empty,
            IP = StaticValues.ipAddress ?? string.Empty,
        };

        var tunnels = StaticValues.sessionStatus?.UserTunnel.Values
            .OrderBy(t => t.ProtocolType, StringComparer.OrdinalIgnoreCase)
            .ThenBy(t => t.ServerDomain, StringComparer.OrdinalIgnoreCase)
            .ToList() ?? new List<ClientRelayPort>();
        var now = DateTime.UtcNow;
        for (int i = 0; i < tunnels.Count; i++)
        {
            snapshot.TunnelItems.Add(CreateItem(tunnels[i], i + 1, now));
        }
        snapshot.TunnelCountText = $"Active Tunnels ({snapshot.TunnelItems.Count})";
        return snapshot;
    }

    private static TunnelItem CreateItem(ClientRelayPort tunnel, int index, DateTime now)
    {
        bool online = string.Equals(tunnel.TunnelStatus, "OK", StringComparison.OrdinalIgnoreCase);
        var (received, sent) = TunnelTrafficTracker.Totals(tunnel.UserDomainGuidId);
        long upload = 0, download = 0;
        if (LastTotals.TryGetValue(tunnel.UserDomainGuidId, out var last) && now > last.At)
        {
            double seconds = (now - last.At).TotalSeconds;
            upload = (long)(Math.Max(0, sent - last.Sent) / seconds);
            download = (long)(Math.Max(0, received - last.Received) / seconds);
        }
        LastTotals[tunnel.UserDomainGuidId] = (received, sent, now);

        var item = new TunnelItem
        {
            Index = index,
            TunnelId = tunnel.UserDomainGuidId.ToString(),
            ProtocolType = (tunnel.ProtocolType ?? string.Empty).ToUpperInvariant(),
            Https = Address(tunnel),
            LocalIpPort = string.IsNullOrEmpty(tunnel.LocalIp) ? string.Empty : $"{tunnel.LocalIp}:{tunnel.Port}",
            Ping = tunnel.Ping,
            StatusText = tunnel.TunnelStatus ?? string.Empty,
            IsOnline = online,
            IsLoadBalanced = tunnel.IsPoolBackend,
            IsWifiSplitEnabled = tunnel.IsWifiSplitOn,
            UploadBytesPerSecond = upload,
            DownloadBytesPerSecond = download,
            TrafficText = $"↑ {FormatRate(upload)}  ↓ {FormatRate(download)}",
            ActiveConnections = TunnelConnectionTracker.Count(tunnel.UserDomainGuidId),
            BadgeColor = ThemeService.GetColor(BadgeKey(tunnel.ProtocolType)),
            StatusDotColor = ThemeService.GetColor(online ? "LtGreen" : "LtAmber"),
        };
        item.CopyUrlCommand = new Command(async () =>
        {
            if (string.IsNullOrWhiteSpace(item.Https))
            {
                return;
            }
            await Clipboard.Default.SetTextAsync(item.Https);
            item.ShowCopiedFeedback();
            await Task.Delay(TimeSpan.FromSeconds(2));
            item.ResetCopyFeedback();
        });
        return item;
    }

    /// <summary>The public address: a web URL for HTTP tunnels, host and port otherwise.</summary>
    private static string Address(ClientRelayPort tunnel)
    {
        // A tunnel without a domain is reached at the relay server's address.
        if (string.IsNullOrEmpty(tunnel.ServerDomain))
        {
            return string.IsNullOrEmpty(tunnel.ServerIp) ? string.Empty : $"{tunnel.ServerIp}:{tunnel.ServerPort}";
        }
        return tunnel.ProtocolType?.ToLowerInvariant() is "http" or "https"
            ? "https://" + tunnel.ServerDomain
            : $"{tunnel.ServerDomain}:{tunnel.ServerPort}";
    }

    private static string BadgeKey(string? protocol) => protocol?.ToLowerInvariant() switch
    {
        "http" or "https" => "LtBlue",
        "tcp" => "LtPurple",
        "udp" => "LtTeal",
        _ => "LtOrange"
    };

    /// <summary>A rate in bytes per second as people read it: "0 B/s", "1.5 KB/s", "12.3 MB/s".</summary>
    public static string FormatRate(long bytesPerSecond)
    {
        string[] units = ["B/s", "KB/s", "MB/s", "GB/s"];
        double value = Math.Max(0, bytesPerSecond);
        int unit = 0;
        while (value >= 1024 && unit < units.Length - 1)
        {
            value /= 1024;
            unit++;
        }
        return unit == 0
            ? string.Create(CultureInfo.InvariantCulture, $"{(long)value} {units[unit]}")
            : string.Create(CultureInfo.InvariantCulture, $"{value:0.#} {units[unit]}");
    }
}
