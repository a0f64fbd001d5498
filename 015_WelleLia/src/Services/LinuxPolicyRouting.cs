using WelleLia.Diagnostics;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
namespace WelleLia.Services
{
	/// <summary>
	/// Binding a socket to an interface makes its address the source, but the kernel still routes by the default route.
	/// Each source address gets its own table here, with the gateway of its own interface, so its traffic keeps leaving
	/// through that interface. The tables are rebuilt after a network change. Best effort - root or passwordless sudo
	/// is required.
	/// </summary>
	internal static class LinuxPolicyRouting
	{
		/// <summary>
		/// Each table is this base plus the interface index, so sources on one interface and family
		/// share a table.
		/// </summary>
		private const int TableBase = 52000;

		/// <summary>
		/// The main-table rule sits just before the per-source table rule, so main wins only for
		/// routes more specific than a default.
		/// </summary>
		private const int MainRulePriority = 31990;

		private const int TableRulePriority = 31991;

		private static readonly object applyGate = new object();

		private const int SourcesPerInterface = 4;

		/// <summary>
		/// Keyed by source address; holds the last fingerprint applied, so an unchanged setup is
		/// not run again.
		/// </summary>
		private static readonly ConcurrentDictionary<string, string> applied = new ConcurrentDictionary<string, string>();

		private static readonly ConcurrentDictionary<(string nic, AddressFamily family), IPAddress[]> pinned = new ConcurrentDictionary<(string, AddressFamily), IPAddress[]>();

		private static readonly object reapplyGate = new object();

		static LinuxPolicyRouting()
		{
			// A change of network may move the gateways the tables were built from, and the signal does not say which
			// interface changed, so all of them are rebuilt
			NetworkChangeMonitor.NetworkChanged += delegate
			{
				applied.Clear();
				// Nothing is rebuilt until some source has been pinned.
				if (!pinned.IsEmpty)
				{
					Task.Run(Reapply);
				}
			};
		}

		internal static void Ensure(NetworkInterface nic, IPAddress source)
		{
			if (!OperatingSystem.IsLinux() || IPAddress.IsLoopback(source))
			{
				return;
			}
			// Up to four sources per interface and address family are kept, the latest first, so they can be re-applied
			// after a network change
			pinned.AddOrUpdate((nic.Name, source.AddressFamily), _ => new[] { source }, delegate((string nic, AddressFamily family) _, IPAddress[] sources)
			{
				// The list is only rebuilt when this source is not already first; e.g. [A,B,C,D]
				// with E gives [E,A,B,C].
				if (sources.Length == 0 || !sources[0].Equals(source))
				{
					return sources.Where(x => !x.Equals(source)).Prepend(source).Take(SourcesPerInterface).ToArray();
				}
				return sources;
			});
			Apply(nic, source);
		}

		/// <summary>
		/// The gateway of an interface moves with the network, and a table built from the old one falls back to a default route
		/// that has moved away.
		/// </summary>
		private static void Reapply()
		{
			// One rebuild at a time; overlapping change events queue up instead of running the
			// scripts concurrently.
			lock (reapplyGate)
			{
				try
				{
					NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();
					foreach (var pin in pinned)
					{
						var ((name, _), sources) = pin;
						NetworkInterface nic = interfaces.FirstOrDefault(x => x.Name == name);
						if (nic != null && nic.OperationalStatus is OperationalStatus.Up or OperationalStatus.Unknown)
						{
							foreach (IPAddress source in sources)
							{
								Apply(nic, source);
							}
						}
					}
				}
				catch (Exception ex)
				{
					AppLog.WarningThrottled("LinuxPolicyRouting", "reapply", TimeSpan.FromMinutes(5.0), "Policy routing could not be re-applied after a network change: " + ex.Message);
				}
			}
		}

