using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

namespace SNIAndYarp.WAF;

/// <summary>
/// Proof-of-work challenges and the signed pass tokens stored in the _waf_challenge cookie.
/// A challenge is solved by a nonce whose SHA256("{challengeId}:{nonce}") in lower-case hex starts
/// with GetDifficulty() zeros. Tokens are "{challenge}.{kind}.{expiryUnix}.{hmac}", bound to the
/// client IP through the HMAC and valid for one hour.
/// </summary>
public static class WafChallengeService
{
    private const int Difficulty = 4;
    private static readonly TimeSpan ChallengeLifetime = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan TokenLifetime = TimeSpan.FromHours(1);
    private static readonly byte[] _key = RandomNumberGenerator.GetBytes(32);
    private static readonly ConcurrentDictionary<string, DateTime> _challenges = new();

    public static string CreateChallenge()
    {
        var id = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        _challenges[id] = DateTime.UtcNow;
        return id;
    }

    public static int GetDifficulty() => Difficulty;

    public static string GenerateSignedToken(string challenge, string kind, string ip)
    {
        var expiry = DateTimeOffset.UtcNow.Add(TokenLifetime).ToUnixTimeSeconds();
        var payload = challenge + "." + kind + "." + expiry;
        return payload + "." + Sign(payload, ip);
    }

    /// <summary>
    /// Valid when the signature matches this IP and the token has not expired; the second value
    /// tells whether it came from a CAPTCHA or turnstile ("captcha-verified").
    /// </summary>
    public static (bool Valid, bool TurnstileVerified) ValidateTokenEx(string? token, string ip)
    {
        if (string.IsNullOrEmpty(token)) return (false, false);
        var parts = token.Split('.');
        if (parts.Length != 4 || !long.TryParse(parts[2], out var expiry)) return (false, false);
        if (DateTimeOffset.UtcNow.ToUnixTimeSeconds() > expiry) return (false, false);
        var payload = parts[0] + "." + parts[1] + "." + parts[2];
        var expected = Encoding.ASCII.GetBytes(Sign(payload, ip));
        if (!CryptographicOperations.FixedTimeEquals(expected, Encoding.ASCII.GetBytes(parts[3]))) return (false, false);
        return (true, parts[1] == "captcha-verified");
    }

    /// <summary>Each challenge can be redeemed once and only before it expires.</summary>
    public static (bool IsValid, string? Token) VerifyPowAndSign(string challengeId, string nonce, string ip)
    {
        if (!_challenges.TryRemove(challengeId, out var created) || DateTime.UtcNow - created > ChallengeLifetime)
            return (false, null);
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(challengeId + ":" + nonce))).ToLowerInvariant();
        if (!hash.StartsWith(new string('0', Difficulty), StringComparison.Ordinal))
            return (false, null);
        return (true, GenerateSignedToken(challengeId, "pow", ip));
    }

    private static string Sign(string payload, string ip) =>
        Convert.ToHexString(HMACSHA256.HashData(_key, Encoding.UTF8.GetBytes(payload + "|" + ip))).ToLowerInvariant();

    public static void Cleanup()
    {
        var cutoff = DateTime.UtcNow - ChallengeLifetime;
        foreach (var (id, created) in _challenges)
            if (created < cutoff) _challenges.TryRemove(id, out _);
    }
}
