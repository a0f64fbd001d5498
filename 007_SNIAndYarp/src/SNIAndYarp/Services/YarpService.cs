/*
 * Applies per-tunnel domain configurations received as JSON to shared static routing, auth, WAF
 * and certificate state, and removes them again. Incoming configs are hashed by Id so unchanged
 * ones are skipped. Changed ones are applied under one semaphore in a fixed order: drop hosts no
 * longer listed, register host flags, convert through DomainService, set IP restrictions, basic
 * auth and WAF, rebuild the proxy config, then record hashes. Removal takes the same lock and
 * clears each per-host map unless another tunnel Id still lists the host. Once the lock is
 * released, certificate warmup runs in the background, loading cached PEM files and requesting
 * certificates when they are missing or expiring.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json;
using SNIAndYarp.Helpers;
using SNIAndYarp.Models;
using SNIAndYarp.WAF;
namespace SNIAndYarp.Services
{
    /// <summary>
    /// All members are static, so the three private fields at the bottom and the StaticValues maps
    /// form process-wide state shared by every caller.
    /// </summary>
    public class YarpService
    {
        /// <summary>
        /// Returns a snapshot of configs recorded by successful applies, sorted case-insensitively
        /// by first domain. It falls back to Id when Domains is null or empty, because
        /// FirstOrDefault then yields null. Only configs with a non-empty Id appear, since only
        /// those are stored in _appliedConfigs.
        /// </summary>
        public static System.Collections.Generic.List<(DomainConfigModel Config, System.DateTime AppliedUtc)> GetAppliedConfigs()
        {
            return _appliedConfigs.Values
                .OrderBy(x => x.Config.Domains?.FirstOrDefault() ?? x.Config.Id, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Change-detection fingerprint: the whole model is serialized with Json.NET and SHA-256
        /// hashed into a 64-character uppercase hex string. Any serialized property that differs
        /// changes the hash, so even a field unrelated to routing causes a reapply.
        /// </summary>
        private static string ComputeConfigHash(DomainConfigModel model)
        {
            string json = JsonConvert.SerializeObject(model);
            byte[] hash = System.Security.Cryptography.SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes(json));
            return Convert.ToHexString(hash);
        }

        /// <summary>
        /// Accepts a JSON array of configs. A JSON null or an empty array is a no-op, while
        /// malformed JSON throws from Json.NET before any lock is taken.
        /// </summary>
        public static async Task AddDomainConfigurationByDicAsync(string domainConfigs)
        {
            List<DomainConfigModel>? domainConfigModels = JsonConvert.DeserializeObject<List<DomainConfigModel>>(domainConfigs);
            if (domainConfigModels == null || domainConfigModels.Count == 0)
            {
                return;
            }

            await ApplyConfigurationsAsync(domainConfigModels, "AddDomainConfigurationByDic");
        }

        /// <summary>
        /// Single-object variant: a literal JSON null deserializes to null and returns early,
        /// despite the null-forgiving operator.
        /// </summary>
        public static async Task AddDomainConfigurationAsync(string domainConfig)
        {
            DomainConfigModel domainConfigModel = JsonConvert.DeserializeObject<DomainConfigModel>(domainConfig)!;
            if (domainConfigModel == null) return;
            await ApplyConfigurationsAsync(new List<DomainConfigModel> { domainConfigModel }, "AddDomainConfiguration");
        }

        /// <summary>
        /// The source argument only labels log lines. Change detection runs before the lock,
        /// comparing each model's hash with the last successfully applied one. New hashes are
        /// staged locally and committed only after ProxyConfigHub.UpdateAsync succeeds, so after a
        /// failed apply the same payload counts as changed on the next call.
        /// </summary>
        private static async Task ApplyConfigurationsAsync(List<DomainConfigModel> incoming, string source)
        {
            // Degismemis olanlari ele; lock altindayken tum hostlar eklendigi
            // icin picker arasi yari-yapilmis route state'i da ortadan kalkar.
            List<DomainConfigModel> changed = new List<DomainConfigModel>(incoming.Count);
            // Pending hashes keyed by Id. If one Id appears twice in a batch, the later model's
            // hash wins here, while both models are added to changed, because each is compared
            // only with the stored hash.
            Dictionary<string, string> hashes = new Dictionary<string, string>();
            foreach (DomainConfigModel model in incoming)
            {
                if (string.IsNullOrEmpty(model.Id))
                {
                    changed.Add(model); // Id'siz legacy config - hash'lenemez, daima uygula
                    continue;
                }

                string hash = ComputeConfigHash(model);
                // Example: an Id seen for the first time has no stored hash, so it is applied; an
                // Id whose stored hash equals the new one is skipped.
                if (!_appliedConfigHashes.TryGetValue(model.Id, out string? oldHash) || oldHash != hash)
                {
                    hashes[model.Id] = hash;
                    changed.Add(model);
                }
            }

            // When nothing changed, the method returns before taking the lock and queues no
            // warmup.
            if (changed.Count == 0)
            {
                AppLogger.LogDebug(source + ": " + incoming.Count + " konfigürasyon değişmemiş, atlandı.");
                return;
            }

            // Serializes applies and removals so their edits to the shared maps and router cannot
            // interleave.
            await _configUpdateLock.WaitAsync();
            try
            {
                // All dropped-host cleanup finishes before any registration. The removal pass
                // therefore sees tunnelDomains as it stood before this batch, and any host that
                // some model in the batch lists is registered again afterwards.
                foreach (DomainConfigModel model in changed)
                {
                    RemoveDroppedHosts(model);
                }

                foreach (DomainConfigModel model in changed)
                {
                    // Records per-host flags and the tunnel's host list; IsHostOwnedByOtherTunnel
                    // and later removals rely on tunnelDomains being written here.
                    RegisterHostState(model);
                }

                // DomainService.Convert receives the whole changed batch at once, after hosts are
                // registered and before the per-domain policy steps.
                await DomainService.Convert(changed);

                foreach (DomainConfigModel domainConfigModel in changed)
                {
                    List<string> domains =  domainConfigModel.Domains ?? new List<string>();
                    // Basic Authentication de domain bazli; varsa cache ayni sekilde guncellenir.
                    SetIpRestrictions(domainConfigModel);
                    // Runs after SetIpRestrictions. Both catch and log their own errors, so a
                    // failure in one does not stop the other or the WAF step.
                    SetBasicAuthentications(domainConfigModel);

                    try
                    {
                        // VLESS/TLS tunnel hostları dashboard livecheck Kestrel listener'ına
                        // (443/farklı port) bağlanır; raw byte akışı HTTP ayrıştırıcı middleware'lerine
                        // sokulursa "Malformed request: invalid method syntax" patlar. WAF/HTTP-log
                        // pipeline'ı sadece normal HTTP(S) aktarım hostlarına uygulanır.
                        if (!domainConfigModel.IsTlsTunnel
                            && !domainConfigModel.IsVlessReality
                            && !domainConfigModel.IsVlessWs)
                        {
                            // Starts from defaults when WAFConfig is empty or deserializes to
                            // null. The domain list, enable flag, key and path from the domain
                            // model always overwrite whatever the JSON held.
                            WAFConfigModel WafConfigModel = new WAFConfigModel();
                            if (!string.IsNullOrEmpty(domainConfigModel.WAFConfig))
                            {
                                WafConfigModel = JsonConvert.DeserializeObject<WAFConfigModel>(domainConfigModel.WAFConfig) ?? new WAFConfigModel();
                            }
                            WafConfigModel!.Domains = domains;
                            WafConfigModel!.WafEnabled = domainConfigModel.IsWafEnable;
                            WafConfigModel!.WafDashboardKey = domainConfigModel.WafKey;
                            WafConfigModel!.WafPath = domainConfigModel.WafPath;
                            WafConfigMapper.ApplyWafConfig(WafConfigModel);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A WAF failure for one model is logged and the loop continues with the
                        // next model.
                        AppLogger.LogError(ex, "[WAF] ApplyWafConfig error for " + String.Join(",", domains));
                    }
                }

                // Rebuilds the proxy configuration once for the whole batch. It calls the hub
                // directly, so an exception here lands in the outer catch and skips hash and
                // applied-config recording.
                await ProxyConfigHub.UpdateAsync();

                foreach (KeyValuePair<string, string> hashEntry in hashes)
                {
                    _appliedConfigHashes[hashEntry.Key] = hashEntry.Value;
                }

                // One timestamp is shared by every model in the batch.
                DateTime appliedUtc = DateTime.UtcNow;
                foreach (DomainConfigModel model in changed)
                {
                    if (!string.IsNullOrEmpty(model.Id))
                    {
                        // Id-less models are applied but never recorded, so they are absent from
                        // GetAppliedConfigs.
                        _appliedConfigs[model.Id] = (model, appliedUtc);
                    }
                }

                AppLogger.LogInformation("Called " + source + " " + changed.Count + "/" + incoming.Count + " (changed/received)");
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed; the lock is still released and warmup still
                // queued, so callers do not see failures raised inside this block.
                AppLogger.LogError(ex, source + " hatası");
            }
            finally
            {
                _configUpdateLock.Release();
            }

            // Warmup starts after the lock is released, so certificate issuance does not hold up
            // other config updates.
            QueueCertificateWarmup(changed, source + " background");
        }

        /// <summary>
        /// Removes one tunnel by Id. The host set is the explicit domain plus whatever
        /// tunnelDomains held for the Id, compared case-insensitively; for example, domain 'a.com'
        /// with stored ['A.com','b.com'] yields two hosts. The Id's own tunnelDomains entry is
        /// removed first, so the ownership check sees only other tunnels, and a host still listed
        /// elsewhere keeps its state.
        /// </summary>
        public static async Task RemoveDomainConfigurationAsync(string id,string domain)
        {
            await _configUpdateLock.WaitAsync();
            try
            {
                _appliedConfigHashes.TryRemove(id, out _);
                _appliedConfigs.TryRemove(id, out _);
                StaticValues.domainConfigurations.TryRemove(id, out _);
                StaticValues.tunnelDomains.TryRemove(id, out var removedDomains);
                HashSet<string> removedHosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                if (!string.IsNullOrWhiteSpace(domain))
                {
                    removedHosts.Add(domain);
                }

                if (removedDomains != null)
                {
                    removedHosts.UnionWith(removedDomains);
                }

                foreach (string host in removedHosts)
                {
                    if (!IsHostOwnedByOtherTunnel(host, id))
                    {
                        RemoveHostState(host);
                    }
                }

                // Per-tunnel connection-limit state is forgotten even when some hosts were kept
                // for another tunnel.
                ConnectionLimitService.ForgetTunnel(id);
                // Uses the wrapper, which logs hub failures itself, so the removal is still logged
                // as called afterwards.
                await UpdateAsync();
                
                AppLogger.LogInformation("Called RemoveDomainConfiguration " + id + "----" + domain);
            }
            catch (Exception ex)
            {
                AppLogger.LogError(ex, domain + " | RemoveDomainConfiguration hatası");
            }
            finally
            {
                _configUpdateLock.Release();
            }
        }

        /// <summary>
        /// Public wrapper that logs and swallows any exception from ProxyConfigHub.UpdateAsync. It
        /// takes no lock itself; the apply path calls the hub directly inside its own try.
        /// </summary>
        public static async Task UpdateAsync()
        {
            try
            {
                await ProxyConfigHub.UpdateAsync();
            }
            catch (Exception ex)
            {
                AppLogger.LogError(ex, "ProxyConfigHub.UpdateAsync hatası");
            }
        }

        /// <summary>
        /// Clears every per-host map for one host, plus its WAF config and SNI route. The Reality
        /// route keyed by the host's shortId is removed only when the host was in allHost, has a
        /// shortId, and that shortId differs case-insensitively from keepRealityShortId. For
        /// example, when a tunnel drops a host but keeps shortId 'x', the Reality route for 'x'
        /// survives. A null sniTcpRouter skips both route removals.
        /// </summary>
        private static void RemoveHostState(string host, string? keepRealityShortId = null)
        {
            if (StaticValues.allHost.TryRemove(host, out var hostVal)
                && !string.IsNullOrWhiteSpace(hostVal.shortId)
                && !string.Equals(hostVal.shortId, keepRealityShortId, StringComparison.OrdinalIgnoreCase))
            {
                StaticValues.sniTcpRouter?.RemoveRealityRoute(hostVal.shortId);
            }
            StaticValues._hostCerts.TryRemove(host, out _);
            StaticValues.redirectHttpsDomains.TryRemove(host, out _);
            StaticValues.basicAuthentications.TryRemove(host, out _);
            StaticValues.ipRestrictions.TryRemove(host, out _);
            StaticValues.isShowTrustedPage.TryRemove(host, out _);
            StaticValues.abuseWarningHosts.TryRemove(host, out _);
            StaticValues.tunnelAuthSettings.TryRemove(host, out _);
            WafConfigMapper.RemoveWafConfig(host);
            StaticValues.sniTcpRouter?.RemoveRoute(host);
        }

        /// <summary>
        /// Linear, case-insensitive scan over every other tunnel's host list; it runs once per host
        /// during removals, so its cost grows with the total number of hosts.
        /// </summary>
        private static bool IsHostOwnedByOtherTunnel(string host, string id)
        {
            foreach (KeyValuePair<string, List<string>> tunnelDomain in StaticValues.tunnelDomains)
            {
                if (tunnelDomain.Key != id
                    && tunnelDomain.Value != null
                    && tunnelDomain.Value.Contains(host, StringComparer.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Removes hosts that this tunnel listed last time but no longer lists, reading the
        /// previous list from tunnelDomains as written by RegisterHostState. A model with no Id, or
        /// with a null or empty Domains list, removes nothing here, so its old hosts stay in place.
        /// Hosts still listed by another tunnel are kept.
        /// </summary>
        private static void RemoveDroppedHosts(DomainConfigModel domainConfigModel)
        {
            if (string.IsNullOrEmpty(domainConfigModel.Id) || domainConfigModel.Domains == null || domainConfigModel.Domains.Count == 0)
            {
                return;
            }

            if (!StaticValues.tunnelDomains.TryGetValue(domainConfigModel.Id, out List<string>? previousDomains) || previousDomains == null)
            {
                return;
            }

            HashSet<string> incomingDomains = new HashSet<string>(domainConfigModel.Domains, StringComparer.OrdinalIgnoreCase);
            foreach (string previousHost in previousDomains)
            {
                if (incomingDomains.Contains(previousHost) || IsHostOwnedByOtherTunnel(previousHost, domainConfigModel.Id))
                {
                    continue;
                }

                // Passes the tunnel's current shortId so a dropped host does not take the tunnel's
                // still-active Reality route with it.
                RemoveHostState(previousHost, domainConfigModel.VlessRealityShortId);
                AppLogger.LogInformation(domainConfigModel.Id + " | Tünelden çıkarılan host temizlendi: " + previousHost);
            }
        }

        /// <summary>
        /// Sets per-host flags for every listed domain, then stores a copy of the list under the
        /// Id. Free users get an empty-string entry in isShowTrustedPage and abuse-warned hosts get
        /// a zero in abuseWarningHosts; only the key's presence is set, and both keys are removed
        /// when the flag is off. allHost receives a five-field tuple whose shortId RemoveHostState
        /// reads later.
        /// </summary>
        private static void RegisterHostState(DomainConfigModel domainConfigModel)
        {
            List<string> hostsToRegister = domainConfigModel.Domains ?? new List<string>();
            foreach (string domain in hostsToRegister)
            {
                if (domainConfigModel.IsFreeUser)
                {
                    StaticValues.isShowTrustedPage.AddOrUpdate(domain, string.Empty, (key, existingVal) =>
                    {
                        return string.Empty;
                    });
                }
                else
                {
                    StaticValues.isShowTrustedPage.TryRemove(domain, out _);
                }

                if (domainConfigModel.IsAbuseWarning)
                {
                    StaticValues.abuseWarningHosts[domain] = 0;
                }
                else
                {
                    StaticValues.abuseWarningHosts.TryRemove(domain, out _);
                }

                StaticValues.redirectHttpsDomains.AddOrUpdate(domain, domainConfigModel.IsHttps, (key, existingVal) =>
                {
                    return domainConfigModel.IsHttps;
                });

                StaticValues.allHost.AddOrUpdate(domain, (domainConfigModel.UserRelayGuidId, domainConfigModel.DomainId, domainConfigModel.IsHttp3Active, domainConfigModel.VlessRealityShortId, domainConfigModel.RequestLogEnable), (key, existingVal) =>
                {
                    return (domainConfigModel.UserRelayGuidId, domainConfigModel.DomainId, domainConfigModel.IsHttp3Active, domainConfigModel.VlessRealityShortId, domainConfigModel.RequestLogEnable);
                });
            }

            // The list is copied so later edits to the model's Domains do not alter tunnelDomains.
            // An empty list or a missing Id leaves any previous entry untouched.
            if (!string.IsNullOrEmpty(domainConfigModel.Id) && hostsToRegister.Count > 0)
            {
                StaticValues.tunnelDomains[domainConfigModel.Id] = new List<string>(hostsToRegister);
            }
        }

        /// <summary>
        /// Copies the models into a list, then starts a fire-and-forget task that handles them one
        /// at a time. An exception for one model is logged and the loop moves on to the next.
        /// </summary>
        private static void QueueCertificateWarmup(IEnumerable<DomainConfigModel> domainConfigModels, string source)
        {
            List<DomainConfigModel> items = domainConfigModels.ToList();
            if (items.Count == 0)
            {
                return;
            }

            _ = Task.Run(async () =>
            {
                foreach (DomainConfigModel domainConfigModel in items)
                {
                    string domain = string.Empty;
                    try
                    {
                        domain = await EnsureCertificateReadyAsync(domainConfigModel);
                    }
                    catch (Exception ex)
                    {
                        AppLogger.LogError(ex, domain + " | Sertifika warmup hatası (" + source + ")");
                    }
                }
            });
        }

        private static async Task<string> EnsureCertificateReadyAsync(DomainConfigModel domainConfigModel)
        {
            List<string> certDomains = await GetManagedCertificateDomainsAsync(domainConfigModel);
            string primaryDomain = certDomains.Count <= 1
                ? certDomains.FirstOrDefault() ?? string.Empty
                : certDomains.FirstOrDefault(x => !x.StartsWith("www.", StringComparison.OrdinalIgnoreCase))
                  ?? certDomains[0];

            if (string.IsNullOrEmpty(primaryDomain))
            {
                return string.Empty;
            }

            // Without a DomainId nothing can be stored in _hostCerts or requested, so the check
            // stops here.
            if (!domainConfigModel.DomainId.HasValue)
            {
                AppLogger.LogWarning(primaryDomain + " | DomainId yok, sertifika warmup atlandı.");
                return primaryDomain;
            }

            // earliestExpiry tracks the soonest NotAfter among certificates loaded in this pass;
            // MaxValue means none was loaded.
            bool shouldIssue = false;
            DateTime earliestExpiry = DateTime.MaxValue;

            foreach (string certDomain in certDomains)
            {
                string certPath = Path.Combine(CertificateService.CertCacheDirectory, "zerossl_" + certDomain + ".pem");
                // A missing file stops the scan and forces issuance only when the config requires
                // a managed certificate. Otherwise that domain is skipped and left for issuance on
                // its first HTTPS request.
                if (!File.Exists(certPath))
                {
                    if (!RequiresManagedCertificate(domainConfigModel))
                    {
                        AppLogger.LogInformation(certDomain + " | sertifika dosyası yok (" + certPath + "); ilk HTTPS isteğinde alınacak.");
                        continue;
                    }

                    shouldIssue = true;
                    break;
                }

                X509Certificate2? certificate = null;
                // A cached certificate that is expiring soon is discarded so the PEM file on disk
                // is loaded in its place.
                if (CertificateService.IsCached(certDomain))
                {
                    certificate = CertificateService.GetCertificate(certDomain);
                    if (certificate != null && CertificateService.IsExpiringSoon(certificate.NotAfter))
                    {
                        certificate = null;
                    }
                }

                if (certificate == null)
                {
                    certificate = CertificateService.AddCertificateToCache(certDomain, certPath, null, true);
                }

                // If the file exists but yields no certificate, issuance is requested for the
                // whole set.
                if (certificate == null)
                {
                    shouldIssue = true;
                    break;
                }

                if (certificate.NotAfter < earliestExpiry)
                {
                    earliestExpiry = certificate.NotAfter;
                }

                // Each domain in the set maps to the same tuple of DomainId, this certificate's
                // expiry and the full domain list.
                Tuple<long, DateTime, List<string>> updatedCertificateTime = Tuple.Create(domainConfigModel.DomainId.Value, certificate.NotAfter, certDomains);
                StaticValues._hostCerts.AddOrUpdate(certDomain, updatedCertificateTime, (key, existingVal) =>
                {
                    return updatedCertificateTime;
                });
            }

            // Even when every file loaded, a set whose soonest expiry falls within
            // CertificateService's expiring-soon window is reissued.
            if (!shouldIssue && earliestExpiry != DateTime.MaxValue && CertificateService.IsExpiringSoon(earliestExpiry))
            {
                shouldIssue = true;
            }

            if (shouldIssue)
            {
                AppLogger.LogInformation(primaryDomain + " | Sertifika warmup başlatıldı.");
                // One request covers every domain in the set.
                await ZeroSslService.CreateCertificateAsync(certDomains, domainConfigModel.DomainId.Value, null, false);
            }

            return primaryDomain;
        }

        /// <summary>
        /// Builds the candidate set: empty for types that cannot use a managed certificate,
        /// otherwise non-blank domains normalized by CertificateService and deduplicated
        /// case-insensitively. When authTokenStatic is empty, domains equal to or under a wildcard
        /// domain are excluded; for example, with wildcard 'example.net', both 'example.net' and
        /// 'x.example.net' drop out but 'myexample.net' stays.
        /// </summary>
        private static async Task<List<string>> GetManagedCertificateDomainsAsync(DomainConfigModel domainConfigModel)
        {
            if (!CanUseManagedCertificate(domainConfigModel))
            {
                return new List<string>();
            }

            List<string> domains = (domainConfigModel.Domains ?? new List<string>())
                .Where(domain => !string.IsNullOrWhiteSpace(domain))
                .Select(CertificateService.NormalizeHostname)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (domains.Count == 0)
            {
                return domains;
            }

            if (!string.IsNullOrEmpty(StaticValues.authTokenStatic))
            {
                return domains;
            }

            string[] wildcards = await StaticValues.GetWilcardDomains();
            return domains
                .Where(domain => !wildcards.Any(wildcard =>
                    domain.Equals(wildcard, StringComparison.OrdinalIgnoreCase)
                    || domain.EndsWith("." + wildcard, StringComparison.OrdinalIgnoreCase)))
                .ToList();
        }

        /// <summary>
        /// VLESS WS never uses a managed certificate, a TLS tunnel can unless it is pass-through,
        /// and every other type can.
        /// </summary>
        private static bool CanUseManagedCertificate(DomainConfigModel domainConfigModel)
        {
            if (domainConfigModel.IsVlessWs)
            {
                return false;
            }

            return !domainConfigModel.IsTlsTunnel || !domainConfigModel.IsPassThrough;
        }

        /// <summary>
        /// Decides whether a missing PEM file must trigger issuance at once: always for Reality,
        /// for a terminating TLS tunnel, never for a pass-through tunnel or VLESS WS, and for a
        /// plain host only when IsHttps is set. VLESS WS is checked first, so it wins even if
        /// Reality is also set.
        /// </summary>
        private static bool RequiresManagedCertificate(DomainConfigModel domainConfigModel)
        {
            if (domainConfigModel.IsVlessWs)
            {
                return false;
            }

            if (domainConfigModel.IsVlessReality)
            {
                return true;
            }

            if (domainConfigModel.IsTlsTunnel)
            {
                return !domainConfigModel.IsPassThrough;
            }

            return domainConfigModel.IsHttps;
        }

        /// <summary>
        /// Stores or clears credentials per domain; VLESS WS hosts never keep basic auth, even when
        /// it is enabled. A failure on one domain is logged and the remaining domains still run.
        /// </summary>
        public static void SetBasicAuthentications(DomainConfigModel domainConfigModel)
        {
            List<string> domains = domainConfigModel.Domains ?? new List<string>();
            foreach (string domain in domains)
            {
                try
                {
                    if (domainConfigModel.BasicAuthentication && !domainConfigModel.IsVlessWs)
                    {
                        BasicAuthenticationModel basicAuthenticationModel = new BasicAuthenticationModel();
                        basicAuthenticationModel.Username = domainConfigModel.BasicAuthenticationUsername;
                        basicAuthenticationModel.Password = domainConfigModel.BasicAuthenticationPassword;
                        StaticValues.basicAuthentications.AddOrUpdate(domain, basicAuthenticationModel, (key, existingVal) =>
                        {
                            return basicAuthenticationModel;
                        });
                    }
                    else
                    {
                        StaticValues.basicAuthentications.TryRemove(domain, out _);
                    }
                }
                catch (Exception ex)
                {
                    AppLogger.LogError(ex, domain + " | SetBasicAuthentications hatası");
                }
            }
        }

        public static void SetIpRestrictions(DomainConfigModel domainConfigModel)
        {
            try
            {
                List<string> domains = domainConfigModel.Domains ?? new List<string>();
                string? tlsTunnelHost = domains.FirstOrDefault();
                // destHost and destPort feed the Reality and TLS tunnel backend endpoints below.
                DomainService.TryParseDestination(domainConfigModel.Destination, out var destHost, out var destPort);
                List<string?>? ipAddress = domainConfigModel.IPAddress;
                if (ipAddress != null && ipAddress.Count > 0)
                {
                    var ipsItems = new List<System.Net.IPNetwork2>();
                    foreach (var ip in ipAddress!)
                    {
                        if (ip!.Contains('/'))
                        {
                            ipsItems.Add(System.Net.IPNetwork2.Parse(ip));
                        }
                        else
                        {
                            ipsItems.Add(System.Net.IPNetwork2.Parse(ip + "/32"));
                        }
                    }
                    // Reality adds one route keyed by shortId that carries the IP rule to the
                    // destination, plus one route per domain to the configured Reality SNI on port
                    // 443 with no IP rule.
                    if (domainConfigModel.IsVlessReality)
                    {
                        StaticValues.sniTcpRouter.AddRealityRoute(
                            domainConfigModel.VlessRealityShortId!,
                            new BackendEndpoint(
                                destHost,
                                destPort,
                                false,
                                false),
                            new SNIAndYarp.Models.IPRestrictionModel { IsAllowIpRestriction = domainConfigModel.IsAllowIpRestriction, IPAddresses = ipsItems },
                            domainConfigModel.Id);
                        foreach (string domain in domains)
                        {
                            StaticValues.sniTcpRouter!.AddRoute(
                                domain,
                                new BackendEndpoint(domainConfigModel.VlessRealitySNI!, 443, true, true),
                                null,
                                TlsTerminationConfig.TerminateWithAutoCert,
                                domainConfigModel.Id);
                        }
                    }
                    else if (domainConfigModel.IsTlsTunnel)
                    {
                        // Only the first domain becomes the TLS tunnel's SNI route; an empty
                        // domain list logs a warning and returns.
                        if (string.IsNullOrWhiteSpace(tlsTunnelHost))
                        {
                            AppLogger.LogWarning(domainConfigModel.Id + " | TLS tunnel domain listesi boş, route eklenmedi.");
                            return;
                        }
                        StaticValues.sniTcpRouter.AddRoute(tlsTunnelHost, new BackendEndpoint(destHost, destPort, domainConfigModel.IsSSLStream, false), new SNIAndYarp.Models.IPRestrictionModel { IsAllowIpRestriction = domainConfigModel.IsAllowIpRestriction, IPAddresses = ipsItems }, domainConfigModel.IsPassThrough ? TlsTerminationConfig.PassThrough : TlsTerminationConfig.TerminateWithAutoCert, domainConfigModel.Id);
                    }
                    else
                    {
                        // Plain HTTP hosts each get their own IPRestrictionModel instance, all
                        // sharing one parsed address list.
                        foreach (string domain in domains)
                        {
                            IPRestrictionModel iPRestrictionModel = new IPRestrictionModel();
                            iPRestrictionModel.IPAddresses = ipsItems;
                            iPRestrictionModel.IsAllowIpRestriction = domainConfigModel.IsAllowIpRestriction;
                            StaticValues.ipRestrictions.AddOrUpdate(domain, iPRestrictionModel, (key, existingVal) =>
                            {
                                return iPRestrictionModel;
                            });
                        }
                    }
                }
                else
                {
                    // Without IP entries, routes are added only when a router exists, and any
                    // stored HTTP restrictions for these domains are removed. Unlike the branch
                    // above, the Reality and TLS tunnel checks are independent here, so a model
                    // with both flags gets both kinds of route.
                    if (StaticValues.sniTcpRouter is not null)
                    {
                        if (domainConfigModel.IsVlessReality)
                        {
                            StaticValues.sniTcpRouter.AddRealityRoute(
                                domainConfigModel.VlessRealityShortId!,
                                new BackendEndpoint(
                                    destHost,
                                    destPort,
                                    false,
                                    false),
                                null,
                                domainConfigModel.Id);
                            foreach (string domain in domains)
                            {
                                StaticValues.sniTcpRouter!.AddRoute(
                                    domain,
                                    new BackendEndpoint(domainConfigModel.VlessRealitySNI!, 443, true, true),
                                    null,
                                    TlsTerminationConfig.TerminateWithAutoCert,
                                    domainConfigModel.Id);
                            }
                        }
                        if (domainConfigModel.IsTlsTunnel)
                        {
                            if (string.IsNullOrWhiteSpace(tlsTunnelHost))
                            {
                                AppLogger.LogWarning(domainConfigModel.Id + " | TLS tunnel domain listesi boş, route eklenmedi.");
                            }
                            else
                            {
                                StaticValues.sniTcpRouter.AddRoute(tlsTunnelHost, new BackendEndpoint(destHost, destPort, domainConfigModel.IsSSLStream, false), null, domainConfigModel.IsPassThrough ? TlsTerminationConfig.PassThrough : TlsTerminationConfig.TerminateWithAutoCert, domainConfigModel.Id);
                            }
                        }
                    }

                    foreach (string domain in domains)
                    {
                        StaticValues.ipRestrictions.TryRemove(domain, out _);
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.LogError(ex, string.Join(",", domainConfigModel.Domains ?? new List<string>()) + " | SetIpRestrictions hatası");
            }
        }

        /// <summary>
        /// Single-permit semaphore shared by apply and remove; it is awaited rather than used in a
        /// lock statement because the guarded code awaits.
        /// </summary>
        private static readonly SemaphoreSlim _configUpdateLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Id to hash of the last successfully applied model; it is cleared on removal, so a
        /// re-added tunnel is always applied.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string> _appliedConfigHashes = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// Id to the last applied model and its UTC time, read by GetAppliedConfigs and cleared on
        /// removal.
        /// </summary>
        private static readonly ConcurrentDictionary<string, (DomainConfigModel Config, DateTime AppliedUtc)> _appliedConfigs = new ConcurrentDictionary<string, (DomainConfigModel Config, DateTime AppliedUtc)>();

    }
}
