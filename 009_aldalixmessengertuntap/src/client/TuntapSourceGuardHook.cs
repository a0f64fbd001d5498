using System;
using System.Net;
using System.Threading.Tasks;
using aldalix.libs;
using aldalix.tun.hook;


namespace aldalix.messenger.tuntap.client
{
	/// <summary>
	/// SourceGuard: checks the source address of frames that peers send before they are written
	/// to the kernel. The source must be the peer's own address or one of its advertised LANs;
	/// anything else passes only through a designated exit node.
	/// A peer without a record yet is not judged.
	/// </summary>
	public sealed class TuntapSourceGuardHook : IAldalixTunPacketHook
	{
		private readonly TuntapConfigTransfer config;
		private readonly TuntapDecenter decenter;
		private ExitNodeTransfer? exit;
		private long dropped;
		private long dropped6;

		public string Name => "SourceGuard";
		public AldalixTunPacketHookLevel ReadLevel => AldalixTunPacketHookLevel.Transport;
		public AldalixTunPacketHookLevel WriteLevel => AldalixTunPacketHookLevel.Routed;
		public long Dropped => System.Threading.Interlocked.Read(ref dropped);

		public TuntapSourceGuardHook(TuntapConfigTransfer config, TuntapDecenter decenter)
		{
			this.config = config;
			this.decenter = decenter;
		}

		/// <summary>
		/// Null means no peer counts as the exit node and this machine does not offer one.
		/// </summary>
		internal void SetExit(ExitNodeTransfer? exit)
		{
			this.exit = exit;
		}

		public (AldalixTunPacketHookFlags ProtocolChanges, AldalixTunPacketHookFlags RealChanges) Read(ReadOnlyMemory<byte> packet)
		{
			// Outgoing frames are never judged; only frames from peers, in WriteAsync, can be
			// dropped.
			return (AldalixTunPacketHookFlags.None, AldalixTunPacketHookFlags.None);
		}

		public ValueTask<(AldalixTunPacketHookFlags ProtocolChanges, AldalixTunPacketHookFlags RealChanges)> WriteAsync(
			ReadOnlyMemory<byte> packet, uint originDstIp, string? srcId)
		{
			if (Allowed(packet.Span, srcId))
				return ValueTask.FromResult<(AldalixTunPacketHookFlags, AldalixTunPacketHookFlags)>(
					(AldalixTunPacketHookFlags.None, AldalixTunPacketHookFlags.None));

			// Interlocked because writes can run concurrently; Dropped reads the same way so the
			// 64-bit count never tears.
			System.Threading.Interlocked.Increment(ref this.dropped);
			return ValueTask.FromResult<(AldalixTunPacketHookFlags, AldalixTunPacketHookFlags)>(
				(AldalixTunPacketHookFlags.None, AldalixTunPacketHookFlags.Drop));
		}

		/// <summary>Whether a peer's frame may reach the kernel.</summary>
		internal bool Allowed(ReadOnlySpan<byte> packet, string? srcId)
		{
			// Only IPv4 frames with a full header are judged here.
			if (packet.Length < 20 || (packet[0] >> 4) != 4)
				return true;

			// A peer with no record passes, whatever its source.
			if (string.IsNullOrEmpty(srcId) || !this.decenter.Infos.TryGetValue(srcId, out var peer))
				return true; // unknown peer: not judged

			// The IPv4 source address sits at bytes 12-15 in network order.
			var source = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(packet[12..16]);
			return Judge(source, peer, ExitPeerId(), this.exit?.Offering ?? false,
				this.config.Info.IP, this.config.Info.PrefixLength);
		}

		private string? ExitPeerId()
		{
			return this.exit?.ExitPeerId;
		}

		public long DroppedIpv6 => System.Threading.Interlocked.Read(ref dropped6);

