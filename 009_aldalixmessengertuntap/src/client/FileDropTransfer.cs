/*
 * Keeps at most one FileDropService listening on this device's overlay address, and sends files to
 * other devices. Config, peer and tunnel events, plus a thirty-second timer, call Request. Request
 * merges bursts of calls and runs EvaluateAsync after 300 ms, and a one-slot semaphore keeps
 * evaluations from overlapping. An evaluation starts, replaces or stops the listener, then reports
 * whether files are taken through decenter.FileDropAdvertised and Refresh. Offers from the
 * listener are passed on through Offered and Changed, and SendAsync picks exactly one peer before
 * handing off to FileDropClient.
 */
using System.Net;
using System.Net.Sockets;
using aldalix.libs;
using aldalix.libs.timer;
using aldalix.tun.host;

namespace aldalix.messenger.tuntap.client;

/// <summary>
/// Keeps a file drop listener on the VPN address while file drop is enabled and the VPN is running, and sends files to other devices that take them.
/// </summary>
public sealed class FileDropTransfer : IDisposable
{
	const int Port = FileDropService.DefaultPort;
	/// <summary>
	/// Used when the configured limit is zero or negative; 4294967296 bytes is 4 GiB.
	/// </summary>
	const long DefaultMaxBytes = 4294967296L;

	readonly TuntapConfigTransfer config;
	readonly TuntapDecenter decenter;
	readonly TuntapTransfer tuntap;
	/// <summary>
	/// Lets only one EvaluateAsync run at a time, so two passes can never both see no listener and
	/// each start one.
	/// </summary>
	readonly SemaphoreSlim gate = new(1, 1);
	readonly CancellationTokenSource stop = new();
	FileDropService? service;
	string serviceKey = string.Empty;
	/// <summary>
	/// 1 while a delayed evaluation is already scheduled, 0 otherwise.
	/// </summary>
	int requested;
	string lastError = string.Empty;

	public event Action<FileOfferInfo>? Offered;
	public event Action<FileOfferInfo>? Changed;

	public bool Listening => service is not null;
	public string LastError => lastError;

	public FileDropTransfer(TuntapConfigTransfer config, TuntapDecenter decenter, TuntapTransfer tuntap)
	{
		this.config = config;
		this.decenter = decenter;
		this.tuntap = tuntap;
		config.OnUpdate += Request;
		decenter.OnChanged += Request;
		tuntap.OnSetupSuccess += Request;
		tuntap.OnShutdownAfter += Request;
		Helper.OnAppExit += OnAppExit;
		// Re-check every thirty seconds while file drop is enabled.
		TimerHelper.SetIntervalLong(() => { if( config.Info.FileDropMode != FileDropMode.Off ) Request(); }, 30_000, stop.Token);
	}

	public void Request()
	{
		// Several events arrive together when the address changes.
		if( Interlocked.Exchange(ref requested, 1) == 1 )
			return;
		TimerHelper.Async(async () =>
		{
			await Task.Delay(300).ConfigureAwait(false);
			// Cleared before evaluating, so an event that arrives during the evaluation schedules
			// one more pass instead of being lost.
			Interlocked.Exchange(ref requested, 0);
			await EvaluateAsync().ConfigureAwait(false);
		});
	}

	public async Task EvaluateAsync()
	{
		await gate.WaitAsync().ConfigureAwait(false);
		bool advertisementChanged = false;
		try
		{
			if( stop.IsCancellationRequested )
				return;
			IPAddress? address = config.Info.IP;
			// Every condition must hold; for example, with the mode Off or the VPN stopped, any
			// running listener is disposed.
			bool wanted = config.Info.FileDropMode != FileDropMode.Off && tuntap.Status == TuntapStatus.Running && address is not null && !address.Equals(IPAddress.Any)
				// Not when the device network manages the host network itself.
				&& tuntap.DeviceNetwork is not { ManagesHostNetwork: true };
			if( !wanted )
			{
				advertisementChanged = Stop();
				return;
			}
			string key = address!.ToString();
			// The address moved, so the old listener is bound to a stale address and must be
			// replaced.
			if( service is not null && serviceKey != key )
				advertisementChanged |= Stop();
			if( service is not null )
				return; // Address and policy are unchanged — the listener is still the right one.
			try
			{
				// Mode, folder and size limit are read through delegates, so config changes reach
				// the running listener without restarting it.
				FileDropService next = new(new(address, Port))
				{
					ResolvePeer = ResolvePeer,
					Mode = () => config.Info.FileDropMode,
					Directory = ReceiveDirectory,
					MaxBytes = () => config.Info.FileDropMaxBytes > 0 ? config.Info.FileDropMaxBytes : DefaultMaxBytes,
				};
				next.Offered += offer => Offered?.Invoke(offer);
				next.Changed += offer => Changed?.Invoke(offer);
				next.Start();
				service = next;
				serviceKey = key;
				lastError = string.Empty;
				advertisementChanged = true;
				LoggerHelper.Instance.Info($"files can be sent to this device ({config.Info.FileDropMode}), listening on {address}:{Port}");
			}
			catch( SocketException ex )
			{
				// The service stays null and the error is kept for LastError; the thirty-second
				// timer or the next event tries again.
				lastError = ex.SocketErrorCode.ToString();
				LoggerHelper.Instance.Warning($"file drop cannot listen on {address}:{Port}: {lastError}");
			}
		}
		finally
		{
			// Runs on every exit path, and also corrects the flag when it disagrees with the
			// listener even though nothing changed in this pass.
			if( advertisementChanged || decenter.FileDropAdvertised != Listening )
			{
				decenter.FileDropAdvertised = Listening;
				decenter.Refresh();
			}
			gate.Release();
		}
	}

