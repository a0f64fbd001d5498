namespace aldalix.messenger.tuntap.client
{
	/// <summary>
	/// A read-only view of the userspace exit node. <c>Active</c> reports whether the engine is
	/// active.
	/// </summary>
	public sealed class UserspaceExitSnapshot
	{
		/// <summary>
		/// Every value is init-only, so a snapshot never changes after it is built; take a new one
		/// to see current counts.
		/// </summary>
		public bool Active { get; init; }
		public int TcpFlows { get; init; }
		public int UdpFlows { get; init; }
		public long TcpOpened { get; init; }
		public long TcpRefused { get; init; }
		public long Retransmits { get; init; }
		public long UdpOpened { get; init; }
		public long Pings { get; init; }
		public long BytesToInternet { get; init; }
		public long BytesFromInternet { get; init; }
		public long DroppedPolicy { get; init; }
		public long DroppedLimit { get; init; }
		public long DroppedFragments { get; init; }
		public long DroppedOther { get; init; }
		public long DroppedOutbox { get; init; }
		public long BufferedBytes { get; init; }
	}
}
