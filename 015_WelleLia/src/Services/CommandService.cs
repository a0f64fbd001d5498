using FileServerLib;
using FileServerLib.Models;
using WelleLia.Models;
using System.Text;
using Newtonsoft.Json;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using Jalvolor.Vpn.Shared;
using System.Threading;
using System.Threading.Tasks;
using System;
using System.Linq;
using WelleLia.StaticContent;
using WelleLia.Models.FileServer;
using SFTPServer.Services;

namespace WelleLia.Services
{
    internal class CommandService
    {
        public Task StartVPN(VpnConfig config)
        {
            return VpnSession.StartAsync(config);
        }

        public Task StopVPN()
        {
            return VpnSession.StopAsync();
        }

        public Task VPNTunTapSettings(VpnTuntap tuntap)
        {
            return VpnSession.UpdateTuntapAsync(tuntap);
        }

        public Task VPNAddFirewallRule(VpnFirewallRule rule)
        {
            return VpnSession.AddFirewallRuleAsync(rule);
        }

        public Task VPNRemoveFirewallRule(string id)
        {
            return VpnSession.RemoveFirewallRuleAsync(id);
        }

        public void StartRelay(ClientRelayPort clientRelayPort, DateTime commandDate, bool isRabbit = false)
        {
            try
            {
                if (isRabbit && StaticValues.sessionStatus.UserTunnel.TryGetValue(clientRelayPort.UserDomainGuidId, out var userDomainItem))
                {
                    // RabbitMQ can redeliver the same start command after a transient
                    // reconnect. Never replace an already-open tunnel listener.
                    return;
                }

                StaticValues.count++;
                // A non-RabbitMQ start replaces any entry with the same id. The change event is
                // raised only after the map is updated.
                StaticValues.sessionStatus.UserTunnel.AddOrUpdate(clientRelayPort.UserDomainGuidId, clientRelayPort, (key, existingVal) =>
                {
                    return clientRelayPort;
                });
                StaticValues.ChangedTunnelCountEvent();
                RelayClientServer.StartServerAsync(clientRelayPort, commandDate);

                return;
            }
            catch (Exception ex)
            {
                return;
            }
        }

        public void UserInfo(Models.UserInfo userInfo)
        {
            try
            {
                StaticValues.userInfoStatic = userInfo;
                StaticValues.ChangedTunnelCountEvent();

                return;
            }
            catch (Exception ex)
            {
                return;
            }
        }

        private HttpClient client = WelleLia.Networking.OutboundProxy.CreateHttpClient();

