using System.Buffers;
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using aldalix.libs;

namespace aldalix.messenger.tuntap;

/// <summary>
/// Builds the one kind of answer MagicDNS can give: an address record for ourselves or a device we know, or a deliberate NXDOMAIN for everything else.
/// Parsed by hand rather than through <c>System.Net.Dns</c>, so the name that shows up in a query is exactly the name we will look up - no resolver configuration, no suffix search list, no surprises.
/// </summary>
public static class MagicDnsMessage
{
	public enum Outcome
	{
		Drop,       // nothing to say - a response to a response, or not a message at all
		Answered,   // we answered, and said why the name is or is not ours
		NotOurs,    // not in our zone and we were not asked to refuse others: the caller should forward it
	}

	const ushort TypeA = 1, TypeAAAA = 28, ClassIn = 1;
	const int RcodeNoError = 0, RcodeFormatError = 1, RcodeServerFailure = 2, RcodeNameError = 3, RcodeNotImplemented = 4, RcodeRefused = 5;

	/// <summary>
	/// Turns a query into the response that answers it, writing nothing itself.
	/// <paramref name="resolve"/> maps the leftmost label to an overlay address (nulls allowed).
	/// </summary>
	public static Outcome Answer(ReadOnlySpan<byte> query, Func<string, IPAddress?> resolve, string zone, bool refuseOthers, out byte[]? response, Func<IPAddress, bool>? ipv6 = null)
	{
		response = null;
		// Twelve bytes is the fixed DNS header. Anything shorter cannot even be echoed.
		if( query.Length < 12 )
			return Outcome.Drop;
		ushort flags = BinaryPrimitives.ReadUInt16BigEndian(query[2..]);
		if( (flags & 0x8000) != 0 )
			return Outcome.Drop; // a response: answering it would loop

		// Only a standard query (opcode 0) is handled. Any other opcode gets NOTIMP with the
		// header only.
		int opcode = (flags >> 11) & 0x0F;
		if( opcode != 0 )
		{
			response = Build(query, 12, flags, RcodeNotImplemented, null, 0);
			return Outcome.Answered;
		}
		// QDCOUNT must be exactly 1, and the question must parse. Otherwise the answer is FORMERR
		// without the question.
		if( BinaryPrimitives.ReadUInt16BigEndian(query[4..]) != 1 || !TryReadQuestion(query, out string name, out ushort type, out ushort qclass, out int questionEnd) )
		{
			response = Build(query, 12, flags, RcodeFormatError, null, 0);
			return Outcome.Answered;
		}
		string dot = "." + zone;
		// The bare zone name exists but holds no records, so it answers NOERROR with nothing.
		bool ourZone = name == zone;
		if( !ourZone && !name.EndsWith(dot, StringComparison.Ordinal) )
		{
			if( !refuseOthers )
				return Outcome.NotOurs;
			response = Build(query, questionEnd, flags, RcodeRefused, null, 0);
			return Outcome.Answered;
		}
		IPAddress? found = null;
		if( !ourZone )
		{
			// For "a.b.aldalix" the label is "a.b". It holds a dot, so it is NXDOMAIN without
			// calling resolve.
			string label = name[..^dot.Length];
			found = label.Contains('.') ? null : resolve(label);
		}

		// A class other than IN is treated as a name we do not have.
		if( qclass != ClassIn || (!ourZone && found is null) )
			response = Build(query, questionEnd, flags, RcodeNameError, null, 0, authoritative: true);
		else if( !ourZone && type == TypeAAAA && ipv6 is not null && found!.AddressFamily == AddressFamily.InterNetwork && ipv6(found) )
		{
			// AAAA for an IPv4 device, when the caller allows it, answers with the mapped address.
			// If there is no mapping it answers NOERROR with no data.
			IPAddress? mapped = OverlayAddress.ToIPv6(found);
			response = mapped is null ? Build(query, questionEnd, flags, RcodeNoError, null, 0, authoritative: true) : Build(query, questionEnd, flags, RcodeNoError, mapped.GetAddressBytes(), 1, authoritative: true, recordType: TypeAAAA);
		}
		else if( ourZone || type != TypeA || found!.AddressFamily != AddressFamily.InterNetwork )
			response = Build(query, questionEnd, flags, RcodeNoError, null, 0, authoritative: true); // the name exists; we just have nothing of this type for it
		else
			response = Build(query, questionEnd, flags, RcodeNoError, found.GetAddressBytes(), 1, authoritative: true);
		return Outcome.Answered;
	}

