/*
 * Builds a certificate inventory for the dashboard by merging three sources: PEM files in the
 * certificate cache folder, tracked entries in StaticValues._hostCerts, and active hosts in
 * StaticValues.allHost. GetInventory hands out a snapshot that is reused for up to ten seconds
 * under a lock. Build works out each row's status, wildcard coverage and renewal state, and
 * ParseCached avoids re-reading a PEM whose modification time and size are unchanged. Renew and
 * Delete normalize their input, refuse platform and wildcard root domains, change the shared
 * caches, and call Invalidate so that the next GetInventory rebuilds. Reload follows the same
 * pattern but only skips its tracking update for those domains.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography.X509Certificates;
using SNIAndYarp.Helpers;

namespace SNIAndYarp.Services;

/// <summary>
/// Cache'lerin (PEM dosyaları, _hostCerts, allHost) ve ZeroSSL orkestrasyonunun
/// dashboard'daki TEK sahibi. Diskteki PEM'ler, takip edilen domainler ve aktif hostlar
/// ayrı ayrı listelenip tek bir sertifika envanterinde birleştirilir.
/// </summary>
public static class CertificateInventoryService
{
    /// <summary>Envanter bu süre boyunca önbellekte tutulur; süre içinde tekrar hesaplanmaz.</summary>
    private static readonly TimeSpan SnapshotTtl = TimeSpan.FromSeconds(10);

    /// <summary>
    /// PEM'in (mtime + boyut) imzasıyla ayrıştırılmış hali — PEM'i ve X509 ömrünü kısa tutar.
    /// Aynı PEM değişmediği sürece tekrar ayrıştırılmaz.
    /// </summary>
    private sealed record ParsedPem(DateTime MtimeUtc, long Length, DateTime? NotBefore, DateTime? NotAfter,
                                    string Issuer, string Subject, string Thumbprint, bool HasPrivateKey,
                                    List<string> Sans, string Error);
    /// <summary>
    /// Keyed by the full PEM path, case-insensitively. A stale entry is replaced on the next parse,
    /// and Reload and Delete remove the entry for their file.
    /// </summary>
    private static readonly ConcurrentDictionary<string, ParsedPem> _parseCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Null means the next GetInventory call must rebuild. This field and _snapshotAt are read and
    /// written only inside _snapshotLock.
    /// </summary>
    private static List<CertificateInventoryItem>? _snapshot;
    private static DateTime _snapshotAt;
    private static readonly object _snapshotLock = new();

    private static string CertificatesFolder => CertificateService.CertCacheDirectory;

    /// <summary>
    /// Converts the renewal window to whole days, so a window of 29.6 days is reported as 30.
    /// </summary>
    public static int RenewBeforeDays => (int)Math.Round(CertificateService.RenewBeforeExpiry.TotalDays);

    /// <summary>Manuel yenileme/sil/yükleme sonrası envanteri hemen yeniden hesaplatır.</summary>
    public static void Invalidate()
    {
        // Takes the same lock as GetInventory, so clearing the snapshot cannot interleave with a
        // build in progress.
        lock (_snapshotLock)
        {
            _snapshot = null;
        }
    }

    public static List<CertificateInventoryItem> GetInventory(bool forceRefresh = false)
    {
        lock (_snapshotLock)
        {
            // A snapshot built 7 seconds ago is returned as it is. Once it is 10 seconds old, or
            // when forceRefresh is set, it is rebuilt.
            if (!forceRefresh && _snapshot != null && DateTime.UtcNow - _snapshotAt < SnapshotTtl)
            {
                return _snapshot;
            }

            // Build runs while the lock is held, so concurrent callers wait for one build instead
            // of each running their own.
            try
            {
                _snapshot = Build();
            }
            catch (Exception ex)
            {
                AppLogger.LogError(ex, "CertificateInventoryService.Build hatası");
                // A failed build keeps the previous snapshot if there is one, otherwise an empty
                // list. Because the timestamp is still updated below, the failing build is not
                // retried for another ten seconds.
                _snapshot ??= new List<CertificateInventoryItem>();
            }

            _snapshotAt = DateTime.UtcNow;
            return _snapshot;
        }
    }

    private static List<CertificateInventoryItem> Build()
    {
        // Maps each domain to its kind and PEM path, where an empty path means no file was found
        // in step 1. Steps 2 and 3 only add keys that are missing, so earlier sources take
        // precedence.
        var certCache = new Dictionary<string, (string Kind, string Path)>(StringComparer.OrdinalIgnoreCase);

        // 1) Diskteki PEM'ler: zerossl_* (host) / cert.pem_* (wildcard).
        if (Directory.Exists(CertificatesFolder))
        {
            foreach (var pem in Directory.EnumerateFiles(CertificatesFolder, "*.pem"))
            {
                var fileName = Path.GetFileName(pem);
                string? key = null;
                string kind = "host";
                if (fileName.StartsWith("zerossl_", StringComparison.OrdinalIgnoreCase))
                {
                    // Strips the prefix and the extension, so "zerossl_api.example.com.pem" yields
                    // "api.example.com". Files matching neither prefix are ignored. If two files
                    // produce the same key, the one enumerated last wins.
                    key = fileName["zerossl_".Length..^".pem".Length];
                    kind = "host";
                }
                else if (fileName.StartsWith("cert.pem_", StringComparison.OrdinalIgnoreCase))
                {
                    key = fileName["cert.pem_".Length..^".pem".Length];
                    kind = "wildcard";
                }
                if (key != null)
                {
                    certCache[key] = (kind, pem);
                }
            }
        }

        // 2) Takip edilen ama diskte PEM'i olmayan domainler.
        foreach (var kv in StaticValues._hostCerts)
        {
            if (!certCache.ContainsKey(kv.Key))
            {
                // Tracked domains without a file get their kind from IsWildcardRootDomain.
                certCache[kv.Key] = (CertificateService.IsWildcardRootDomain(kv.Key) ? "wildcard" : "host", "");
            }
        }

        // 3) SNI'ye giden ama envanterde olmayan, platform yönetiminde olmayan hostlar
        foreach (var host in StaticValues.allHost.Keys)
        {
            // Platform-managed hosts are left out, so they only appear if a PEM or tracking entry
            // exists for them.
            if (!certCache.ContainsKey(host) && !CertificateService.IsPlatformManagedDomain(host))
            {
                certCache[host] = ("host", "");
            }
        }

        // Tunnel ve env
        var domainToTunnel = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var kv in StaticValues.tunnelDomains)
        {
            foreach (var domain in kv.Value ?? new List<string>())
            {
                // Skips null lists. If several tunnels list the same domain, TryAdd keeps the
                // first one seen.
                domainToTunnel.TryAdd(domain, kv.Key);
            }
        }

        var now = DateTime.UtcNow;
        var items = new List<CertificateInventoryItem>(certCache.Count);

        foreach (var (domain, info) in certCache)
        {
            var pemPath = info.Path;
            // Rows without a file still get the path where the file would be expected, so FilePath
            // is filled in for every row.
            if (string.IsNullOrEmpty(pemPath))
            {
                pemPath = Path.Combine(
                    CertificatesFolder,
                    info.Kind == "wildcard" ? $"cert.pem_{domain}.pem" : $"zerossl_{domain}.pem");
            }

            var fi = new FileInfo(pemPath);
            var fileExists = fi.Exists;
            var parsed = fileExists ? ParseCached(pemPath, fi) : null;

            StaticValues._hostCerts.TryGetValue(domain, out var hostCert);
            var tunnelActive = StaticValues.allHost.TryGetValue(domain, out var allHostInfo);
            var domainId = hostCert?.Item1 ?? allHostInfo.DomainId;

            // Every wildcard row counts as platform, which keeps CanRenew and CanDelete false for
            // it.
            var isPlatform = CertificateService.IsPlatformManagedDomain(domain) || info.Kind == "wildcard";
            var coveredHosts = new List<string>();
            if (info.Kind == "wildcard")
            {
                // Matching on the dotted suffix means "example.com" covers "a.example.com" and
                // "b.a.example.com", but not "example.com" itself or "myexample.com".
                var suffix = "." + domain;
                foreach (var h in StaticValues.allHost.Keys)
                {
                    if (h.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                    {
                        coveredHosts.Add(h);
                    }
                }
                coveredHosts.Sort(StringComparer.OrdinalIgnoreCase);

                // Wildcard satırı, kapsadığı hostlardan en az biri aktifse aktif sayılır.
                tunnelActive = coveredHosts.Count > 0;
            }

            // Attempts are looked up by domain ID, so a row with no ID never shows issuance
            // progress.
            var attempt = domainId.HasValue
                ? ZeroSslService.GetAttempt(domainId.Value)
                : null;
            // Bulunan deneme farklı bir host kümesine aitse (eski kayıt) dashboard'a yansıtılmaz.
            if (attempt != null && !attempt.Domains.Contains(domain, StringComparer.OrdinalIgnoreCase))
            {
                attempt = null;
            }

            // A row counts as renewing if the matched attempt is running or if a certificate fetch
            // for this domain is in progress elsewhere.
            var renewing = attempt?.Running == true || StartService.IsCertFetchInProgress(domain);

            // The checks run from worst to best. A missing file means "missing" if the domain is
            // tracked and "not-issued" if not. A file whose NotAfter was one hour ago becomes
            // "expired". IsExpiringSoon is consulted only for certificates that are still valid.
            string status;
            if (!fileExists)
            {
                status = hostCert != null ? "missing" : "not-issued";
            }
            else if (parsed!.Error != null || parsed.NotAfter == null)
            {
                status = "invalid";
            }
            else if (parsed.NotAfter <= now)
            {
                status = "expired";
            }
            else if (CertificateService.IsExpiringSoon(parsed.NotAfter.Value))
            {
                status = "expiring";
            }
            else
            {
                status = "ok";
            }

            var cached = false;
            // Any exception from IsCached is swallowed and leaves Cached false.
            try
            {
                cached = CertificateService.IsCached(domain);
            }
            catch
            {
                // ignored
            }

            // DaysLeft is fractional and goes negative once a certificate has expired. Error
            // prefers the attempt's message over the parse error.
            items.Add(new CertificateInventoryItem
            {
                Domain = domain,
                Kind = info.Kind,
                FilePath = pemPath,
                FileExists = fileExists,
                FileModifiedUtc = fileExists ? fi.LastWriteTimeUtc : null,
                DomainId = domainId,
                TunnelId = domainToTunnel.TryGetValue(domain, out var tid) ? tid : null,
                TunnelActive = tunnelActive,
                CoveredTunnelCount = coveredHosts.Count,
                CoveredHosts = coveredHosts,
                Tracked = hostCert != null,
                Cached = cached,
                RenewalInProgress = renewing,
                IssuancePhase = attempt?.Phase,
                RetryAt = attempt?.RetryAt,
                CanRenew = !isPlatform && domainId.HasValue,
                CanDelete = !isPlatform && fileExists,
                NotBefore = parsed?.NotBefore,
                NotAfter = parsed?.NotAfter,
                DaysLeft = parsed?.NotAfter is { } exp ? (exp - now).TotalDays : null,
                Issuer = parsed?.Issuer,
                Subject = parsed?.Subject,
                Thumbprint = parsed?.Thumbprint,
                HasPrivateKey = parsed?.HasPrivateKey ?? false,
                Sans = parsed?.Sans ?? new List<string>(),
                CoveredDomains = hostCert?.Item3 ?? new List<string>(),
                Status = status,
                Error = attempt?.Error ?? parsed?.Error
            });
        }

        // Sorts the worst status first, then the soonest expiry. Rows without NotAfter sort last
        // within their status because of DateTime.MaxValue. Ties are broken by domain name.
        return items
            .OrderBy(i => i.Status switch
            {
                "expired" => 0,
                "invalid" => 1,
                "missing" => 2,
                "expiring" => 3,
                "ok" => 4,
                _ => 5 // not-issued
            })
            .ThenBy(i => i.NotAfter ?? DateTime.MaxValue)
            .ThenBy(i => i.Domain, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static ParsedPem ParseCached(string path, FileInfo fi)
    {
        // Reuse requires both the last write time and the length to match the current file.
        if (_parseCache.TryGetValue(path, out var cached)
            && cached.MtimeUtc == fi.LastWriteTimeUtc
            && cached.Length == fi.Length)
        {
            return cached;
        }

        // A stale or absent entry is parsed again and overwrites the cached one.
        var fresh = Parse(path, fi);
        _parseCache[path] = fresh;
        return fresh;
    }

    private static ParsedPem Parse(string path, FileInfo fi)
    {
        var certs = new X509Certificate2Collection();
        try
        {
            var pem = File.ReadAllText(path);
            certs.ImportFromPem(pem.AsSpan());
            if (certs.Count == 0)
            {
                // An empty PEM is recorded as an error result, and that result stays cached until
                // the file's time or size changes.
                return new(fi.LastWriteTimeUtc, fi.Length, null, null, null, null, null, false, new(), "PEM içinde sertifika yok");
            }

            List<X509Certificate2> all = certs.Cast<X509Certificate2>().ToList();
            // Picks the certificate that issued none of the others. In a leaf-plus-intermediate
            // file, the intermediate's Subject equals the leaf's Issuer, so the leaf is chosen.
            // The o != c check stops a self-signed certificate from excluding itself. If every
            // certificate issued another one, the first is used.
            var leaf = all.FirstOrDefault(c => !all.Any(o => o != c && o.Issuer == c.Subject)) ?? all[0];
            var sans = leaf.Extensions.OfType<X509SubjectAlternativeNameExtension>()
                .SelectMany(e => e.EnumerateDnsNames()).ToList();

            // The private key is detected only by searching the PEM text. The marker also matches
            // the "RSA PRIVATE KEY" and "EC PRIVATE KEY" headers.
            var key = pem.Contains("PRIVATE KEY", StringComparison.Ordinal);

            return new(
                fi.LastWriteTimeUtc, fi.Length,
                leaf.NotBefore.ToUniversalTime(), leaf.NotAfter.ToUniversalTime(),
                leaf.GetNameInfo(X509NameType.SimpleName, true),
                leaf.Subject,
                leaf.Thumbprint,
                key,
                sans,
                Error: key ? null : "Private key yok");
        }
        catch (Exception ex)
        {
            // Any read or import failure becomes an error record, which is cached like a normal
            // result until the file changes.
            return new(fi.LastWriteTimeUtc, fi.Length, null, null, null, null, null, false, new(), ex.Message);
        }
        finally
        {
            // Runs on every exit path, including the early return, so only copied strings and
            // dates outlive the X509 objects.
            foreach (var c in certs)
            {
                c.Dispose();
            }
        }
    }

    private static bool TryNormalize(string? input, out string domain, out string error)
    {
        domain = string.Empty;
        error = string.Empty;
        try
        {
            // Null input is passed as an empty string. Whatever NormalizeHostname throws becomes
            // the returned message.
            domain = CertificateService.NormalizeHostname(input ?? string.Empty);
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Wider than the isPlatform check in Build because it also covers wildcard root domains, which
    /// are refused before any file or cache is touched.
    /// </summary>
    private static bool IsPlatform(string domain) =>
        CertificateService.IsPlatformManagedDomain(domain) || CertificateService.IsWildcardRootDomain(domain);

    /// <summary>Bu host için ZeroSSL yenilemesini başlat. Sonuç arka planda işlenir; bitince envanter yeniden hesaplanır.</summary>
    public static (bool ok, string message) Renew(string? input)
    {
        if (!TryNormalize(input, out var domain, out var error))
        {
            return (false, error);
        }

        if (IsPlatform(domain))
        {
            return (false, "Platform wildcard sertifikaları bu ekrandan yenilenemez.");
        }

        List<string> domains;
        long domainId;
        // Tracked domains reuse their stored ID and domain list, falling back to the domain alone
        // when the list is empty. Untracked domains need an active host that has a DomainId.
        if (StaticValues._hostCerts.TryGetValue(domain, out var cert))
        {
            domainId = cert.Item1;
            domains = cert.Item3.Count > 0 ? cert.Item3 : new List<string> { domain };
        }
        else if (StaticValues.allHost.TryGetValue(domain, out var ah) && ah.DomainId.HasValue)
        {
            domainId = ah.DomainId.Value;
            domains = new List<string> { domain };
        }
        else
        {
            return (false, "Domain için aktif tünel / domainId bulunamadı; yenileme yapılamaz.");
        }

        AppLogger.LogInformation($"[Dashboard] Manuel sertifika yenileme başlatıldı: {domain} (DomainId={domainId}, Domains=[{string.Join(", ", domains)}])");
        // Recorded when the renewal starts, before the issuance below has finished.
        ProxyMonitor.RecordCertRenewed(domain);

        // Fire-and-forget, so the caller returns at once. Failures are only logged, and Invalidate
        // runs afterwards so that the next inventory shows the result.
        _ = Task.Run(async () =>
        {
            try
            {
                await ZeroSslService.CreateCertificateAsync(domains, domainId, null, true);
            }
            catch (Exception ex)
            {
                AppLogger.LogError(ex, "[Dashboard] Manuel yenileme hatası: " + domain);
            }
            finally
            {
                Invalidate();
            }
        });

        // Clears the snapshot immediately, so the next inventory can show the running attempt.
        Invalidate();
        return (true, $"Yenileme başlatıldı: {string.Join(", ", domains)}. Sonuç App Logs sekmesinde görünür.");
    }

    /// <summary>Manuel sertifika dosyasını (örn. ZeroSSL'den zip indip döşeyince) yeniden doğrula.</summary>
    public static (bool ok, string message) Reload(string? input)
    {
        if (!TryNormalize(input, out var domain, out var error))
        {
            return (false, error);
        }

        // The path comes from CertificateService.GetPemPath, not from the prefix rules used in
        // Build.
        var pemPath = CertificateService.GetPemPath(domain);
        if (!File.Exists(pemPath))
        {
            return (false, $"PEM bulunamadı: {pemPath}");
        }

        // Eskisine düşmesin diye ana önbellek önce boşaltılır, sonra AddCertificateToCache tekrar kontrol eder.
        CertificateService.InvalidateCacheEntry(domain);
        // Drops the parse result as well, so the inventory re-reads the file even if its time and
        // size look unchanged.
        _parseCache.TryRemove(pemPath, out _);

        // A null result means validation failed. The snapshot is invalidated before that check, so
        // the dashboard refreshes either way.
        var added = CertificateService.AddCertificateToCache(domain, pemPath, null, isZeroSSl: true);
        Invalidate();
        if (added == null)
        {
            return (false, "Sertifika doğrulanamadı (süresi dolmuş, hostname uyuşmuyor veya bozuk). Ayrıntı App Logs'ta.");
        }

        // Takip kaydı yeni bitiş tarihiyle güncellenir.
        if (!IsPlatform(domain))
        {
            StaticValues._hostCerts.TryGetValue(domain, out var hostCert);
            StaticValues.allHost.TryGetValue(domain, out var allHostInfo);
            // The tracking entry is written only when a domain ID is known. It stores the ID, the
            // new NotAfter and the existing domain list, or just this domain if there is none.
            var domainId = hostCert?.Item1 ?? allHostInfo.DomainId;
            if (domainId.HasValue)
            {
                var domains = hostCert?.Item3 is { Count: > 0 } existing ? existing : new List<string> { domain };
                var entry = Tuple.Create(domainId.Value, added.NotAfter, domains);
                StaticValues._hostCerts.AddOrUpdate(domain, entry, (_, _) => entry);
            }
        }

        AppLogger.LogInformation($"[Dashboard] Sertifika yeniden yüklendi: {domain}, NotAfter={added.NotAfter:yyyy-MM-dd}");
        return (true, $"Yeniden yüklendi. Bitiş: {added.NotAfter:yyyy-MM-dd}");
    }

    /// <summary>PEM dosyasını ve önbelleği siler; bir sonraki HTTPS isteği yeniden fetch ettirir.</summary>
    public static (bool ok, string message) Delete(string? input)
    {
        if (!TryNormalize(input, out var domain, out var error))
        {
            return (false, error);
        }

        if (IsPlatform(domain))
        {
            return (false, "Platform wildcard sertifikaları silinemez.");
        }

        // Only the host-style "zerossl_" file is targeted. Wildcard "cert.pem_" files are never
        // deleted here.
        var pemPath = Path.Combine(CertificatesFolder, $"zerossl_{domain}.pem");
        var existed = File.Exists(pemPath);
        try
        {
            if (existed)
            {
                File.Delete(pemPath);
            }
        }
        catch (Exception ex)
        {
            AppLogger.LogError(ex, "[Dashboard] Sertifika dosyası silinemedi: " + pemPath);
            // Returns before any cache is touched, so a failed delete leaves tracking and the
            // in-memory cache intact.
            return (false, "Dosya silinemedi: " + ex.Message);
        }

        CertificateService.InvalidateCacheEntry(domain);
        // Once tracking is removed, a host that is still listed in allHost reappears in the next
        // build as "not-issued".
        StaticValues._hostCerts.TryRemove(domain, out _);
        _parseCache.TryRemove(pemPath, out _);
        Invalidate();

        AppLogger.LogWarning($"[Dashboard] Sertifika silindi: {domain} (dosya vardı: {existed})");
        return (true, existed
            ? "Sertifika silindi. Tünel aktifse ilk HTTPS isteğinde otomatik yeniden alınır."
            : "Dosya yoktu; bellek cache ve takip kaydı temizlendi.");
    }
}
