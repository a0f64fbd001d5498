/*
 * Loads TLS server certificates from PEM files in a cache directory and keeps them in process-wide
 * caches keyed by hostname. Subdomains of configured wildcard roots share the root's key. A lookup
 * normalizes the name, checks a short-lived negative cache of failed loads, then lazily loads and
 * validates the leaf, private key and chain into an SslStreamCertificateContext or
 * X509Certificate2. Installs and replacements swap cache entries under a per-key lock and queue
 * the old objects; DisposeRetired later disposes them once a grace period has passed, no lease
 * holds them and the cache no longer references them. Cache keys and PEM file names depend on the
 * set passed to InitWildcardSet, and until that call every name is its own key.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;
using SNIAndYarp.Helpers;

namespace SNIAndYarp.Services;

public class CertificateService
{
    /// <summary>
    /// One context per cache key. ExecutionAndPublication means concurrent handshakes for the same
    /// key run the file load once. A Lazy whose value comes out null is removed again by the lookup
    /// that saw it.
    /// </summary>
    static readonly ConcurrentDictionary<string, Lazy<SslStreamCertificateContext>> _certContexts =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Leaf certificates per cache key, filled independently of _certContexts, so a lookup by
    /// GetCertificate parses the PEM file on its own and gets a separate object from the context's
    /// target.
    /// </summary>
    public static ConcurrentDictionary<string, Lazy<X509Certificate2>> _certificates =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Per-key lock objects that serialize file writes and cache swaps for one key. They are never
    /// removed, so there is one per key ever installed.
    /// </summary>
    static readonly ConcurrentDictionary<string, object> _certificateInstallLocks =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Negative cache mapping a cache key to the UTC time its failure entry expires.
    /// </summary>
    static readonly ConcurrentDictionary<string, DateTime> _loadFailures =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Example: a failed load at 12:00:00 makes every lookup for that key return null without
    /// touching disk until 12:00:30.
    /// </summary>
    static readonly TimeSpan NegativeCacheTtl = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Resolved and created only once, on first access to CertCacheDirectory.
    /// </summary>
    static readonly Lazy<string> _certCacheDirectory = new(ResolveCertCacheDirectory);

    /// <summary>
    /// An expired entry counts as absent and is removed with the key/value overload, so a newer
    /// failure recorded concurrently under the same key is not deleted by mistake.
    /// </summary>
    static bool IsInNegativeCache(string cacheKey)
    {
        if (!_loadFailures.TryGetValue(cacheKey, out var expiresAt))
            return false;

        if (expiresAt > DateTime.UtcNow)
            return true;

        _loadFailures.TryRemove(new KeyValuePair<string, DateTime>(cacheKey, expiresAt));
        return false;
    }

    /// <summary>
    /// Sweeps expired failures for keys that are never looked up again. Enumerating a
    /// ConcurrentDictionary tolerates concurrent writes, and TryRemove(entry) removes only if the
    /// value is still the one seen.
    /// </summary>
    public static void PruneExpiredLoadFailures()
    {
        var now = DateTime.UtcNow;
        foreach (var entry in _loadFailures)
        {
            if (entry.Value <= now)
                _loadFailures.TryRemove(entry);
        }
    }

    /// <summary>
    /// A success clears the key's failure; a failure sets or pushes its expiry to now plus
    /// NegativeCacheTtl.
    /// </summary>
    static void RecordLoadResult(string cacheKey, bool loaded)
    {
        if (loaded)
        {
            _loadFailures.TryRemove(cacheKey, out _);
            return;
        }

        _loadFailures[cacheKey] = DateTime.UtcNow + NegativeCacheTtl;
    }

    public static string CertCacheDirectory => _certCacheDirectory.Value;

    /// <summary>
    /// Precedence: the configured secret, then certcache under the application base directory if it
    /// exists, then certcache under the working directory if it exists, otherwise the
    /// base-directory path, which is then created.
    /// </summary>
    static string ResolveCertCacheDirectory()
    {
        var configured = Secrets.TryGet("CERTCACHE_DIR");
        var baseDir = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "certcache"));
        var cwdDir = Path.GetFullPath(Path.Combine(Directory.GetCurrentDirectory(), "certcache"));

        string chosen;
        if (!string.IsNullOrWhiteSpace(configured))
            chosen = Path.GetFullPath(configured!);
        else if (Directory.Exists(baseDir))
            chosen = baseDir;
        else if (Directory.Exists(cwdDir))
            chosen = cwdDir;
        else
            chosen = baseDir;

        // No-op when the directory already exists.
        Directory.CreateDirectory(chosen);

        var pemCount = 0;
        // The file count is only for the log line, so enumeration errors are ignored.
        try { pemCount = Directory.EnumerateFiles(chosen, "*.pem").Count(); } catch { }
        AppLogger.LogInformation($"certcache klasörü: {chosen} ({pemCount} pem)");

        // Warns when both candidate folders exist and differ, because only the chosen one is ever
        // read.
        if (!string.Equals(baseDir, cwdDir, StringComparison.Ordinal)
            && Directory.Exists(baseDir) && Directory.Exists(cwdDir))
        {
            AppLogger.LogWarning(
                $"İki farklı certcache klasörü var: {baseDir} ve {cwdDir}. Kullanılan: {chosen}. Diğerindeki sertifikalar görülmez; birleştirin veya LTN_CERTCACHE_DIR ile açıkça seçin.");
        }

        return chosen;
    }

    /// <summary>
    /// Replaces the whole set with one reference assignment, so readers see either the old or the
    /// new set. Entries are normalized to match normalized lookups, and an invalid entry makes
    /// NormalizeHostname throw, leaving the previous set in place.
    /// </summary>
    public static void InitWildcardSet(IEnumerable<string> wildcards)
    {
        _wildcardSet = new HashSet<string>(wildcards.Select(NormalizeHostname), StringComparer.OrdinalIgnoreCase);
    }

    static HashSet<string>? _wildcardSet;
    /// <summary>
    /// Lowercase labels of letters, digits and hyphens, no hyphen at either end of a label and no
    /// empty labels. "a-b.example" matches; "-a.example" and "*.example" do not.
    /// </summary>
    static readonly Regex SafeHostname =
        new(@"^[a-z0-9](?:[a-z0-9-]*[a-z0-9])?(?:\.[a-z0-9](?:[a-z0-9-]*[a-z0-9])?)*$",
            RegexOptions.Compiled);
    /// <summary>
    /// Certificates within three days of NotAfter count as expiring (see IsExpiringSoon).
    /// </summary>
    public static readonly TimeSpan RenewBeforeExpiry = TimeSpan.FromDays(3);
    /// <summary>
    /// Minimum age of a retired object before DisposeRetired may dispose it.
    /// </summary>
    static readonly TimeSpan RetireGrace = TimeSpan.FromMinutes(10);
    /// <summary>
    /// A retired object still leased after this long is dropped from the queue without being
    /// disposed.
    /// </summary>
    static readonly TimeSpan RetireGiveUp = TimeSpan.FromHours(24);
    /// <summary>
    /// Retired contexts and certificates with the UTC time they were queued.
    /// </summary>
    static readonly ConcurrentQueue<(object Item, DateTime RetiredAt)> _retired = new();
    /// <summary>
    /// Weak table keyed by object reference, so a lease counter never keeps its context or
    /// certificate alive.
    /// </summary>
    static readonly ConditionalWeakTable<object, LeaseCount> _leases = new();

    /// <summary>
    /// Appended as a root by FixPemChain.
    /// </summary>
    const string _aaaCertificateServicesRoot = """
        -----BEGIN CERTIFICATE-----
        MIIEMjCCAxqgAwIBAgIBATANBgkqhkiG9w0BAQUFADB7MQswCQYDVQQGEwJHQjEb
        MBkGA1UECAwSR3JlYXRlciBNYW5jaGVzdGVyMRAwDgYDVQQHDAdTYWxmb3JkMRow
        GAYDVQQKDBFDb21vZG8gQ0EgTGltaXRlZDEhMB8GA1UEAwwYQUFBIENlcnRpZmlj
        YXRlIFNlcnZpY2VzMB4XDTA0MDEwMTAwMDAwMFoXDTI4MTIzMTIzNTk1OVowezEL
        MAkGA1UEBhMCR0IxGzAZBgNVBAgMEkdyZWF0ZXIgTWFuY2hlc3RlcjEQMA4GA1UE
        BwwHU2FsZm9yZDEaMBgGA1UECgwRQ29tb2RvIENBIExpbWl0ZWQxITAfBgNVBAMM
        GEFBQSBDZXJ0aWZpY2F0ZSBTZXJ2aWNlczCCASIwDQYJKoZIhvcNAQEBBQADggEP
        ADCCAQoCggEBAL5AnfRu4ep2hxxNRUSOvkbIgwadwSr+GB+O5AL686tdUIoWMQua
        BtDFcCLNSS1UY8y2bmhGC1Pqy0wkwLxyTurxFa70VJoSCsN6sjNg4tqJVfMiWPPe
        3M/vg4aijJRPn2jymJBGhCfHdr/jzDUsi14HZGWCwEiwqJH5YZ92IFCokcdmtet4
        YgNW8IoaE+oxox6gmf049vYnMlhvB/VruPsUK6+3qszWY19zjNoFmag4qMsXeDZR
        rOme9Hg6jc8P2ULimAyrL58OAd7vn5lJ8S3frHRNG5i1R8XlKdH5kBjHYpy+g8cm
        ez6KJcfA3Z3mNWgQIJ2P2N7Sw4ScDV7oL8kCAwEAAaOBwDCBvTAdBgNVHQ4EFgQU
        oBEKIz6W8Qfs4q8p74Klf9AwpLQwDgYDVR0PAQH/BAQDAgEGMA8GA1UdEwEB/wQF
        MAMBAf8wewYDVR0fBHQwcjA4oDagNIYyaHR0cDovL2NybC5jb21vZG9jYS5jb20v
        QUFBQ2VydGlmaWNhdGVTZXJ2aWNlcy5jcmwwNqA0oDKGMGh0dHA6Ly9jcmwuY29t
        b2RvLm5ldC9BQUFDZXJ0aWZpY2F0ZVNlcnZpY2VzLmNybDANBgkqhkiG9w0BAQUF
        AAOCAQEACFb8AvCb6P+k+tZ7xkSAzk/ExfYAWMymtrwUSWgEdujm7l3sAg9g1o1Q
        GE8mTgHj5rCl7r+8dFRBv/38ErjHT1r0iWAFf2C3BUrz9vHCv8S5dIa2LX1rzNLz
        Rt0vxuBqw8M0Ayx9lt1awg6nCpnBBYurDC/zXDrPbDdVCYfeU0BsWO/8tqtlbgT2
        G9w84FoVxp7Z8VlIMCFlA2zs6SFz7JsDoeA3raAVGI/6ugLOpyypEBMs1OUIJqsi
        l2D4kF501KKaU73yqWjgom7C12yxow+ev+to51byrvLjKzg6CYG1a4XXvi3tPxq3
        smPi9WIsgtRqAEFQ8TmDn5XpNpaYbg==
        -----END CERTIFICATE-----
        """;

    /// <summary>
    /// Inserted by FixPemChain in place of an R46 block whose issuer is not the AAA name.
    /// </summary>
    const string _sectigoR46AaaCrossSigned = """
        -----BEGIN CERTIFICATE-----
        MIIFeTCCBGGgAwIBAgIRAON8oulwHjOcLz+w7TYP+QowDQYJKoZIhvcNAQEMBQAw
        ezELMAkGA1UEBhMCR0IxGzAZBgNVBAgMEkdyZWF0ZXIgTWFuY2hlc3RlcjEQMA4G
        A1UEBwwHU2FsZm9yZDEaMBgGA1UECgwRQ29tb2RvIENBIExpbWl0ZWQxITAfBgNV
        BAMMGEFBQSBDZXJ0aWZpY2F0ZSBTZXJ2aWNlczAeFw0yMTAzMjIwMDAwMDBaFw0y
        ODEyMzEyMzU5NTlaMF8xCzAJBgNVBAYTAkdCMRgwFgYDVQQKEw9TZWN0aWdvIExp
        bWl0ZWQxNjA0BgNVBAMTLVNlY3RpZ28gUHVibGljIFNlcnZlciBBdXRoZW50aWNh
        dGlvbiBSb290IFI0NjCCAiIwDQYJKoZIhvcNAQEBBQADggIPADCCAgoCggIBAJO+
        1TZSddgBI6AcR0JJ7mO2tyH9xJXVSCsmfBRTENp5/Su3LaTULPrqMt1Jwrm9D0g9
        e1qYVK+eXTF0Twf8UCHdpM9oTxsSY20lmUwqmfNIMGH6gXwepwhK3D4rHB8YTHGq
        NYyt+G7oO0rZ5ZQC1omEE6ptyE8zzFCWN5Iz3F+I559U2UjwmEPWZv2fFzhDxQFR
        C9fjIw8UXVsU50u+3fTI2gM30dY5oSFRMIOwbdcwTpZbkfBwJKu/RYFkQw29ITov
        POmeDcsgtUInzNpvm+5kMJA5zZNlgSExtSNQMzci4zjt+DEwzEX+YvnRXTJ5Qoff
        asxWGUBNzqq7+bV2SZTxJ/iRpYPlBrNjDoDc4BJVgKY7ZrQ5hy3I8NDRFOnkDU0O
        9l1XcsU7HEdWneLV+4FhjMxNgJA0W7fXFHXc2ARIn8DBKIi06RzKp7HxVrd7SUxZ
        5SAVqIQCKfo4lGmaSQaPzR95FBcSDIN63h+xl+75l3gopMhEkul9JgWmWHKbeRPY
        EV+uxThiNGiyhjCO+JBhnjJs9Qc2zaJMbuyKNu3y5pkVRHDDfLycOcC04Wv3gyUj
        V9kSgOVJ8HUP743rHJtUKLQhPPx8Cv/ve2t1/4sdoBkFq/r4K4FC6Di6u/uq/T3g
        88rfTpeXKe3zGFbppZasvcOQmLLg+aLUpkdDfG3PAgMBAAGjggESMIIBDjAfBgNV
        HSMEGDAWgBSgEQojPpbxB+zirynvgqV/0DCktDAdBgNVHQ4EFgQUVnNYZJX5khqw
        EioEYnmhQBWIIUkwDgYDVR0PAQH/BAQDAgGGMA8GA1UdEwEB/wQFMAMBAf8wHQYD
        VR0lBBYwFAYIKwYBBQUHAwEGCCsGAQUFBwMCMBEGA1UdIAQKMAgwBgYEVR0gADBD
        BgNVHR8EPDA6MDigNqA0hjJodHRwOi8vY3JsLmNvbW9kb2NhLmNvbS9BQUFDZXJ0
        aWZpY2F0ZVNlcnZpY2VzLmNybDA0BggrBgEFBQcBAQQoMCYwJAYIKwYBBQUHMAGG
        GGh0dHA6Ly9vY3NwLmNvbW9kb2NhLmNvbTANBgkqhkiG9w0BAQwFAAOCAQEAb4vt
        uZg8PWAa0lgAusUl8y+IOWge+1L0vIq/RE3v8qWEG+3VIYC+eBEHe7WktMIy6r2P
        hHDYzJUEz989WqGmv2jODKWPpi30xsXuZ14P5QgZbuk4dOB2clWRj/c/KcGSMqRe
        u9XUFDBX+51KAfcyFmPGemtGXpe04Fi66Eat51d3+2UzFpawIyS88IENxVdMVHk5
        0+tECA/n7l9V+tlqFdvDQgpTRXUa1D300fnvQTjxyt3MUTIvODjBiGUfrZyIMqed
        pokZEA7DSBc0u9LpgxcPPrrxzSZ8jf086I9Vb4Ndb9bZfVZRCovhUBTvjI4UUeQb
        MGjnzXc3hXnVJYzbVQ==
        -----END CERTIFICATE-----
        """;

    #region Public Wrapper Methods

    /// <summary>
    /// Exact, case-insensitive match only. The argument is not normalized here, so a trailing dot
    /// or surrounding spaces make it miss.
    /// </summary>
    public static bool IsWildcardRootDomain(string domain)
    {
        return !string.IsNullOrWhiteSpace(domain)
               && _wildcardSet != null
               && _wildcardSet.Contains(domain);
    }

    /// <summary>
    /// Dot-boundary suffix match: with root "tunnel.example", "tunnel.example" and
    /// "a.b.tunnel.example" match but "xtunnel.example" does not. A supplied roots list replaces
    /// the wildcard set and is used without normalizing.
    /// </summary>
    public static bool IsPlatformManagedDomain(string domain,
        IEnumerable<string>? roots = null)
    {
        if (string.IsNullOrWhiteSpace(domain)) return false;

        var managedRoots = roots ?? _wildcardSet;
        if (managedRoots == null) return false;

        foreach (var root in managedRoots)
        {
            if (string.IsNullOrWhiteSpace(root)) continue;

            if (domain.Equals(root, StringComparison.OrdinalIgnoreCase)
                || domain.EndsWith("." + root, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    /// <summary>
    /// ToUniversalTime treats a value of unspecified kind as local time. Example: a NotAfter two
    /// days from now is within the three-day window, so this returns true.
    /// </summary>
    public static bool IsExpiringSoon(DateTime notAfter)
    {
        return notAfter.ToUniversalTime() <= DateTime.UtcNow + RenewBeforeExpiry;
    }

    /// <summary>
    /// Loads each host through GetCertificate, which can record negative-cache entries. A host with
    /// no matching certificate makes this false, and an empty sequence gives true.
    /// </summary>
    public static bool AllCertificatesFresh(IEnumerable<string> domains)
    {
        return domains.All(host =>
            GetCertificate(host) is { } cert && !IsExpiringSoon(cert.NotAfter));
    }

    /// <summary>
    /// Steps in order: trim whitespace, drop trailing dots, convert IDN labels to ASCII, lowercase,
    /// check the 253-character limit, check the pattern. Example: " Example.COM. " becomes
    /// "example.com". Every rejection is an ArgumentException, including ones thrown by IdnMapping.
    /// </summary>
    public static string NormalizeHostname(string domain)
    {
        if (string.IsNullOrWhiteSpace(domain))
            throw new ArgumentException("Hostname boş olamaz.", nameof(domain));

        var value = domain.Trim().TrimEnd('.');
        if (value.Length == 0)
            throw new ArgumentException("Hostname boş olamaz.", nameof(domain));

        value = new IdnMapping().GetAscii(value).ToLowerInvariant();
        if (value.Length > 253)
            throw new ArgumentException("Hostname 253 karakterden uzun olamaz.", nameof(domain));

        if (!SafeHostname.IsMatch(value))
            throw new ArgumentException("Hostname geçersiz karakter içeriyor: " + value, nameof(domain));

        return value;
    }

    /// <summary>
    /// Returns the wildcard root a name falls under, or the normalized name itself. Suffixes are
    /// tried from the first dot onward, so the longest configured root wins: with roots
    /// "tunnel.example" and "b.tunnel.example", "a.b.tunnel.example" maps to "b.tunnel.example". A
    /// deeper name such as "x.y.tunnel.example" still maps to "tunnel.example", and the later SAN
    /// check then decides whether the root's certificate covers it.
    /// </summary>
    static string GetCacheKey(string domain)
    {
        domain = NormalizeHostname(domain);
        if (_wildcardSet == null)
            return domain;

        // The span-based alternate lookup lets each suffix be tested without allocating a
        // substring.
        var set = _wildcardSet.GetAlternateLookup<ReadOnlySpan<char>>();

        if (set.Contains(domain.AsSpan()))
            return domain;

        var span = domain.AsSpan();

        for (var i = 0; i < span.Length; i++)
        {
            if (span[i] != '.') continue;

            var suffix = span[(i + 1)..];

            // Returns the entry as stored in the set rather than the probed slice.
            if (set.TryGetValue(suffix, out var wildcard))
                return wildcard;
        }

        return domain;
    }

    #endregion

    #region Public API for certificate management

    /// <summary>
    /// The path follows BuildPemPath, so subdomains of a wildcard root share the root's file.
    /// </summary>
    public static string GetPemPath(string domain)
    {
        domain = NormalizeHostname(domain);
        return BuildPemPath(GetCacheKey(domain), domain);
    }

    /// <summary>
    /// Reports true only for a context that is already loaded. It never reads the PEM file and
    /// never consults or changes the negative cache.
    /// </summary>
    public static bool IsCached(string domain)
    {
        domain = NormalizeHostname(domain);
        var cacheKey = GetCacheKey(domain);

        // Probing must not create cache entries and must not turn an unrelated
        // cached wildcard context into a positive: the certificate must actually
        // cover the requested name.
        if (_certContexts.TryGetValue(cacheKey, out var ctxLazy)
            && ctxLazy.IsValueCreated
            && ctxLazy.Value is { } ctx)
            return MatchesRequestedHostname(ctx.TargetCertificate, domain);

        return false;
    }

    // Wildcard SAN entries match subdomains only, never the bare root domain.
    static bool MatchesRequestedHostname(X509Certificate2 certificate, string domain)
    {
        // Common-name fallback is disabled, so only Subject Alternative Name entries count.
        if (certificate.MatchesHostname(domain, allowWildcards: true,
                allowCommonName: false)) return true;

        AppLogger.LogDebug(()
            => $"Certificate lookup | SAN does not cover {domain}, Thumbprint={certificate.Thumbprint}");
        return false;
    }

    /// <summary>
    /// Failed loads enter the negative cache, and a loaded certificate that does not cover the name
    /// gives null.
    /// </summary>
    public static SslStreamCertificateContext? GetCertificateContext(string domain)
    {
        return GetCertificateContextCore(domain, validateHostname: true);
    }

    // Like GetCertificateContext, but a failed load is not recorded in the
    // negative cache.
    public static SslStreamCertificateContext? TryGetCertificateContext(string domain)
    {
        return GetCertificateContextCore(domain, validateHostname: true, recordFailure: false);
    }

    /// <summary>
    /// Returns null unless the normalized root is in the wildcard set. The SAN check is skipped
    /// because the fallback is served for names the certificate may not list.
    /// </summary>
    public static SslStreamCertificateContext? GetFallbackCertificateContext(string platformRoot = "tunnel.example")
    {
        platformRoot = NormalizeHostname(platformRoot);

        // Only a platform wildcard root (e.g. *.tunnel.example) is a safe fallback
        // for unknown names; never fall back to another customer's certificate.
        if (!IsWildcardRootDomain(platformRoot))
            return null;

        return GetCertificateContextCore(platformRoot, validateHostname: false);
    }

    /// <summary>
    /// Flow: normalize, map to a cache key, short-circuit on a negative entry, load or reuse the
    /// cached Lazy, record the outcome, drop a null result, then apply the optional SAN check. Any
    /// exception, including one from normalizing or loading, is logged and turned into null.
    /// </summary>
    static SslStreamCertificateContext? GetCertificateContextCore(string domain, bool validateHostname,
        bool recordFailure = true)
    {
        try
        {
            domain = NormalizeHostname(domain);
            var cacheKey = GetCacheKey(domain);

            if (IsInNegativeCache(cacheKey))
                return null;

            // GetOrAdd may build several Lazy wrappers under contention, but only one is stored
            // and evaluated. The captured domain is that of the first caller; for a wildcard key
            // the path depends only on the key, and for any other key the key equals the domain.
            var lazy = _certContexts.GetOrAdd(cacheKey, key =>
                new Lazy<SslStreamCertificateContext>(() =>
                {
                    var pemPath = BuildPemPath(key, domain);
                    var isZeroSsl = pemPath.Contains("zerossl_");
                    AppLogger.LogDebug(()
                        => $"GetCertificateContext | Loading: {pemPath} (isZeroSsl={isZeroSsl})");
                    // Wildcard-root keys load without a hostname requirement so one certificate
                    // serves every subdomain. Other keys require the certificate to cover the
                    // requested domain.
                    return LoadCertificateContextFromPem(pemPath, null, isZeroSsl,
                        IsWildcardRootDomain(key) ? null : domain)!;
                }, LazyThreadSafetyMode.ExecutionAndPublication));

            SslStreamCertificateContext? context = lazy.Value;

            // With recordFailure false, a failure leaves the negative cache as it was, while a
            // success still clears the key.
            if (context != null || recordFailure)
                RecordLoadResult(cacheKey, context != null);

            // Removes only this exact Lazy, so an entry installed concurrently under the same key
            // survives. The next lookup reads the disk again once the negative entry has expired,
            // or right away when no failure was recorded.
            if (context == null)
                _certContexts.TryRemove(
                    new KeyValuePair<string, Lazy<SslStreamCertificateContext>>(cacheKey, lazy));

            // A context that loaded but does not cover this name stays cached for other names
            // under the key. Only this caller gets null.
            return context != null
                   && (!validateHostname || MatchesRequestedHostname(context.TargetCertificate, domain))
                ? context
                : null;
        }
        catch (Exception ex)
        {
            AppLogger.LogError(ex, "GetCertificateContext | Sertifika yüklenemedi: " + domain);
            return null;
        }
    }

    /// <summary>
    /// Same flow as GetCertificateContextCore over _certificates, except that failures are always
    /// recorded and the SAN check is always applied.
    /// </summary>
    public static X509Certificate2? GetCertificate(string domain)
    {
        try
        {
            domain = NormalizeHostname(domain);
            var cacheKey = GetCacheKey(domain);

            if (IsInNegativeCache(cacheKey))
                return null;

            var lazy = _certificates.GetOrAdd(cacheKey, key =>
                new Lazy<X509Certificate2>(() =>
                {
                    var pemPath = BuildPemPath(key, domain);
                    var isZeroSsl = pemPath.Contains("zerossl_");
                    return LoadCertificateFromPem(pemPath, null, isZeroSsl,
                        IsWildcardRootDomain(key) ? null : domain)!;
                }, LazyThreadSafetyMode.ExecutionAndPublication));

            X509Certificate2? certificate = lazy.Value;

            RecordLoadResult(cacheKey, certificate != null);

            if (certificate == null)
                _certificates.TryRemove(
                    new KeyValuePair<string, Lazy<X509Certificate2>>(cacheKey, lazy));

            return certificate != null && MatchesRequestedHostname(certificate, domain) ? certificate : null;
        }
        catch (Exception ex)
        {
            AppLogger.LogError(ex, "GetCertificate | Sertifika yüklenemedi: " + domain);
            return null;
        }
    }

    /// <summary>
    /// Validates the PEM text against the domain before touching disk, then under the key's lock
    /// writes it to pemFilePath through a temporary file and swaps both cache entries. Any failure
    /// is logged and returns false. Because the swap comes after the rename, a failed write leaves
    /// the caches unchanged.
    /// </summary>
    public static bool TryInstallCertificate(string domain, string? pemFilePath, string pem, bool isZeroSSl,
        out X509Certificate2? certificate)
    {
        certificate = null;

        try
        {
            domain = NormalizeHostname(domain);

            var cacheKey = GetCacheKey(domain);

            // An invalid, expired, key-less or non-matching PEM returns false here, and nothing is
            // written.
            var certData =
                LoadCertAndChainFromPem(null, pem, isZeroSSl, [domain]);

            if (!certData.HasValue)
                return false;

            var (leaf, chain) = certData.Value;

            var newCtx = BuildCertificateContext(leaf, chain);

            lock (_certificateInstallLocks.GetOrAdd(cacheKey, _ => new object()))
            {
                var directory = Path.GetDirectoryName(pemFilePath);

                if (!string.IsNullOrEmpty(directory))
                    Directory.CreateDirectory(directory);

                // A random suffix keeps temporary names of concurrent writers apart. CreateNew
                // below fails rather than reuse an existing file.
                var tempPath =
                    pemFilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";

                try
                {
                    using (var stream = new FileStream(
                        tempPath,
                        FileMode.CreateNew,
                        FileAccess.Write,
                        FileShare.None))
                    using (var writer = new StreamWriter(stream))
                    {
                        writer.Write(pem);
                        writer.Flush();

                        // Flush(true) also flushes operating-system buffers to disk before the
                        // rename makes the file visible.
                        stream.Flush(true);
                    }

                    // overwrite replaces any previous certificate file in a single move.
                    File.Move(tempPath, pemFilePath!, overwrite: true);
                }
                finally
                {
                    // Removes the temporary file only when the move did not happen; after a
                    // successful move it no longer exists.
                    if (File.Exists(tempPath))
                        File.Delete(tempPath);
                }

                ReplaceCacheEntries(cacheKey, newCtx, leaf);
            }

            certificate = leaf;

            AppLogger.LogInformation(
                $"Sertifika atomik olarak kuruldu: {domain}, Thumbprint={leaf.Thumbprint}");

            return true;
        }
        catch (Exception ex)
        {
            AppLogger.LogError(ex, "Sertifika kurulamadı: " + domain);
            return false;
        }
    }

    // Explicit invalidation for one host; disposal happens after a grace
    // period, not immediately.
    public static void InvalidateCacheEntry(string domain)
    {
        domain = NormalizeHostname(domain);
        var cacheKey = GetCacheKey(domain);

        if (_certContexts.TryRemove(cacheKey, out var oldCtx))
            Retire(oldCtx);
        if (_certificates.TryRemove(cacheKey, out var oldCert))
            Retire(oldCert);
        _loadFailures.TryRemove(cacheKey, out _);

        AppLogger.LogInformation($"Cache temizlendi: {domain}");
    }

    // Atomically replaces the cached entries for a key. The previously cached
    // objects are retired for deferred disposal instead of disposed immediately.
    static void ReplaceCacheEntries(string cacheKey,
        SslStreamCertificateContext context, X509Certificate2 leaf)
    {
        Lazy<SslStreamCertificateContext>? oldContext = null;
        Lazy<X509Certificate2>? oldLeaf = null;

        var newContext = new Lazy<SslStreamCertificateContext>(context);
        var newLeaf = new Lazy<X509Certificate2>(leaf);

        // Under contention the update delegate can run more than once; oldContext ends up holding
        // the value seen by the run that succeeded.
        _certContexts.AddOrUpdate(cacheKey, newContext, (_, old) =>
        {
            oldContext = old;
            return newContext;
        });

        _certificates.AddOrUpdate(cacheKey, newLeaf, (_, old) =>
        {
            oldLeaf = old;
            return newLeaf;
        });

        // A stale failure would otherwise hide the newly installed certificate for up to the TTL.
        _loadFailures.TryRemove(cacheKey, out _);

        Retire(oldContext);
        Retire(oldLeaf);
    }

    public static int RetiredCount => _retired.Count;

    /// <summary>
    /// Lazies never evaluated, or whose value is null, have nothing to dispose and are not queued.
    /// </summary>
    static void Retire<T>(Lazy<T>? lazy) where T : class
    {
        if (lazy is { IsValueCreated: true } && lazy.Value is { } obj)
            _retired.Enqueue((obj, DateTime.UtcNow));
    }

    // Releases the lease automatically when the connection's cancellation
    // token fires.
    public static void LeaseUntil(object? item, CancellationToken connectionClosed)
    {
        if (item == null || !connectionClosed.CanBeCanceled) return;

        AcquireLease(item);

        connectionClosed.Register(state => ReleaseLease(state!), item);
    }

    // Leases keep rotated or invalidated contexts out of the disposal queue
    // while they are still referenced (e.g. an established TLS session using
    // a retired certificate).
    #region Leases

    sealed class LeaseCount
    {
        /// <summary>
        /// Changed only through Interlocked and read with Volatile.Read.
        /// </summary>
        public int Count;
    }

    /// <summary>
    /// Leases are counted per object reference. Example: leasing one context twice gives the
    /// context count 2 and its target certificate count 2.
    /// </summary>
    public static void AcquireLease(object? item)
    {
        if (item == null) return;

        var lease = _leases.GetValue(item, _ => new LeaseCount());
        Interlocked.Increment(ref lease.Count);

        // A context lease also leases the context's target certificate.
        if (item is SslStreamCertificateContext context)
        {
            var certificateLease = _leases.GetValue(context.TargetCertificate, _ => new LeaseCount());
            Interlocked.Increment(ref certificateLease.Count);
        }
    }

    /// <summary>
    /// Mirrors AcquireLease. An object that was never leased has no counter and is left alone.
    /// </summary>
    public static void ReleaseLease(object? item)
    {
        if (item == null) return;

        if (_leases.TryGetValue(item, out var lease))
            Interlocked.Decrement(ref lease.Count);

        if (item is SslStreamCertificateContext context
            && _leases.TryGetValue(context.TargetCertificate, out var certificateLease))
            Interlocked.Decrement(ref certificateLease.Count);
    }

    static bool HasLease(object item)
    {
        return _leases.TryGetValue(item, out var lease) && Volatile.Read(ref lease.Count) > 0;
    }

    /// <summary>
    /// A context also counts as leased when only its target certificate holds a lease.
    /// </summary>
    static bool IsLeased(object item)
    {
        if (HasLease(item)) return true;

        return item is SslStreamCertificateContext context && HasLease(context.TargetCertificate);
    }

    #endregion

    // Disposes retired contexts once the grace period has passed and no cache
    // entry still references them. Items still leased are re-queued; after
    // RetireGiveUp they are dropped from the queue without being disposed.
    public static int DisposeRetired()
    {
        return DisposeRetired(RetireGrace);
    }

    /// <summary>
    /// The count snapshot bounds the loop, so entries re-queued during this pass are not revisited.
    /// Example with a 10-minute grace: an item retired at 12:00 is re-queued at 12:05; at 12:11, if
    /// unleased and no longer cached, its certificates are disposed; if still leased it is
    /// re-queued until 24 hours have passed, then dropped.
    /// </summary>
    internal static int DisposeRetired(TimeSpan grace)
    {
        var now = DateTime.UtcNow;
        HashSet<object>? live = null;
        var disposed = 0;
        var count = _retired.Count;

        for (var i = 0; i < count && _retired.TryDequeue(out var entry); i++)
        {
            if (now - entry.RetiredAt < grace)
            {
                _retired.Enqueue(entry);
                continue;
            }

            if (IsLeased(entry.Item))
            {
                // Something still holds the context (e.g. an established TLS
                // session). Re-check later instead of disposing under it.
                if (now - entry.RetiredAt < RetireGiveUp)
                    _retired.Enqueue(entry);

                continue;
            }

            // Built at most once per pass, and only when some entry gets this far.
            live ??= CollectLiveCertificateObjects();

            // An object that is back in the cache leaves the queue without being disposed.
            if (live.Contains(entry.Item))
                continue;

            try
            {
                // Only objects no longer referenced by the cache are disposed;
                // IntermediateCertificates is handled per context.
                if (entry.Item is SslStreamCertificateContext ctx)
                {
                    DisposeIfUnused(ctx.TargetCertificate, live);
                    foreach (var intermediate in ctx.IntermediateCertificates)
                        DisposeIfUnused(intermediate, live);
                }
                else if (entry.Item is X509Certificate2 cert)
                {
                    DisposeIfUnused(cert, live);
                }

                // Counts processed entries, including those whose certificates were all skipped as
                // still in use.
                disposed++;
            }
            catch (Exception ex)
            {
                AppLogger.LogError(ex, "Emekli sertifika dispose edilemedi");
            }
        }

        return disposed;
    }

    // A certificate is disposed only if the cache no longer references it and
    // it holds no lease.
    static void DisposeIfUnused(X509Certificate2 certificate, HashSet<object> live)
    {
        if (!live.Contains(certificate) && !HasLease(certificate))
            certificate.Dispose();
    }

    // Everything still reachable from the cache: the context objects and
    // leaf certificates that could still be handed out to new connections.
    static HashSet<object> CollectLiveCertificateObjects()
    {
        // Reference equality is needed because X509Certificate equality compares certificate
        // contents, which would make a retired copy of a cached certificate look live.
        var live = new HashSet<object>(ReferenceEqualityComparer.Instance);

        foreach (var kv in _certContexts)
        {
            var lazy = kv.Value;
            // Unevaluated lazies are skipped so collecting never triggers a file load.
            if (lazy is not { IsValueCreated: true } || lazy.Value is not { } ctx)
                continue;

            live.Add(ctx);
            live.Add(ctx.TargetCertificate);
            foreach (var c in ctx.IntermediateCertificates) live.Add(c);
        }

        foreach (var kv in _certificates)
        {
            var lazy = kv.Value;
            if (lazy is { IsValueCreated: true } && lazy.Value is { } cert)
                live.Add(cert);
        }

        return live;
    }

    // Removes cache entries for hosts that are not in the active host list,
    // so unused certificate objects can be retired and disposed. Wildcard-root
    // entries stay: they are the shared fallback for unknown names.
    public static int EvictUnusedEntries(IEnumerable<string> activeHosts)
    {
        var active = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var host in activeHosts)
        {
            try
            {
                active.Add(GetCacheKey(host));
            }
            catch (ArgumentException)
            {
                // Invalid host names cannot have cache entries either.
            }
        }

        if (active.Count == 0)
            return 0;

        var removed = 0;

        foreach (var kv in _certContexts)
        {
            // TryRemove(kv) removes only if the value is unchanged, so an entry replaced
            // concurrently by an install is kept.
            if (!active.Contains(kv.Key) && !IsWildcardRootDomain(kv.Key)
                && _certContexts.TryRemove(kv))
            {
                Retire(kv.Value);
                removed++;
            }
        }

        foreach (var kv in _certificates)
        {
            if (!active.Contains(kv.Key) && !IsWildcardRootDomain(kv.Key)
                && _certificates.TryRemove(kv))
            {
                Retire(kv.Value);
            }
        }

        return removed;
    }

    #endregion

    #region Certificate Chain Builder

    // The parsed BouncyCastle certificate is wrapped in a fresh Pkcs12Store
    // together with the private key and loaded from those bytes.
    static X509Certificate2 ConvertToX509WithKey(X509Certificate bcCert, AsymmetricKeyParameter privateKey)
    {
        var store = new Pkcs12StoreBuilder().Build();

        var certEntry = new X509CertificateEntry(bcCert);

        store.SetCertificateEntry("cert", certEntry);
        store.SetKeyEntry("cert", new AsymmetricKeyEntry(privateKey), [certEntry]);

        using var ms = new MemoryStream();
        store.Save(ms, [], new Org.BouncyCastle.Security.SecureRandom());

        return new X509Certificate2(
            ms.ToArray(),
            string.Empty,
            X509KeyStorageFlags.Exportable | X509KeyStorageFlags.EphemeralKeySet);
    }

    /// <summary>
    /// Picks the first certificate whose public key fits the key, whatever its position in the PEM.
    /// </summary>
    static X509Certificate? FindCertMatchingPrivateKey(
        List<X509Certificate> certs, AsymmetricKeyParameter privateKey)
    {
        return certs.FirstOrDefault(c => CertMatchesPrivateKey(c, privateKey));
    }

    /// <summary>
    /// RSA keys match when modulus and public exponent are equal. EC keys match when D times the
    /// curve generator equals the public point Q. Any other key type, or an exception, gives false.
    /// </summary>
    static bool CertMatchesPrivateKey(X509Certificate cert, AsymmetricKeyParameter privateKey)
    {
        try
        {
            var pub = cert.GetPublicKey();

            if (privateKey is RsaPrivateCrtKeyParameters rsaPriv &&
                pub is RsaKeyParameters rsaPub)
            {
                return rsaPub.Modulus.Equals(rsaPriv.Modulus) &&
                       rsaPub.Exponent.Equals(rsaPriv.PublicExponent);
            }

            if (privateKey is ECPrivateKeyParameters ecPriv &&
                pub is ECPublicKeyParameters ecPub)
            {
                return ecPriv.Parameters.G.Multiply(ecPriv.D)
                    .Normalize().Equals(ecPub.Q.Normalize());
            }

            return false;
        }
        catch (Exception ex)
        {
            AppLogger.LogError(ex, "CertMatchesPrivateKey | Sertifika doğrulama hatası");
            return false;
        }
    }

    // expectedHostnames == null: the hostname is not checked (used for
    // wildcard-root certificates).
    public static (X509Certificate2 Leaf, X509Certificate2Collection Chain)? LoadCertAndChainFromPem(
        string? pemFilePath = null,
        string? pem = null,
        bool isZeroSSl = false,
        IReadOnlyCollection<string>? expectedHostnames = null)
    {
        if (string.IsNullOrWhiteSpace(pem))
        {
            if (string.IsNullOrWhiteSpace(pemFilePath))
                throw new ArgumentException("pemFilePath veya pem parametrelerinden biri zorunlu");

            if (!File.Exists(pemFilePath))
            {
                AppLogger.LogWarning("LoadCertAndChainFromPem | PEM dosyası bulunamadı: " + pemFilePath);
                return null;
            }

            pem = File.ReadAllText(pemFilePath);
            AppLogger.LogDebug($"LoadCertAndChainFromPem | PEM dosyası okundu: {pemFilePath} ({pem.Length} karakter)");
        }

        // FixPemChain rewrites the chain before parsing, so the certificates read below are the
        // rewritten ones.
        if (isZeroSSl)
        {
            pem = FixPemChain(pem);
            AppLogger.LogDebug("LoadCertAndChainFromPem | ZeroSSL PEM chain düzeltmesi uygulandı");
        }

        AsymmetricKeyParameter? privateKey = null;
        var bcCerts = new List<X509Certificate>();

        using var sr = new StringReader(pem);
        var reader = new PemReader(sr);
        object? obj;

        // PemReader yields one object per PEM block. A later private key replaces an earlier one,
        // and other object types are ignored.
        while ((obj = reader.ReadObject()) != null)
        {
            switch (obj)
            {
                case X509Certificate cert:
                {
                    bcCerts.Add(cert);
                    AppLogger.LogDebug($"LoadCertAndChainFromPem | Sertifika okundu: Subject={cert.SubjectDN}, Issuer={cert.IssuerDN}, NotAfter={cert.NotAfter:yyyy-MM-dd}");
                    break;
                }

                case AsymmetricCipherKeyPair keyPair:
                {
                    privateKey = keyPair.Private;
                    AppLogger.LogDebug("LoadCertAndChainFromPem | Private key okundu (KeyPair): " + privateKey.GetType().Name);
                    break;
                }

                case AsymmetricKeyParameter keyParam when keyParam.IsPrivate:
                {
                    privateKey = keyParam;
                    AppLogger.LogDebug("LoadCertAndChainFromPem | Private key okundu (AsymmetricKeyParameter): " + privateKey.GetType().Name);
                    break;
                }

                case PrivateKeyInfo pki:
                {
                    privateKey = PrivateKeyFactory.CreateKey(pki);
                    AppLogger.LogDebug("LoadCertAndChainFromPem | Private key okundu (PrivateKeyInfo): " + privateKey.GetType().Name);
                    break;
                }
            }
        }

        if (bcCerts.Count == 0)
        {
            AppLogger.LogWarning("LoadCertAndChainFromPem | PEM'de hiç sertifika bulunamadı. Kaynak: " + (pemFilePath ?? "(string)"));
            return null;
        }

        if (privateKey == null)
        {
            AppLogger.LogWarning($"LoadCertAndChainFromPem | PEM'de private key bulunamadı. Kaynak: {pemFilePath ?? "(string)"}, Cert sayısı: {bcCerts.Count}");
            return null;
        }

        AppLogger.LogDebug($"LoadCertAndChainFromPem | Toplam {bcCerts.Count} sertifika + private key okundu");

        // The leaf is the certificate paired with the private key, not necessarily the first in
        // the file.
        var leafBc = FindCertMatchingPrivateKey(bcCerts, privateKey);

        if (leafBc == null)
        {
            AppLogger.LogWarning("LoadCertAndChainFromPem | Leaf sertifika tespit edilemedi. Kaynak: " + (pemFilePath ?? "(string)"));
            return null;
        }

        if (!CertMatchesPrivateKey(leafBc, privateKey))
        {
            AppLogger.LogWarning(
                $"LoadCertAndChainFromPem | Leaf sertifika private key ile eşleşmiyor: Subject={leafBc.SubjectDN}");
            return null;
        }

        if (leafBc.NotAfter < DateTime.UtcNow)
        {
            AppLogger.LogWarning(
                $"LoadCertAndChainFromPem | Leaf sertifikanın süresi dolmuş, yüklenmedi: Subject={leafBc.SubjectDN}, NotAfter={leafBc.NotAfter:yyyy-MM-dd}. Kaynak: {pemFilePath ?? "(string)"}");
            return null;
        }

        AppLogger.LogDebug($"LoadCertAndChainFromPem | Leaf sertifika belirlendi: Subject={leafBc.SubjectDN}, NotAfter={leafBc.NotAfter:yyyy-MM-dd}");

        // Converted before the hostname check because MatchesHostname needs an X509Certificate2.
        // Every rejection below disposes it.
        var leafCert = ConvertToX509WithKey(leafBc, privateKey);

        if (expectedHostnames != null)
        {
            string[] expected;

            try
            {
                // Names are normalized and de-duplicated, and an invalid expected name rejects the
                // load. Each remaining name must be covered, so a wildcard SAN never covers its
                // bare root.
                expected = expectedHostnames.Select(NormalizeHostname)
                    .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            }
            catch (Exception ex)
            {
                leafCert.Dispose();
                AppLogger.LogError(ex, "LoadCertAndChainFromPem | Beklenen hostname geçersiz");
                return null;
            }

            // The expected names are in normalized ASCII (A-label) form.
            var mismatched = expected.Where(host =>
                !leafCert.MatchesHostname(host, allowWildcards: true,
                    allowCommonName: false)).ToArray();

            if (mismatched.Length > 0)
            {
                var sanExt = leafCert.Extensions["2.5.29.17"];
                var sanText = sanExt?.Format(false) ?? "(SAN yok)";
                AppLogger.LogWarning(
                    $"LoadCertAndChainFromPem | Sertifika hostname eşleşmedi. " +
                    $"Beklenen=[{string.Join(", ", expected)}], Eşleşmeyen=[{string.Join(", ", mismatched)}], " +
                    $"Subject={leafCert.Subject}, SAN={sanText}, Thumbprint={leafCert.Thumbprint}, NotAfter={leafCert.NotAfter:yyyy-MM-dd}");
                leafCert.Dispose();
                return null;
            }
        }

        var chain = new X509Certificate2Collection();

        // Every certificate other than the leaf is added in file order and carries no private key.
        foreach (var bcIntermediate in bcCerts.Where(c => !c.Equals(leafBc)))
        {
            var intermediate = new X509Certificate2(DotNetUtilities.ToX509Certificate(bcIntermediate));
            chain.Add(intermediate);
            AppLogger.LogDebug($"LoadCertAndChainFromPem | Chain'e eklendi: Subject={bcIntermediate.SubjectDN}");
        }

        AppLogger.LogInformation($"LoadCertAndChainFromPem | Başarılı — Leaf: {leafBc.SubjectDN}, Chain: {chain.Count} sertifika, NotAfter: {leafBc.NotAfter:yyyy-MM-dd}");
        return (leafCert, chain);
    }

    // Self-signed certificates in the chain are collected as roots for the
    // certificate trust of the context.
    static X509Certificate2Collection ExtractRoots(X509Certificate2Collection chain)
    {
        var roots = new X509Certificate2Collection();

        foreach (var cert in chain)
        {
            if (cert.Subject == cert.Issuer)
                roots.Add(cert);
        }

        return roots;
    }

    /// <summary>
    /// The true argument lets the context be built offline, without fetching missing chain
    /// certificates. When the chain includes self-signed certificates, they form a trust list that
    /// is also sent in the handshake.
    /// </summary>
    static SslStreamCertificateContext BuildCertificateContext(X509Certificate2 leaf, X509Certificate2Collection chain)
    {
        var roots = ExtractRoots(chain);

        if (roots.Count > 0)
        {
            var trust = SslCertificateTrust.CreateForX509Collection(roots, true);
            AppLogger.LogDebug($"BuildCertificateContext | Trust oluşturuldu: {roots.Count} root sertifika");
            return SslStreamCertificateContext.Create(leaf, chain, true, trust);
        }

        return SslStreamCertificateContext.Create(leaf, chain, true);
    }

    /// <summary>
    /// Null when LoadCertAndChainFromPem rejects the input, otherwise a context built from its leaf
    /// and chain.
    /// </summary>
    public static SslStreamCertificateContext? LoadCertificateContextFromPem(
        string? pemFilePath = null,
        string? pem = null,
        bool isZeroSSl = false,
        string? expectedHostname = null)
    {
        var result = LoadCertAndChainFromPem(pemFilePath, pem, isZeroSSl,
            expectedHostname == null ? null : [expectedHostname]);

        if (!result.HasValue)
            return null;

        var (leaf, chain) = result.Value;

        return BuildCertificateContext(leaf, chain);
    }

    #endregion

    #region ZeroSSL Certificate Cache

    // Cache key farklıysa veya bir wildcard root ise dosya adı:
    // cert.pem_<cacheKey>.pem
    // Aksi halde ZeroSSL formatı:
    // zerossl_<domain>.pem
    static string BuildPemPath(string cacheKey, string originalDomain)
    {
        // Example with root "tunnel.example": "a.tunnel.example" and "tunnel.example" both map to
        // cert.pem_tunnel.example.pem, while "shop.example" maps to zerossl_shop.example.pem. The
        // lookups enable FixPemChain only for paths containing "zerossl_".
        return cacheKey != originalDomain || (_wildcardSet?.Contains(cacheKey) ?? false)
            ? Path.Combine(CertCacheDirectory, "cert.pem_" + cacheKey + ".pem")
            : Path.Combine(CertCacheDirectory, "zerossl_" + originalDomain + ".pem");
    }

    /// <summary>
    /// Validates and swaps cache entries like TryInstallCertificate but writes no file, so the
    /// entry holds only until it is evicted, invalidated or replaced. isZeroSSl defaults to true
    /// here.
    /// </summary>
    public static X509Certificate2? AddCertificateToCache(
        string domain,
        string? pemFilePath = null,
        string? pem = null,
        bool isZeroSSl = true)
    {
        try
        {
            domain = NormalizeHostname(domain);
            var cacheKey = GetCacheKey(domain);

            var certData = LoadCertAndChainFromPem(pemFilePath, pem, isZeroSSl, [domain]);

            if (!certData.HasValue)
            {
                AppLogger.LogWarning("AddCertificateToCache | Sertifika doğrulanamadı: " + domain);
                return null;
            }

            var (leaf, chain) = certData.Value;
            var newCtx = BuildCertificateContext(leaf, chain);

            lock (_certificateInstallLocks.GetOrAdd(cacheKey, _ => new object()))
                ReplaceCacheEntries(cacheKey, newCtx, leaf);

            AppLogger.LogInformation("Sertifika doğrulandı ve cache'e eklendi: " + domain);
            return leaf;
        }
        catch (Exception ex)
        {
            AppLogger.LogError(ex, "Cache ekleme hatası [" + domain + "]");
            return null;
        }
    }

    #endregion

    #region ZeroSSL PEM Ön İşleme

    // ZeroSSL PEM zincirinde eski Sectigo R46 intermediate'ı AAA cross-signed
    // sürümüyle değiştirilir, AAA root eklenir ve USERTrust root çıkarılır.
    public static string FixPemChain(string pem)
    {
        // Blank input comes back unchanged. Text outside BEGIN/END blocks is dropped, and the
        // remaining blocks keep their order, separated by new lines.
        if (string.IsNullOrWhiteSpace(pem))
            return pem;

        // PEM bloklarını ayır
        var blocks = SplitPemBlocks(pem);
        var sb = new StringBuilder();

        var aaaRootAdded = false;

        foreach (var block in blocks)
        {
            // Any non-certificate block, such as a private key, is copied through unchanged.
            if (!block.Contains("BEGIN CERTIFICATE"))
            {
                // Private key — direkt ekle
                sb.AppendLine(block.Trim());
                continue;
            }

            // Each check parses the block; a block that fails to parse matches none of them and is
            // kept as is.
            if (IsSectigoR46(block) && !IsSignedByAaa(block))
            {
                // Eski intermediate → cross-signed ile değiştir
                AppLogger.LogInformation("Sectigo R46 AAA cross-signed ile değiştirildi.");
                sb.AppendLine(_sectigoR46AaaCrossSigned.Trim());
                sb.AppendLine(_aaaCertificateServicesRoot.Trim());
                aaaRootAdded = true;
                continue;
            }

            // The root is appended only the first time, so several AAA-issued R46 blocks add it
            // once.
            if (IsSectigoR46(block) && IsSignedByAaa(block))
            {
                sb.AppendLine(block.Trim());
                if (!aaaRootAdded)
                {
                    sb.AppendLine(_aaaCertificateServicesRoot.Trim());
                    aaaRootAdded = true;
                }
                continue;
            }

            if (IsUsertrust(block))
            {
                // USERTrust ZeroSSL sertifikasına root olarak ekleniyor ama client
                // root'a sahip olmadığı sürece işe yaramıyor. Chain'den çıkarılsın.
                AppLogger.LogInformation("USERTrust root chain'den çıkarıldı.");
                continue;
            }

            sb.AppendLine(block.Trim());
        }

        return sb.ToString().Trim();
    }

    /// <summary>
    /// Case-insensitive substring test on the subject; a parse error is logged and returns false.
    /// </summary>
    static bool IsUsertrust(string certPem)
    {
        try
        {
            var cert = new X509Certificate2(Encoding.ASCII.GetBytes(certPem));
            return cert.Subject.Contains("USERTrust", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            AppLogger.LogError(ex, "IsUsertrust | Sertifika doğrulama hatası");
            return false;
        }
    }

    /// <summary>
    /// Splits on '\n' and trims each line, so CRLF input works too. A BEGIN line restarts the
    /// current block, lines outside blocks are dropped, and a block missing its END line is
    /// discarded.
    /// </summary>
    static List<string> SplitPemBlocks(string pem)
    {
        var blocks = new List<string>();
        var current = new StringBuilder();
        var inBlock = false;

        foreach (var line in pem.Split('\n'))
        {
            var trimmed = line.Trim();

            if (trimmed.StartsWith("-----BEGIN "))
            {
                inBlock = true;
                current.Clear();
            }

            if (inBlock)
                current.AppendLine(trimmed);

            if (trimmed.StartsWith("-----END ") && inBlock)
            {
                blocks.Add(current.ToString().Trim());
                inBlock = false;
            }
        }

        return blocks;
    }

    /// <summary>
    /// Case-insensitive substring test on the subject name; a parse error returns false.
    /// </summary>
    static bool IsSectigoR46(string certPem)
    {
        try
        {
            var cert = new X509Certificate2(Encoding.ASCII.GetBytes(certPem));
            return cert.Subject.Contains("Sectigo Public Server Authentication Root R46",
                StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            AppLogger.LogError(ex, "IsSectigoR46 | Sertifika doğrulama hatası");
            return false;
        }
    }

    /// <summary>
    /// Tests the issuer name, not the signature; a parse error returns false.
    /// </summary>
    static bool IsSignedByAaa(string certPem)
    {
        try
        {
            var cert = new X509Certificate2(Encoding.ASCII.GetBytes(certPem));
            return cert.Issuer.Contains("AAA Certificate Services",
                StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            AppLogger.LogError(ex, "IsSignedByAaa | Sertifika doğrulama hatası");
            return false;
        }
    }

    #endregion

    #region Ana Convert Methodu

    /// <summary>
    /// Same validation as LoadCertAndChainFromPem, returning only the leaf, or null on any
    /// rejection.
    /// </summary>
    public static X509Certificate2? LoadCertificateFromPem(
        string? pemFilePath = null,
        string? pem = null,
        bool isZeroSSl = false,
        string? expectedHostname = null)
    {
        var result = LoadCertAndChainFromPem(pemFilePath, pem, isZeroSSl,
            expectedHostname == null ? null : [expectedHostname]);

        return result?.Leaf;
    }

    #endregion
}
