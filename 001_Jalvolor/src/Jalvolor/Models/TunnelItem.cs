/*
 * Holds the display state of one tunnel row for data binding, and raises PropertyChanged whenever
 * a backing field actually changes. Every setter goes through SetProperty, which also raises the
 * names of computed properties derived from that field, so bound labels such as PingText or
 * DisplayUrl refresh together with their source. A holder can refresh a row in place by building a
 * new snapshot and passing it to UpdateFrom, which assigns each value through the same setters, so
 * only changed values produce notifications. The copy button label is kept out of that path, so
 * its transient feedback survives refreshes.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Colors = Microsoft.Maui.Graphics.Colors;

namespace Jalvolor.Models;

public class TunnelItem : INotifyPropertyChanged
{
    private int _index;
    private string _protocolType = string.Empty;
    private string _tunnelId = string.Empty;
    private string _https = string.Empty;
    private string _localIpPort = string.Empty;
    private string _pingTunnelStatus = string.Empty;
    private long _ping;
    private string _statusText = string.Empty;
    private bool _isLoadBalanced;
    private bool _isOnline;
    private bool _isWifiSplitEnabled;
    private long _uploadBytesPerSecond;
    private long _downloadBytesPerSecond;
    /// <summary>
    /// Placeholder labels shown until traffic and uptime are first assigned. ShowConnections starts
    /// true, so the connection label is visible by default.
    /// </summary>
    private string _trafficText = "--";
    private string _uptimeText = "--";
    private int _activeConnections;
    private bool _showConnections = true;
    private Microsoft.Maui.Graphics.Color _badgeColor = Colors.Gray;
    private Microsoft.Maui.Graphics.Color _statusDotColor = Colors.Orange;
    /// <summary>
    /// Extra identity chip text overriding the standard "ID n" label.
    /// </summary>
    private string? _identityOverride;
    private string _copyButtonText = "Copy";

    public event PropertyChangedEventHandler? PropertyChanged;

    private void RaisePropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// alsoNotify lists computed properties that read this field. They are raised after the field's
    /// own name, and only when the value actually changed.
    /// </summary>
    private void SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null,
        params string[] alsoNotify)
    {
        // Equal values return early, so repeated polls with unchanged data raise no events.
        // Strings compare by value here.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return;
        }

        field = value;
        RaisePropertyChanged(propertyName);
        foreach (var name in alsoNotify)
        {
            RaisePropertyChanged(name);
        }
    }

    public int Index
    {
        get => _index;
        set => SetProperty(ref _index, value);
    }

    public string ProtocolType
    {
        get => _protocolType;
        set => SetProperty(ref _protocolType, value, nameof(ProtocolType), nameof(ProtocolInitial));
    }

    /// <summary>Single-letter protocol badge.</summary>
    public string ProtocolInitial => string.IsNullOrEmpty(ProtocolType)
        ? "?"
        : ProtocolType[..1].ToUpperInvariant();

    public string TunnelId
    {
        get => _tunnelId;
        // IdentityText and HasIdentityText are raised too, because the default "ID n" label is
        // built from the id.
        set => SetProperty(ref _tunnelId, value, nameof(TunnelId), nameof(HasTunnelId), nameof(IdentityText), nameof(HasIdentityText));
    }

    public bool HasTunnelId => !string.IsNullOrEmpty(TunnelId);

    /// <summary>Identity chip label: the explicit <see cref="_identityOverride"/> if set, else "ID n".</summary>
    public string IdentityText
    {
        // The override wins even when it is an empty string, which hides the chip. When it is
        // null, TunnelId "7" gives "ID 7", and an empty id gives an empty label.
        get => _identityOverride ?? (HasTunnelId ? "ID " + TunnelId : string.Empty);
        // Assigning null drops the override and falls back to the computed label.
        set => SetProperty(ref _identityOverride, value, nameof(IdentityText), nameof(HasIdentityText));
    }

    public bool HasIdentityText => !string.IsNullOrEmpty(IdentityText);

    public string Https
    {
        get => _https;
        set => SetProperty(ref _https, value, nameof(Https), nameof(DisplayUrl));
    }

    /// <summary>
    /// Whitespace-only addresses also count as unresolved.
    /// </summary>
    public string DisplayUrl => string.IsNullOrWhiteSpace(Https) ? "Resolving address..." : Https;

    public string LocalIpPort
    {
        get => _localIpPort;
        set => SetProperty(ref _localIpPort, value, nameof(LocalIpPort), nameof(HasLocalIpPort));
    }

    public bool HasLocalIpPort => !string.IsNullOrEmpty(LocalIpPort);

    public string PingTunnelStatus
    {
        get => _pingTunnelStatus;
        set => SetProperty(ref _pingTunnelStatus, value);
    }

    public long Ping
    {
        get => _ping; set => SetProperty(ref _ping, value, nameof(Ping), nameof(PingText), nameof(HasPing));
    }

    /// <summary>Formatted latency label, e.g. "42 ms"; empty when no measurement exists yet.</summary>
    public string PingText => Ping > 0 ? $"{Ping} ms" : string.Empty;

    /// <summary>
    /// Zero or negative values count as no measurement, which hides the latency label.
    /// </summary>
    public bool HasPing => Ping > 0;

    public string StatusText
    {
        get => _statusText;
        set => SetProperty(ref _statusText, value);
    }

    public bool IsLoadBalanced
    {
        get => _isLoadBalanced; set => SetProperty(ref _isLoadBalanced, value, nameof(IsLoadBalanced), nameof(ShowUptime));
    }

    /// <summary>
    /// Uptime is hidden for load-balanced tunnels.
    /// </summary>
    public bool ShowUptime => !IsLoadBalanced;

    public bool IsOnline
    {
        get => _isOnline; set => SetProperty(ref _isOnline, value);
    }

    public bool IsWifiSplitEnabled
    {
        get => _isWifiSplitEnabled;
        set => SetProperty(ref _isWifiSplitEnabled, value);
    }

    public long UploadBytesPerSecond
    {
        get => _uploadBytesPerSecond;
        set => SetProperty(ref _uploadBytesPerSecond, value);
    }

    public long DownloadBytesPerSecond
    {
        get => _downloadBytesPerSecond;
        set => SetProperty(ref _downloadBytesPerSecond, value);
    }

    public string TrafficText
    {
        get => _trafficText;
        set => SetProperty(ref _trafficText, value);
    }

    public string UptimeText
    {
        get => _uptimeText; set => SetProperty(ref _uptimeText, value);
    }

    public int ActiveConnections
    {
        get => _activeConnections;
        set => SetProperty(ref _activeConnections, value, nameof(ActiveConnections), nameof(ActiveConnectionsText), nameof(HasActiveConnectionsText));
    }

    /// <summary>Connection count label, e.g. "3 conns"; "1 conn" for exactly one.</summary>
    public string ActiveConnectionsText
        => ActiveConnections == 1 ? "1 conn" : $"{ActiveConnections} conns";

    public bool ShowConnections
    {
        get => _showConnections;
        set => SetProperty(ref _showConnections, value, nameof(ShowConnections), nameof(HasActiveConnectionsText));
    }

    /// <summary>
    /// Depends only on ShowConnections and not on the count, so with ShowConnections true a count
    /// of 0 still shows "0 conns".
    /// </summary>
    public bool HasActiveConnectionsText => ShowConnections;

    public Microsoft.Maui.Graphics.Color BadgeColor
    {
        get => _badgeColor;
        set => SetProperty(ref _badgeColor, value, nameof(BadgeColor), nameof(BadgePillBackground), nameof(BadgePillBorder));
    }

    /// <summary>Translucent fill of the protocol badge pill: the tunnel-type color at 12% opacity.</summary>
    public Microsoft.Maui.Graphics.Color BadgePillBackground => BadgeColor.WithAlpha(0.12f);

    /// <summary>Border of the protocol badge pill: the tunnel-type color at 40% opacity.</summary>
    public Microsoft.Maui.Graphics.Color BadgePillBorder => BadgeColor.WithAlpha(0.4f);

    public Microsoft.Maui.Graphics.Color StatusDotColor
    {
        get => _statusDotColor;
        set => SetProperty(ref _statusDotColor, value);
    }

    /// <summary>
    /// UpdateFrom does not copy this, so a row keeps the command it was given.
    /// </summary>
    public ICommand? CopyUrlCommand { get; set; }

    /// <summary>
    /// Mutates this tunnel in place from <paramref name="other"/> (a freshly fetched snapshot),
    /// so existing rows are updated instead of the bound objects being replaced.
    /// </summary>
    public void UpdateFrom(TunnelItem other)
    {
        // Each assignment uses the public setter, so each one notifies only if its value differs.
        // TunnelId is not assigned, so the row keeps its own id.
        Index = other.Index;
        ProtocolType = other.ProtocolType;
        Https = other.Https;
        LocalIpPort = other.LocalIpPort;
        PingTunnelStatus = other.PingTunnelStatus;
        Ping = other.Ping;
        StatusText = other.StatusText;
        IsOnline = other.IsOnline;
        IsLoadBalanced = other.IsLoadBalanced;
        IsWifiSplitEnabled = other.IsWifiSplitEnabled;
        UploadBytesPerSecond = other.UploadBytesPerSecond;
        DownloadBytesPerSecond = other.DownloadBytesPerSecond;
        TrafficText = other.TrafficText;
        UptimeText = other.UptimeText;
        ActiveConnections = other.ActiveConnections;
        ShowConnections = other.ShowConnections;
        // Reads the raw override rather than IdentityText. A snapshot without an override copies
        // null, so this row keeps computing "ID n" from its own TunnelId instead of freezing a
        // literal label.
        IdentityText = other._identityOverride;
        BadgeColor = other.BadgeColor;
        StatusDotColor = other.StatusDotColor;
        // CopyButtonText is deliberately not copied: poll snapshots are built with the default
        // "Copy" label, and copying it would wipe the "Copied" feedback.
    }

    public string CopyButtonText
    {
        get => _copyButtonText;
        set => SetProperty(ref _copyButtonText, value);
    }

    /// <summary>
    /// Nothing in this class reverts the label, so ResetCopyFeedback must be called to restore
    /// "Copy".
    /// </summary>
    public void ShowCopiedFeedback()
    {
        CopyButtonText = "Copied";
    }

    public void ResetCopyFeedback()
    {
        CopyButtonText = "Copy";
    }
}
