/*
 * Watches the machine's network and turns a real change into two signals: waiters parked in
 * DelayAsync are woken early, and NetworkChanged subscribers such as LinuxPolicyRouting are called
 * with a reason. EnsureStarted, which DelayAsync calls, subscribes to the platform events and
 * records a first fingerprint. Each later event recaptures the fingerprint under networkGate and
 * signals only when it differs.
 */
using System;
using System.Net.NetworkInformation;
namespace WelleLia.Services
{
	public static class NetworkChangeMonitor
	{
		/// <summary>
		/// 0 until the first EnsureStarted; the compare-exchange to 1 lets monitoring start only
		/// once, even under concurrent calls.
		/// </summary>
		private static int started;

		private static string lastNetworkFingerprint;

		private static readonly object networkGate = new object();

		/// <summary>
		/// Each DelayAsync awaits the task that is current when it is called. A signal completes
		/// that task and installs a fresh one, so a wake is one-shot and later waits are not
		/// released by an old signal. Continuations run asynchronously, so resumed waiters do not
		/// hold up the signalling thread.
		/// </summary>
		private static System.Threading.Tasks.TaskCompletionSource wakeSignal = new System.Threading.Tasks.TaskCompletionSource(System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
		public static event Action<string> NetworkChanged;

		public static void SignalNetworkBackOnline(string reason = "network-signal")
		{
			System.Threading.Tasks.TaskCompletionSource tcs = System.Threading.Interlocked.Exchange(ref wakeSignal, new System.Threading.Tasks.TaskCompletionSource(System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously));
			tcs.TrySetResult();
			Action<string> handlers = NetworkChanged;
			if (handlers == null)
			{
				return;
			}
            // Each handler is invoked on its own and its exceptions are swallowed, so one failing
            // subscriber does not stop the rest.
            System.Delegate[] invocationList = handlers.GetInvocationList();
            for (int i = 0; i < invocationList.Length; i++)
            {
                Action<string> handler = (Action<string>)invocationList[i];
                try
                {
                    handler(reason);
                }
                catch { }
            }
		}

		public static async System.Threading.Tasks.Task DelayAsync(TimeSpan delay, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
		{
			EnsureStarted();
			System.Threading.Tasks.Task signal = System.Threading.Volatile.Read(ref wakeSignal).Task;
			System.Threading.Tasks.Task delayTask = System.Threading.Tasks.Task.Delay(delay, cancellationToken);
			// If the signal wins, the wait returns at once. If the delay wins, it is awaited again
			// so a cancelled token surfaces as an exception rather than a silent return.
			if (await System.Threading.Tasks.Task.WhenAny(delayTask, signal).ConfigureAwait(continueOnCapturedContext: false) == delayTask)
			{
				await delayTask.ConfigureAwait(continueOnCapturedContext: false);
			}
		}

		public static System.Threading.Tasks.Task DelayAsync(int milliseconds, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
		{
			return DelayAsync(System.TimeSpan.FromMilliseconds(milliseconds), cancellationToken);
		}

		public static void EnsureStarted()
		{
			if (System.Threading.Interlocked.CompareExchange(ref started, 1, 0) != 0)
			{
				return;
			}
			StartMonitoring();
		}

		private static void StartMonitoring()
		{
			try
			{
				lock (networkGate)
				{
					lastNetworkFingerprint = CaptureNetwork();
				}
				NetworkChange.NetworkAvailabilityChanged += OnAvailabilityChanged;
				NetworkChange.NetworkAddressChanged += OnAddressChanged;
			}
			catch { }
		}

		private static void OnAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
		{
			// HasNetworkChanged runs first, so the fingerprint is updated even when the network
			// has gone away; only a change that leaves the network available signals.
			if (HasNetworkChanged() && e.IsAvailable)
			{
				SignalNetworkBackOnline("network-available");
			}
		}

		private static void OnAddressChanged(object sender, System.EventArgs e)
		{
			if (HasNetworkChanged())
			{
				SignalNetworkBackOnline("network-address-changed");
			}
		}

		private static string CaptureNetwork()
		{
			return NetworkChangeFingerprint.Capture(WelleLia.StaticContent.StaticValues.GetVpnState().Item1?.Tuntap?.Name);
		}

		private static bool HasNetworkChanged()
		{
			lock (networkGate)
			{
				string current = CaptureNetwork();
				// A fingerprint that cannot be captured counts as a change, and the stored one is
				// left as it was.
				if (current == null)
				{
					return true;
				}
				bool changed = !string.Equals(lastNetworkFingerprint, current, System.StringComparison.Ordinal);
				lastNetworkFingerprint = current;
				return changed;
			}
		}
	}
}
