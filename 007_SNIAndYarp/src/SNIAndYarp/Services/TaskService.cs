/*
 * Runs two endless background loops. The certificate loop wakes every minute to prune expired load
 * failures, drop cache entries for hosts no longer in allHost (every ten minutes), dispose retired
 * certificates, retry pending ZeroSSL work and, every twelve hours, renew expiring certificates.
 * The renewal sweep walks a snapshot of _hostCerts and groups records by client id plus sorted
 * domain list, so hosts sharing a certificate cause one renewal per sweep. The GeoIP loop
 * downloads the city database when it is missing and again every two days. Each download goes to a
 * temporary file, is size-checked, moved over the old file and then the reader is reloaded.
 */
using Org.BouncyCastle.Asn1.Cms;
using SNIAndYarp.Helpers;
using System.Collections.Concurrent;

namespace SNIAndYarp.Services
{



    public class TaskService
    {
        private static string GeoIpDownloadUrl => Secrets.TryGet("GEOIP_DOWNLOAD_URL") ?? "https://git.io/GeoLite2-City.mmdb";
        /// <summary>
        /// One shared client with a five-minute timeout, reused by every GeoIP download.
        /// </summary>
        private static readonly HttpClient _geoIpHttpClient = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        /// <summary>
        /// Holds 0 until the certificate loop is started and 1 afterwards; it is only changed
        /// through Interlocked.Exchange.
        /// </summary>
        private static int _certTaskStarted;

        // Konstantlar
        private static readonly TimeSpan CertSweepInterval = TimeSpan.FromHours(12);
        private static readonly TimeSpan CertCacheEvictionInterval = TimeSpan.FromMinutes(10);

        /// <summary>
        /// Starts the background certificate task once per process. Expiring
        /// certificates are renewed once per underlying certificate, regardless
        /// of how many host records share that certificate.
        /// </summary>
        public static void StartCertTaskAsync()
        {
            // Exchange returns the previous value, so only the first caller sees 0 and starts the
            // loop; any later or concurrent call returns at once.
            if (Interlocked.Exchange(ref _certTaskStarted, 1) != 0)
            {
                return;
            }

            // Fire-and-forget: the loop never ends, and errors inside an iteration are caught and
            // logged below.
            _ = Task.Run(async () =>
            {
                // Cache eviction first runs ten minutes after start, while the renewal sweep runs
                // on the first iteration.
                var lastCacheEviction = DateTime.UtcNow + CertCacheEvictionInterval;

                // İlk çalıştırmada temizlik hemen yapılsın
                var lastSweep = DateTime.UtcNow;

                while (true)
                {
                    try
                    {
                        CertificateService.PruneExpiredLoadFailures();

                        // Kullanılmayan sertifika cache girişlerini bırak.
                        if (DateTime.UtcNow >= lastCacheEviction)
                        {
                            lastCacheEviction = DateTime.UtcNow + CertCacheEvictionInterval;
                            // Gets the current host keys; the returned count is logged only when
                            // it is above zero.
                            var removed = CertificateService.EvictUnusedEntries(StaticValues.allHost.Keys);
                            if (removed > 0)
                            {
                                AppLogger.LogInformation($"[CertTask] Kullanılmayan {removed} sertifika cache girişi bırakıldı.");
                            }
                        }

                        int disposed = CertificateService.DisposeRetired();
                        if (disposed > 0)
                        {
                            AppLogger.LogInformation($"[CertTask] {disposed} emekli sertifika dispose edildi (kuyrukta {CertificateService.RetiredCount}).");
                        }

                        // Periyodik yenileme taramasını best-effort
                        // çalıştır; hata yutulur, sonraki tur yeniden
                        // denenir.
                        var sweepTask = Task.CompletedTask;
                        var now = DateTime.UtcNow;
                        // Starts true on the first pass because lastSweep was set to the start
                        // time.
                        if (now >= lastSweep)
                        {
                            // The next due time is set before the sweep starts, so a sweep that
                            // throws is next tried a full twelve hours later (failed at 00:00,
                            // next at 12:00).
                            lastSweep = DateTime.UtcNow + CertSweepInterval; // Bir sonraki sweep zamanı
                            sweepTask = RenewExpiringCertificatesAsync();
                        }

                        // The sweep and the pending retries run concurrently; an exception from
                        // either reaches the catch below.
                        await Task.WhenAll(sweepTask, ZeroSslService.RetryPendingAsync());
                    }
                    catch (Exception ex)
                    {
                        AppLogger.LogError(ex, "[CertTask] Error during certificate renewal");
                    }
                    // The delay is outside the try, so the loop still waits a minute after an
                    // error rather than spinning.
                    await Task.Delay(TimeSpan.FromMinutes(1));
                }
            });
        }