		private static void Apply(NetworkInterface nic, IPAddress source)
		{
			try
			{
				// The gateway is the interface's first one of the source's address family
				IPInterfaceProperties properties = nic.GetIPProperties();
				bool ipv6 = source.AddressFamily == AddressFamily.InterNetworkV6;
				// Unspecified gateways are skipped; with no usable gateway, nothing is applied.
				IPAddress gateway = properties.GatewayAddresses.Select(g => g.Address).FirstOrDefault(a => a.AddressFamily == source.AddressFamily && !a.Equals(IPAddress.Any) && !a.Equals(IPAddress.IPv6Any));
				if (gateway == null)
				{
					return;
				}
				UnicastIPAddressInformation match = properties.UnicastAddresses.FirstOrDefault(x => x.Address.Equals(source));
				if (match == null)
				{
					return;
				}
				int interfaceIndex = (ipv6 ? properties.GetIPv6Properties().Index : properties.GetIPv4Properties().Index);
				int table = TableBase + interfaceIndex;
				// Any change of gateway, table or prefix makes the fingerprint differ and forces a
				// rerun.
				string fingerprint = $"{nic.Name}|{gateway}|{table}|{match.PrefixLength}";
				if (applied.TryGetValue(source.ToString(), out var previous) && previous == fingerprint)
				{
					return;
				}
				// Without root, 'ip' is run through passwordless sudo
				string tool = ((!Environment.IsPrivilegedProcess) ? "sudo -n ip" : "ip") + (ipv6 ? " -6" : " -4");
				string dev = nic.Name;
				string script = Script(tool, dev, source, match.PrefixLength, gateway, table);
				lock (applyGate)
				{
					// Checked again under the lock, since another thread may have applied the same
					// setup while the script was built.
					if (applied.TryGetValue(source.ToString(), out previous) && previous == fingerprint)
					{
						return;
					}
					if (Run(script, out var problem))
					{
						applied[source.ToString()] = fingerprint;
						AppLog.Information("LinuxPolicyRouting", $"Traffic from {source} is routed through {dev} via {gateway} (table {table}).");
					}
					else
					{
						// Throttled per source, at most once every five minutes.
						AppLog.WarningThrottled("LinuxPolicyRouting", source.ToString(), TimeSpan.FromMinutes(5.0), $"Policy routing for {source} on {dev} failed; root or passwordless sudo is required, otherwise the traffic may leave through the default route. {problem}");
					}
				}
			}
			catch (Exception ex) when (ex is NetworkInformationException || ex is PlatformNotSupportedException)
			{
				AppLog.WarningThrottled("LinuxPolicyRouting", source.ToString(), TimeSpan.FromMinutes(5.0), $"Policy routing for {source} skipped: {ex.Message}");
			}
		}

		/// <summary>
		/// The shell commands for a source's table and rules. A rule is only added when 'ip rule show' does not list it yet,
		/// so repeated runs do not stack copies of it.
		/// </summary>
		internal static string Script(string ip, string dev, IPAddress source, int prefixLength, IPAddress gateway, int table)
		{
			// suppress_prefixlength 1 lets main answer only with routes of prefix 2 or longer, so
			// its default route is ignored for this source.
			string rule = $"from {source} lookup main suppress_prefixlength 1";
			string lookup = $"from {source} lookup {table}";
			string device = ShellQuote(dev);
			// The unreachable default with a very high metric stays behind the real default, so
			// traffic is dropped rather than falling through to other tables when the gateway
			// route is gone. A failed main-rule add is ignored; a failed table-rule add fails the
			// script.
			return $"{ip} route replace {NetworkSelection.NetworkOf(source, prefixLength)} dev {device} src {source} table {table} && {ip} route replace default via {gateway} dev {device} src {source} table {table} && {ip} route replace unreachable default metric 4278198272 table {table} && " + "{ " + $"{ip} rule show | grep -qwF '{rule}' || {ip} rule add {rule} pref {MainRulePriority} 2>/dev/null; true" + "; } && " + "{ " + $"{ip} rule show | grep -qwF '{lookup}' || {ip} rule add {lookup} pref {TableRulePriority}" + "; }";
		}

		private static string ShellQuote(string value)
		{
			// Single quotes wrapped, each embedded quote closed, escaped and reopened, so the
			// device name reaches the shell as one literal word.
			return "'" + (value ?? string.Empty).Replace("'", "'\\''") + "'";
		}

		private static bool Run(string script, out string error)
		{
			error = string.Empty;
			try
			{
				using Process process = Process.Start(new ProcessStartInfo("/bin/sh")
				{
					ArgumentList = { "-c", script },
					RedirectStandardOutput = true,
					RedirectStandardError = true,
					UseShellExecute = false,
					CreateNoWindow = true
				});
				Task<string> readOutput = process.StandardError.ReadToEndAsync();
				// Both streams are drained so a full pipe cannot block the child before it exits.
				process.StandardOutput.ReadToEndAsync();
				// Five seconds at most; on timeout the whole process tree is killed.
				if (!process.WaitForExit(5000))
				{
					try
					{
						process.Kill(entireProcessTree: true);
					}
					catch { }
					error = "The ip command timed out.";
					return false;
				}
				error = (readOutput.Wait(1000) ? readOutput.Result.Trim() : string.Empty);
				return process.ExitCode == 0;
			}
			catch (Exception ex)
			{
				error = ex.Message;
				return false;
			}
		}
	}
}
