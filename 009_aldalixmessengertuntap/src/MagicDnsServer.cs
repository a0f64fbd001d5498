using System.Net;
using System.Net.Sockets;

namespace aldalix.messenger.tuntap;

/// <summary>
/// MagicDNS on UDP: answers names in the zone from the device table through <see cref="MagicDnsMessage"/>.
/// Other names are refused, or, when it is the system's only resolver, passed to an upstream
/// resolver, and answered SERVFAIL when that gives nothing.
/// </summary>
public sealed class MagicDnsServer : IDisposable
{
	readonly UdpClient socket;
	readonly CancellationTokenSource stop = new();
	long answered, forwarded;

	/// <summary>Maps a label to a device's overlay address.</summary>
	public Func<string, IPAddress?> Resolve { get; set; } = _ => null;
	/// <summary>Refuse names outside the zone instead of forwarding them.</summary>
	public bool RefuseOthers { get; set; } = true;
	/// <summary>Resolvers for names outside the zone.</summary>
	public IPEndPoint[] Upstream { get; set; } = [];
	public TimeSpan UpstreamTimeout { get; set; } = TimeSpan.FromSeconds(3);

	public IPEndPoint LocalEndPoint => (IPEndPoint)socket.Client.LocalEndPoint!;
	public long Answered => Interlocked.Read(ref answered);
	public long Forwarded => Interlocked.Read(ref forwarded);

	/// <summary>Binds at once; a bind failure throws <see cref="SocketException"/>.</summary>
	public MagicDnsServer(IPEndPoint bind)
	{
		socket = new UdpClient(bind);
	}

	public void Start() => _ = Task.Run(ReceiveLoop);

	async Task ReceiveLoop()
	{
		while( !stop.IsCancellationRequested )
		{
			UdpReceiveResult query;
			try
			{
				query = await socket.ReceiveAsync(stop.Token).ConfigureAwait(false);
			}
			catch( Exception ex ) when( ex is OperationCanceledException or ObjectDisposedException )
			{
				break;
			}
			catch( SocketException )
			{
				// A port-unreachable from an earlier reply surfaces here on some systems.
				continue;
			}
			_ = Task.Run(() => HandleAsync(query.Buffer, query.RemoteEndPoint));
		}
	}

	async Task HandleAsync(byte[] query, IPEndPoint client)
	{
		try
		{
			byte[]? response;
			switch( MagicDnsMessage.Answer(query, Resolve, MagicDnsNames.Zone, RefuseOthers, out response) )
			{
				case MagicDnsMessage.Outcome.Answered:
					Interlocked.Increment(ref answered);
					break;
				case MagicDnsMessage.Outcome.NotOurs:
					response = await ForwardAsync(query).ConfigureAwait(false) ?? MagicDnsMessage.ServerFailure(query);
					break;
			}
			if( response is not null )
				await socket.SendAsync(response, client, stop.Token).ConfigureAwait(false);
		}
		catch( Exception ex ) when( ex is SocketException or ObjectDisposedException or OperationCanceledException )
		{
		}
	}

	async Task<byte[]?> ForwardAsync(byte[] query)
	{
		foreach( IPEndPoint upstream in Upstream )
		{
			try
			{
				using UdpClient forward = new(upstream.AddressFamily);
				using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
				timeout.CancelAfter(UpstreamTimeout);
				await forward.SendAsync(query, upstream, timeout.Token).ConfigureAwait(false);
				UdpReceiveResult reply = await forward.ReceiveAsync(timeout.Token).ConfigureAwait(false);
				Interlocked.Increment(ref forwarded);
				return reply.Buffer;
			}
			catch( Exception ex ) when( ex is SocketException or OperationCanceledException )
			{
				if( stop.IsCancellationRequested )
					return null;
			}
		}
		return null;
	}

	public void Dispose()
	{
		stop.Cancel();
		socket.Dispose();
	}
}
