using WelleLia.Diagnostics;
using WelleLia.Services.TunnelPools;
using WelleLia.StaticContent;
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace WelleLia.Networking;

/// <summary>
/// Resolves and connects on behalf of a tunnel, honoring the DNS server of the
/// interface the tunnel is bound to.
/// </summary>
public static class TunnelDns
{
    private const int MaxCacheEntries = 4096;
    /// <summary>
    /// JALVOLOR_DNS_SERVER (address or address:port) stands in for the interface's DNS servers,
    /// e.g. a resolver on this machine.
    /// </summary>
    private static IPEndPoint? ServerSetting =>
        IPEndPoint.TryParse(Environment.GetEnvironmentVariable("JALVOLOR_DNS_SERVER") ?? "", out var server) ? server : null;
    private static int ServerPort => ServerSetting is { Port: > 0 } server ? server.Port : 53;
    private static readonly TimeSpan QueryTimeout = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Positive answers keyed on the bound address and the name, so two bindings
    /// never see each other's answers. Each entry holds its expiry tick; the cap
    /// keeps a tunnel that walks domains from growing the map without bound.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (IPAddress[] Addresses, long Expiry)> Cache = new();

    private readonly record struct Answer(IPAddress[] Addresses, int MinTtl, bool NameError, bool ServerFailure, bool Truncated);

