/*
 * Picks relay and socket buffer sizes once: 32 KiB on Android and iOS, 64 KiB elsewhere.
 */
using System;
namespace WelleLia.Services
{
	public static class RelayBufferPolicy
	{
		public static bool IsMobile { get; } = OperatingSystem.IsAndroid() || OperatingSystem.IsIOS();


		public static int RelayBufferSize { get; } = (IsMobile ? 32768 : 65536);


		public static int SocketBufferSize { get; } = (IsMobile ? 32768 : 65536);

	}
}
