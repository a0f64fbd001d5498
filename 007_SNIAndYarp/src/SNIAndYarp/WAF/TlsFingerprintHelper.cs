using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

namespace SNIAndYarp.WAF;

/// <summary>
/// JA3 fingerprints of TLS ClientHellos (MD5 of "version,ciphers,extensions,curves,pointFormats",
/// GREASE values left out) and per-IP tracking: an IP showing many different fingerprints in a
/// short time is rotating clients, and known malware/tool fingerprints are flagged.
/// </summary>
public static class TlsFingerprintHelper
{
    private static readonly HashSet<string> _knownBad = new(StringComparer.OrdinalIgnoreCase)
    {
        "e7d705a3286e19ea42f587b344ee6865", // Tor client
        "6734f37431670b3ab4292b8f60f29984", // Trickbot
        "4d7a28d6f2263ed61de88ca66eb011e3", // Emotet
        "72a589da586844d7f0818ce684948eea", // Metasploit
        "a0e9f5d64349fb13191bc781f81f42e1", // Dridex
    };

    private sealed class IpFingerprints
    {
        public readonly Dictionary<string, DateTime> Seen = new(StringComparer.OrdinalIgnoreCase);
        public string Last = string.Empty;
        public DateTime LastSeen;
    }

    private static readonly TimeSpan Window = TimeSpan.FromMinutes(10);
    private static readonly ConcurrentDictionary<string, IpFingerprints> _byIp = new();

    public sealed record AnalysisResult(bool IsAnomaly, string Reason, Ja3ThreatLevel ThreatLevel);

    public static string? ComputeJa3Hash(byte[] buffer, int length)
    {
        try
        {
            if (length < 43 || buffer[0] != 0x16 || buffer[5] != 0x01) return null;
            var version = (buffer[9] << 8) | buffer[10];
            var pos = 43;
            pos += 1 + buffer[pos];
            var cipherLen = (buffer[pos] << 8) | buffer[pos + 1];
            pos += 2;
            var ciphers = new List<int>();
            for (var i = 0; i < cipherLen; i += 2) ciphers.Add((buffer[pos + i] << 8) | buffer[pos + i + 1]);
            pos += cipherLen;
            pos += 1 + buffer[pos];
            var extensions = new List<int>();
            var curves = new List<int>();
            var formats = new List<int>();
            if (pos + 2 <= length)
            {
                var extEnd = Math.Min(length, pos + 2 + ((buffer[pos] << 8) | buffer[pos + 1]));
                pos += 2;
                while (pos + 4 <= extEnd)
                {
                    var type = (buffer[pos] << 8) | buffer[pos + 1];
                    var len = (buffer[pos + 2] << 8) | buffer[pos + 3];
                    var data = pos + 4;
                    if (!IsGrease(type)) extensions.Add(type);
                    if (type == 10 && data + 2 <= extEnd)
                    {
                        var listLen = (buffer[data] << 8) | buffer[data + 1];
                        for (var i = 0; i < listLen && data + 3 + i < extEnd; i += 2)
                            curves.Add((buffer[data + 2 + i] << 8) | buffer[data + 3 + i]);
                    }
                    else if (type == 11 && data < extEnd)
                    {
                        for (var i = 0; i < buffer[data] && data + 1 + i < extEnd; i++) formats.Add(buffer[data + 1 + i]);
                    }
                    pos = data + len;
                }
            }
            var text = version + "," + Join(ciphers) + "," + Join(extensions) + "," + Join(curves) + "," + string.Join("-", formats);
            return Convert.ToHexString(MD5.HashData(Encoding.ASCII.GetBytes(text))).ToLowerInvariant();
        }
        catch (IndexOutOfRangeException)
        {
            return null;
        }
    }

    private static bool IsGrease(int value) => (value & 0x0f0f) == 0x0a0a && (value >> 8) == (value & 0xff);

    private static string Join(List<int> values) => string.Join("-", values.Where(v => !IsGrease(v)));

    public static bool IsKnownBadJa3(string ja3) => _knownBad.Contains(ja3);

    /// <summary>
    /// Records the fingerprint for the IP. Known bad: High. Ten or more distinct fingerprints in
    /// ten minutes: High; five or more: Medium.
    /// </summary>
    public static AnalysisResult AnalyzeConnection(string ip, string ja3)
    {
        var entry = _byIp.GetOrAdd(ip, _ => new IpFingerprints());
        int distinct;
        lock (entry)
        {
            var now = DateTime.UtcNow;
            entry.Seen[ja3] = now;
            entry.Last = ja3;
            entry.LastSeen = now;
            foreach (var old in entry.Seen.Where(kv => now - kv.Value > Window).Select(kv => kv.Key).ToList())
                entry.Seen.Remove(old);
            distinct = entry.Seen.Count;
        }
        if (IsKnownBadJa3(ja3))
            return new(true, "Known malicious TLS fingerprint", Ja3ThreatLevel.High);
        if (distinct >= 10)
            return new(true, $"{distinct} different TLS fingerprints from one IP in 10 minutes", Ja3ThreatLevel.High);
        if (distinct >= 5)
            return new(true, $"{distinct} different TLS fingerprints from one IP in 10 minutes", Ja3ThreatLevel.Medium);
        return new(false, string.Empty, Ja3ThreatLevel.None);
    }

    /// <summary>The fingerprint last seen from this IP by the SNI router, for the HTTP-level rules.</summary>
    public static string? GetLastJa3(string ip) =>
        _byIp.TryGetValue(ip, out var entry) && DateTime.UtcNow - entry.LastSeen < Window ? entry.Last : null;

    public static void Cleanup()
    {
        var cutoff = DateTime.UtcNow - Window;
        foreach (var (ip, entry) in _byIp)
            if (entry.LastSeen < cutoff) _byIp.TryRemove(ip, out _);
    }
}