    /// <summary>
    /// The addresses of <paramref name="host"/> as the interface's own DNS
    /// servers report them. An address literal needs no lookup. When the
    /// binding carries no DNS server of its own, the name falls back to the OS
    /// resolver.
    /// </summary>
    public static async ValueTask<IPAddress[]> ResolveAsync(Guid tunnelId, string host, CancellationToken ct)
    {
        // An address literal is returned as is, without checking that the tunnel's binding can
        // reach its family.
        if (IPAddress.TryParse(host, out var literal)) return new[] { literal };
        // Inside a pool network scope the binding may not be this machine's,
        // so such lookups go to the OS resolver.
        if (PoolNetworkScope.Current is null && StaticValues.tunnelsNetwork.TryGetValue(tunnelId, out var binding)
            && binding.nic is { } nic && binding.clientAddress is { } clientAddress)
        {
            // Only servers of the client address's family are asked, since the query goes out over
            // that binding.
            var servers = DnsServers(nic, clientAddress.AddressFamily);
            if (servers.Count == 0)
            {
                // Said once per interface rather than on every lookup.
                AppLog.WarningThrottled(nameof(TunnelDns), $"no-dns:{nic.Id}", TimeSpan.FromMinutes(5),
                    $"Interface '{nic.Name}' has no DNS server; its tunnels resolve through the system resolver.");
                // The system resolver is not bound to the tunnel's interface and its answers are
                // not cached here.
                return await Dns.GetHostAddressesAsync(host, ct).ConfigureAwait(false);
            }

            // The cache key and the question both use the lowercased ASCII form, so "Example.COM."
            // and "example.com" share one entry.
            var name = ToAscii(host);
            // The bound address is part of the key, so two bindings that look up the same name
            // keep separate entries.
            var key = $"{clientAddress.Address}|{name}";
            var now = Environment.TickCount64;
            // Expiry is compared against TickCount64, which is monotonic, so changing the wall
            // clock does not extend or cut short an entry.
            if (Cache.TryGetValue(key, out var cached) && cached.Expiry > now) return cached.Addresses;

            // Type 28 asks for AAAA records and type 1 for A records, matching the family the
            // tunnel connects with.
            var type = clientAddress.AddressFamily == AddressFamily.InterNetworkV6 ? (ushort)28 : (ushort)1;
            Exception? last = null;
            foreach (var server in servers)
            {
                // Each server gets two tries before the next one, so a single lost datagram does
                // not skip a working server.
                for (var attempt = 0; attempt < 2; attempt++)
                {
                    try
                    {
                        var answer = await QueryAsync(tunnelId, server, name, type, ct).ConfigureAwait(false);
                        if (answer.NameError) throw new SocketException((int)SocketError.HostNotFound);
                        // A server failure leaves the remaining tries of this server unused and
                        // moves straight to the next server.
                        if (answer.ServerFailure) { last = new SocketException((int)SocketError.TryAgain); break; }
                        if (answer.Addresses.Length == 0) throw new SocketException((int)SocketError.NoData);
                        // The TTL is held between 10 and 300 seconds, for example 3600 becomes
                        // 300000 ms and 2 becomes 10000 ms.
                        var ttl = Math.Clamp(answer.MinTtl, 10, 300) * 1000L;
                        // Pruning runs only when an insert could go past the cap, so cache hits
                        // never pay for a sweep.
                        if (Cache.Count >= MaxCacheEntries) Prune(now);
                        Cache[key] = (answer.Addresses, now + ttl);
                        return answer.Addresses;
                    }
                    // The server refused the name, so asking another server
                    // cannot make it resolvable.
                    catch (SocketException e) when (e.SocketErrorCode is SocketError.HostNotFound or SocketError.NoData) { throw; }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                    catch (Exception e) { last = e; }
                }
            }
            // When every server failed on transport or timeout, that last error is rethrown; if it
            // was not a SocketException, TryAgain is raised instead.
            throw last as SocketException ?? new SocketException((int)SocketError.TryAgain);
        }
        return await Dns.GetHostAddressesAsync(host, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Connects <paramref name="socket"/> to <paramref name="host"/>:<paramref name="port"/>,
    /// trying only the resolved addresses of a family the socket can reach.
    /// </summary>
    public static async Task ConnectAsync(Socket socket, Guid tunnelId, string host, int port, CancellationToken ct)
    {
        var addresses = await ResolveAsync(tunnelId, host, ct).ConfigureAwait(false);
        // A dual-mode IPv6 socket also keeps the IPv4 answers.
        var reachable = Array.FindAll(addresses, address => CanConnect(socket, address));
        if (reachable.Length == 0)
            throw new SocketException((int)(addresses.Length == 0 ? SocketError.HostNotFound : SocketError.AddressFamilyNotSupported));
        await socket.ConnectAsync(reachable, port, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Whether <paramref name="socket"/> can reach <paramref name="address"/>:
    /// the same family, or IPv4 on a dual-mode IPv6 socket.
    /// </summary>
    public static bool CanConnect(Socket socket, IPAddress address)
        => address.AddressFamily == socket.AddressFamily
           || (socket.AddressFamily == AddressFamily.InterNetworkV6 && socket.DualMode
               && address.AddressFamily == AddressFamily.InterNetwork);

    private static List<IPAddress> DnsServers(NetworkInterface nic, AddressFamily family)
    {
        var servers = new List<IPAddress>();
        if (ServerSetting is { } setting) return [setting.Address];
        try
        {
            var properties = nic.GetIPProperties();
            foreach (var address in properties.DnsAddresses)
                if (address.AddressFamily == family && !IPAddress.IsLoopback(address) && !servers.Contains(address))
                    servers.Add(address);
            // When the interface lists no DNS server, its gateways of the same family are asked in
            // their place.
            if (servers.Count == 0)
                foreach (var gateway in properties.GatewayAddresses)
                    if (gateway.Address.AddressFamily == family && !gateway.Address.Equals(IPAddress.Any))
                        servers.Add(gateway.Address);
        }
        catch (Exception e) when (e is NetworkInformationException or PlatformNotSupportedException) { /* no servers */ }
        return servers;
    }

    /// <summary>
    /// One question to <paramref name="server"/>, over the interface the
    /// tunnel is bound to. UDP first; a truncated answer retries over TCP.
    /// </summary>
    private static async Task<Answer> QueryAsync(Guid tunnelId, IPAddress server, string name, ushort type, CancellationToken ct)
    {
        // A random ID, checked on the reply, makes a forged or late answer harder to accept as the
        // reply to this question.
        var id = (ushort)RandomNumberGenerator.GetInt32(0x1_0000);
        var query = BuildQuery(id, name, type);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // A single two-second budget covers the UDP exchange and any TCP retry together.
        timeout.CancelAfter(QueryTimeout);
        using (var udp = MySocket.GetUdpClient(tunnelId, server.AddressFamily))
        {
            await udp.SendAsync(query, new IPEndPoint(server, ServerPort), timeout.Token).ConfigureAwait(false);
            UdpReceiveResult datagram;
            do datagram = await udp.ReceiveAsync(timeout.Token).ConfigureAwait(false);
            // Datagrams from other sources, shorter than a header, or carrying a different ID are
            // dropped, and waiting continues until one matches or the timeout fires.
            while (!datagram.RemoteEndPoint.Address.Equals(server)
                || datagram.Buffer.Length < 12
                || BinaryPrimitives.ReadUInt16BigEndian(datagram.Buffer) != id);
            var answer = Parse(datagram.Buffer, type);
            if (!answer.Truncated) return answer;
        }

        using var socket = MySocket.GetSocket(tunnelId, server.AddressFamily);
        await socket.ConnectAsync(new IPEndPoint(server, ServerPort), timeout.Token).ConfigureAwait(false);
        var framed = new byte[query.Length + 2];
        // DNS over TCP puts a two-byte big-endian length in front of each message.
        BinaryPrimitives.WriteUInt16BigEndian(framed, (ushort)query.Length);
        query.CopyTo(framed, 2);
        await socket.SendAsync(framed, SocketFlags.None, timeout.Token).ConfigureAwait(false);
        var lengthBytes = new byte[2];
        await ReceiveExactlyAsync(socket, lengthBytes, timeout.Token).ConfigureAwait(false);
        var response = new byte[BinaryPrimitives.ReadUInt16BigEndian(lengthBytes)];
        await ReceiveExactlyAsync(socket, response, timeout.Token).ConfigureAwait(false);
        if (response.Length < 12 || BinaryPrimitives.ReadUInt16BigEndian(response) != id)
            throw new IOException("DNS over TCP returned a mismatched answer.");
        return Parse(response, type);
    }

    private static async Task ReceiveExactlyAsync(Socket socket, byte[] buffer, CancellationToken ct)
    {
        var read = 0;
        while (read < buffer.Length)
        {
            var n = await socket.ReceiveAsync(buffer.AsMemory(read), SocketFlags.None, ct).ConfigureAwait(false);
            if (n == 0) throw new IOException("DNS server closed the connection.");
            read += n;
        }
    }

    private static byte[] BuildQuery(ushort id, string name, ushort type)
    {
        var buffer = new List<byte>(name.Length + 32);
        void U16(int v) { buffer.Add((byte)(v >> 8)); buffer.Add((byte)v); }
        // 0x0100 sets only the recursion-desired flag.
        U16(id); U16(0x0100); U16(1); U16(0); U16(0); U16(1); // one question, one EDNS0 record
        foreach (var part in name.TrimEnd('.').Split('.'))
        {
            // Empty labels, as in "a..b", and labels longer than 63 bytes cannot be encoded, so
            // the name is reported as not found.
            if (part.Length == 0 || part.Length > 63) throw new SocketException((int)SocketError.HostNotFound);
            buffer.Add((byte)part.Length);
            // Characters are written as single bytes, which only works because ToAscii has already
            // reduced the name to ASCII.
            foreach (var c in part) buffer.Add((byte)c);
        }
        buffer.Add(0);
        U16(type); U16(1);
        // The OPT pseudo-record has the root name, type 41, and a UDP payload size of 1232 in its
        // class field, so larger UDP replies are allowed before the reply gets truncated.
        buffer.Add(0); U16(41); U16(1232); U16(0); U16(0); U16(0); // no option data
        return buffer.ToArray();
    }

    private static Answer Parse(byte[] message, ushort type)
    {
        var flags = BinaryPrimitives.ReadUInt16BigEndian(message.AsSpan(2));
        var rcode = flags & 0x000F;
        var truncated = (flags & 0x0200) != 0;
        // RCODE 3 (NXDOMAIN) ends the lookup; any other nonzero code counts as a server failure,
        // and the next server is tried.
        if (rcode == 3) return new Answer([], 0, true, false, truncated);
        if (rcode != 0) return new Answer([], 0, false, true, truncated);
        var questions = BinaryPrimitives.ReadUInt16BigEndian(message.AsSpan(4));
        var answers = BinaryPrimitives.ReadUInt16BigEndian(message.AsSpan(6));
        var pos = 12;
        for (var i = 0; i < questions; i++) pos = SkipName(message, pos) + 4;
        var found = new List<IPAddress>();
        var minTtl = int.MaxValue;
        for (var i = 0; i < answers && pos < message.Length; i++)
        {
            pos = SkipName(message, pos);
            if (pos + 10 > message.Length) break;
            var recordType = BinaryPrimitives.ReadUInt16BigEndian(message.AsSpan(pos));
            // A TTL above int.MaxValue is capped so it does not wrap to a negative value.
            var ttl = (int)Math.Min(BinaryPrimitives.ReadUInt32BigEndian(message.AsSpan(pos + 4)), int.MaxValue);
            var length = BinaryPrimitives.ReadUInt16BigEndian(message.AsSpan(pos + 8));
            pos += 10;
            // A record whose data runs past the end of the message ends the parse, and only the
            // addresses read so far are kept.
            if (pos + length > message.Length) break;
            // A CNAME chain's records all end at the address it names.
            if (recordType == 5 || recordType == type) minTtl = Math.Min(minTtl, ttl);
            // An address is kept only when its length fits its type, 4 bytes for A and 16 for
            // AAAA.
            if (recordType == type && ((type == 1 && length == 4) || (type == 28 && length == 16)))
                found.Add(new IPAddress(message.AsSpan(pos, length)));
            pos += length;
        }
        // An answer with no usable TTL is cached for 60 seconds.
        return new Answer([.. found], minTtl == int.MaxValue ? 60 : minTtl, false, false, truncated);
    }

    private static int SkipName(byte[] message, int pos)
    {
        while (pos < message.Length)
        {
            var length = message[pos];
            if (length == 0) return pos + 1;
            // A compression pointer is two bytes and ends the name, so it is not followed.
            if ((length & 0xC0) == 0xC0) return pos + 2; // compression pointer
            pos += length + 1;
        }
        throw new IOException("Malformed DNS answer.");
    }

    private static string ToAscii(string host)
    {
        host = host.Trim().TrimEnd('.');
        // A name that IDN mapping rejects is kept as typed, in lowercase.
        try { return new IdnMapping().GetAscii(host).ToLowerInvariant(); }
        catch (ArgumentException) { return host.ToLowerInvariant(); }
    }

    private static void Prune(long now)
    {
        foreach (var entry in Cache)
            if (entry.Value.Expiry <= now) Cache.TryRemove(entry.Key, out _);
        // If the cache is still full after expired entries are dropped, it is emptied completely
        // rather than evicting entries one by one.
        if (Cache.Count >= MaxCacheEntries) Cache.Clear();
    }
}