		/// <summary>
		/// An inspection gate for a v6 frame about to be written to the kernel. The source and
		/// destination are read straight out of the header.
		/// </summary>
		public ValueTask<bool> AllowIpv6Async(ReadOnlyMemory<byte> packet, string? srcId)
		{
			// Unknown peers pass before the length check, so even their short frames are let
			// through.
			if (string.IsNullOrEmpty(srcId)) return ValueTask.FromResult(true);
			if (!this.decenter.Infos.TryGetValue(srcId, out var peer)) return ValueTask.FromResult(true);

			var span = packet.Span;
			// fixed 40-byte header
			if (span.Length < 40) return ValueTask.FromResult(false);

			// The source is at bytes 8-23 and the destination at bytes 24-39, 16 bytes each.
			var permit = Judge6(span.Slice(8, 16), span.Slice(24, 16), peer, ExitPeerId(),
				this.exit?.OfferingIpv6 ?? false, OverlayAddress.ToIPv6(this.config.Info.IP));
			if (!permit) System.Threading.Interlocked.Increment(ref this.dropped6);
			return ValueTask.FromResult(permit);
		}

		/// <summary>
		/// Same rule as the v4 Judge: a peer may source its own overlay address, other overlay or
		/// local-only sources are refused, and an exit node decides the rest.
		/// A frame not destined for this machine's own overlay address only flows through an exit node.
		/// </summary>
		public static bool Judge6(ReadOnlySpan<byte> source, ReadOnlySpan<byte> destination, TuntapInfo peer, string? exitPeerId, bool weAreAnExitNode, IPAddress? ownOverlay)
		{
			// 1. We can't route things to private destinations unless we are an exit node
			Span<byte> own = stackalloc byte[16];
			// Without a 16-byte own overlay address no destination matches, so every frame needs
			// the exit-node path.
			bool hasOwn = ownOverlay != null && ownOverlay.TryWriteBytes(own, out var ownLen) && ownLen == 16;
			bool destMatched = hasOwn && destination.SequenceEqual(own);

			// The destination is checked first, so even a peer's own source is refused when the
			// frame is not for us and we are no exit.
			if (!destMatched)
			{
				// not for us, so an exit node has to be the one doing the forwarding
				if (!weAreAnExitNode || OverlayAddress.IsLocalOnly(destination)) return false; // we can never route private addresses
			}

			// 2. Check the incoming source address
			// Peer using their own ipv6?
			var ownIp6 = OverlayAddress.ToIPv6(peer.IP);
			if (ownIp6 != null)
			{
				Span<byte> pOwn = stackalloc byte[16];
				if (ownIp6.TryWriteBytes(pOwn, out var n) && source.SequenceEqual(pOwn)) return true;
			}

			// Overlay or local-only addresses are forbidden
			if (OverlayAddress.IsOverlay(source)) return false;
			// These refusals come before the exit rule, so even the exit peer cannot use them.
			if (OverlayAddress.IsLocalOnly(source)) return false;

			// 3. If they are the exit node: allow
			if (exitPeerId != null && exitPeerId == peer.MachineId) return true;
			return false;
		}

		/// <summary>
		/// Whether <paramref name="source"/> is something the holder of <paramref name="peer"/> is
		/// entitled to send. The peer's own address and its LAN subnets always qualify; the overlay
		/// outside those never does.
		/// </summary>
		public static bool Judge(uint source, TuntapInfo peer, string? exitPeerId, bool weAreAnExitNode, IPAddress? ownIp, byte ownPrefix)
		{
			// A peer may source traffic from its own address and from any LAN subnet it advertises.
			if (peer.IP != null && !peer.IP.Equals(IPAddress.Any) && source == NetworkHelper.ToValue(peer.IP))
				return true;

			foreach (var lan in peer.Lans)
			{
				if (lan.Disabled || lan.IP == null || lan.IP.Equals(IPAddress.Any)) continue;
				var src = NetworkHelper.ToNetworkValue(NetworkHelper.ToIP(source), lan.PrefixLength);
				if (src == NetworkHelper.ToNetworkValue(lan.IP, lan.PrefixLength))
					return true;
			}

			// Any other address inside the overlay belongs to somebody else.
			if (ownIp != null && !ownIp.Equals(IPAddress.Any)
				&& NetworkHelper.ToNetworkValue(NetworkHelper.ToIP(source), ownPrefix) == NetworkHelper.ToNetworkValue(ownIp, ownPrefix))
				return false;

			if (exitPeerId != null && exitPeerId == peer.MachineId) return true;

			// any other source has to come from the exit node this machine is designated to use
			return false;
		}
	}
}
