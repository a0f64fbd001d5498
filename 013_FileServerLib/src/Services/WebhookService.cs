using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FileServerLib.Models;

namespace FileServerLib.Services;

/// <summary>
/// Fires signed HTTP webhooks when file system events happen (upload, delete, rename, move).
/// Each webhook has a target URL and optional path prefix filter; a matching event sends a
/// JSON payload via POST. Failed deliveries are attempted up to 3 times with exponential backoff.
///
/// Outbound requests are resolved and connected by the HttpClient's ConnectCallback, so the
/// SSRF guard operates on the *connected peer address* rather than trusting a prior DNS
/// lookup. This closes the DNS-rebinding TOCTOU window (CWE-918/CWE-367): even if a hostname
/// resolves to a public address at validation time and a different one at connect time, the
/// address actually dialed is the one validated. Plain-http webhook URLs are supported; any
/// https scheme is honoured by HttpClient as normal. Redirects are never followed, so a
/// redirect cannot reach an internal host. Loopback targets are rejected by default; set
/// AllowPrivateNetworks to true only after the operator has deliberately opted in.
/// </summary>
public class WebhookService : IDisposable
{
    /// <summary>
    /// Total sends per delivery, first try included, so there are at most two backoff waits.
    /// </summary>
    private const int MaxAttempts = 3;
    /// <summary>
    /// Caps simultaneous HTTP sends across all hooks, test pings included. A slot is held for one
    /// send only, never during a backoff wait.
    /// </summary>
    private const int MaxConcurrentDeliveries = 8;
    /// <summary>
    /// Upper bound on deliveries started but not finished, including those sleeping between
    /// retries. Beyond it, new deliveries are dropped rather than queued.
    /// </summary>
    private const int MaxPendingDeliveries = 2000;
    /// <summary>
    /// Shared by the store file and the payloads. CamelCase renames only class and anonymous-type
    /// properties, so payload dictionary keys are sent exactly as given.
    /// </summary>
    private static readonly JsonSerializerOptions _json = new() { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Marks refusals raised by the connect guard. Because it derives from IOException, it travels
    /// through the HTTP stack like any connect failure, and IsBlockedTarget finds it in the
    /// inner-exception chain.
    /// </summary>
    private sealed class WebhookTargetException : IOException
    {
        public WebhookTargetException(string message, Exception? inner = null) : base(message, inner) { }
    }

    private readonly string _storePath;
    private readonly HttpClient _http;
    private readonly object _lock = new();
    private readonly SemaphoreSlim _deliverySlots = new(MaxConcurrentDeliveries, MaxConcurrentDeliveries);
    /// <summary>
    /// Changed only through Interlocked. It equals the number of delivery tasks started and not yet
    /// ended.
    /// </summary>
    private int _pendingDeliveries;

    /// <summary>Opt-in for targets on loopback or private ranges. Off by default (SSRF guard).</summary>
    public bool AllowPrivateNetworks { get; set; }

    public WebhookService(string rootDirectory, bool allowPrivateNetworks = false)
    {
        // The directory is created here so the first Save cannot fail because it is missing.
        _storePath = Path.Combine(rootDirectory, ".fsdata", "webhooks.json");
        Directory.CreateDirectory(Path.GetDirectoryName(_storePath)!);
        AllowPrivateNetworks = allowPrivateNetworks;

        // MaxResponseHeadersLength counts kilobytes, so 16 means 16 KiB. Pooled connections are
        // re-dialed after two minutes, and every re-dial passes the guard again with a fresh
        // lookup.
        var handler = new SocketsHttpHandler
        {
            AllowAutoRedirect = false, // never follow redirects (SSRF bypass otherwise)
            UseProxy = false,          // never proxy (no free-form proxy target)
            UseCookies = false,
            AutomaticDecompression = DecompressionMethods.None,
            ConnectTimeout = TimeSpan.FromSeconds(5),
            MaxResponseHeadersLength = 16,
            MaxResponseDrainSize = 16 * 1024,
            PooledConnectionLifetime = TimeSpan.FromMinutes(2),
            // The guard runs here, against the *connected peer address*, not a pre-DNS lookup.
            ConnectCallback = ConnectGuardedAsync
        };
        // disposeHandler ties the handler to this client. The 10 s Timeout covers the whole send,
        // and its cancellation is treated as a retryable failure.
        _http = new HttpClient(handler, disposeHandler: true) { Timeout = TimeSpan.FromSeconds(10) };
    }

    /// <summary>
    /// Establishes the outbound TCP connection, validating the address that is actually
    /// connected to. Every A/AAAA result is checked with <see cref="IsForbiddenAddress"/>
    /// *before* dialing, and the socket is connected to exactly that validated address
    /// (never the hostname), so a record flip between validation and connect cannot redirect
    /// the dial to an internal host (DNS-rebinding TOCTOU, CWE-918/CWE-367).
    /// </summary>
    private async ValueTask<Stream> ConnectGuardedAsync(SocketsHttpConnectionContext context, CancellationToken cancellationToken)
    {
        // The host may be a name or an IP literal. Both go through the same lookup and check.
        DnsEndPoint endPoint = context.DnsEndPoint;

        IPAddress[] addresses;
        try
        {
            addresses = await Dns.GetHostAddressesAsync(endPoint.Host, cancellationToken).ConfigureAwait(false);
        }
        catch (SocketException)
        {
            // A resolution failure uses the guard's exception type, so it is handled like a
            // refused target and is not retried.
            throw new WebhookTargetException("Target host could not be resolved.");
        }

        // Read once so that a concurrent change to AllowPrivateNetworks cannot apply different
        // rules to addresses from the same lookup.
        bool allowPrivate = AllowPrivateNetworks;
        Exception? lastError = null;
        bool anyAllowed = false;

        // Addresses are tried in resolver order, and forbidden ones are skipped, so a mix of
        // public and internal answers only ever dials the public ones. An empty answer leaves
        // anyAllowed false.
        foreach (IPAddress address in addresses)
        {
            if (IsForbiddenAddress(address, allowPrivate))
            {
                continue; // rebinding defence: never dial a forbidden address, even if offered first
            }
            anyAllowed = true;

            Socket socket = new(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp)
            {
                NoDelay = true
            };
            try
            {
                // Dialing the IPEndPoint rather than the name is what ties the connection to the
                // address just checked.
                await socket.ConnectAsync(new IPEndPoint(address, endPoint.Port), cancellationToken).ConfigureAwait(false);
                return new NetworkStream(socket, ownsSocket: true);
            }
            catch (Exception ex)
            {
                socket.Dispose();
                lastError = ex;
                // Cancellation is rethrown unwrapped. It ends the whole connect instead of trying
                // the next address, and it stays retryable upstream.
                if (ex is OperationCanceledException)
                {
                    throw;
                }
            }
        }

        // Either nothing resolved to an allowed address, or all allowed addresses failed to connect.
        if (!anyAllowed)
        {
            // This is separate from the case below, where some address passed the guard but none
            // accepted a connection.
            throw new WebhookTargetException("Target address is not allowed.");
        }
        // This is still a WebhookTargetException, so an unreachable host ends the delivery without
        // retries.
        throw new WebhookTargetException("Target could not be reached.", lastError);
    }

    /// <summary>
    /// Every non-public address class this service refuses to connect to (or, when
    /// <paramref name="allowPrivate"/> is true, the non-private subset). IPv4 covers loopback,
    /// link-local, multicast and the RFC 6890 special-purpose ranges. IPv6 covers loopback,
    /// link-local, site-local, ULA (fc00::/7), multicast, Teredo and the documentation prefix,
    /// and any embedded IPv4 (IPv4-mapped, IPv4-compatible, NAT64, 6to4) is re-checked against
    /// the IPv4 rules — otherwise a hostname resolving to an IPv6 address written as
    /// e.g. ::ffff:127.0.0.1 would sail past a naive IPv6 check that can't see the embedding
    /// (CWE-918/CWE-367).
    /// This is evaluated against the *connected peer address inside ConnectGuardedAsync*, so
    /// a DNS answer that flips between validation and dial cannot reach an internal host.
    /// </summary>
    internal static bool IsForbiddenAddress(IPAddress address, bool allowPrivate)
    {
        // Handled first so that ::ffff:a.b.c.d meets exactly the IPv4 rules below, including the
        // allowPrivate split.
        if (address.IsIPv4MappedToIPv6)
        {
            address = address.MapToIPv4();
        }

        if (address.AddressFamily == AddressFamily.InterNetwork)
        {
            byte[] b = address.GetAddressBytes();
            // 0.0.0.0/8 — "this network"; not a routable destination.
            if (b[0] == 0)
            {
                return true;
            }
            // 169.254.0.0/16 — link-local (incl. cloud metadata 169.254.169.254).
            if (b[0] == 169 && b[1] == 254)
            {
                return true;
            }
            // 224.0.0.0/4 — multicast.
            if (b[0] >= 224)
            {
                return true;
            }
            // 100.100.100.200 — Alibaba Cloud metadata (inside 100.64.0.0/10, block before the
            // allowPrivate branch so it is never reachable even as a public/private-allowed host).
            if (b[0] == 100 && b[1] == 100 && b[2] == 100 && b[3] == 200)
            {
                return true;
            }
            // Checks above this line apply even with the opt-in; checks below apply only without
            // it. Moving a range across this line changes whether the opt-in can unlock it.
            if (allowPrivate)
            {
                return false; // loopback/RFC1918 only reachable after explicit opt-in
            }
            // RFC 1918
            if (b[0] == 10) { return true; }
            if (b[0] == 127) { return true; }
            if (b[0] == 100 && b[1] >= 64 && b[1] <= 127) { return true; } // 100.64.0.0/10 CGNAT
            if (b[0] == 172 && b[1] >= 16 && b[1] <= 31) { return true; }
            if (b[0] == 192 && b[1] == 168) { return true; }
            // RFC 5737 TEST-NET blocks; never targets a webhook should reach.
            if (b[0] == 192 && b[1] == 0 && b[2] == 0) { return true; }   // 192.0.0.0/24 IETF protocol assignments
            if (b[0] == 192 && b[1] == 0 && b[2] == 2) { return true; }   // 192.0.2.0/24 TEST-NET-1
            if (b[0] == 192 && b[1] == 88 && b[2] == 99) { return true; } // 192.88.99.0/24 6to4 relay anycast (RFC 3068, deprecated)
            if (b[0] == 198 && (b[1] == 18 || b[1] == 19)) { return true; } // 198.18.0.0/15 benchmarking (RFC 2544)
            if (b[0] == 198 && b[1] == 51 && b[2] == 100) { return true; } // 198.51.100.0/24 TEST-NET-2
            if (b[0] == 203 && b[1] == 0 && b[2] == 113) { return true; }  // 203.0.113.0/24 TEST-NET-3
            return false;
        }

        if (address.AddressFamily == AddressFamily.InterNetworkV6)
        {
            byte[] b = address.GetAddressBytes();
            // :: unspecified
            if (address.Equals(IPAddress.IPv6Any))
            {
                return true;
            }
            // ff00::/8 — multicast.
            if (b[0] == 0xff)
            {
                return true;
            }
            // fe80::/10 — link-local.
            if (address.IsIPv6LinkLocal)
            {
                return true;
            }
            // fec0::/10 — deprecated site-local.
            if (address.IsIPv6SiteLocal)
            {
                return true;
            }

            // Embedded IPv4 forms — re-check the embedded address with the IPv4 rules. Otherwise
            // ::7f00:1 (IPv4-compatible), 64:ff9b::7f00:1 (NAT64) and 2002:7f00:1::/48 (6to4)
            // embeddings of loopback/private/link-local addresses escape a plain IPv6 range
            // check (CWE-918).
            IPAddress? embedded = ExtractEmbeddedIPv4(b);
            // Runs before the allowPrivate split and passes the same flag down, so an embedded
            // address is judged exactly like its plain IPv4 form. The recursion ends after one
            // step because the result is IPv4.
            if (embedded is not null)
            {
                return IsForbiddenAddress(embedded, allowPrivate);
            }

            // With the opt-in, unspecified, multicast, link-local and site-local stay blocked.
            // Loopback, ULA, Teredo and documentation addresses are blocked only without it.
            if (allowPrivate)
            {
                return false;
            }
            // ::1
            if (IPAddress.IsLoopback(address))
            {
                return true;
            }
            // fc00::/7 ULA — NOT covered by IsIPv6SiteLocal (which is the deprecated
            // fec0::/10 range). Without this, fc00::/7 private addresses are not blocked.
            if ((b[0] & 0xfe) == 0xfc)
            {
                return true;
            }
            // 2001::/32 — Teredo.
            if (b[0] == 0x20 && b[1] == 0x01 && b[2] == 0x00 && b[3] == 0x00)
            {
                // The whole prefix is refused; its embedded IPv4 is not examined.
                return true;
            }
            // 2001:db8::/32 — IPv6 documentation prefix (RFC 3849).
            if (b[0] == 0x20 && b[1] == 0x01 && b[2] == 0x0d && b[3] == 0xb8)
            {
                return true;
            }
            return false;
        }

        // Unknown address family: refuse rather than silently allow.
        return true;
    }

    /// <summary>
    /// If the IPv6 bytes embed an IPv4 address in a well-known transition form, return that
    /// IPv4 address (or null if none of the embedding forms apply). Forms recognised:
    /// IPv4-compatible (::a.b.c.d, deprecated but still seen), the NAT64 well-known prefix
    /// (64:ff9b::a.b.c.d) and 6to4 (2002:AABB:CCDD::/48 → a.b.c.d).
    /// </summary>
    private static IPAddress? ExtractEmbeddedIPv4(byte[] b)
    {
        // IPv4-compatible ::a.b.c.d (bytes 0..11 = 0, 12..15 = v4).
        bool mapped = true;
        // Example: ::7f00:1 has bytes 0..11 zero and 7f 00 00 01 last, giving 127.0.0.1.
        for (int i = 0; i < 12; i++)
        {
            if (b[i] != 0) { mapped = false; break; }
        }
        if (mapped)
        {
            // Exclude the all-zero / loopback heads so ::1 still falls to the IPv6 loopback check.
            if (b[12] != 0 || b[13] != 0 || b[14] != 0 || b[15] > 1)
            {
                return new IPAddress(new byte[] { b[12], b[13], b[14], b[15] });
            }
        }

        // NAT64 well-known prefix 64:ff9b::/96.
        if (b[0] == 0 && b[1] == 100 && b[2] == 255 && b[3] == 155)
        {
            // Bytes 0..3 of 00 64 ff 9b are the 64:ff9b prefix written in decimal. Bytes 4..11
            // must be zero for the /96 form.
            bool compat = true;
            for (int i = 4; i < 12; i++)
            {
                if (b[i] != 0) { compat = false; break; }
            }
            if (compat)
            {
                return new IPAddress(new byte[] { b[12], b[13], b[14], b[15] });
            }
        }

        // 6to4: 2002:AABB:CCDD::/48 → a.b.c.d = (b[2] << 24) | (b[3] << 16) | (b[4] << 8) | b[5].
        if (b[0] == 0x20 && b[1] == 0x02)
        {
            return new IPAddress(new byte[] { b[2], b[3], b[4], b[5] });
        }

        // Null means the plain IPv6 rules decide.
        return null;
    }

    /// <summary>
    /// Validate an outbound webhook target URL. Scheme is limited to http/https. Any
    /// literal-IP host in a forbidden class, plus localhost, is rejected unless
    /// AllowPrivateNetworks is set — so a webhook can never be turned into an SSRF vector
    /// against the loopback / RFC1918 surface (CWE-918).
    /// This is an UP-FRONT literal/localhost syntax gate only: hostnames cannot be classified
    /// here without a DNS lookup (which would open a TOCTOU window). The real SSRF decision
    /// for hostnames happens later, in <see cref="ConnectGuardedAsync"/>, against the actual
    /// resolved connect address.
    /// </summary>
    private bool IsUrlAllowed(string url, out string error)
    {
        // Default message for every structural failure. Only credentials and forbidden hosts
        // overwrite it.
        error = "Valid http(s) URL required";
        if (string.IsNullOrWhiteSpace(url)) return false;
        // Trimmed here, and Create stores the trimmed URL, so the validated string is the one
        // later sent.
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri)) return false;
        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return false;
        // Reject user-info so credentials can't be embedded in the target URL.
        if (!string.IsNullOrEmpty(uri.UserInfo))
        {
            error = "Credentials in the URL are not allowed";
            return false;
        }
        if (string.IsNullOrWhiteSpace(uri.Host)) return false;

