/*
 * Keeps an in-memory list of hostile IP addresses and answers whether a given address is on it.
 * The list is filled from public threat feeds, an optional AbuseIPDB key and custom list URLs.
 * Configure copies settings into static fields and, when enabled, starts a timer that runs
 * UpdateAllFeedsAsync at once and then every update interval. Each per-feed updater downloads a
 * list, parses one entry per line, writes single addresses into the shared concurrent dictionary
 * and puts network ranges into the lock-protected CIDR list. CheckIp reads both stores on the
 * request path: an exact string lookup first, then a scan of the ranges. Entries carry an expiry
 * time, so stale ones drop out on lookup or in Cleanup.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using SNIAndYarp.Helpers;

namespace SNIAndYarp.WAF.Data;

public static class ThreatIntelFeed
{
    /// <summary>
    /// Sent as the Key header to AbuseIPDB; an empty value turns off both the bulk blacklist pull
    /// and the on-demand check.
    /// </summary>
    private static string _abuseIpDbApiKey = string.Empty;
    /// <summary>
    /// Used as confidenceMinimum for the bulk pull and as the cut-off in CheckIpOnDemandAsync, so
    /// with the default 90 a score of 89 is not abusive.
    /// </summary>
    private static int _abuseIpDbMinConfidence = 90;
    /// <summary>
    /// Read only by CheckIpOnDemandAsync, where it becomes the maxAgeInDays query value.
    /// </summary>
    private static int _abuseIpDbMaxAgeInDays = 30;
    /// <summary>
    /// Timer period and base for most feed entry lifetimes, which are twice this value: the default
    /// 4 hours gives entries that live 8 hours, so an entry survives one failed refresh.
    /// </summary>
    private static TimeSpan _updateInterval = TimeSpan.FromHours(4);
    private static readonly List<string> _customBlocklistUrls = [];

    /// <summary>
    /// While false, CheckIp reports every address clean, even though stored entries stay in place.
    /// </summary>
    private static bool _enabled = false;
    private static bool _spamhausEnabled = true;
    private static bool _blocklistDeEnabled = true;
    private static bool _fireholEnabled = true;
    private static bool _ipsumEnabled = true;
    private static bool _torExitNodeEnabled = true;

    /// <summary>
    /// Exact-address entries from all sources, keyed by the address text exactly as the feed or
    /// caller wrote it; a later write for the same key replaces the earlier entry whatever its
    /// source.
    /// </summary>
    private static readonly ConcurrentDictionary<string, ThreatEntry> _threatIps = new();

    /// <summary>
    /// Network ranges from all feeds. List is not thread-safe, so every read and write goes through
    /// _cidrLock. Each block's source tag lets one feed replace its own blocks without touching the
    /// others.
    /// </summary>
    private static readonly List<CidrBlock> _cidrBlocks = [];
    private static readonly object _cidrLock = new();

    /// <summary>
    /// Changed only by AddThreatIp and RemoveThreatIp; GetStats reports the dictionary's Count
    /// instead.
    /// </summary>
    private static long _totalThreatIps = 0;
    /// <summary>
    /// Copy of _cidrBlocks.Count written under _cidrLock, so GetStats can read it with
    /// Volatile.Read without taking the lock.
    /// </summary>
    private static long _totalCidrBlocks = 0;
    private static DateTime _lastUpdateUtc = DateTime.MinValue;
    private static DateTime _lastAbuseIpDbUpdate = DateTime.MinValue;
    private static DateTime _lastSpamhausUpdate = DateTime.MinValue;
    private static DateTime _lastBlocklistDeUpdate = DateTime.MinValue;
    private static DateTime _lastFireholUpdate = DateTime.MinValue;
    private static DateTime _lastIpsumUpdate = DateTime.MinValue;
    private static DateTime _lastCustomListUpdate = DateTime.MinValue;
    /// <summary>
    /// Counts only exceptions that reach the outer catch of UpdateAllFeedsAsync; each updater logs
    /// its own errors and does not add to this.
    /// </summary>
    private static int _updateErrorCount = 0;
    private static string _lastError = string.Empty;
    /// <summary>
    /// Holds the number of Spamhaus CIDR blocks, not single addresses.
    /// </summary>
    private static int _spamhausIpCount = 0;
    private static int _blocklistDeIpCount = 0;
    /// <summary>
    /// Sum of single addresses and CIDR blocks read from FireHOL.
    /// </summary>
    private static int _fireholIpCount = 0;
    private static int _ipsumIpCount = 0;
    private static int _abuseIpDbIpCount = 0;
    /// <summary>
    /// Counts only single addresses from custom lists; their CIDR blocks are not included.
    /// </summary>
    private static int _customIpCount = 0;
    private static int _torExitIpCount = 0;
    private static DateTime _lastTorUpdate = DateTime.MinValue;

    /// <summary>
    /// Replaced by StartPeriodicUpdates on each Configure call that changes settings while enabled.
    /// </summary>
    private static Timer? _updateTimer;
    /// <summary>
    /// One client shared by every download and API call; the 60-second timeout applies per request,
    /// so a slower feed fails and its updater logs the error.
    /// </summary>
    private static readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(60) };
    /// <summary>
    /// Read and written only under _updateLock; it keeps timer ticks and manual calls from running
    /// two refreshes at the same time.
    /// </summary>
    private static bool _isUpdating = false;
    private static readonly object _updateLock = new();

    private static bool _isConfigured = false;
    /// <summary>
    /// Concatenation of every setting, used to tell a repeated identical Configure call from a real
    /// change.
    /// </summary>
    private static string _lastConfigHash = string.Empty;



    // Feed and AbuseIPDB addresses: settings LTN_<NAME> (Secrets), the public lists otherwise.
    private static string SpamhausDropUrl => Secrets.TryGet("SPAMHAUS_DROP_URL") ?? "https://www.spamhaus.org/drop/drop.txt";
    private static string SpamhausEdropUrl => Secrets.TryGet("SPAMHAUS_EDROP_URL") ?? "https://www.spamhaus.org/drop/edrop.txt";
    private static string BlocklistDeAllUrl => Secrets.TryGet("BLOCKLISTDE_URL") ?? "https://lists.blocklist.de/lists/all.txt";
    private static string FireholLevel1Url => Secrets.TryGet("FIREHOL_URL") ?? "https://raw.githubusercontent.com/firehol/blocklist-ipsets/master/firehol_level1.netset";
    private static string IpsumLevel3Url => Secrets.TryGet("IPSUM_URL") ?? "https://raw.githubusercontent.com/stamparm/ipsum/master/levels/3.txt";
    private static string TorExitNodeUrl => Secrets.TryGet("TOR_EXIT_LIST_URL") ?? "https://check.torproject.org/torbulkexitlist";
    /// <summary>
    /// Only a configured value has its trailing slash trimmed, so appending "/blacklist" or
    /// "/check" yields a single separator.
    /// </summary>
    private static string AbuseIpDbApiUrl => Secrets.TryGet("ABUSEIPDB_API_URL")?.TrimEnd('/') ?? "https://api.abuseipdb.com/api/v2";



    /// <summary>
    /// Settings are applied only when they differ from the last call. When Enabled is false the
    /// fields are still stored, but no timer is started here.
    /// </summary>
    public static void Configure(ThreatIntelConfig config)
    {
        // The API key is part of this string, so changing only the key counts as a change. An
        // identical call returns before touching any field or the timer, so repeated startup calls
        // do not trigger another immediate download.
        var currentHash = $"{config.Enabled}|{config.AbuseIpDbApiKey}|{config.AbuseIpDbMinConfidence}|{config.AbuseIpDbMaxAgeInDays}|{config.UpdateIntervalHours}|{config.SpamhausEnabled}|{config.BlocklistDeEnabled}|{config.FireholEnabled}|{config.IpsumEnabled}|{config.TorExitNodeEnabled}|{string.Join(",", config.CustomBlocklistUrls ?? [])}";
        lock (_updateLock)
        {
            // The check and the update share the lock, so two concurrent calls with the same
            // settings cannot both get past it.
            if (_isConfigured && _lastConfigHash == currentHash)
            {
                return;
            }
            _lastConfigHash = currentHash;
            _isConfigured = true;
        }

        _enabled = config.Enabled;
        _abuseIpDbApiKey = config.AbuseIpDbApiKey ?? string.Empty;
        _abuseIpDbMinConfidence = config.AbuseIpDbMinConfidence;
        _abuseIpDbMaxAgeInDays = config.AbuseIpDbMaxAgeInDays;
        // An UpdateIntervalHours of 0 gives TimeSpan.Zero. For System.Threading.Timer that means
        // no repeat, so feeds load once, and feed entries get an expiry equal to their load time.
        _updateInterval = TimeSpan.FromHours(config.UpdateIntervalHours);
        _spamhausEnabled = config.SpamhausEnabled;
        _blocklistDeEnabled = config.BlocklistDeEnabled;
        _fireholEnabled = config.FireholEnabled;
        _ipsumEnabled = config.IpsumEnabled;
        _torExitNodeEnabled = config.TorExitNodeEnabled;
        // Clear before AddRange, so the stored list matches the new configuration rather than
        // growing with each call.
        _customBlocklistUrls.Clear();
        if (config.CustomBlocklistUrls is not null)
        {
            _customBlocklistUrls.AddRange(config.CustomBlocklistUrls);
        }

        if (_enabled)
        {
            StartPeriodicUpdates();
            // Source names are collected only for the log line below.
            var sources = new List<string>();
            if (_spamhausEnabled) sources.Add("Spamhaus");
            if (_blocklistDeEnabled) sources.Add("Blocklist.de");
            if (_fireholEnabled) sources.Add("FireHOL-L1");
            if (_ipsumEnabled) sources.Add("IPsum-L3");
            if (_torExitNodeEnabled) sources.Add("Tor-ExitNodes");
            if (!string.IsNullOrEmpty(_abuseIpDbApiKey)) sources.Add("AbuseIPDB");
            if (_customBlocklistUrls.Count > 0) sources.Add($"Custom({_customBlocklistUrls.Count})");
            AppLogger.LogDebug($"[WAF] Threat Intelligence Feed enabled. Sources: [{string.Join(", ", sources)}]. Update interval: {_updateInterval.TotalHours}h");
        }
    }



    private static void StartPeriodicUpdates()
    {
        // Disposing the previous timer first ensures a reconfiguration leaves only one timer
        // running.
        _updateTimer?.Dispose();
        // A due time of zero starts the first refresh right away on a pool thread. A tick that
        // fires while a refresh is still running returns at once because of the _isUpdating guard.
        _updateTimer = new Timer(async _ => await UpdateAllFeedsAsync(), null, TimeSpan.Zero, _updateInterval);
    }



    /// <summary>
    /// Returns a hit from the exact-address store if one is found, otherwise from the first CIDR
    /// block that contains the address, otherwise Clean.
    /// </summary>
    public static ThreatCheckResult CheckIp(string ip)
    {
        if (!_enabled || string.IsNullOrEmpty(ip)) return ThreatCheckResult.Clean;

        // The lookup matches the address text, so an IPv6 address written in a different form from
        // the stored key misses here and can only match through a range.
        if (_threatIps.TryGetValue(ip, out var entry))
        {
            // An expired entry is removed on lookup. Control then falls through to the range
            // check, so the address can still match a CIDR block.
            if (entry.ExpiresUtc > DateTime.UtcNow)
                return new ThreatCheckResult
                {
                    IsThreat = true,
                    Source = entry.Source,
                    Confidence = entry.Confidence,
                    Category = entry.Category,
                    Description = entry.Description
                };
            else
                _threatIps.TryRemove(ip, out _);
        }

        // A string that does not parse as an address cannot fall inside a range, so it is reported
        // clean.
        if (!IPAddress.TryParse(ip, out var addr)) return ThreatCheckResult.Clean;

        // Linear scan under the lock: cost grows with the number of blocks, and an updater
        // swapping a feed's blocks waits until the scan ends. The first matching block in
        // insertion order decides the result.
        lock (_cidrLock)
        {
            foreach (var cidr in _cidrBlocks)
            {
                // Range hits always report confidence 100. Any source name containing "Spamhaus"
                // gives category "DROP/EDROP"; FireHOL and custom blocks give "CIDR-Block".
                if (cidr.Contains(addr))
                    return new ThreatCheckResult
                    {
                        IsThreat = true,
                        Source = cidr.Source,
                        Confidence = 100,
                        Category = cidr.Source.Contains("Spamhaus") ? "DROP/EDROP" : "CIDR-Block",
                        Description = $"IP in {cidr.Source} blocklist: {cidr.Network}/{cidr.PrefixLength}"
                    };
            }
        }

        return ThreatCheckResult.Clean;
    }



    /// <summary>
    /// Stores a manual entry that replaces any existing entry for the same key, including one from
    /// a feed. The default lifetime is 24 hours; a ttlHours of 0 or less makes the entry already
    /// expired, and CheckIp removes it on the next lookup.
    /// </summary>
    public static void AddThreatIp(string ip, string source, int confidence = 100, string category = "Manual", string description = "Manually added", int ttlHours = 24)
    {
        _threatIps[ip] = new ThreatEntry
        {
            Ip = ip,
            Source = source,
            Confidence = confidence,
            Category = category,
            Description = description,
            AddedUtc = DateTime.UtcNow,
            ExpiresUtc = DateTime.UtcNow.AddHours(ttlHours)
        };
        Interlocked.Increment(ref _totalThreatIps);
    }



    /// <summary>
    /// Removes the entry whatever its source; a later feed refresh can add the same address again.
    /// </summary>
    public static void RemoveThreatIp(string ip)
    {
        if (_threatIps.TryRemove(ip, out _))
            Interlocked.Decrement(ref _totalThreatIps);
    }



    /// <summary>
    /// Feeds run one after another in a fixed order, and later writers win on shared keys. For
    /// example, an address listed by both AbuseIPDB and Blocklist.de ends up stored with source
    /// Blocklist.de and confidence 85.
    /// </summary>
    public static async Task UpdateAllFeedsAsync()
    {
        lock (_updateLock)
        {
            // A second caller returns at once; its task completes without waiting for the refresh
            // already running.
            if (_isUpdating) return;
            _isUpdating = true;
        }

        try
        {
            AppLogger.LogDebug("[WAF] Threat Intelligence Feed update starting...");

            // AbuseIPDB has no separate switch; it is pulled only when a key is set.
            if (!string.IsNullOrEmpty(_abuseIpDbApiKey)) await UpdateAbuseIpDbAsync();
            if (_spamhausEnabled) await UpdateSpamhausAsync();
            if (_blocklistDeEnabled) await UpdateBlocklistDeAsync();
            if (_fireholEnabled) await UpdateFireholAsync();
            if (_ipsumEnabled) await UpdateIpsumAsync();
            if (_torExitNodeEnabled) await UpdateTorExitNodesAsync();
            if (_customBlocklistUrls.Count > 0) await UpdateCustomBlocklistsAsync();

            // Set even when individual feeds failed, because each updater catches and logs its own
            // exceptions.
            _lastUpdateUtc = DateTime.UtcNow;
            int cidrCount;
            lock (_cidrLock) { cidrCount = _cidrBlocks.Count; }
            AppLogger.LogDebug($"[WAF] Threat Intelligence Feed updated. Total IPs: {_threatIps.Count}, CIDR blocks: {cidrCount}");
            AppLogger.LogDebug($"[WAF]   Sources: Spamhaus={_spamhausIpCount} CIDR, Blocklist.de={_blocklistDeIpCount}, FireHOL={_fireholIpCount}, IPsum={_ipsumIpCount}, Tor={_torExitIpCount}, AbuseIPDB={_abuseIpDbIpCount}, Custom={_customIpCount}");
        }
        catch (Exception ex)
        {
            Interlocked.Increment(ref _updateErrorCount);
            _lastError = ex.Message;
            AppLogger.LogError(ex, "[WAF] Threat Intelligence Feed update error");
        }
        finally
        {
            // Cleared in finally, so an exception cannot leave the flag set and block every later
            // refresh.
            lock (_updateLock) { _isUpdating = false; }
        }
    }



    /// <summary>
    /// Fetches the blacklist endpoint, capped at 10000 addresses at or above the minimum
    /// confidence. Listed addresses are added or overwritten; addresses no longer listed are not
    /// removed and age out through their expiry.
    /// </summary>
    private static async Task UpdateAbuseIpDbAsync()
    {
        try
        {
            var url = $"{AbuseIpDbApiUrl}/blacklist?confidenceMinimum={_abuseIpDbMinConfidence}&limit=10000";
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Add("Key", _abuseIpDbApiKey);
            request.Headers.Add("Accept", "application/json");

            var response = await _httpClient.SendAsync(request);
            // On a non-success status the method returns early, so the previous entries and
            // counters stay as they were.
            if (!response.IsSuccessStatusCode)
            {
                AppLogger.LogDebug($"[WAF] AbuseIPDB API error: {response.StatusCode}");
                return;
            }

            var json = await response.Content.ReadAsStringAsync();
            var result = JsonSerializer.Deserialize<AbuseIpDbBlacklistResponse>(json);

            if (result?.Data is null)
            {
                AppLogger.LogDebug("[WAF] AbuseIPDB response has no data");
                return;
            }

            int count = 0;
            // One expiry is used for the whole batch: with a 4-hour interval, every entry expires
            // 8 hours after this pull.
            var expiresUtc = DateTime.UtcNow.AddHours(_updateInterval.TotalHours * 2);

            foreach (var entry in result.Data)
            {
                if (string.IsNullOrEmpty(entry.IpAddress)) continue;

                _threatIps[entry.IpAddress] = new ThreatEntry
                {
                    Ip = entry.IpAddress,
                    Source = "AbuseIPDB",
                    Confidence = entry.AbuseConfidenceScore,
                    Category = "Abuse",
                    Description = $"AbuseIPDB confidence: {entry.AbuseConfidenceScore}%, country: {entry.CountryCode ?? "N/A"}",
                    AddedUtc = DateTime.UtcNow,
                    ExpiresUtc = expiresUtc
                };
                count++;
            }

            _abuseIpDbIpCount = count;
            _lastAbuseIpDbUpdate = DateTime.UtcNow;
            AppLogger.LogDebug($"[WAF] AbuseIPDB: {count} IPs loaded (confidence >= {_abuseIpDbMinConfidence}%)");
        }
        catch (Exception ex)
        {
            AppLogger.LogError(ex, "[WAF] AbuseIPDB update error");
        }
    }



    /// <summary>
    /// Loads DROP and then EDROP, combines them and swaps them in one locked step, so CheckIp never
    /// sees a half-replaced Spamhaus set.
    /// </summary>
    private static async Task UpdateSpamhausAsync()
    {
        try
        {
            var newCidrBlocks = new List<CidrBlock>();

            // DownloadCidrListAsync catches its own errors and returns an empty list when a
            // download fails. In that case the swap below still runs with only the blocks actually
            // read.
            var dropBlocks = await DownloadCidrListAsync(SpamhausDropUrl, "Spamhaus-DROP");
            newCidrBlocks.AddRange(dropBlocks);

            var edropBlocks = await DownloadCidrListAsync(SpamhausEdropUrl, "Spamhaus-EDROP");
            newCidrBlocks.AddRange(edropBlocks);

            lock (_cidrLock)
            {
                // StartsWith("Spamhaus") removes blocks tagged with either list name; blocks from
                // other sources stay.
                _cidrBlocks.RemoveAll(c => c.Source.StartsWith("Spamhaus"));
                _cidrBlocks.AddRange(newCidrBlocks);
                _totalCidrBlocks = _cidrBlocks.Count;
            }

            _spamhausIpCount = newCidrBlocks.Count;
            _lastSpamhausUpdate = DateTime.UtcNow;
            AppLogger.LogDebug($"[WAF] Spamhaus: {newCidrBlocks.Count} CIDR blocks loaded (DROP: {dropBlocks.Count}, EDROP: {edropBlocks.Count})");
        }
        catch (Exception ex)
        {
            AppLogger.LogError(ex, "[WAF] Spamhaus update error");
        }
    }



    /// <summary>
    /// Only lines that are a bare address are kept; a line with extra text fails TryParse and is
    /// skipped. Every entry gets a fixed confidence of 85.
    /// </summary>
    private static async Task UpdateBlocklistDeAsync()
    {
        try
        {
            var response = await _httpClient.GetStringAsync(BlocklistDeAllUrl);
            // Splitting on '\n' leaves the '\r' of CRLF line endings, which Trim removes below.
            var lines = response.Split('\n', StringSplitOptions.RemoveEmptyEntries);

            int count = 0;
            var expiresUtc = DateTime.UtcNow.AddHours(_updateInterval.TotalHours * 2);

            foreach (var line in lines)
            {
                var trimmed = line.Trim();
                if (string.IsNullOrEmpty(trimmed) || trimmed.StartsWith('#') || trimmed.StartsWith(';'))
                    continue;

                if (IPAddress.TryParse(trimmed, out _))
                {
                    _threatIps[trimmed] = new ThreatEntry
                    {
                        Ip = trimmed,
                        Source = "Blocklist.de",
                        Confidence = 85,
                        Category = "Attack",
                        Description = "Blocklist.de: reported attack source (SSH/DDoS/FTP/IMAP)",
                        AddedUtc = DateTime.UtcNow,
                        ExpiresUtc = expiresUtc
                    };
                    count++;
                }
            }

            _blocklistDeIpCount = count;
            _lastBlocklistDeUpdate = DateTime.UtcNow;
            AppLogger.LogDebug($"[WAF] Blocklist.de: {count} IPs loaded");
        }
        catch (Exception ex)
        {
            AppLogger.LogError(ex, "[WAF] Blocklist.de update error");
        }
    }



    private static async Task UpdateFireholAsync()
    {
        try
        {
            var response = await _httpClient.GetStringAsync(FireholLevel1Url);
            var lines = response.Split('\n', StringSplitOptions.RemoveEmptyEntries);

            int ipCount = 0;
            int cidrCount = 0;
            var expiresUtc = DateTime.UtcNow.AddHours(_updateInterval.TotalHours * 2);
            var newCidrBlocks = new List<CidrBlock>();

            foreach (var line in lines)
            {
                var trimmed = line.Trim();
                if (string.IsNullOrEmpty(trimmed) || trimmed.StartsWith('#') || trimmed.StartsWith(';'))
                    continue;

                if (trimmed.Contains('/'))
                {
                    var parts = trimmed.Split('/');
                    // Prefixes are limited to 0 through 32; a line with a longer prefix is
                    // skipped.
                    if (parts.Length == 2 && IPAddress.TryParse(parts[0], out var cidrIp) && int.TryParse(parts[1], out var prefixLen)
                        && prefixLen >= 0 && prefixLen <= 32)
                    {
                        if (prefixLen == 32)
                        {
                            _threatIps[parts[0]] = new ThreatEntry
                            {
                                Ip = parts[0],
                                Source = "FireHOL-L1",
                                Confidence = 90,
                                Category = "Blocklist",
                                Description = "FireHOL Level 1: curated blocklist combination",
                                AddedUtc = DateTime.UtcNow,
                                ExpiresUtc = expiresUtc
                            };
                            ipCount++;
                        }
                        else
                        {
                            newCidrBlocks.Add(new CidrBlock(cidrIp, prefixLen, "FireHOL-L1"));
                            cidrCount++;
                        }
                    }
                }
                else
                {
                    if (IPAddress.TryParse(trimmed, out _))
                    {
                        _threatIps[trimmed] = new ThreatEntry
                        {
                            Ip = trimmed,
                            Source = "FireHOL-L1",
                            Confidence = 90,
                            Category = "Blocklist",
                            Description = "FireHOL Level 1: curated blocklist combination",
                            AddedUtc = DateTime.UtcNow,
                            ExpiresUtc = expiresUtc
                        };
                        ipCount++;
                    }
                }
            }

            // Only FireHOL's CIDR blocks are replaced; its exact entries are not cleared and
            // expire instead.
            lock (_cidrLock)
            {
                _cidrBlocks.RemoveAll(c => c.Source == "FireHOL-L1");
                _cidrBlocks.AddRange(newCidrBlocks);
                _totalCidrBlocks = _cidrBlocks.Count;
            }

            _fireholIpCount = ipCount + cidrCount;
            _lastFireholUpdate = DateTime.UtcNow;
            AppLogger.LogDebug($"[WAF] FireHOL Level 1: {ipCount} IPs + {cidrCount} CIDR blocks loaded");
        }
        catch (Exception ex)
        {
            AppLogger.LogError(ex, "[WAF] FireHOL Level 1 update error");
        }
    }



    /// <summary>
    /// Each line is an address, optionally followed by a tab or a space and a count of lists. The
    /// count sets the confidence.
    /// </summary>
    private static async Task UpdateIpsumAsync()
    {
        try
        {
            var response = await _httpClient.GetStringAsync(IpsumLevel3Url);
            var lines = response.Split('\n', StringSplitOptions.RemoveEmptyEntries);

            int count = 0;
            var expiresUtc = DateTime.UtcNow.AddHours(_updateInterval.TotalHours * 2);

            foreach (var line in lines)
            {
                var trimmed = line.Trim();
                if (string.IsNullOrEmpty(trimmed) || trimmed.StartsWith('#') || trimmed.StartsWith(';'))
                    continue;

                var ipStr = trimmed;
                // The count defaults to 3 when the line has no count column or the value does not
                // parse.
                var cnt = 3;

                var tabIdx = trimmed.IndexOf('\t');
                if (tabIdx > 0)
                {
                    ipStr = trimmed[..tabIdx].Trim();
                    if (int.TryParse(trimmed[(tabIdx + 1)..].Trim(), out var parsedCount))
                        cnt = parsedCount;
                }
                else
                {
                    var spaceIdx = trimmed.IndexOf(' ');
                    if (spaceIdx > 0)
                    {
                        ipStr = trimmed[..spaceIdx].Trim();
                        if (int.TryParse(trimmed[(spaceIdx + 1)..].Trim(), out var parsedCount))
                            cnt = parsedCount;
                    }
                }

                if (IPAddress.TryParse(ipStr, out _))
                {
                    var confidence = Math.Min(100, 75 + cnt * 5);
                    _threatIps[ipStr] = new ThreatEntry
                    {
                        Ip = ipStr,
                        Source = "IPsum-L3",
                        Confidence = confidence,
                        Category = "Multi-List",
                        Description = $"IPsum: found in {cnt} blocklists (high confidence)",
                        AddedUtc = DateTime.UtcNow,
                        ExpiresUtc = expiresUtc
                    };
                    count++;
                }
            }

            _ipsumIpCount = count;
            _lastIpsumUpdate = DateTime.UtcNow;
            AppLogger.LogDebug($"[WAF] IPsum Level 3: {count} IPs loaded (in 3+ blocklists)");
        }
        catch (Exception ex)
        {
            AppLogger.LogError(ex, "[WAF] IPsum Level 3 update error");
        }
    }



    /// <summary>
    /// Unlike the other feeds, this one removes all earlier Tor entries before loading, so a node
    /// dropped from the list disappears at the next refresh. The download happens before the
    /// removal, so a failed download leaves the old entries in place.
    /// </summary>
    private static async Task UpdateTorExitNodesAsync()
    {
        try
        {
            var response = await _httpClient.GetStringAsync(TorExitNodeUrl);
            var lines = response.Split('\n', StringSplitOptions.RemoveEmptyEntries);

            // Keys are copied with ToList before removal, so the removal does not run while the
            // query is still enumerating.
            var oldKeys = _threatIps.Where(kvp => kvp.Value.Source == "Tor-ExitNode").Select(kvp => kvp.Key).ToList();
            foreach (var key in oldKeys)
                _threatIps.TryRemove(key, out _);

            int count = 0;
            // Fixed two-hour lifetime, not tied to _updateInterval.
            var expiresUtc = DateTime.UtcNow.AddHours(2);

            foreach (var line in lines)
            {
                var trimmed = line.Trim();
                // Only '#' comment lines are skipped here; other non-address lines fail TryParse
                // below.
                if (string.IsNullOrEmpty(trimmed) || trimmed.StartsWith('#')) continue;

                if (IPAddress.TryParse(trimmed, out _))
                {
                    _threatIps[trimmed] = new ThreatEntry
                    {
                        Ip = trimmed,
                        Source = "Tor-ExitNode",
                        Confidence = 100,
                        Category = "Anonymizer",
                        Description = "Tor Project official exit node",
                        AddedUtc = DateTime.UtcNow,
                        ExpiresUtc = expiresUtc
                    };
                    count++;
                }
            }

            _torExitIpCount = count;
            _lastTorUpdate = DateTime.UtcNow;
            AppLogger.LogDebug($"[WAF] Tor Exit Nodes: {count} IPs loaded");
        }
        catch (Exception ex)
        {
            AppLogger.LogError(ex, "[WAF] Tor exit node update error");
        }
    }



    /// <summary>
    /// Returns the blocks parsed from one list, tagged with the given source. Errors are logged and
    /// not rethrown, and a failed download yields an empty list.
    /// </summary>
    private static async Task<List<CidrBlock>> DownloadCidrListAsync(string url, string source)
    {
        var blocks = new List<CidrBlock>();
        try
        {
            var response = await _httpClient.GetStringAsync(url);
            var lines = response.Split('\n', StringSplitOptions.RemoveEmptyEntries);

            foreach (var line in lines)
            {
                var trimmed = line.Trim();
                if (string.IsNullOrEmpty(trimmed) || trimmed.StartsWith(';') || trimmed.StartsWith('#'))
                    continue;

                var parts = trimmed.Split(';')[0].Trim().Split('/');
                if (parts.Length == 2 && IPAddress.TryParse(parts[0], out var ip) && int.TryParse(parts[1], out var prefixLen)
                    && prefixLen >= 0 && prefixLen <= 32)
                {
                    blocks.Add(new CidrBlock(ip, prefixLen, source));
                }
            }
        }
        catch (Exception ex)
        {
            AppLogger.LogError(ex, $"[WAF] CIDR list download error ({url})");
        }
        return blocks;
    }



    /// <summary>
    /// Each URL has its own try block, so one failing list does not stop the others. Each list's
    /// blocks are swapped under the lock independently.
    /// </summary>
    private static async Task UpdateCustomBlocklistsAsync()
    {
        int totalAdded = 0;
        foreach (var url in _customBlocklistUrls)
        {
            try
            {
                var response = await _httpClient.GetStringAsync(url);
                var lines = response.Split('\n', StringSplitOptions.RemoveEmptyEntries);

                int count = 0;
                var expiresUtc = DateTime.UtcNow.AddHours(_updateInterval.TotalHours * 2);
                // The full URL is used as the block tag, so two lists on the same host keep
                // separate range sets. Exact entries record only the host in their source.
                var cidrSource = "Custom:" + url;
                var newCidrBlocks = new List<CidrBlock>();

                foreach (var line in lines)
                {
                    var trimmed = line.Trim();
                    if (string.IsNullOrEmpty(trimmed) || trimmed.StartsWith('#') || trimmed.StartsWith(';'))
                        continue;

                    var entry = trimmed.Split(';')[0].Split('#')[0].Trim();
                    if (entry.Contains('/'))
                    {
                        var parts = entry.Split('/');
                        // Prefixes up to 128 are allowed here, so IPv6 ranges are accepted from
                        // custom lists.
                        if (parts.Length == 2 && IPAddress.TryParse(parts[0], out var cidrIp) && int.TryParse(parts[1], out var prefixLen)
                            && prefixLen >= 0 && prefixLen <= 128)
                        {
                            newCidrBlocks.Add(new CidrBlock(cidrIp, prefixLen, cidrSource));
                        }
                    }
                    else if (IPAddress.TryParse(entry, out _))
                    {
                        _threatIps[entry] = new ThreatEntry
                        {
                            Ip = entry,
                            Source = "Custom:" + new Uri(url).Host,
                            Confidence = 80,
                            Category = "Blocklist",
                            Description = $"Custom blocklist: {new Uri(url).Host}",
                            AddedUtc = DateTime.UtcNow,
                            ExpiresUtc = expiresUtc
                        };
                        count++;
                    }
                }

                lock (_cidrLock)
                {
                    _cidrBlocks.RemoveAll(c => c.Source == cidrSource);
                    _cidrBlocks.AddRange(newCidrBlocks);
                    _totalCidrBlocks = _cidrBlocks.Count;
                }

                totalAdded += count;
                AppLogger.LogDebug($"[WAF] Custom blocklist ({new Uri(url).Host}): {count} IPs loaded");
            }
            catch (Exception ex)
            {
                AppLogger.LogError(ex, $"[WAF] Custom blocklist error ({url})");
            }
        }
        // Sum over the URLs that loaded without error, written once after the loop.
        _customIpCount = totalAdded;
        _lastCustomListUpdate = DateTime.UtcNow;
    }



    /// <summary>
    /// Queries AbuseIPDB for one address without consulting the local stores first. A missing key,
    /// empty input, HTTP failure, empty data or exception all yield IsAbusive false rather than
    /// null.
    /// </summary>
    public static async Task<AbuseIpCheckResult?> CheckIpOnDemandAsync(string ip)
    {
        if (string.IsNullOrEmpty(_abuseIpDbApiKey) || string.IsNullOrEmpty(ip))
            return new AbuseIpCheckResult { IsAbusive = false };

        try
        {
            // The address is escaped because it comes from the caller and is placed into the query
            // string.
            var url = $"{AbuseIpDbApiUrl}/check?ipAddress={Uri.EscapeDataString(ip)}&maxAgeInDays={_abuseIpDbMaxAgeInDays}";
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Add("Key", _abuseIpDbApiKey);
            request.Headers.Add("Accept", "application/json");

            var response = await _httpClient.SendAsync(request);
            if (!response.IsSuccessStatusCode)
                return new AbuseIpCheckResult { IsAbusive = false };

            var json = await response.Content.ReadAsStringAsync();
            var result = JsonSerializer.Deserialize<AbuseIpDbCheckResponse>(json);

            if (result?.Data is null)
                return new AbuseIpCheckResult { IsAbusive = false };

            var data = result.Data;
            // Uses the same threshold as the bulk pull: with a minimum of 90, a score of 90 is
            // abusive and 89 is not.
            var isAbusive = data.AbuseConfidenceScore >= _abuseIpDbMinConfidence;

            if (isAbusive)
            {
                // Abusive results are cached for 4 hours, so CheckIp finds them without another
                // API call.
                _threatIps[ip] = new ThreatEntry
                {
                    Ip = ip,
                    Source = "AbuseIPDB-OnDemand",
                    Confidence = data.AbuseConfidenceScore,
                    Category = "Abuse",
                    Description = $"Confidence: {data.AbuseConfidenceScore}%, Reports: {data.TotalReports}, ISP: {data.Isp ?? "N/A"}",
                    AddedUtc = DateTime.UtcNow,
                    ExpiresUtc = DateTime.UtcNow.AddHours(4)
                };
            }

            return new AbuseIpCheckResult
            {
                IsAbusive = isAbusive,
                ConfidenceScore = data.AbuseConfidenceScore,
                TotalReports = data.TotalReports,
                CountryCode = data.CountryCode,
                Isp = data.Isp,
                Domain = data.Domain,
                IsWhitelisted = data.IsWhitelisted
            };
        }
        catch (Exception ex)
        {
            AppLogger.LogError(ex, $"[WAF] AbuseIPDB on-demand check error for {ip}");
            return new AbuseIpCheckResult { IsAbusive = false };
        }
    }



    /// <summary>
    /// Each field is read separately, so a snapshot taken during a refresh can mix values from
    /// before and after it. TotalThreatIps includes expired entries not yet removed.
    /// </summary>
    public static ThreatIntelStats GetStats()
    {
        return new ThreatIntelStats
        {
            Enabled = _enabled,
            TotalThreatIps = _threatIps.Count,
            TotalCidrBlocks = Volatile.Read(in _totalCidrBlocks),
            LastUpdateUtc = _lastUpdateUtc,
            LastAbuseIpDbUpdate = _lastAbuseIpDbUpdate,
            LastSpamhausUpdate = _lastSpamhausUpdate,
            LastBlocklistDeUpdate = _lastBlocklistDeUpdate,
            LastFireholUpdate = _lastFireholUpdate,
            LastIpsumUpdate = _lastIpsumUpdate,
            LastCustomListUpdate = _lastCustomListUpdate,
            UpdateErrorCount = _updateErrorCount,
            LastError = _lastError,
            HasAbuseIpDbKey = !string.IsNullOrEmpty(_abuseIpDbApiKey),
            CustomBlocklistCount = _customBlocklistUrls.Count,
            SpamhausEnabled = _spamhausEnabled,
            BlocklistDeEnabled = _blocklistDeEnabled,
            FireholEnabled = _fireholEnabled,
            IpsumEnabled = _ipsumEnabled,
            SpamhausIpCount = _spamhausIpCount,
            BlocklistDeIpCount = _blocklistDeIpCount,
            FireholIpCount = _fireholIpCount,
            IpsumIpCount = _ipsumIpCount,
            AbuseIpDbIpCount = _abuseIpDbIpCount,
            CustomIpCount = _customIpCount,
            TorExitIpCount = _torExitIpCount,
            TorExitNodeEnabled = _torExitNodeEnabled,
            LastTorUpdate = _lastTorUpdate
        };
    }



    /// <summary>
    /// Outside this method, expired entries are removed only when CheckIp happens to look them up;
    /// this sweep covers the rest. An entry expiring exactly now counts as expired, which matches
    /// CheckIp, where only a later expiry is still valid.
    /// </summary>
    public static void Cleanup()
    {
        var now = DateTime.UtcNow;
        // Keys are collected first and removed afterwards, so the removals do not run inside the
        // enumeration loop.
        var expiredKeys = new List<string>();

        foreach (var kvp in _threatIps)
        {
            if (kvp.Value.ExpiresUtc <= now)
                expiredKeys.Add(kvp.Key);
        }

        foreach (var key in expiredKeys)
            _threatIps.TryRemove(key, out _);

        if (expiredKeys.Count > 0)
            AppLogger.LogDebug($"[WAF] ThreatIntelFeed: cleaned up {expiredKeys.Count} expired entries");
    }

}
