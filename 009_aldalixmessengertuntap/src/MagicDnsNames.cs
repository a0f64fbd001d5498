using System.Net;
using System.Text;

namespace aldalix.messenger.tuntap;

/// <summary>
/// Turns device names into the single DNS label each one answers to, and makes sure no two of them end up with the same one.
/// </summary>
public static class MagicDnsNames
{
	public const string Zone = "aldalix";

	/// <summary>One DNS label: letters, digits and hyphens, starting with a letter or digit, at most 63 characters, compared without caring about case.</summary>
	public static string Label(string name)
	{
		StringBuilder sb = new();
		// Every run of other characters becomes a single hyphen. "My Laptop (2)" gives
		// "my-laptop-2".
		foreach( char ch in (name ?? string.Empty).Trim().ToLowerInvariant() )
		{
			bool letter = ch is >= 'a' and <= 'z' || ch is >= '0' and <= '9';
			if( letter )
				sb.Append(ch);
			else if( sb.Length > 0 && sb[^1] != '-' )
				sb.Append('-');
		}
		string label = sb.ToString().Trim('-');
		if( label.Length > 63 )
			label = label[..63].TrimEnd('-');
		// A name with no usable characters still gets a label.
		return label.Length == 0 ? "device" : label;
	}

	/// <summary>Gives every device a distinct label, in a stable order, suffixing later ones with -2, -3, ... when two of them would otherwise share a name.</summary>
	public static Dictionary<string, System.Net.IPAddress> Build(IEnumerable<(string MachineId, string? Name, System.Net.IPAddress IP)> devices)
	{
		Dictionary<string, System.Net.IPAddress> table = new(StringComparer.Ordinal);
		// Entries without an address are skipped. Ordering by machine id gives the same suffixes
		// for the same devices whatever order they arrive in.
		foreach( (string _, string? name, System.Net.IPAddress ip) in (devices ?? Array.Empty<(string, string?, System.Net.IPAddress)>()).Where(c => c.IP is not null && !c.IP.Equals(IPAddress.Any)).OrderBy(c => c.MachineId, StringComparer.Ordinal) )
		{
			string label = Label(name ?? string.Empty);
			string chosen = label;
			for( int suffix = 2; table.ContainsKey(chosen); suffix++ )
			{
				string tail = "-" + suffix;
				// The base is cut to keep 63 characters. A 63-character label taking "-2" keeps
				// its first 61 characters.
				chosen = (label.Length + tail.Length > 63 ? label[..(63 - tail.Length)] : label) + tail;
			}
			table[chosen] = ip;
		}
		return table;
	}
}