	bool Stop()
	{
		// The exchange hands a listener to one caller only, so OnAppExit, which does not take the
		// gate, and an evaluation cannot both dispose it.
		FileDropService? previous = Interlocked.Exchange(ref service, null);
		serviceKey = string.Empty;
		if( previous is null )
			return false;
		previous.Dispose();
		return true;
	}

	void OnAppExit(object? sender, EventArgs e) => Stop();

	string ReceiveDirectory()
	{
		// Without a configured folder, files go to "received" under the program's directory.
		string configured = config.Info.FileDropDirectory;
		return string.IsNullOrWhiteSpace(configured) ? Path.Combine(Helper.CurrentDirectory, "received") : configured;
	}

	FileDropPeer? ResolvePeer(IPAddress address)
	{
		// The first available peer with this address; null means the sender is not a known device.
		TuntapInfo? known = decenter.Infos.Values.FirstOrDefault(c => c.Available && address.Equals(c.IP));
		return known is null ? null : new FileDropPeer(known.MachineId, known.Name);
	}

	public IReadOnlyList<FileOfferInfo> Pending() => service?.PendingOffers() ?? Array.Empty<FileOfferInfo>();
	public IReadOnlyList<FileOfferInfo> Recent() => service?.RecentOffers() ?? Array.Empty<FileOfferInfo>();
	public IReadOnlyList<FileOfferInfo> Receiving() => service?.ReceivingOffers() ?? Array.Empty<FileOfferInfo>();
	public string ReceiveFolder => ReceiveDirectory();

	/// <summary>Devices we may send to: they must be up, carry an address we know other than ours, and have chosen to take files.</summary>
	public IReadOnlyList<FileDropTarget> Targets()
	{
		IPAddress? own = config.Info.IP;
		return decenter.Infos.Values
			.Where(c => c.Available && c.FileDrop && c.IP is not null && !c.IP.Equals(IPAddress.Any) && !c.IP.Equals(own))
			.OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
			.Select(c => new FileDropTarget(c.MachineId, c.Name ?? string.Empty, c.IP!.ToString()))
			.ToList();
	}

	public bool Decide(string id, bool accept) => service?.Decide(id, accept) ?? false;

	public async Task<FileDropResult> SendAsync(string device, string path, IProgress<long>? progress = null, CancellationToken token = default)
	{
		if( tuntap.Status != TuntapStatus.Running )
			return new(false, "vpn_not_running");
		// An exact address or machine id is tried first, then a case-insensitive name; two devices
		// both named "Laptop" asked for as "laptop" give ambiguous_device.
		List<TuntapInfo> matches = decenter.Infos.Values
			.Where(c => c.Available && c.IP is not null && !c.IP.Equals(IPAddress.Any) && (string.Equals(c.IP.ToString(), device, StringComparison.Ordinal) || string.Equals(c.MachineId, device, StringComparison.Ordinal)))
			.ToList();
		if( matches.Count == 0 )
			matches = decenter.Infos.Values.Where(c => c.Available && c.IP is not null && !c.IP.Equals(IPAddress.Any) && string.Equals(c.Name, device, StringComparison.OrdinalIgnoreCase)).ToList();
		if( matches.Count == 0 )
			return new(false, "no_such_device");
		if( matches.Count > 1 )
			return new(false, "ambiguous_device");
		TuntapInfo peer = matches[0];
		if( !peer.FileDrop )
			return new(false, "device_does_not_take_files");
		// The local end is bound to this device's overlay address, so the connection leaves from
		// that address.
		return await FileDropClient.SendAsync(new(peer.IP!, Port), path, progress, token, localAddress: config.Info.IP).ConfigureAwait(false);
	}

	public void Dispose()
	{
		// Cancelling first stops the timer, and EvaluateAsync returns early once it sees the token
		// cancelled.
		stop.Cancel();
		Helper.OnAppExit -= OnAppExit;
		Stop();
	}
}