	/// <summary>Turns a query that could not be forwarded into a failure response instead of a timeout, or returns null if the query was not a usable query at all.</summary>
	public static byte[]? ServerFailure(ReadOnlySpan<byte> query)
	{
		if( query.Length < 12 || (BinaryPrimitives.ReadUInt16BigEndian(query[2..]) & 0x8000) != 0 )
			return null;
		ushort flags = BinaryPrimitives.ReadUInt16BigEndian(query[2..]);
		// Keeps the question when it parses. Otherwise SERVFAIL goes out with the header alone.
		int questionEnd = BinaryPrimitives.ReadUInt16BigEndian(query[4..]) == 1 && TryReadQuestion(query, out _, out _, out _, out int end) ? end : 12;
		return Build(query, questionEnd, flags, RcodeServerFailure, null, 0);
	}

	static byte[] Build(ReadOnlySpan<byte> query, int questionEnd, ushort queryFlags, int rcode, byte[]? address, int answers, bool authoritative = false, ushort recordType = TypeA)
	{
		bool keepQuestion = questionEnd > 12;
		// The record is 12 bytes plus the address. A question ending at 29 with a 4-byte address
		// gives 29 + 16 = 45.
		int length = questionEnd + (answers > 0 ? 12 + address!.Length : 0);
		byte[] response = new byte[length];
		query[..questionEnd].CopyTo(response);
		// Sets QR and AA when asked. Copies RD (0x0100) and the opcode bits (0x7800). Puts the
		// rcode in the low nibble. RD with an authoritative NXDOMAIN gives 0x8503.
		ushort flags = (ushort)(0x8000 | (authoritative ? 0x0400 : 0) | (queryFlags & 0x0100) | (queryFlags & 0x7800) | (rcode & 0x0F));
		BinaryPrimitives.WriteUInt16BigEndian(response.AsSpan(2), flags);
		// Echo the question when there is one.
		BinaryPrimitives.WriteUInt16BigEndian(response.AsSpan(4), (ushort)(keepQuestion ? 1 : 0));
		BinaryPrimitives.WriteUInt16BigEndian(response.AsSpan(6), (ushort)answers);
		// Only bytes up to the question end are copied, so the authority and additional counts
		// must be zeroed to match.
		BinaryPrimitives.WriteUInt16BigEndian(response.AsSpan(8), 0);
		BinaryPrimitives.WriteUInt16BigEndian(response.AsSpan(10), 0);

		if( answers > 0 )
		{
			Span<byte> record = response.AsSpan(questionEnd);
			// 0xC00C points at offset 12, where the question name starts.
			BinaryPrimitives.WriteUInt16BigEndian(record, 0xC000 | 12);        // name: the question's, by pointer
			BinaryPrimitives.WriteUInt16BigEndian(record[2..], recordType);    // TYPE: the type that was asked
			BinaryPrimitives.WriteUInt16BigEndian(record[4..], ClassIn);
			// TTL of 30 seconds.
			BinaryPrimitives.WriteUInt32BigEndian(record[6..], 30u);
			BinaryPrimitives.WriteUInt16BigEndian(record[10..], (ushort)address!.Length);
			address.CopyTo(record[12..]);
		}
		return response;
	}

	// One question, and nothing compressed in it: a client never sends that, and accepting one would need a budget against pointer loops.
	static bool TryReadQuestion(ReadOnlySpan<byte> message, out string name, out ushort type, out ushort qclass, out int end)
	{
		name = string.Empty; type = qclass = 0; end = 0;
		StringBuilder sb = new();
		int i = 12;
		while( true )
		{
			if( i >= message.Length ) return false;
			int length = message[i++];
			if( length == 0 )
				break;
			// Either of the top two bits set marks a pointer or reserved form, which is rejected.
			if( (length & 0xC0) != 0 || length > 63 || i + length > message.Length )
				return false;
			if( sb.Length > 0 )
				sb.Append('.');
			for( int k = 0; k < length; k++ )
			{
				// Each byte becomes one char. Only ASCII A–Z is folded.
				char ch = (char)message[i + k];
				sb.Append(ch is >= 'A' and <= 'Z' ? (char)(ch + 32) : ch); // lower-case, per DNS rules - device labels are lower-cased too, so the two agree
			}
			i += length;
			// 253 characters is the longest name in dotted text.
			if( sb.Length > 253 )
				return false;
		}
		// QTYPE and QCLASS take the next four bytes.
		if( i + 4 > message.Length )
			return false;
		type = BinaryPrimitives.ReadUInt16BigEndian(message[i..]);
		qclass = BinaryPrimitives.ReadUInt16BigEndian(message[(i + 2)..]);
		end = i + 4;
		name = sb.ToString();
		return true;
	}
}
