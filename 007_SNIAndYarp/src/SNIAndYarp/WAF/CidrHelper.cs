/*
 * Turns CIDR strings into inclusive network and broadcast byte arrays, and tests whether an
 * address falls in a range by comparing byte by byte. Successful parses are cached under the exact
 * input string, ignoring case. Failed parses are not cached and are parsed again on each call.
 * Range matching, size and description are all built on the same parse.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace SNIAndYarp.WAF;

public static class CidrHelper
{
    private static readonly ConcurrentDictionary<string, CidrRange> _parseCache = new(
        StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Only checks for a '/'. Whether the text is a valid CIDR is left to TryParseCidr.
    /// </summary>
    public static bool IsCidr(string input)
    {
        return !string.IsNullOrEmpty(input) && input.Contains('/');
    }

    public static bool IsValidIpOrCidr(string input)
    {
        if (string.IsNullOrWhiteSpace(input))
            return false;

        if (IsCidr(input))
            return TryParseCidr(input, out _);

        return IPAddress.TryParse(input, out _);
    }
    public static bool TryParseCidr(string cidr, out CidrRange range)
{
    range = default;
    
    if (string.IsNullOrWhiteSpace(cidr))
        return false;
    
    // The cache key is the raw text, so inputs that differ only in surrounding spaces are cached
    // separately.
    if (_parseCache.TryGetValue(cidr, out range))
        return true;
    
    string[] parts = cidr.Split('/');
    if (parts.Length != 2)
        return false;

    if (!IPAddress.TryParse(parts[0].Trim(), out IPAddress? networkAddress))
        return false;

    if (!int.TryParse(parts[1].Trim(), out int prefixLength))
        return false;

    int maxPrefix = networkAddress.AddressFamily == AddressFamily.InterNetworkV6 ? 128 : 32;
    if (prefixLength < 0 || prefixLength > maxPrefix)
        return false;

    byte[] networkBytes = networkAddress.GetAddressBytes();
    byte[] networkMaskBytes = new byte[networkBytes.Length];
    byte[] broadcastBytes = new byte[networkBytes.Length];

    int bytesMask = prefixLength / 8;      // 0-16 IPv6 için, 0-4 IPv4 için
    int remainMask = prefixLength % 8;     // 0-7

    for (int i = 0; i < networkBytes.Length; i++)
    {
        if (i < bytesMask)
        {
            networkMaskBytes[i] = networkBytes[i];
            broadcastBytes[i] = networkBytes[i];
        }
        else if (i == bytesMask && remainMask > 0)
        {
            // Son byte: kalan bitleri hesapla
            byte mask = (byte)(255 << (8 - remainMask));
            networkMaskBytes[i] = (byte)(networkBytes[i] & mask);
            broadcastBytes[i] = (byte)(networkBytes[i] | (~mask & 255));
        }
        else
        {
            networkMaskBytes[i] = 0;
            broadcastBytes[i] = 255;
        }
    }

    range = new CidrRange
    {
        NetworkAddress = new IPAddress(networkMaskBytes),
        BroadcastAddress = new IPAddress(broadcastBytes),
        PrefixLength = prefixLength,
        NetworkBytes = networkMaskBytes,
        BroadcastBytes = broadcastBytes,
        Original = cidr
    };

    _parseCache.TryAdd(cidr, range);
    return true;
}

    public static bool IsInRange(string ip, string cidr)
    {
        if (!IPAddress.TryParse(ip, out IPAddress? ipAddress))
            return false;

        if (!TryParseCidr(cidr, out CidrRange range))
            return false;

        return IsInRange(ipAddress, range);
    }

    public static bool IsInRange(IPAddress ip, CidrRange range)
    {
        byte[] ipBytes = ip.GetAddressBytes();

        // When the address families differ, there is no match. For example, an IPv4-mapped IPv6
        // address (16 bytes) never matches an IPv4 range.
        if (ipBytes.Length != range.NetworkBytes.Length)
            return false;

        for (int i = 0; i < ipBytes.Length; i++)
        {
            // A per-byte bounds check is enough here. Bytes before the prefix boundary have equal
            // network and broadcast values, the boundary byte spans a contiguous interval, and the
            // bytes after it span 0 to 255.
            if (ipBytes[i] < range.NetworkBytes[i] || ipBytes[i] > range.BroadcastBytes[i])
                return false;
        }

        return true;
    }

    public static string? MatchAnyCidr(string ip, IEnumerable<string> cidrList)
    {
        if (string.IsNullOrEmpty(ip) || cidrList == null)
            return null;

        if (!IPAddress.TryParse(ip, out IPAddress? ipAddress))
            return null;

        // Entries that fail to parse are skipped. The first matching entry in list order is
        // returned exactly as written in the list.
        foreach (string cidr in cidrList)
        {
            if (TryParseCidr(cidr, out CidrRange range) && IsInRange(ipAddress, range))
                return cidr;
        }

        return null;
    }

    public static long GetRangeSize(string cidr)
    {
        if (!TryParseCidr(cidr, out CidrRange range))
            return 0;

        // The count includes the network and broadcast addresses. For example, /20 on IPv4 gives
        // 12 host bits, which is 4096. An IPv6 /64 has 64 host bits and is capped at
        // long.MaxValue. Input that fails to parse gives 0.
        int hostBits = range.NetworkBytes.Length * 8 - range.PrefixLength;
        if (hostBits >= 63)
            return long.MaxValue;

        return 1L << hostBits;
    }

    public static string Describe(string cidr)
    {
        if (!TryParseCidr(cidr, out CidrRange range))
            return cidr;

        long size = GetRangeSize(cidr);
        return $"{range.NetworkAddress}/{range.PrefixLength} ({size:N0} IPs)";
    }

    /// <summary>
    /// CIDR parse cache'ini temizler.
    /// </summary>
    public static void ClearCache()
    {
        // Later calls parse again and refill the cache entry by entry.
        _parseCache.Clear();
    }
}
