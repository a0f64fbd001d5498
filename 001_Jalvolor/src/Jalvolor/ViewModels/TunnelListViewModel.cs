/*
 * Backs the tunnel dashboard. A background loop started by StartAutoRefresh calls RefreshAsync
 * every 3 seconds, and tunnel-count change events also trigger a refresh while the loop is active.
 * RefreshAsync builds a snapshot, computes the totals off the UI thread, then applies everything
 * on the main thread. _allTunnelItems keeps the full list, and TunnelItems is a filtered view that
 * is reconciled in place. Logout and exit go through AppShutdownService. Dispose must be called to
 * stop the loop and unsubscribe from the static event.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Jalvolor.Services;
using WelleLia;
using WelleLia.StaticContent;
using Jalvolor.Models;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
namespace Jalvolor.ViewModels;

public class TunnelListViewModel : BaseViewModel, IDisposable
{
    public ObservableCollection<TunnelItem> TunnelItems
    {
        get;
    } = new ObservableCollection<TunnelItem>();
    /// <summary>
    /// Replaced as a whole on every refresh and read by both RebuildFilterChips and ApplyFilter.
    /// </summary>
    private List<TunnelItem> _allTunnelItems = new List<TunnelItem>();
    private string _searchText = string.Empty;
    public string SearchText
    {
        get => _searchText;
        set
        {
            // SetProperty returns true only when the text actually changes, so the filter does not
            // re-run for an identical value.
            if (SetProperty(ref _searchText, value))
            {
                ApplyFilter();
                RaisePropertyChanged(nameof(EmptyStateTitle));
                RaisePropertyChanged(nameof(EmptyStateSubtitle));
            }
        }
    }
    public ObservableCollection<FilterChipViewModel> FilterChips
    {
        get;
    } = new ObservableCollection<FilterChipViewModel>();
    /// <summary>
    /// "All" means no protocol filter. Any other value must equal a chip label exactly.
    /// </summary>
    private string _selectedFilter = "All";
    public string EmptyStateTitle =>
        !string.IsNullOrWhiteSpace(SearchText)
            ? "No matching tunnels"
            : "No active tunnels";
    public string EmptyStateSubtitle =>
        !string.IsNullOrWhiteSpace(SearchText)
            ? "Try a different search term."
            : "Start a tunnel or assign this token as a load balancer target on the website.";
    private void RebuildFilterChips()
    {
        // Chips are "All" plus the non-blank protocol types, deduplicated and sorted ignoring
        // case; for "tcp", "TCP" and "http" the result is All, http, tcp, keeping the first casing
        // seen.
        var chips = new List<string> { "All" };
        chips.AddRange(
            _allTunnelItems
                .Select(t => t.ProtocolType)
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(p => p, StringComparer.OrdinalIgnoreCase));
        // If the selected protocol is no longer present, the selection falls back to "All".
        if (!chips.Contains(_selectedFilter))
        {
            _selectedFilter = "All";
        }
        // Chips are recreated only when the labels or their order change, so a refresh every 3
        // seconds does not replace unchanged chips. Otherwise only their selection flags are
        // updated.
        bool sameChips = FilterChips.Select(c => c.Label).SequenceEqual(chips);
        if (!sameChips)
        {
            FilterChips.Clear();
            foreach (var chip in chips)
            {
                FilterChips.Add(new FilterChipViewModel(chip, OnFilterSelected)
                {
                    IsSelected = chip == _selectedFilter
                });
            }
        }
        else
        {
            foreach (var chip in FilterChips)
            {
                chip.IsSelected = chip.Label == _selectedFilter;
            }
        }
    }
    /// <summary>
    /// Each chip calls this when tapped. Tapping the chip that is already selected does nothing.
    /// </summary>
    private void OnFilterSelected(string label)
    {
        if (_selectedFilter == label)
        {
            return;
        }
        _selectedFilter = label;
        foreach (var chip in FilterChips)
        {
            chip.IsSelected = chip.Label == label;
        }
        ApplyFilter();
        RaisePropertyChanged(nameof(EmptyStateTitle));
        RaisePropertyChanged(nameof(EmptyStateSubtitle));
    }
    public string OnlineCountText
    {
        get => _onlineCountText;
        set => SetProperty(ref _onlineCountText, value);
    }
    public string AveragePingText
    {
        get => _averagePingText;
        set => SetProperty(ref _averagePingText, value);
    }
    public string TotalUploadText
    {
        get => _totalUploadText;
        set => SetProperty(ref _totalUploadText, value);
    }
    public string TotalDownloadText
    {
        get => _totalDownloadText;
        set => SetProperty(ref _totalDownloadText, value);
    }
    public string AppVersion => StaticValues.version;
    private string _onlineCountText = "0";
    private string _averagePingText = "--";
    private string _totalUploadText = "--";
    private string _totalDownloadText = "--";
    private void ApplyFilter()
    {
        // A search of only whitespace trims to empty and applies no text filter.
        string? q = SearchText?.Trim();
        IEnumerable<TunnelItem> filtered = _allTunnelItems;
        if (_selectedFilter != "All")
        {
            // The protocol filter compares exactly, case included, while the text search below
            // ignores case.
            filtered = filtered.Where(t => t.ProtocolType == _selectedFilter);
        }
        if (!string.IsNullOrEmpty(q))
        {
            filtered = filtered.Where(t =>
                (t.ProtocolType?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false) ||
                (t.Https?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false) ||
                (t.LocalIpPort?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false) ||
                (t.TunnelId?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false) ||
                (t.IdentityText?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false));
        }
        // The result is turned into a list because SyncTunnelItems reads the source by index.
        SyncTunnelItems(TunnelItems, filtered.ToList());
    }
    /// <summary>
    /// Updates the bound collection in place so that matching rows keep their objects. For target
    /// [A,B,C] and source [C,A,D]: B is removed, giving [A,C]; C moves to 0, giving [C,A]; A stays
    /// at 1; D is inserted at 2, giving [C,A,D].
    /// </summary>
    private static void SyncTunnelItems(
        ObservableCollection<TunnelItem> target,
        IReadOnlyList<TunnelItem> source)
    {
        var incomingIds = new HashSet<string>(source.Count, StringComparer.Ordinal);
        foreach (var item in source)
        {
            incomingIds.Add(item.TunnelId);
        }
        // Items are removed from the end backward so that the indices still to be visited remain
        // valid.
        for (int i = target.Count - 1; i >= 0; i--)
        {
            if (!incomingIds.Contains(target[i].TunnelId))
            {
                target.RemoveAt(i);
            }
        }
        var byId = new Dictionary<string, TunnelItem>(target.Count, StringComparer.Ordinal);
        foreach (var item in target)
        {
            // If an id appears twice in the target, the first occurrence is the one kept.
            byId.TryAdd(item.TunnelId, item);
        }
        for (int i = 0; i < source.Count; i++)
        {
            var incoming = source[i];
            if (!byId.TryGetValue(incoming.TunnelId, out var existing))
            {
                // The insert position is limited to the current count so that it is always a valid
                // index.
                target.Insert(Math.Min(i, target.Count), incoming);
                // The new item is recorded so that a later source entry with the same id updates
                // it instead of inserting another row.
                byId[incoming.TunnelId] = incoming;
                continue;
            }
            // Values are copied into the existing object, so its bound row refreshes without being
            // replaced.
            existing.UpdateFrom(incoming);
            int currentIndex = target.IndexOf(existing);
            if (currentIndex != i)
            {
                target.Move(currentIndex, i);
            }
        }
    }
    public string State
    {
        get => _state;
        set => SetProperty(ref _state, value);
    }
    public Color ConnectionColor
    {
        get => _connectionColor;
        set => SetProperty(ref _connectionColor, value);
    }
    public string TunnelCountText
    {
        get => _tunnelCountText;
        set => SetProperty(ref _tunnelCountText, value);
    }
    public string TunnelCount
    {
        get => _tunnelCount;
        set => SetProperty(ref _tunnelCount, value);
    }
    public string TokenName
    {
        get => _tokenName;
        set => SetProperty(ref _tokenName, value);
    }
    public string TokenInitial
    {
        get => _tokenInitial;
        set => SetProperty(ref _tokenInitial, value);
    }
    public string Plan
    {
        get => _plan;
        set => SetProperty(ref _plan, value);
    }
    public string IP
    {
        get => _ip;
        set => SetProperty(ref _ip, value);
    }
    public string Rotation
    {
        get => _rotation;
        set => SetProperty(ref _rotation, value);
    }
    public string RotationCountdown
    {
        get => _rotationCountdown;
        private set => SetProperty(ref _rotationCountdown, value);
    }
    public bool IsLoading
    {
        get => _isLoading;
        set => SetProperty(ref _isLoading, value);
    }
    /// <summary>
    /// Raised only after the dashboard has been reset following a confirmed logout.
    /// </summary>
    public event Action? LoggedOut;
    public ICommand LogoutCommand
    {
        get;
    }
    public ICommand ExitCommand
    {
        get;
    }
    public bool IsExitAvailable => AppShutdownService.IsQuitAvailable;
    public ICommand DisableDeviceOwnerCommand
    {
        get;
    }
    private string _state = "Connecting";
    private Color _connectionColor = ThemeService.GetColor("LtAmber");
    private string _tunnelCountText = "Active Tunnels (0)";
    private string _tunnelCount = "0";
    private string _tokenName = "Loading...";
    private string _tokenInitial = "?";
    private bool _isDeviceOwner;
    private string _plan = string.Empty;
    private string _ip = string.Empty;
    private string _rotation = string.Empty;
    private string _rotationCountdown = string.Empty;
    public bool IsDeviceOwner
    {
        get => _isDeviceOwner;
        private set => SetProperty(ref _isDeviceOwner, value);
    }
    private bool _isLoading = true;
    /// <summary>
    /// A non-null value means the loop is running. OnChangedTunnelCount uses this as its on/off
    /// switch.
    /// </summary>
    private CancellationTokenSource? _refreshCts;
    /// <summary>
    /// Allows one refresh at a time. Calls that overlap with a running refresh are dropped, not
    /// queued.
    /// </summary>
    private readonly SemaphoreSlim _refreshGate = new SemaphoreSlim(1, 1);
    public TunnelListViewModel()
    {
        // Every command goes through RunUserActionAsync, so an exception is shown as an alert
        // instead of escaping the command.
        LogoutCommand = new Command(async () => await RunUserActionAsync(LogoutAsync));
        ExitCommand = new Command(async () => await RunUserActionAsync(ExitAsync));
        DisableDeviceOwnerCommand = new Command(async () => await RunUserActionAsync(DisableDeviceOwnerAsync));
        // The static event holds a reference to this instance until Dispose removes the handler.
        StaticValues.changedTunnelCountEvent += OnChangedTunnelCount;
    }
    public void StartAutoRefresh()
    {
        // Stopping first means a second call does not leave two loops running.
        StopAutoRefresh();
        _refreshCts = new CancellationTokenSource();
        var token = _refreshCts.Token;
        _ = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                await RefreshAsync().ConfigureAwait(false);
                try
                {
                    // The wait between refreshes is 3 seconds. Cancelling the token ends the wait
                    // with TaskCanceledException, which breaks the loop; a refresh already in
                    // progress runs to completion.
                    await Task.Delay(TimeSpan.FromSeconds(3), token).ConfigureAwait(false);
                }
                catch (TaskCanceledException)
                {
                    break;
                }
            }
        }, token);
    }
    public void StopAutoRefresh()
    {
        _refreshCts?.Cancel();
        _refreshCts?.Dispose();
        _refreshCts = null;
    }
    private void OnChangedTunnelCount(object? sender, EventArgs e)
    {
        // Event-driven refreshes happen only while auto-refresh is active, and the gate drops one
        // that overlaps a running refresh.
        if (_refreshCts != null)
        {
            _ = RefreshAsync();
        }
    }
    public async Task RefreshAsync()
    {
        // A timeout of zero returns false at once if another refresh holds the gate.
        if (!await _refreshGate.WaitAsync(0))
        {
            return;
        }
        try
        {
            // The snapshot and the totals are computed on the calling thread, which is the
            // background loop when the refresh comes from auto-refresh.
            TunnelDashboardSnapshot snapshot = TunnelItemFactory.Build();
            int online = 0;
            int pingSamples = 0;
            long pingSum = 0;
            long uploadSum = 0;
            long downloadSum = 0;
            foreach (var item in snapshot.TunnelItems)
            {
                if (item.IsOnline)
                {
                    online++;
                }
                // Pings of zero or less are left out of the average, and the division is on
                // integers: pings 40, 0 and 75 give 115 / 2 = "57".
                if (item.Ping > 0)
                {
                    pingSamples++;
                    pingSum += item.Ping;
                }
                uploadSum += item.UploadBytesPerSecond;
                downloadSum += item.DownloadBytesPerSecond;
            }
            string averagePingText = pingSamples > 0 ? (pingSum / pingSamples).ToString() : "--";
            string totalUploadText = TunnelItemFactory.FormatRate(uploadSum);
            string totalDownloadText = TunnelItemFactory.FormatRate(downloadSum);
            // A name of "  main" gives "M", and a blank or null name gives "?".
            string tokenInitial = string.IsNullOrWhiteSpace(snapshot.TokenName)
                ? "?"
                : snapshot.TokenName.Trim()[..1].ToUpperInvariant();
            // Bound properties and the ObservableCollections drive the UI, so they are changed
            // only on the main thread.
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                State = snapshot.State;
                ConnectionColor = snapshot.ConnectionColor;
                TunnelCountText = snapshot.TunnelCountText;
                TokenName = snapshot.TokenName;
                TokenInitial = tokenInitial;
                Plan = snapshot.Plan;
                IP = snapshot.IP;
                Rotation = snapshot.Rotation;
                // The list must be assigned before RebuildFilterChips and ApplyFilter, which both
                // read it. Chips are rebuilt first so that a vanished protocol resets the filter
                // to "All" before filtering.
                _allTunnelItems = snapshot.TunnelItems;
                RebuildFilterChips();
                ApplyFilter();
                TunnelCount = _allTunnelItems.Count.ToString();
                OnlineCountText = online.ToString();
                AveragePingText = averagePingText;
                TotalUploadText = totalUploadText;
                TotalDownloadText = totalDownloadText;
                // The loading flag is cleared the first time the state is "Connected". Only
                // ResetDashboard sets it back to true.
                if (IsLoading && snapshot.State == "Connected")
                {
                    IsLoading = false;
                }
            });
        }
        finally
        {
            // Releasing in finally keeps an exception from Build or from the UI update from
            // holding the gate and blocking every later refresh.
            _refreshGate.Release();
        }
    }
    private async Task LogoutAsync()
    {
        if (!await AppShutdownService.ConfirmAsync("Log out", "Are you sure?"))
        {
            return;
        }
        // Polling stops before the token is cleared, so the loop schedules no further refreshes.
        StopAutoRefresh();
        AppPreferencesService.AuthTokens.Clear();
        await AppShutdownService.ShutdownClientAsync();
        ResetDashboard();
        LoggedOut?.Invoke();
    }
    private static async Task RunUserActionAsync(Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            // Errors appear only when a Shell is current. Otherwise they are swallowed.
            var page = Shell.Current;
            if (page is not null)
            {
                await page.DisplayAlert("VPN", ex.Message, "OK");
            }
        }
    }
    private async Task DisableDeviceOwnerAsync()
    {
        await Task.CompletedTask;
    }
    private async Task ExitAsync()
    {
        if (!await AppShutdownService.ConfirmQuitAsync())
        {
            return;
        }
        StopAutoRefresh();
        await AppShutdownService.QuitAsync();
    }
    private void ResetDashboard()
    {
        // Restores the same values the fields start with. _selectedFilter is reset before
        // SearchText, so the filter that the SearchText setter may trigger runs with "All" on an
        // empty list.
        _allTunnelItems = new List<TunnelItem>();
        TunnelItems.Clear();
        FilterChips.Clear();
        _selectedFilter = "All";
        SearchText = string.Empty;
        State = "Connecting";
        ConnectionColor = ThemeService.GetColor("LtAmber");
        TunnelCountText = "Active Tunnels (0)";
        TunnelCount = "0";
        TokenName = "Loading...";
        TokenInitial = "?";
        Plan = string.Empty;
        IP = string.Empty;
        Rotation = string.Empty;
        RotationCountdown = string.Empty;
        OnlineCountText = "0";
        AveragePingText = "--";
        TotalUploadText = "--";
        TotalDownloadText = "--";
        IsLoading = true;
    }
    public void Dispose()
    {
        // Without removing the handler, the static event would keep this instance alive and still
        // receiving events.
        StopAutoRefresh();
        StaticValues.changedTunnelCountEvent -= OnChangedTunnelCount;
    }
}
