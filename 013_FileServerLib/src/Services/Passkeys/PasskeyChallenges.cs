using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace FileServerLib.Services.Passkeys;

/// <summary>
/// The challenges a passkey ceremony is in flight under.
///
/// A challenge is what makes a ceremony's response non-replayable: the browser signs
/// over exactly the bytes the server asked it to, so an assertion recorded before is
/// over a challenge that no longer exists.
///
/// Two things make that real, and a third is what keeps it honest:
/// - A challenge is consumed on use, whether or not the ceremony succeeds. A failed
///   assertion against a challenge still removes it, so an attacker cannot hammer one
///   challenge with guesses.
/// - It expires. A five-minute ceremony a client walked away from does not sit in the
///   dictionary for ever; it is unusable, not slow.
///
/// The third is that the set is bounded under attack — see <see cref="Issue"/>.
/// </summary>
internal sealed class PasskeyChallenges
{
    /// <summary>How long a ceremony has to be answered. Generous enough for a browser's
    /// own patience with a prompt it might show for a while; short enough that an unused
    /// challenge is not a resource.</summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(5);

    /// <summary>The ceiling on challenges outstanding at once — an attacker can ask for
    /// as many challenges as they like, so an unbounded set is an unbounded one, and a
    /// sweep over an unbounded one is an unbounded sweep on every request.</summary>
    private const int MaxPending = 20_000;

    /// <summary>Outstanding challenges, keyed by a digest of the challenge.</summary>
    private readonly ConcurrentDictionary<string, Pending> _pending =
        new ConcurrentDictionary<string, Pending>(StringComparer.Ordinal);

    /// <summary>The time source that issue and expiry are measured against.</summary>
    public Func<DateTime> Clock { get; set; } = () => DateTime.UtcNow;

    /// <summary>
    /// Includes expired challenges not yet purged.
    /// </summary>
    public int Count => _pending.Count;

    /// <summary>Issues a challenge for <paramref name="username"/> (null for an
    /// authentication challenge). 32 random bytes — the WebAuthn minimum is 16.</summary>
    public string Issue(PasskeyCeremony kind, string? username, string rpId)
    {
        var now = Clock();
        // Sweeping only from half the ceiling keeps a quiet server from scanning the dictionary on
        // every issue.
        if (_pending.Count >= MaxPending / 2)
            Purge(now);

        // One ceremony per account at a time: re-issuing supersedes the last challenge
        // rather than leaving both valid. Anonymous authentication challenges never
        // supersede each other.
        if (kind == PasskeyCeremony.Registration && username != null)
            foreach (var entry in _pending)
                if (entry.Value.Kind == PasskeyCeremony.Registration
                    && string.Equals(entry.Value.Username, username, StringComparison.Ordinal))
                    _pending.TryRemove(entry.Key, out _);

        // Base64Url of 32 bytes is 43 characters, without padding.
        var bytes = RandomNumberGenerator.GetBytes(32);
        // Added after the supersede loop, so the new challenge is never swept by it.
        _pending[KeyOf(bytes)] = new Pending(kind, username, rpId, now, now + Lifetime);
        return Base64Url.Encode(bytes);
    }

    /// <summary>
    /// Consumes a challenge: it is removed whether the ceremony will succeed or not, so
    /// a bad attestation against it spends the challenge instead of leaving it to retry.
    /// Returns null for a challenge that was never issued, is already spent, has
    /// expired, or was issued for a different ceremony — and reports which, since an
    /// expired challenge is worth telling the member something about and a forged one
    /// is not.
    /// </summary>
    public Pending? Consume(byte[] challenge, PasskeyCeremony kind, out bool expired)
    {
        expired = false;
        // No other length was ever issued; this returns before touching the dictionary, leaving
        // expired false.
        if (challenge.Length != 32) return null;

        // TryRemove is atomic: of two concurrent consumes of one challenge, only one gets it.
        if (!_pending.TryRemove(KeyOf(challenge), out var pending))
            return null;

        // A challenge is already expired at exactly ExpiresUtc. It has been removed by now either
        // way.
        if (pending.ExpiresUtc <= Clock())
        {
            expired = true;
            return null;
        }

        // A challenge presented for the wrong ceremony is spent too, with expired left false.
        return pending.Kind == kind ? pending : null;
    }

    /// <summary>Drops every expired challenge, then the oldest tenth of the ceiling if
    /// the set is still at it. Removing a valid challenge costs at most one retry, so
    /// evicting the oldest is cheap and keeps the set bounded under attack rather than
    /// letting it grow without limit.</summary>
    private void Purge(DateTime now)
    {
        foreach (var entry in _pending)
            if (entry.Value.ExpiresUtc <= now)
                _pending.TryRemove(entry.Key, out _);

        // Reached only if the expiry sweep was not enough: 20,000 live entries drop to 18,000, the
        // oldest by CreatedUtc going first.
        if (_pending.Count >= MaxPending)
            foreach (var entry in Enumerable.Take(
                _pending.OrderBy(p => p.Value.CreatedUtc), MaxPending / 10))
                _pending.TryRemove(entry.Key, out _);
    }

    /// <summary>The dictionary key: a digest of the challenge, so the raw, signed-over
    /// bytes are never held longer than a ceremony.</summary>
    private static string KeyOf(byte[] challenge) => Convert.ToHexString(SHA256.HashData(challenge));

    internal sealed record Pending(
        PasskeyCeremony Kind,
        string? Username,
        string RpId,
        DateTime CreatedUtc,
        DateTime ExpiresUtc);
}
