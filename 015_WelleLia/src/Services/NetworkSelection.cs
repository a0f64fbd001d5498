/*
 * Resolves a name and address given by the user to a live interface, with a reason on failure. It
 * also supplies the prefix arithmetic LinuxPolicyRouting uses to decide what is on-link and to
 * build the network route of a source's table.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
namespace WelleLia.Services
{
	public static class NetworkSelection
	{
		public static NetworkInterface Find(string name, IPAddress address, out string problem)
		{
			problem = null;
			NetworkInterface[] interfaces;
			try
			{
				interfaces = NetworkInterface.GetAllNetworkInterfaces();
			}
			catch (System.Exception ex)
			{
				problem = "Network interfaces cannot be listed: " + ex.Message;
				return null;
			}
			// An exact, case-sensitive match wins. Otherwise a case-insensitive match is used only
			// when exactly one interface fits, so 'ETH0' finds 'eth0' but is rejected if both
			// 'eth0' and 'Eth0' exist.
			NetworkInterface nic = System.Linq.Enumerable.FirstOrDefault(interfaces, (NetworkInterface x) => string.Equals(x.Name, name, System.StringComparison.Ordinal)) ?? ((!(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(interfaces, (NetworkInterface x) => string.Equals(x.Name, name, System.StringComparison.OrdinalIgnoreCase))) is NetworkInterface[] candidates) || candidates.Length != 1) ? null : candidates[0]);
			if (nic == null)
			{
				problem = "Network interface '" + name + "' was not found. Run 'jalvolor --network' to list the interfaces.";
				return null;
			}
			switch (nic.OperationalStatus)
			{
			case OperationalStatus.Up:
			case OperationalStatus.Unknown:
				try
				{
					// The address must be one of the interface's own unicast addresses; if the
					// properties cannot be read, this is reported the same way as an absent
					// address.
					if (System.Linq.Enumerable.Any(nic.GetIPProperties().UnicastAddresses, (UnicastIPAddressInformation x) => x.Address.Equals(address)))
					{
						return nic;
					}
				}
				catch (NetworkInformationException) { }
				problem = $"'{address}' is not an address of network interface '{nic.Name}'.";
				return null;
			default:
				problem = $"Network interface '{nic.Name}' is {nic.OperationalStatus}.";
				return null;
			}
		}

		/// <summary>
		/// Whether the destination lies in the network of the source address on the interface. A destination of another
		/// address family is never on the same link.
		/// </summary>
		internal static bool IsOnLink(NetworkInterface nic, IPAddress source, IPAddress destination)
		{
			if (source.AddressFamily != destination.AddressFamily)
			{
				return false;
			}
			try
			{
				foreach (UnicastIPAddressInformation unicast in nic.GetIPProperties().UnicastAddresses)
				{
					if (unicast.Address.Equals(source) && SameNetwork(source, destination, unicast.PrefixLength))
					{
						return true;
					}
				}
			}
			catch (NetworkInformationException) { }
			return false;
		}

		internal static bool SameNetwork(IPAddress a, IPAddress b, int prefixLength)
		{
			byte[] aBytes = a.GetAddressBytes();
			byte[] bBytes = b.GetAddressBytes();
			// A zero or negative prefix never matches, and a prefix longer than the address is cut
			// to its bit count.
			if (aBytes.Length != bBytes.Length || prefixLength <= 0)
			{
				return false;
			}
			for (int i = 0; i < System.Math.Min(prefixLength, aBytes.Length * 8); i++)
			{
				int mask = 128 >> i % 8;
				if ((aBytes[i / 8] & mask) != (bBytes[i / 8] & mask))
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// The network of an interface's address with its prefix - what "on-link" means to a route, and what a policy-routing
		/// entry pinned to that interface has to cover
		/// </summary>
		internal static string NetworkOf(IPAddress address, int prefixLength)
		{
			byte[] bytes = address.GetAddressBytes();
			for (int i = System.Math.Max(prefixLength, 0); i < bytes.Length * 8; i++)
			{
				bytes[i / 8] &= (byte)(~(128 >> i % 8));
			}
			return $"{new IPAddress(bytes)}/{prefixLength}";
		}
	}
}
