/*
 * Obtains TLS certificates for a set of hostnames and installs them into the shared host
 * certificate table. ZeroSslService.CreateCertificateAsync normalizes the hostnames and returns
 * early when all are fresh. Otherwise it passes a primary issuance delegate, an optional ACME
 * delegate and a progress callback to a static runner. The primary path either defers to
 * ZeroSslServiceForWeb when an auth token is set, or orders a certificate through the service API
 * and polls it with ZeroSslIssuer. Both paths publish HTTP file-validation answers into the static
 * _verifyValues dictionary and remove their own entries when done. InstallCertificate validates
 * the final PEM and records it per host, and RetryPendingAsync replays due attempts for hosts
 * still owned by the same domain id.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Jalvolor.Vpn.Shared;
using SNIAndYarp.Helpers;
using SNIAndYarp.Models;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
namespace SNIAndYarp.Services
{
#pragma warning disable CS1591
    /// <summary>
    /// Polls one certificate order until it is issued, registering file-validation answers into the
    /// caller's challenges dictionary along the way; the service passes the same static dictionary
    /// to every issuer.
    /// </summary>
    internal sealed class ZeroSslIssuer(
        HttpClient client,
        string accessKey,
        ConcurrentDictionary<string, string> challenges,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        private HttpClient _client = client;
        private string _accessKey = accessKey;
        private ConcurrentDictionary<string, string> _challenges = challenges;
        /// <summary>
        /// Defaults to Task.Delay; a caller can supply its own function to replace the 3-second
        /// wait between polls.
        /// </summary>
        private readonly Func<TimeSpan, CancellationToken, Task> _delay = delay ?? Task.Delay;

        /// <summary>
        /// Each loop pass fetches status, checks hostname coverage, then either downloads the
        /// issued bundle or registers challenges and requests validation once. It then waits and
        /// repeats until issuance, an exception or cancellation.
        /// </summary>
        internal async Task<string> IssueAsync(
            string certificateId,
            string privateKey,
            IReadOnlyList<string> domains,
            CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(certificateId) || string.IsNullOrWhiteSpace(privateKey))
            {
                throw new CertificateProviderException("CreateCertificate returned an empty certificate ID or private key.");
            }

            // Records only the entries this call added, so the finally block removes exactly those
            // pairs and leaves other orders' challenges in place.
            var registered = new Dictionary<string, string>();
            try
            {
                // Keeps the /challenges POST to at most one per call, even across many polls.
                var verificationRequested = false;
                while (true)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var response = await ApiAsync(certificateId, "", HttpMethod.Get, null, cancellationToken);
                    // A missing "success" field counts as success; only an explicit false fails
                    // the poll.
                    if (response["success"] != null && !response["success"]!.Value<bool>())
                    {
                        throw new CertificateProviderException("Certificate status: " + CertificateHttp.ErrorType(response) + ".");
                    }

                    var names = new[]
                    {
                        response["common_name"]?.ToString() ?? "",
                        response["additional_domains"]?.ToString() ?? ""
                    }
                    .SelectMany(s => s.Split(',', StringSplitOptions.RemoveEmptyEntries))
                    .Select(CertificateService.NormalizeHostname)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                    // Checked on every poll before the status, so an order that never covered a
                    // requested host fails at once instead of being waited on.
                    if (domains.Any(d => !names.Contains(d))) throw new CertificateProviderException("Certificate order does not cover every requested DNS hostname.");

                    var status = response["status"]?.ToString();
                    if (status == "issued")
                    {
                        var download = await ApiAsync(certificateId, "/download/return", HttpMethod.Get, null, cancellationToken);
                        if (download["success"] != null && !download["success"]!.Value<bool>())
                        {
                            throw new CertificateProviderException("Certificate download: " + CertificateHttp.ErrorType(download) + ".");
                        }
                        var bundle = download.ToObject<GetCertificateResponse>();
                        if (string.IsNullOrWhiteSpace(bundle?.CertificateCrt) || string.IsNullOrWhiteSpace(bundle.CaBundleCrt))
                        {
                            throw new CertificateProviderException("Certificate download is missing the certificate or chain.");
                        }
                        // Produces leaf, chain, then private key, separated by newlines;
                        // InstallCertificate parses this combined PEM.
                        return bundle.CertificateCrt + "\n" + bundle.CaBundleCrt + "\n" + privateKey;
                    }
                    // Any status other than issued, draft or pending_validation ends the attempt.
                    if (status != "draft" && status != "pending_validation")
                    {
                        throw new CertificateProviderException("Certificate order is not in an issuable state.");
                    }

                    if (response["validation"]?["other_methods"] is JObject methods)
                    {
                        foreach (var property in methods.Properties())
                        {
                            var url = property.Value["file_validation_url_http"]?.ToString();
                            if (Uri.TryCreate(url, UriKind.Absolute, out var uri)
                                && property.Value["file_validation_content"] is JArray content)
                            {
                                var file = uri.Segments.Last();
                                var text = string.Join("\n", content.Select(v => v.ToString()));
                                _challenges[file] = text;
                                registered[file] = text;
                            }
                        }
                    }
                    // Validation is requested while the order is a draft or has no validation
                    // type. The flag is set even when the API answers
                    // certificate_not_ready_to_validate, so the request is not sent again.
                    if ((status == "draft" || string.IsNullOrWhiteSpace(response["validation_type"]?.ToString())) && !verificationRequested)
                    {
                        var req = await ApiAsync(certificateId, "/challenges", HttpMethod.Post,
                            new JObject { ["validation_method"] = "HTTP_CSR_HASH" }, cancellationToken);
                        // Unlike the status check, a missing "success" field here is treated as
                        // failure.
                        if (req["success"] == null || !req["success"]!.Value<bool>())
                        {
                            var code = CertificateHttp.ErrorType(req);
                            if (code != "certificate_not_ready_to_validate")
                            {
                                throw new CertificateProviderException("HTTP domain validation: " + code + ".");
                            }
                        }
                        verificationRequested = true;
                    }
                    // The wait honours the cancellation token, so cancelling stops polling within
                    // one delay.
                    await _delay(TimeSpan.FromSeconds(3), cancellationToken);
                }
            }
            finally
            {
                // Removal matches both key and value through ICollection.Remove, so an entry since
                // overwritten with different content by another order stays.
                foreach (var item in registered)
                {
                    ((ICollection<KeyValuePair<string, string>>)_challenges).Remove(item);
                }
            }
        }

        /// <summary>
        /// Builds a new request on each call of the factory. An empty path means the status
        /// endpoint. The access key and certificate id are URL-escaped, and the label reads like
        /// "ZeroSSL GET status".
        /// </summary>
        private Task<JObject> ApiAsync(string certificateId, string path, HttpMethod method, JObject? body, CancellationToken cancellationToken) =>
            CertificateHttp.JsonAsync(
                _client,
                () =>
                {
                    var request = new HttpRequestMessage(method,
                        $"{StaticValues.ZeroSslApiUrl}/certificates/{Uri.EscapeDataString(certificateId)}{path}?access_key={Uri.EscapeDataString(_accessKey)}&include_cross_signed=1");
                    if (body != null)
                    {
                        request.Content = new StringContent(body.ToString(), Encoding.UTF8, "application/json");
                    }
                    return request;
                },
                $"ZeroSSL {method} {(path.Length == 0 ? "status" : path)}",
                cancellationToken);
    }

    public class ZeroSslService
    {
        /// <summary>
        /// _verifyValues maps a challenge file name to its content for all issuances; _startedCerts
        /// maps an issuance key to the current attempt phase, case-insensitively.
        /// </summary>
        public static ConcurrentDictionary<string, string> _verifyValues = new();
        public static ConcurrentDictionary<string, string> _startedCerts = new(StringComparer.OrdinalIgnoreCase);
        private static readonly CertificateIssuanceRunner Runner = new();
        /// <summary>
        /// The client-level timeout is disabled on this shared client.
        /// </summary>
        private static readonly HttpClient Http = new() { Timeout = System.Threading.Timeout.InfiniteTimeSpan };

        internal static CertificateAttempt? GetAttempt(long domainId) => Runner.Get(domainId);

        /// <summary>
        /// Sorting and case-insensitive de-duplication make the issuance key independent of input
        /// order: domainId 7 with ["b.com","a.com","A.com"] gives "7:a.com,b.com".
        /// </summary>
        public static async Task CreateCertificateAsync(List<string> domain, long domainId, bool? reCall = null, bool force = false)
        {
            var domains = domain.Where(d => !string.IsNullOrWhiteSpace(d)).Select(CertificateService.NormalizeHostname)
                .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(d => d, StringComparer.OrdinalIgnoreCase).ToList();
            if (domains.Count == 0) return;
            // When every host already has a fresh certificate, a finished cached attempt whose
            // domains are all fresh is forgotten, and nothing is issued.
            if (!force && CertificateService.AllCertificatesFresh(domains))
            {
                var cached = Runner.Get(domainId);
                if (cached != null && !cached.Running && CertificateService.AllCertificatesFresh(cached.Domains))
                    Runner.Forget(cached);
                return;
            }
            // An auth token selects the web path; without one, any platform-managed host makes the
            // whole call return without issuing.
            var web = !string.IsNullOrEmpty(StaticValues.authTokenStatic);
            if (!web && domains.Any(d => CertificateService.IsPlatformManagedDomain(d)))
            {
                return;
            }
            var issuanceKey = $"{domainId}:{string.Join(",", domains)}";
            // The second delegate is null when any host is platform-managed; the callback receives
            // each attempt update.
            await Runner.RunAsync(domainId, domains, force, async ct =>
            {
                if (web)
                {
                    await ZeroSslServiceForWeb.IssueAsync(domains, domainId, ct);
                    return;
                }

                // Repeats "domains=" once per host, giving a query like
                // domains=a.com&domains=b.com.
                var query = string.Join("&", domains.Select(d => "domains=" + Uri.EscapeDataString(d)));
                var create = await CertificateHttp.JsonAsync(Http,
                    () => new HttpRequestMessage(HttpMethod.Get,
                        $"{StaticValues.ServiceApiUrl}/domainsslverification/CreateCertificateAsync?token={Uri.EscapeDataString(Secrets.Get("JALVOLOR_API_TOKEN"))}&domainId={domainId}&{query}"),
                    "CreateCertificate", ct);
                // Item1 carries the certificate id and Item4 the private key; missing values
                // become "" and IssueAsync rejects them.
                var certificateId = create["Item1"]?.ToString() ?? "";
                var privateKey = create["Item4"]?.ToString() ?? "";
                AppLogger.LogInformation($"ZeroSSL order received. DomainId={domainId}, CertificateId={certificateId}, Domains=[{string.Join(", ", domains)}]");
                var issuer = new ZeroSslIssuer(Http, Secrets.Get("ZEROSSL_ACCESS_KEY"), _verifyValues);
                var pem = await issuer.IssueAsync(certificateId, privateKey, domains, ct);
                // Checked after issuance so that a cancelled attempt does not install a
                // certificate.
                ct.ThrowIfCancellationRequested();
                InstallCertificate(pem, domains, domainId);
            }, domains.Any(d => CertificateService.IsPlatformManagedDomain(d)) ? null : async ct =>
            {
                if (!await LetsEncryptService.TryCreateSingleHostCertificateAsync(domains, domainId, ct))
                {
                    throw new CertificateProviderException("ACME issuance did not complete; see the HTTP-01 challenge error in App Logs.");
                }
            },
            attempt =>
            {
                // Keeps _startedCerts holding only running attempts, keyed by the sorted issuance
                // key.
                if (attempt.Running) _startedCerts[issuanceKey] = attempt.Phase;
                else _startedCerts.TryRemove(issuanceKey, out _);
                var diagnostic = $"Certificate attempt: DomainId={domainId}, Domains=[{string.Join(", ", domains)}], Phase={attempt.Phase}, Error={attempt.Error ?? "none"}, RetryAt={attempt.RetryAt:O}";
                if (attempt.Error != null) AppLogger.LogWarning(diagnostic);
                else AppLogger.LogInformation(diagnostic);
                // Only the zerossl, ready and failed phases update monitor counters; other phases
                // are only logged.
                foreach (var host in domains)
                {
                    if (attempt.Phase == "zerossl")
                    {
                        ProxyMonitor.RecordCertAttempt(host);
                    }
                    else if (attempt.Phase == "ready")
                    {
                        ProxyMonitor.RecordCertDownloaded(host);
                        ProxyMonitor.RecordCertSuccess(host);
                    }
                    else if (attempt.Phase == "failed")
                    {
                        ProxyMonitor.RecordCertFailed(host, attempt.Error);
                    }
                }
                // Invalidated on every update, including running phases.
                CertificateInventoryService.Invalidate();
            });
        }

        /// <summary>
        /// Validates the whole PEM against every host first, then disposes the parsed certificates
        /// because only the check was needed. It then installs the PEM per host as
        /// zerossl_&lt;host&gt;.pem. A failure on a later host throws after earlier hosts were
        /// installed.
        /// </summary>
        internal static void InstallCertificate(string pem, List<string> domains, long domainId)
        {
            var validated = CertificateService.LoadCertAndChainFromPem(null, pem, true, domains);
            if (validated == null)
            {
                throw new CertificateProviderException("Downloaded PEM failed private-key, expiry or DNS SAN validation.");
            }
            validated.Value.Item1.Dispose();
            foreach (var chainCertificate in validated.Value.Item2)
            {
                chainCertificate.Dispose();
            }
            foreach (var domain in domains)
            {
                var path = Path.Combine(CertificateService.CertCacheDirectory, "zerossl_" + domain + ".pem");
                if (!CertificateService.TryInstallCertificate(domain, path, pem, true, out var certificate) || certificate == null)
                {
                    throw new CertificateProviderException("Certificate could not be installed for " + domain + ".");
                }
                // Each host entry stores the domain id, the expiry and the full domain list of the
                // batch.
                var installed = Tuple.Create(domainId, certificate.NotAfter, domains);
                StaticValues._hostCerts.AddOrUpdate(domain, installed, (_, _) => installed);
            }
        }

        internal static async Task RetryPendingAsync()
        {
            // Runs at most 4 retries at once; each retry goes through CreateCertificateAsync
            // without force.
            await Parallel.ForEachAsync(Runner.DueRetries(), new ParallelOptions { MaxDegreeOfParallelism = 4 }, async (attempt, _) =>
            {
                // Keeps only hosts whose allHost entry still belongs to this attempt's domain id;
                // hosts moved to another domain are dropped from the retry.
                var due = attempt.Domains
                    .Where(d => StaticValues.allHost.TryGetValue(d, out var owner) && owner.Item2 == attempt.DomainId)
                    .ToList();
                if (due.Count == 0 || CertificateService.AllCertificatesFresh(due))
                {
                    Runner.Forget(attempt);
                    return;
                }
                await CreateCertificateAsync(due, attempt.DomainId);
            });
        }
    }

    public class ZeroSslServiceForWeb
    {
        /// <summary>
        /// Exposes the same dictionary as ZeroSslService, so web and direct issuance share one
        /// challenge table.
        /// </summary>
        public static System.Collections.Concurrent.ConcurrentDictionary<string, string> _verifyValues => ZeroSslService._verifyValues;
        public static Task CreateCertificateAsync(List<string> domain, long domainId, bool? reCall = null, bool force = false)
            => ZeroSslService.CreateCertificateAsync(domain, domainId, reCall, force);

        /// <summary>
        /// Uses the managed-certificate download when every host sits under a known wildcard root.
        /// Otherwise it orders a certificate, publishes its validation file, requests verification
        /// and polls the download endpoint.
        /// </summary>
        internal static async Task IssueAsync(List<string> domains, long domainId, CancellationToken cancellationToken)
        {
            using var client = new HttpClient { Timeout = CertificateHttp.RequestTimeout };
            var token = Uri.EscapeDataString(StaticValues.authTokenStatic);
            var wildcards = (await StaticValues.GetWilcardDomains().WaitAsync(cancellationToken)).Select(CertificateService.NormalizeHostname).ToList();
            // A host matches a root when it equals it or ends with "." plus the root: with roots
            // ["a.com"], "x.a.com" gets "a.com" and "b.com" gets null.
            var items = domains.Select(host => new { Host = host, Root = wildcards.FirstOrDefault(w => host == w || host.EndsWith("." + w, StringComparison.OrdinalIgnoreCase)) }).ToList();
            // One unmatched host sends the whole batch to the ordering path below.
            if (items.All(item => item.Root != null))
            {
                foreach (var item in items)
                {
                    var download = (await CertificateHttp.JsonAsync(client,
                        () => new HttpRequestMessage(HttpMethod.Get,
                            $"{StaticValues.ServiceApiUrl}/domainsslverification/DownloadManagedCertificate?host={Uri.EscapeDataString(item.Host)}&token={token}&domainId={domainId}"),
                        "Managed certificate download", cancellationToken)).ToObject<DownloadSSlModel>()
                        ?? throw new CertificateProviderException("Invalid managed certificate response.");
                    // The decrypted key comes first here, followed by certificate and chain. The
                    // passphrase combines a fixed prefix with the auth token.
                    var pem = EncryptionHelper.Decrypt(download.PrivateKey, "<PRIVATE_KEY_PASSPHRASE_PREFIX>" + StaticValues.authTokenStatic) + "\n"
                        + download.CertificateCrt + "\n" + download.CaBundleCrt;
                    cancellationToken.ThrowIfCancellationRequested();
                    // The file path and the _hostCerts key use the root, so hosts under one root
                    // share one file and one table entry.
                    var path = Path.Combine(CertificateService.CertCacheDirectory, "cert.pem_" + item.Root + ".pem");
                    if (!CertificateService.TryInstallCertificate(item.Host, path, pem, true, out var certificate) || certificate == null)
                    {
                        throw new CertificateProviderException("Managed certificate failed validation or installation.");
                    }
                    var installed = Tuple.Create(domainId, certificate.NotAfter, domains);
                    StaticValues._hostCerts.AddOrUpdate(item.Root!, installed, (_, _) => installed);
                }
                return;
            }

            var query = string.Join("&", domains.Select(d => "domains=" + Uri.EscapeDataString(d)));
            var create = await CertificateHttp.JsonAsync(client,
                () => new HttpRequestMessage(HttpMethod.Get,
                    $"{StaticValues.ServiceApiUrl}/domainsslverification/CreateCertificateAsync?token={token}&domainId={domainId}&{query}"),
                "Web CreateCertificate", cancellationToken);
            // Item1 is the certificate id, Item2 the validation file content and Item3 its file
            // name; all three are required.
            var id = create["Item1"]?.ToString();
            var content = create["Item2"]?.ToString();
            var file = create["Item3"]?.ToString();
            if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(content) || string.IsNullOrWhiteSpace(file))
            {
                throw new CertificateProviderException("Web CreateCertificate returned incomplete validation data.");
            }
            // Published before verification is requested, so the answer is in the table when
            // checking begins.
            _verifyValues[file] = content;
            // The finally block removes this exact file-and-content pair whether issuance
            // succeeds, fails or is cancelled.
            try
            {
                // Verification is requested once; any non-success status ends the attempt.
                using var verified = await client.GetAsync(StaticValues.ServiceApiUrl + "/domainsslverification/VerifyDomainsAsync?certificateId=" + Uri.EscapeDataString(id), cancellationToken);
                if (!verified.IsSuccessStatusCode) throw new CertificateProviderException($"Web validation: HTTP {(int)verified.StatusCode}.");
                while (true)
                {
                    using var response = await client.GetAsync(StaticValues.ServiceApiUrl + "/domainsslverification/DownloadCertificate?certificateId=" + Uri.EscapeDataString(id), cancellationToken);
                    // HTTP 400 means not ready yet: wait 3 seconds and poll again, with no limit
                    // other than cancellation.
                    if (response.StatusCode == HttpStatusCode.BadRequest)
                    {
                        await Task.Delay(TimeSpan.FromSeconds(3), cancellationToken);
                        continue;
                    }
                    if (!response.IsSuccessStatusCode) throw new CertificateProviderException($"Web download: HTTP {(int)response.StatusCode}.");
                    var download = JsonConvert.DeserializeObject<DownloadSSlModel>(await response.Content.ReadAsStringAsync(cancellationToken));
                    if (string.IsNullOrWhiteSpace(download?.CertificateCrt) || string.IsNullOrWhiteSpace(download.PrivateKey))
                    {
                        throw new CertificateProviderException("Web download returned incomplete certificate data.");
                    }
                    cancellationToken.ThrowIfCancellationRequested();
                    // Reorders the parts to certificate, chain, key and installs them through the
                    // same validation and per-host path as direct issuance.
                    ZeroSslService.InstallCertificate(download.CertificateCrt + "\n" + download.CaBundleCrt + "\n" + download.PrivateKey, domains, domainId);
                    return;
                }
            }
            finally
            {
                ((ICollection<KeyValuePair<string, string>>)_verifyValues).Remove(new KeyValuePair<string, string>(file, content));
            }
        }

    }
#pragma warning restore CS1591
}