        // Stripped so an IPv6 literal is parsed and classified like IPv4. A name falls through to
        // the localhost check.
        var host = uri.Host.Trim('[', ']');
        if (IPAddress.TryParse(host, out var addr))
        {
            if (IsForbiddenAddress(addr, AllowPrivateNetworks))
            {
                error = "Target address is not allowed";
                return false;
            }
        }
        else if (!AllowPrivateNetworks && (host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
                                           || host.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase)))
        {
            // Only localhost and its subdomains are caught here. Other names resolving to loopback
            // are left to ConnectGuardedAsync.
            error = "Target address is not allowed";
            return false;
        }
        return true;
    }

    public List<Webhook> GetAll()
    {
        // A null read becomes an empty list so callers can always Add and Save. The lock is
        // re-entrant, so callers already holding _lock may call this.
        lock (_lock) return AtomicFile.ReadJson<List<Webhook>>(_storePath, _json) ?? new();
    }

    public Webhook Create(CreateWebhookRequest req)
    {
        string error = "Valid URL required";
        // error starts set because IsUrlAllowed is not called when req is null. A null Url fails
        // inside IsUrlAllowed before Trim is reached.
        if (req == null || !IsUrlAllowed(req.Url, out error))
            throw new ArgumentException(error);

        // A null or empty event list becomes "*", which matches every event.
        var webhook = new Webhook
        {
            Url = req.Url.Trim(),
            Events = req.Events?.Count > 0 ? req.Events : new() { "*" },
            PathPrefix = req.PathPrefix?.Trim(),
            Secret = req.Secret?.Trim()
        };

        // Read-modify-write under one lock, so concurrent edits and delivery bookkeeping in this
        // instance cannot overwrite each other in the file.
        lock (_lock)
        {
            var all = GetAll();
            all.Add(webhook);
            Save(all);
        }
        return webhook;
    }

    public bool Delete(string id)
    {
        lock (_lock)
        {
            var all = GetAll();
            var idx = all.FindIndex(h => h.Id == id);
            if (idx < 0) return false;
            all.RemoveAt(idx);
            Save(all);
            return true;
        }
    }

    public bool SetActive(string id, bool active)
    {
        lock (_lock)
        {
            var all = GetAll();
            var hook = all.Find(h => h.Id == id);
            if (hook == null) return false;
            hook.IsActive = active;
            Save(all);
            return true;
        }
    }

    /// <summary>Fire matching webhooks asynchronously (fire-and-forget, with retries).</summary>
    public void FireAsync(string eventName, string path, Dictionary<string, object>? meta = null)
    {
        // Returns at once so the file operation never waits on network I/O. FireAllAsync catches
        // everything, so the discarded task never faults.
        _ = Task.Run(() => FireAllAsync(eventName, path, meta));
    }

    private async Task FireAllAsync(string eventName, string path, Dictionary<string, object>? meta)
    {
        try
        {
            List<Webhook> hooks;
            // This is a snapshot; hooks changed after this read do not affect this event.
            lock (_lock) hooks = GetAll();
            if (hooks.Count == 0) return;

            // Build the payload once; the raw bytes are what get HMAC-signed below.
            var payload = new Dictionary<string, object>
            {
                ["event"] = eventName,
                ["path"] = path,
                ["timestamp"] = DateTime.UtcNow.ToString("O")
            };
            if (meta != null)
            {
                // Assigned after the base fields, so a meta key named event, path or timestamp
                // replaces them.
                foreach (var kv in meta) payload[kv.Key] = kv.Value;
            }
            // Serialized once, so every hook and every retry sends the same bytes. The signature
            // timestamp is still fresh on each attempt.
            string payloadJson = JsonSerializer.Serialize(payload, _json);

            foreach (var hook in hooks)
            {
                if (!hook.IsActive || !Matches(hook, eventName, path)) continue;
                // Bound concurrent fan-out: shed load (drop this delivery) once the
                // process-wide delivery backlog is saturated.
                if (Interlocked.Increment(ref _pendingDeliveries) > MaxPendingDeliveries)
                {
                    // Undoes the increment for a dropped delivery so the counter keeps matching
                    // live tasks.
                    Interlocked.Decrement(ref _pendingDeliveries);
                    continue;
                }
                var target = hook;
                // Each delivery runs independently, so one slow target does not hold up the
                // others. The finally decrements even if delivery throws.
                _ = Task.Run(async () =>
                {
                    try { await DeliverWithRetryAsync(target, payloadJson).ConfigureAwait(false); }
                    finally { Interlocked.Decrement(ref _pendingDeliveries); }
                });
            }
        }
        catch
        {
            // Intentionally swallow: webhook failures must never affect file operations
        }
    }

    private async Task DeliverWithRetryAsync(Webhook hook, string payloadJson)
    {
        bool success = false;
        // Delays: after attempt 1, 1000 ms plus 0–249 ms jitter; after attempt 2, 4000 ms plus
        // jitter. Attempt 3 has none, so waiting totals at most about 5.5 s.
        for (int attempt = 1; attempt <= MaxAttempts; attempt++)
        {
            var (ok, retryable) = await TrySendOnceAsync(hook, payloadJson).ConfigureAwait(false);
            if (ok) { success = true; break; }
            if (!retryable || attempt == MaxAttempts) break;

            // Exponential backoff (1s, 4s)
            int delayMs = (int)(1000 * Math.Pow(4, attempt - 1)) + Random.Shared.Next(0, 250);
            try { await Task.Delay(delayMs).ConfigureAwait(false); } catch { break; }
        }

        try
        {
            lock (_lock)
            {
                // Re-read and matched by Id so changes saved while this delivery ran are kept. A
                // hook deleted meanwhile is skipped without writing.
                var all = GetAll();
                var stored = all.Find(h => h.Id == hook.Id);
                if (stored != null)
                {
                    stored.LastFiredUtc = DateTime.UtcNow;
                    // FireCount counts deliveries, not attempts. FailCount counts deliveries whose
                    // last attempt failed.
                    stored.FireCount++;
                    if (!success) stored.FailCount++;
                    Save(all);
                }
            }
        }
        catch
        {
            // Intentionally swallow: webhook delivery-state persistence is best-effort
        }
    }

    /// <summary>
    /// Sends one delivery attempt. The pre-validated target URL is dispatched exactly as
    /// validated; the connect hop is independently re-checked inside
    /// <see cref="ConnectGuardedAsync"/> against the IP the socket actually connects to, so
    /// DNS rebinding between validation and dial cannot redirect the request to an internal
    /// host. Redirects are disabled on the handler, so a 3xx response is never dereferenced
    /// into a new target.
    /// </summary>
    private async Task<(bool Success, bool Retryable)> TrySendOnceAsync(Webhook hook, string payloadJson)
    {
        // The slot is taken per attempt and released in finally, so waits between retries do not
        // hold it.
        await _deliverySlots.WaitAsync().ConfigureAwait(false);
        try
        {
            using var req = BuildRequest(hook, payloadJson, addEventHeader: true);
            // Returns once headers arrive. The body is never read, and disposing the response
            // discards it within the handler's drain limit.
            using var response = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
            if (response.IsSuccessStatusCode) return (true, false);
            int status = (int)response.StatusCode;
            // 408, 429 and 5xx are retried; redirects and other 4xx end the delivery.
            bool retryable = status >= 500 || status == 408 || status == 429;
            return (false, retryable);
        }
        catch (Exception ex) when (IsBlockedTarget(ex))
        {
            // Guard refusals, unresolvable names and unreachable hosts are not retried.
            return (false, false);
        }
        catch
        {
            // Anything else, timeouts included, counts as transient.
            return (false, true);
        }
        finally
        {
            _deliverySlots.Release();
        }
    }

    private static bool IsBlockedTarget(Exception ex)
    {
        // Walks the whole chain because the handler may wrap the callback's exception, possibly
        // more than once.
        for (Exception? current = ex; current is not null; current = current.InnerException)
        {
            if (current is WebhookTargetException)
            {
                return true;
            }
        }
        return false;
    }

    private static HttpRequestMessage BuildRequest(Webhook hook, string payloadJson, bool addEventHeader)
    {
        var req = new HttpRequestMessage(HttpMethod.Post, hook.Url)
        {
            Content = new StringContent(payloadJson, new UTF8Encoding(false), "application/json")
        };
        // Only TestAsync passes false.
        if (addEventHeader)
        {
            req.Headers.Add("X-FileServer-Event", "webhook");
        }
        if (!string.IsNullOrWhiteSpace(hook.Secret))
        {
            // Unix seconds in invariant digits, new on every attempt, so retries carry fresh
            // signatures.
            string timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(System.Globalization.CultureInfo.InvariantCulture);
            req.Headers.Add("X-Webhook-Timestamp", timestamp);
            // The signed text is the timestamp, a dot, then the exact body. Without a secret,
            // neither header is sent.
            req.Headers.Add("X-Webhook-Signature", "sha256=" + Sign(hook.Secret, timestamp, payloadJson));
        }
        return req;
    }

    internal static string Sign(string secret, string timestamp, string body)
    {
        // The secret was trimmed on creation, so surrounding spaces never count toward the key.
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret));
        var mac = hmac.ComputeHash(Encoding.UTF8.GetBytes(timestamp + "." + body));
        // The 32-byte MAC becomes 64 lowercase hex characters.
        return Convert.ToHexString(mac).ToLowerInvariant();
    }

    /// <summary>Send a test event to a single webhook.</summary>
    public async Task<bool> TestAsync(string id)
    {
        Webhook? hook;
        try
        {
            // A store read failure makes the test report false instead of throwing.
            lock (_lock) hook = GetAll().Find(h => h.Id == id);
        }
        catch
        {
            return false;
        }
        if (hook == null) return false;

        var payloadJson = JsonSerializer.Serialize(
            new { @event = "test", path = "/", timestamp = DateTime.UtcNow.ToString("O"), message = "FileServer webhook test" },
            _json);

        // Test sends go through the same guard and throttle as normal deliveries.
        // No x-fileserver-event header: a test ping is not a real file system event.
        await _deliverySlots.WaitAsync().ConfigureAwait(false);
        try
        {
            using var req = BuildRequest(hook, payloadJson, addEventHeader: false);
            using var response = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
            // One attempt only, and the result does not touch FireCount or FailCount.
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
        finally
        {
            _deliverySlots.Release();
        }
    }

    private static bool Matches(Webhook hook, string eventName, string path)
    {
        // Event names compare case-insensitively; "*" must match exactly.
        bool eventOk = hook.Events.Contains("*") || hook.Events.Any(e => e.Equals(eventName, StringComparison.OrdinalIgnoreCase));
        if (!eventOk) return false;

        if (!string.IsNullOrWhiteSpace(hook.PathPrefix))
        {
            // The trailing slash is removed so "/docs/" and "/docs" filter the same. A prefix of
            // only slashes becomes empty and matches every path.
            var prefix = hook.PathPrefix.TrimEnd('/');
            if (!path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && !path.Equals(prefix, StringComparison.OrdinalIgnoreCase))
                return false;
        }
        return true;
    }

    private void Save(List<Webhook> hooks)
    {
        // Callers hold _lock while calling this.
        AtomicFile.WriteJson(_storePath, hooks, _json);
    }

    public void Dispose()
    {
        _http.Dispose();
        _deliverySlots.Dispose();
    }
}