        private static async Task RenewExpiringCertificatesAsync()
        {
            // Keys of certificate groups already renewed in this sweep.
            var renewedGroups = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Enumerate a snapshot; the collection can change concurrently.
            foreach (var kvp in StaticValues._hostCerts.ToArray())
            {
                var (clientId, expirationDate, domains) = kvp.Value;

                if (!CertificateService.IsExpiringSoon(expirationDate))
                {
                    continue;
                }

                // The domains are sorted without regard to case, so the same set in any order
                // gives one key: client "c1" with ["b.com","A.com"] or ["A.com","b.com"] both give
                // "c1:A.com,b.com".
                string renewalKey = $"{clientId}:{string.Join(",", domains.OrderBy(d => d, StringComparer.OrdinalIgnoreCase))}";
                if (!renewedGroups.Add(renewalKey))
                {
                    continue;
                }

                AppLogger.LogInformation(
                    $"[CertTask] {kvp.Key} sertifikası {expirationDate:yyyy-MM-dd HH:mm} tarihinde bitiyor, " +
                    $"yenileniyor. Domains=[{string.Join(", ", domains)}]");

                // Recorded before the creation call, so it is recorded even when creation fails.
                ProxyMonitor.RecordCertRenewed(kvp.Key);

                try
                {
                    // Renewals are awaited one after another, and each failure is handled on its
                    // own.
                    await ZeroSslService.CreateCertificateAsync(domains, clientId);
                }
                catch (Exception ex)
                {
                    // Diğer domainler bu tutarsızlığa takılıp kalmamalı.
                    AppLogger.LogError(ex, "[CertTask] " + kvp.Key + " sertifika yenileme hatası");
                }
            }
        }

        private static async Task DownloadGeoIpDatabaseAsync(string fullPath)
        {
            // The download is written beside the target, so a partial download never replaces the
            // existing database.
            var tempPath = fullPath + ".tmp";
            try
            {
                AppLogger.LogInformation("[GeoIP] Downloading GeoLite2-City.mmdb...");

                // Headers-only completion streams the body to disk instead of buffering the whole
                // file in memory.
                using var response = await _geoIpHttpClient.GetAsync(GeoIpDownloadUrl, HttpCompletionOption.ResponseHeadersRead);
                response.EnsureSuccessStatusCode();

                await using (var stream = await response.Content.ReadAsStreamAsync())
                await using (var fileStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize: 81920))
                {
                    await stream.CopyToAsync(fileStream);
                }

                // Boş/hatalı sonucun eski mmdb'nin üzerine yazılmasını
                // engellemek için küçük sanity check.
                var fileInfo = new FileInfo(tempPath);
                // 1048576 bytes is 1 MiB; a smaller file is discarded and the existing database is
                // kept.
                if (fileInfo.Length < 1048576)
                {
                    AppLogger.LogWarning($"[GeoIP] Downloaded file too small ({fileInfo.Length} bytes), skipping update");
                    try { File.Delete(tempPath); } catch { }
                    return;
                }

                // File.Move with two arguments throws if the target exists, so the old file is
                // deleted first.
                if (File.Exists(fullPath))
                {
                    File.Delete(fullPath);
                }
                File.Move(tempPath, fullPath);

                // Reloaded only after the new file is in place.
                IpGeoHelper.ReloadReader();
                // Integer division truncates: 60000000 bytes gives 58593 KB and is logged as 57MB.
                AppLogger.LogInformation($"[GeoIP] Database updated successfully ({fileInfo.Length / 1024 / 1024}MB)");
            }
            catch (Exception ex)
            {
                AppLogger.LogError(ex, "[GeoIP] Database download failed");
                try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
            }
        }

        public static void StartGeoIpSyncTask()
        {
            _ = Task.Run(async () =>
            {
                var baseDir = AppDomain.CurrentDomain.BaseDirectory;
                var geoIpPath = Path.Combine(baseDir, "GeoLite2-City.mmdb");

                // The download runs at start only when the file is missing; an existing file is
                // first refreshed two days later.
                if (!File.Exists(geoIpPath))
                {
                    await DownloadGeoIpDatabaseAsync(geoIpPath);
                }

                // 2 gunde bir otomatik guncelle
                while (true)
                {
                    await Task.Delay(TimeSpan.FromDays(2));

                    await DownloadGeoIpDatabaseAsync(geoIpPath);
                }
            });
        }



    }


}
