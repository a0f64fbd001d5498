/*
 * Caches a round-trip time per host, measured at most once a minute and by one caller at a time. A
 * reading tries ICMP first, then a connect time recorded through RecordConnectRtt, then its own
 * TCP handshake when a port is given. Callers that arrive during a probe or within the freshness
 * window get the last stored value, which is 0 until a measurement has succeeded.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using WelleLia.Networking;
namespace WelleLia.Services
{
	public static class PingCoordinator
	{
		/// <summary>
		/// A reading stays fresh for one minute.
		/// </summary>
		private const int FreshnessMs = 60000;

		private const int PingTimeoutMs = 5000;

		private const int TcpProbeTimeoutMs = 4000;

		private static readonly ConcurrentDictionary<string, Entry> cache = new ConcurrentDictionary<string, Entry>();

		private sealed class Entry
		{
			/// <summary>
			/// Environment.TickCount64 of the last finished probe; long.MinValue marks a host never
			/// probed.
			/// </summary>
			public long LastProbeTicks;

			public long Roundtrip;

			public long TcpRoundtrip;

			/// <summary>
			/// 1 while a probe runs; it is claimed by compare-exchange so concurrent callers do not
			/// start a second probe.
			/// </summary>
			public int InFlight;
		}

		private static Entry For(string host)
		{
			return cache.GetOrAdd(host, (string _) => new Entry
			{
				LastProbeTicks = long.MinValue
			});
		}

		public static void RecordConnectRtt(string host, long milliseconds)
		{
			if (!string.IsNullOrEmpty(host) && !(milliseconds < 0))
			{
				Interlocked.Exchange(ref For(host).TcpRoundtrip, milliseconds);
			}
		}

		public static ValueTask<long> GetRoundtripAsync(string host, CancellationToken cancellationToken = default(CancellationToken))
		{
			// Port 0 skips the TCP handshake fallback, leaving ICMP and the recorded connect time.
			return GetRoundtripAsync(host, 0, cancellationToken);
		}

		/// <summary>
		/// The port lets the reading fall back to a TCP handshake when ICMP gives
		/// no answer or is not available.
		/// </summary>
		public static async ValueTask<long> GetRoundtripAsync(string host, int port, CancellationToken cancellationToken = default(CancellationToken))
		{
			if (string.IsNullOrEmpty(host))
			{
				return 0L;
			}
			Entry entry = For(host);
			long stamp = Interlocked.Read(ref entry.LastProbeTicks);
			// For example, a probe that finished 45000 ms ago is still fresh and its value is
			// returned; at 60000 ms a new probe starts.
			if (stamp != long.MinValue && Environment.TickCount64 - stamp < FreshnessMs)
			{
				return Interlocked.Read(ref entry.Roundtrip);
			}
			if (Interlocked.CompareExchange(ref entry.InFlight, 1, 0) != 0)
			{
				return Interlocked.Read(ref entry.Roundtrip);
			}
			try
			{
				long measured = 0L;
				// Behind an outbound proxy no ping is sent; the recorded or probed TCP connect time is used instead
				if (!OutboundProxy.IsConfigured)
				{
					try
					{
						using Ping ping = new Ping();
						PingReply reply = await ping.SendPingAsync(host,PingTimeoutMs).ConfigureAwait(false);
						if (reply.Status == IPStatus.Success)
						{
							measured = reply.RoundtripTime;
						}
					}
					catch { }
				}
				if (measured <= 0)
				{
					// A failed or zero ping falls back to the last connect time reported for the
					// host, which no probe clears.
					measured = Interlocked.Read(ref entry.TcpRoundtrip);
				}
				if (measured <= 0 && port > 0 && port <= 65535)
				{
					measured = await TcpConnectRttAsync(host, port, cancellationToken).ConfigureAwait(false);
				}
				// Only a positive measurement replaces the stored value, so a failed probe keeps
				// the previous reading.
				if (measured > 0)
				{
					Interlocked.Exchange(ref entry.Roundtrip, measured);
				}
			}
			finally
			{
				// The stamp is set even when every method failed, so a failing host is not probed
				// again for a minute.
				Interlocked.Exchange(ref entry.LastProbeTicks, Environment.TickCount64);
				Interlocked.Exchange(ref entry.InFlight, 0);
			}
			return Interlocked.Read(ref entry.Roundtrip);
		}

		private static async ValueTask<long> TcpConnectRttAsync(string host, int port, CancellationToken token)
		{
			try
			{
				using CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(token);
				cts.CancelAfter(TcpProbeTimeoutMs);
				using Socket socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
				Stopwatch sw = Stopwatch.StartNew();
				await socket.ConnectAsync(host, port, cts.Token).ConfigureAwait(false);
				sw.Stop();
				try
				{
					socket.Shutdown(SocketShutdown.Both);
				}
				catch { }
				// A connect under 1 ms is reported as 1 so it is not mistaken for the 0 that means
				// failure.
				return Math.Max(1L, sw.ElapsedMilliseconds);
			}
			catch
			{
				return 0L;
			}
		}

		public static long GetCachedRoundtrip(string host)
		{
			if (!cache.TryGetValue(host, out var entry))
			{
				return 0L;
			}
			return Interlocked.Read(ref entry.Roundtrip);
		}

		public static void Forget(string host)
		{
			if (!string.IsNullOrEmpty(host))
			{
				// The next reading for the host starts from scratch, including its recorded
				// connect time.
				cache.TryRemove(host, out _);
			}
		}
	}
}