        /// <summary>
        /// Shared across all instances. Passing false means disposing this client never disposes
        /// the handler.
        /// </summary>
        private static readonly HttpClient _replayClient = new HttpClient(MySocket.GetHandler(), false);
        /// <summary>
        /// Callers cannot await the replay. Every failure ends in the outer catch, and the response
        /// is discarded unread.
        /// </summary>
        public async void ReplayRequest(Models.HttpInceptor.ReplayRequestModel replayRequestModel)
        {
            try
            {
                Models.HttpInceptor.RequestModel modifiedRequest = new Models.HttpInceptor.RequestModel();
                if (replayRequestModel.IsModifiedRequest)
                {
                    modifiedRequest.Headers = replayRequestModel.Headers;
                    modifiedRequest.Body = replayRequestModel.Body;

                    if (replayRequestModel.Url.Substring(Math.Max(0, replayRequestModel.Url.Length - 2)) == "//")
                    {
                        replayRequestModel.Url = replayRequestModel.Url.Substring(0, replayRequestModel.Url.Length - 1);
                    }
                    if (replayRequestModel.Url.StartsWith("https:/", StringComparison.Ordinal) && !replayRequestModel.Url.StartsWith("https://", StringComparison.Ordinal))
                    {
                        replayRequestModel.Url = replayRequestModel.Url.Replace("https:/", "https://");
                    }
                    if (replayRequestModel.Url.StartsWith("http:/", StringComparison.Ordinal) && !replayRequestModel.Url.StartsWith("http://", StringComparison.Ordinal))
                    {
                        replayRequestModel.Url = replayRequestModel.Url.Replace("http:/", "http://");
                    }

                    modifiedRequest.RequestUri = new Uri(replayRequestModel.Url);
                    modifiedRequest.Method = replayRequestModel.Method;
                }

                using (var request = new HttpRequestMessage())
                {
                    request.Method = new HttpMethod(modifiedRequest.Method);

                    foreach (var header in modifiedRequest.Headers)
                    {
                        // Skip "chunked" Transfer-Encoding when the body is
                        // empty (e.g. GET/HEAD with a stray Transfer-Encoding
                        // header from the original request).
                        if (header.Key.Equals("Transfer-Encoding", StringComparison.OrdinalIgnoreCase)
                            && header.Value?.ToLowerInvariant()?.Contains("chunked") == true
                            && (modifiedRequest.Body == null || modifiedRequest.Body.Length == 0))
                        {
                            continue;
                        }
                        request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }

                    request.RequestUri = modifiedRequest.RequestUri;
                    if (modifiedRequest.Body != null && modifiedRequest.Body.Length > 0)
                    {
                        HttpContent content = new ByteArrayContent(modifiedRequest.Body);
                        string contentType = string.Empty;
                        try
                        {
                            // Content-Type is a content header, so it is set on the body below
                            // rather than added with the request headers. Both spellings are tried
                            // because the header lookup may be case-sensitive.
                            if (modifiedRequest.Headers.TryGetValue("Content-Type", out contentType)
                            || modifiedRequest.Headers.TryGetValue("content-type", out contentType))
                            {
                                if (contentType.Contains(";"))
                                {
                                    var contentTypeMiddle = contentType.Split(";")[0];
                                    // Only the segment after the first ';' is read, and it is
                                    // taken as the charset. For example, "text/html;
                                    // charset=UTF-8" gives "UTF-8".
                                    var charSet = contentType.Split(";")[1].TrimStart().Replace("charset= ", "").Replace("charset=", "");
                                    var mediaType = new MediaTypeHeaderValue(contentTypeMiddle);
                                    try
                                    {
                                        // Normalises a known encoding name, e.g. "UTF-8" becomes
                                        // "utf-8". Unknown names make GetEncoding throw and are
                                        // kept as given.
                                        mediaType.CharSet = Encoding.GetEncoding(charSet).WebName;
                                    }
                                    catch
                                    {
                                        mediaType.CharSet = charSet;
                                    }
                                    content.Headers.ContentType = mediaType;
                                }
                                else
                                {
                                    content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                        }
                        request.Content = content;
                    }


                    using (var response = await _replayClient.SendAsync(request).ConfigureAwait(false))
                    {
                        return;
                    }
                }
            }
            catch
            {
                return;
            }
        }

        public void AddServerIpRestriction(string key, List<string> IPAddress)
        {
            try
            {
                // The tunnel id is the lowercased text before the first '-', e.g. "AbC-true" gives
                // "abc". Both "abc-true" and "abc-false" are removed, then the list is stored
                // under "abc-true".
                string allTunnelId = $"{key.ToLowerInvariant().Split('-')[0]}";
                List<IPNetwork2>? removeData;
                AllowedBlockedIpAdresses.userIpRestriction.TryRemove($"{allTunnelId}-true", out removeData);
                AllowedBlockedIpAdresses.userIpRestriction.TryRemove($"{allTunnelId}-false", out removeData);



                // IPNetwork2 supports both IPv4 and IPv6.

                var iPAddresses = IPAddress.Select(ip => ip.Contains('/')
                        ? IPNetwork2.Parse(ip)
                        : IPNetwork2.Parse(ip + (ip.Contains(':') ? "/128" : "/32"))).ToList();
                AllowedBlockedIpAdresses.userIpRestriction.AddOrUpdate(key.ToLowerInvariant(), iPAddresses, (k, existingVal) => iPAddresses);
            }
            catch
            {
                return;
            }
        }

        public Task AddAccessControlList(Guid userRelayGuidId, bool isAllowed, List<string> accessControlList)
        {
            try
            {
                // Both polarities are cleared first, so a relay holds either an allow list or a
                // block list, never both.
                StaticValues.accessControlListDic.Remove(userRelayGuidId.ToString() + "-true", out _);
                StaticValues.accessControlListDic.Remove(userRelayGuidId.ToString() + "-false", out _);
                StaticValues.accessControlDomainListDic.Remove(userRelayGuidId.ToString() + "-true", out _);
                StaticValues.accessControlDomainListDic.Remove(userRelayGuidId.ToString() + "-false", out _);

                var domainList = new List<string>();
                var hostsToResolve = new List<string>();
                var iPAddresses = new List<IPNetwork2>();

                // A null list clears both polarities and stores empty lists. An entry that fails
                // to parse is skipped on its own.
                foreach (var accessControlItem in accessControlList ?? new List<string>())
                {
                    try
                    {
                        if (string.IsNullOrWhiteSpace(accessControlItem))
                            continue;

                        // Plain addresses are tried before network syntax, so a bare IP always
                        // becomes a single-host /32 or /128.
                        if (IPAddress.TryParse(accessControlItem, out var ip))
                        {
                            var prefix = ip.AddressFamily == AddressFamily.InterNetwork ? 32 : 128;
                            var network = IPNetwork2.Parse(ip + "/" + prefix);
                            iPAddresses.Add(network);
                        }
                        else if (IPNetwork2.TryParse(accessControlItem, out var net))
                        {
                            iPAddresses.Add(net);
                        }
                        else
                        {
                            // Every "*." is stripped, e.g. "*.cdn.example.com" becomes
                            // "cdn.example.com". Only wildcard entries go to the domain list. Both
                            // wildcard and plain names are queued for resolution if they are valid
                            // DNS names.
                            var removeAll = accessControlItem.Replace("*.", "");
                            if (accessControlItem.StartsWith("*."))
                            {
                                domainList.Add(removeAll);
                            }

                            if (Uri.CheckHostName(removeAll) == UriHostNameType.Dns)
                            {
                                hostsToResolve.Add(removeAll);
                            }
                        }
                    }
                    catch { }
                }

                // bool.ToString() gives "True"/"False". Lowercasing makes the key match the
                // "-true"/"-false" keys removed above.
                var key = userRelayGuidId.ToString() + "-" + isAllowed.ToString().ToLowerInvariant();

                StaticValues.accessControlListDic.AddOrUpdate(
                    key,
                    iPAddresses,
                    (k, existingVal) => iPAddresses);

                StaticValues.accessControlDomainListDic.AddOrUpdate(
                    key,
                    domainList,
                    (k, existingVal) => domainList);

                if (hostsToResolve.Count > 0)
                {
                    // This runs in the background and the method returns first. Until it finishes,
                    // the stored list holds only the literal addresses and networks. The same
                    // iPAddresses instance just stored is passed, so the swap can check it.
                    _ = Task.Run(() => ResolveAccessControlHostsAsync(key, iPAddresses, hostsToResolve));
                }
            }
            catch { }
            return Task.CompletedTask;
        }

        // The cache + 3-permit semaphore collapses repeat resolution of the
        // same hostname to a single shared result and caps parallelism.
        private static readonly ConcurrentDictionary<string, (DateTime ExpiresAt, IPAddress[] Addresses)> _aclDnsCache = new(StringComparer.OrdinalIgnoreCase);
        private static readonly ConcurrentDictionary<string, Task<IPAddress[]>> _aclDnsInFlight = new(StringComparer.OrdinalIgnoreCase);
        private static readonly SemaphoreSlim _aclDnsGate = new SemaphoreSlim(3, 3);
        private static readonly TimeSpan AclDnsPositiveTtl = TimeSpan.FromMinutes(30);
        private static readonly TimeSpan AclDnsNegativeTtl = TimeSpan.FromMinutes(5);

        private static Task<IPAddress[]> ResolveAclHostCachedAsync(string host)
        {
            // Fast path: cache hit, no DNS roundtrip needed.
            if (_aclDnsCache.TryGetValue(host, out var hit) && hit.ExpiresAt > DateTime.UtcNow)
                return Task.FromResult(hit.Addresses);

            // Slow path: dedupe concurrent lookups for the same host so a
            // burst of N ACL entries pointing at the same FQDN costs one
            // DNS query, not N.
            return _aclDnsInFlight.GetOrAdd(host, static h => ResolveAclHostUncachedAsync(h));
        }

        private static async Task<IPAddress[]> ResolveAclHostUncachedAsync(string host)
        {
            IPAddress[] addrs = Array.Empty<IPAddress>();
            try
            {
                // The wait happens before the inner try, so Release runs only after a permit was
                // actually taken.
                await _aclDnsGate.WaitAsync().ConfigureAwait(false);
                try
                {
                    // Each lookup is cut off after 8 seconds, so one slow name holds a permit for
                    // at most that long.
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
                    addrs = await Dns.GetHostAddressesAsync(host, cts.Token).ConfigureAwait(false);
                }
                catch
                {
                    // Treat as empty; negative cache below.
                }
                finally
                {
                    _aclDnsGate.Release();
                }

                // Empty or failed lookups are cached for 5 minutes instead of 30. A name that does
                // not resolve is retried sooner, but not on every ACL update.
                var ttl = addrs.Length > 0 ? AclDnsPositiveTtl : AclDnsNegativeTtl;
                _aclDnsCache[host] = (DateTime.UtcNow + ttl, addrs);
                return addrs;
            }
            finally
            {
                // The cache entry is written before the in-flight entry is removed. A caller
                // arriving in between therefore sees either the running task or the cached result,
                // and never starts a second lookup.
                _aclDnsInFlight.TryRemove(host, out _);
            }
        }

        private static async Task ResolveAccessControlHostsAsync(string key, List<IPNetwork2> baseList, List<string> hosts)
        {
            try
            {
                // Duplicates are dropped case-insensitively, matching the cache comparer, so
                // "Example.com" and "example.com" cost one lookup.
                var resolveTasks = hosts
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Select(ResolveAclHostCachedAsync)
                    .ToList();

                var resolvedResults = await Task.WhenAll(resolveTasks).ConfigureAwait(false);

                // Copy rather than append, because baseList is the instance stored in the
                // dictionary and the comparison value for the swap below. ConcurrentDictionary
                // compares Lists by reference, so the swap does nothing if the key was deleted or
                // a newer list was stored for it while DNS was running.
                var combined = new List<IPNetwork2>(baseList);
                // Every address of every host is added as a single-host network. Hosts that failed
                // add nothing.
                foreach (var resolved in resolvedResults.SelectMany(r => r))
                {
                    var prefix = resolved.AddressFamily == AddressFamily.InterNetwork ? 32 : 128;
                    combined.Add(IPNetwork2.Parse(resolved + "/" + prefix));
                }

                // Nothing resolved, so the stored list is already complete and no swap is needed.
                if (combined.Count == baseList.Count)
                    return;

                // Swap in the resolved list only if the baseline hasn't
                // been replaced while we were DNS-resolving.
                StaticValues.accessControlListDic.TryUpdate(key, combined, baseList);
            }
            catch (Exception) { }
        }

        public void DeleteAccessControlList(Guid userRelayGuidId)
        {
            StaticValues.accessControlListDic.Remove(userRelayGuidId.ToString() + "-true", out _);
            StaticValues.accessControlListDic.Remove(userRelayGuidId.ToString() + "-false", out _);
        }
        public void StopRelay(string userRelayId, bool isProgramClosed = false)
        {
            try
            {
                RelayClientServer.StopRelay(userRelayId, isProgramClosed);
                StaticValues.ChangedTunnelCountEvent();
            }
            catch (Exception ex)
            {
                return;
            }
        }

        public void TunnelCount(List<Guid> guids)
        {
            StaticValues.SetTunnelCount(guids);
            // The flag is set only after the counts are stored.
            StaticValues.tunnelCountCalled = true;
        }
        public void GetMyIp()
        {
            Task.Run(async () =>
            {
                bool isChanged = false;
                try
                {
                    bool isSplitRouting = false;
                    foreach (var item in RelayClientServer.activeRelayServers)
                    {
                        // If any active relay uses split routing on a mobile host, the public IP
                        // is not fetched here and the current-IP event is raised instead.
                        if (WifiSplitRouting.IsMobileHost && WifiSplitRouting.Supports(item.Value.Item1))
                        {
                            isSplitRouting = true;
                        }
                    }
                    if (!isSplitRouting)
                    {
                        var ip = await FetchPublicIpAsync().ConfigureAwait(false);
                        if (ip != null)
                        {
                            StaticValues.ipAddress = ip;
                            ProxyIpHistory proxyIpHistory = new ProxyIpHistory();
                            proxyIpHistory.IP = ip;
                            proxyIpHistory.IsHealth = true;
                            proxyIpHistory.Date = DateTime.Now;
                            proxyIpHistory.UserToken = StaticValues.authTokenStatic;
                            isChanged = true;
                            StaticValues.AddIpHistoryToDic();
                            SocketClientToWeb.Send("InsertProxyIpHistory", JsonConvert.SerializeObject(proxyIpHistory));
                        }
                    }
                    else
                    {
                        StaticValues.GetCurrentIpEvent();
                    }

                    return;
                }
                catch
                {
                    return;
                }
                finally
                {
                    // The change event fires only after a new IP was stored. It still fires if the
                    // later history send throws.
                    if (isChanged)
                    {
                        StaticValues.ChangedTunnelCountEvent();
                    }
                }
            }).ConfigureAwait(false);
        }

        private const int PublicIpAttempts = 3;

        private async Task<string?> FetchPublicIpAsync()
        {
            // Backoff between attempts: 0 s, then 2 s, then 4 s. With the 10-second per-attempt
            // timeout, the worst case is about 36 seconds before null is returned.
            for (int attempt = 0; attempt < PublicIpAttempts; attempt++)
            {
                if (attempt > 0)
                    await Task.Delay(TimeSpan.FromSeconds(2 * attempt)).ConfigureAwait(false);

                // The timeout covers both the request and reading the body.
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                try
                {
                    using var response = await client.GetAsync((Environment.GetEnvironmentVariable("JALVOLOR_WEB_URL")?.TrimEnd('/') ?? "https://api.relay-host.example") + "/serverip", timeout.Token).ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode) continue;
                    var body = (await response.Content.ReadAsStringAsync(timeout.Token).ConfigureAwait(false)).Trim();
                    // The length cap rejects long bodies before parsing. The longest IPv6 text
                    // form fits within 64 characters.
                    if (body.Length <= 64 && IPAddress.TryParse(body, out _))
                        return body;
                }
                catch
                {
                    // Retry until the attempts are exhausted.
                }
            }
            return null;
        }

        public async Task UpdateSettingFileServer(string settingFileServerJson, Guid userRelayGuidId)
        {
            // Settings apply to every server kind registered for this relay, which can be more
            // than one. WebDAV uses its own settings model.
            bool isFind = false;
            if (RelayClientServer.webDavServers.TryGetValue(userRelayGuidId, out WebDAVSharp.Server.WebDavServer webDavServer))
            {
                isFind = true;
                var settingFileServer = JsonConvert.DeserializeObject<WebDAVServer.Models.SettingFileServer>(settingFileServerJson);
                if (settingFileServer != null)
                {
                    webDavServer.UpdateSettingFileServer(settingFileServer);
                }
            }

            if (RelayClientServer.fileServers.TryGetValue(userRelayGuidId, out FileServerLib.FileServer fileServer))
            {
                isFind = true;
                var settingFileServer = JsonConvert.DeserializeObject<WebDAVServer.Models.SettingFileServer>(settingFileServerJson);

                if (settingFileServer != null)
                {
                    foreach (var userRole in settingFileServer.UserRoleFileServer)
                    {
                        fileServer.UserManager.AddUserIfNotExists(
                            userRole.Key,
                            userRole.Value.Password,
                            BuildPermissionFromEveryoneFlags(
                                userRole.Value.CanReadAccess,
                                userRole.Value.CanWriteAccess,
                                userRole.Value.CanDeleteAccess,
                                userRole.Value.CanShareAccess,
                                userRole.Value.IsAdmin),
                            null);
                    }
                }
            }

            if (RelayClientServer.sFTPUserManager.TryGetValue(userRelayGuidId, out (UserManager UserManager, string HomeDir, SFTPServer.Services.SftpServer Server) fileServerSFTP))
            {
                isFind = true;
                var settingFileServer = JsonConvert.DeserializeObject<WebDAVServer.Models.SettingFileServer>(settingFileServerJson);

                if (settingFileServer != null)
                {
                    foreach (var userRole in settingFileServer.UserRoleFileServer)
                    {
                        var userAccount = new UserAccount(
                            userRole.Key,
                            userRole.Value.Password,
                            fileServerSFTP.HomeDir)
                        {
                            IsEnabled = true,
                            CanUpload = userRole.Value.CanWriteAccess,
                            CanDownload = userRole.Value.CanReadAccess,
                            CanDelete = userRole.Value.CanDeleteAccess,
                            CanCreateDirectory = userRole.Value.CanWriteAccess,
                            CanOverwrite = userRole.Value.CanWriteAccess,
                        };
                        fileServerSFTP.UserManager.AddOrUpdateUser(userAccount);
                    }
                }
            }

            // If no server is registered yet, the method waits 5 seconds and tries again,
            // repeating until one appears.
            if (!isFind)
            {
                await Task.Delay(5000).ConfigureAwait(false);
                await UpdateSettingFileServer(settingFileServerJson, userRelayGuidId);
            }
        }

        public FilePermission BuildPermissionFromEveryoneFlags(
            bool canRead,
            bool canWrite,
            bool canDelete,
            bool canShare,
            bool isAdmin)
        {
            FilePermission perm = FilePermission.None;

            if (canRead)
            {
                perm |= FilePermission.Download
                     | FilePermission.ViewFolderContents;
            }

            // Write and delete each also grant Download and ViewFolderContents. For example, write
            // alone gives Upload|CreateFolder|Rename|Download|ViewFolderContents, and all flags
            // false gives None.
            if (canWrite)
            {
                perm |= FilePermission.Upload
                     | FilePermission.CreateFolder
                     | FilePermission.Rename
                     | FilePermission.Download
                     | FilePermission.ViewFolderContents;
            }

            if (canDelete)
            {
                perm |= FilePermission.Delete
                     | FilePermission.Download
                     | FilePermission.ViewFolderContents;
            }

            if (canShare)
            {
                perm |= FilePermission.ShareLink;
            }

            if (isAdmin)
            {
                perm |= FilePermission.Admin;
            }

            return perm;
        }

        public void ToogleAirplaneMode()
        {
            try
            {
                // The time is recorded before the airplane-mode request is raised.
                StaticValues.lastAirplaneModeTime = DateTime.Now;
                StaticValues.NeedAirplaneModeActive();
                return;
            }
            catch (Exception ex)
            {
                return;
            }
        }

        public void RestartPhone()
        {
            StaticValues.NeedRestartPhone();
        }

        public void ChangeTcpIpFingerprint(string os)
        {
            StaticValues.NeedChangeTcpIpFingerprint(os);
        }

        public void AirPlaneModeSettings(Models.AndroidModels.AirplaneModeSetting airplaneModeSettings)
        {
            // Fields are copied into the existing settings object rather than replacing it, so
            // holders of that object see the new values. The change event is raised once, after
            // all fields are copied.
            StaticValues.airPlaneSettings.Delay = airplaneModeSettings.Delay;
            StaticValues.airPlaneSettings.IsAirPlaneModeOn = airplaneModeSettings.IsAirPlaneModeOn;
            StaticValues.airPlaneSettings.Time = airplaneModeSettings.Time;
            StaticValues.airPlaneSettings.BatteryLowerThanForRestart = airplaneModeSettings.BatteryLowerThanForRestart;
            StaticValues.airPlaneSettings.ProxyIsDisconnectedInMinuteForRestart = airplaneModeSettings.ProxyIsDisconnectedInMinuteForRestart;
            StaticValues.airPlaneSettings.ScheduledHourForRestart = airplaneModeSettings.ScheduledHourForRestart;
            StaticValues.airPlaneSettings.MobileNetworkIsIdleInMinuteForAirplaneMode = airplaneModeSettings.MobileNetworkIsIdleInMinuteForAirplaneMode;
            StaticValues.airPlaneSettings.IsMobileNetworkIsIdleForAirplaneMode = airplaneModeSettings.IsMobileNetworkIsIdleForAirplaneMode;
            StaticValues.airPlaneSettings.IsAutoRestartOn = airplaneModeSettings.IsAutoRestartOn;
            StaticValues.airPlaneSettings.EnableUniqueIP = airplaneModeSettings.EnableUniqueIP;
            StaticValues.airPlaneSettings.IPUniquenessTimeIntervalInMinute = airplaneModeSettings.IPUniquenessTimeIntervalInMinute;
            StaticValues.airPlaneSettings.NumberAttempsOfUniqueIP = airplaneModeSettings.NumberAttempsOfUniqueIP;
            StaticValues.ChangedTunnelCountEvent();
        }

    }
}
