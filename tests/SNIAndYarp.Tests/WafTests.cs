using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SNIAndYarp.Tests;

[Collection("edge")]
public sealed partial class WafTests(EdgeFixture edge)
{
    private const string Browser = "Mozilla/5.0 (Windows NT 10.0; Win64; x64; rv:128.0) Gecko/20100101 Firefox/128.0";

    private async Task<string> WafHost(string name, object wafConfig, string key = "")
    {
        var host = name + ".edge.test";
        edge.SeedCertificate(host);
        await EdgeFixture.AddTunnel(new
        {
            Id = "waf-" + host, UserRelayGuidId = Guid.NewGuid(), Domains = new[] { host },
            Destination = $"http://127.0.0.1:{edge.BackendPort}", IsWafEnable = true, WafKey = key,
            WAFConfig = JsonSerializer.Serialize(wafConfig)
        });
        return host;
    }

    private static async Task<HttpResponseMessage> Get(HttpClient client, string url, string? cookie = null, string ua = Browser)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.UserAgent.ParseAdd(ua);
        request.Headers.Accept.ParseAdd("text/html");
        request.Headers.AcceptLanguage.ParseAdd("en-US,en;q=0.9");
        request.Headers.AcceptEncoding.ParseAdd("gzip, deflate, br");
        // What a browser sends; the advanced bot rule scores requests that lack it.
        request.Headers.Add("Upgrade-Insecure-Requests", "1");
        request.Headers.Add("Sec-Fetch-Dest", "document");
        request.Headers.Add("Sec-Fetch-Mode", "navigate");
        request.Headers.Add("Sec-Fetch-Site", "none");
        request.Version = HttpVersion.Version20;
        request.VersionPolicy = HttpVersionPolicy.RequestVersionExact;
        if (cookie != null) request.Headers.Add("Cookie", cookie);
        return await client.SendAsync(request);
    }

    private static HttpRequestMessage Dashboard(string host, HttpMethod method, string action, string key = "admin-key", string? body = null)
    {
        var request = new HttpRequestMessage(method, $"https://{host}/.well-known/waf-dashboard/" + action);
        if (key.Length > 0) request.Headers.Add("X-WAF-Dashboard-Key", key);
        if (body != null) request.Content = new StringContent(body, Encoding.UTF8, "application/json");
        return request;
    }

    [Fact]
    public async Task Prevention_PassesCleanRequest_AndBlocksInjectionAttacks()
    {
        var host = await WafHost("waf", new { WafThreatIntelEnabled = false });

        var clean = await Get(edge.Client(EdgeFixture.NextIp()), $"https://{host}/products?page=2");
        Assert.True(clean.StatusCode == HttpStatusCode.OK, await clean.Content.ReadAsStringAsync());
        foreach (var attack in new[] { "?id=1' OR '1'='1", "?q=<script>alert(1)</script>", "?file=../../etc/passwd", "?host=x;cat /etc/passwd" })
        {
            var response = await Get(edge.Client(EdgeFixture.NextIp()), $"https://{host}/search{attack}");
            Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
            Assert.Equal("true", response.Headers.GetValues("X-WAF-Block").Single());
        }
    }

    [Fact]
    public async Task DetectionOnly_ForwardsAttack_WithScoreHeader()
    {
        var host = await WafHost("wafdetect", new { WafThreatIntelEnabled = false, WafMode = "DetectionOnly" });

        var response = await Get(edge.Client(EdgeFixture.NextIp()), $"https://{host}/s?id=1 UNION SELECT password FROM users");

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.True(int.Parse(response.Headers.GetValues("X-WAF-Score").Single()) >= 10);
    }

    [Fact]
    public async Task RateLimit_EscalatesToBan_AndDashboardUnbanLiftsIt()
    {
        var host = await WafHost("wafrate", new { WafThreatIntelEnabled = false, WafRateLimitPerSecond = 2, WafAdaptiveRateLimitEnabled = false });
        var ip = EdgeFixture.NextIp();
        using var client = edge.Client(ip);

        var statuses = new List<HttpStatusCode>();
        for (var i = 0; i < 9; i++) statuses.Add((await Get(client, $"https://{host}/r")).StatusCode);
        Assert.Equal(HttpStatusCode.TooManyRequests, statuses[2]);
        Assert.Equal(HttpStatusCode.Forbidden, statuses[^1]);  // banned after five violations

        var unban = await client.SendAsync(Dashboard(host, HttpMethod.Post, "unban", body: JsonSerializer.Serialize(new { ip })));
        Assert.Equal(HttpStatusCode.OK, unban.StatusCode);
        await Task.Delay(1100);
        Assert.Equal(HttpStatusCode.OK, (await Get(client, $"https://{host}/r")).StatusCode);
    }

    [Fact]
    public async Task ChallengeRule_IsPassedWithProofOfWork_ThenSliderOrCaptcha()
    {
        var host = await WafHost("wafchal", new
        {
            WafThreatIntelEnabled = false,
            WafCustomRules = new[] { new { Id = "c1", Name = "guard", Enabled = true, Field = "Path", MatchType = "StartsWith", MatchValue = "/guarded", Action = "Challenge", Score = 1 } }
        });
        using var client = edge.Client(EdgeFixture.NextIp());
        var url = $"https://{host}/guarded";

        var page = await Get(client, url);
        Assert.Equal(HttpStatusCode.Forbidden, page.StatusCode);
        var html = await page.Content.ReadAsStringAsync();
        var id = ChallengeId().Match(html).Groups[1].Value;
        var difficulty = int.Parse(Difficulty().Match(html).Groups[1].Value);
        var nonce = 0;
        while (!Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(id + ":" + nonce))).StartsWith(new string('0', difficulty))) nonce++;
        var wrong = await client.PostAsync($"https://{host}/.well-known/waf-verify", Json(new { challengeId = id, nonce = "x" }));
        Assert.Equal(HttpStatusCode.Forbidden, wrong.StatusCode);
        page = await Get(client, url);
        id = ChallengeId().Match(await page.Content.ReadAsStringAsync()).Groups[1].Value;
        nonce = 0;
        while (!Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(id + ":" + nonce))).StartsWith(new string('0', difficulty))) nonce++;
        var verified = await client.PostAsync($"https://{host}/.well-known/waf-verify", Json(new { challengeId = id, nonce = nonce.ToString() }));
        var powCookie = verified.Headers.GetValues("Set-Cookie").Single().Split(';')[0];

        var captchaPage = await (await Get(client, url, powCookie)).Content.ReadAsStringAsync();
        Assert.Contains("waf-captcha-new", captchaPage);

        // Turnstile slider: an off-target position is refused, a human-like drag onto the mark passes.
        var turnstileId = TurnstileId().Match(captchaPage).Groups[1].Value;
        var target = int.Parse(SliderTarget().Match(captchaPage).Groups[1].Value);
        var refused = await client.PostAsync($"https://{host}/.well-known/waf-turnstile-verify", Json(new { challengeId = turnstileId, type = "slider", sliderPosition = target + 60, sliderSignals = Drag(target) }));
        Assert.False(JsonDocument.Parse(await refused.Content.ReadAsStringAsync()).RootElement.GetProperty("success").GetBoolean());
        var slid = await client.PostAsync($"https://{host}/.well-known/waf-turnstile-verify", Json(new { challengeId = turnstileId, type = "slider", sliderPosition = target, sliderSignals = Drag(target) }));
        var sliderCookie = slid.Headers.GetValues("Set-Cookie").Single().Split(';')[0];
        Assert.Equal(HttpStatusCode.OK, (await Get(client, url, sliderCookie)).StatusCode);

        var captcha = JsonDocument.Parse(await (await client.PostAsync($"https://{host}/.well-known/waf-captcha-new", null)).Content.ReadAsStringAsync()).RootElement;
        var svg = Encoding.UTF8.GetString(Convert.FromBase64String(captcha.GetProperty("svgBase64").GetString()!));
        var answer = string.Concat(SvgText().Matches(svg).Select(m => m.Groups[1].Value));
        var solved = await client.PostAsync($"https://{host}/.well-known/waf-captcha-verify", Json(new { challengeId = captcha.GetProperty("challengeId").GetString(), answer }));
        var captchaCookie = solved.Headers.GetValues("Set-Cookie").Single().Split(';')[0];

        Assert.Equal(HttpStatusCode.OK, (await Get(client, url, captchaCookie)).StatusCode);
    }

    [Fact]
    public async Task LogCustomRule_IsScoredOnce()
    {
        var host = await WafHost("waflog", new
        {
            WafThreatIntelEnabled = false,
            WafCustomRules = new[] { new { Id = "l1", Name = "note", Enabled = true, Field = "Path", MatchType = "StartsWith", MatchValue = "/noted", Action = "Log", Score = 5 } }
        });

        var response = await Get(edge.Client(EdgeFixture.NextIp()), $"https://{host}/noted");

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("5", response.Headers.GetValues("X-WAF-Score").Single());
    }

    [Fact]
    public async Task Dashboard_DomainKey_CannotBan()
    {
        var host = await WafHost("wafban", new { WafThreatIntelEnabled = false }, key: "tenant-key");

        var ban = await edge.Client(EdgeFixture.NextIp()).SendAsync(Dashboard(host, HttpMethod.Post, "ban", key: "tenant-key", body: "{\"ip\":\"198.51.100.252\"}"));

        Assert.Equal(HttpStatusCode.Forbidden, ban.StatusCode);
    }

    [Fact]
    public async Task CustomBlockPage_IsServedForBlockedRequest()
    {
        var host = await WafHost("wafpage", new { WafThreatIntelEnabled = false, WafCustomBlockPageHtml = "<h1>Custom stop</h1><p>{{REASON}}</p>" });

        var response = await Get(edge.Client(EdgeFixture.NextIp()), $"https://{host}/?q=<script>alert(1)</script>");

        Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
        Assert.StartsWith("<h1>Custom stop</h1>", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task GeoBlocking_SkipsWithoutDatabase_AndBlocksListedCountryWithOne()
    {
        var host = await WafHost("wafgeo", new { WafThreatIntelEnabled = false, WafBlockedCountries = new[] { "DE" } });
        Assert.Equal(HttpStatusCode.OK, (await Get(edge.Client("192.0.2.10"), $"https://{host}/")).StatusCode);

        var path = Path.Combine(AppContext.BaseDirectory, "GeoLite2-City.mmdb");
        File.WriteAllBytes(path, CountryDatabase(192, "DE", "Germany"));
        try
        {
            Helpers.IpGeoHelper.ReloadReader();
            var blocked = await Get(edge.Client("192.0.2.11"), $"https://{host}/");
            Assert.Equal(HttpStatusCode.Forbidden, blocked.StatusCode);
            Assert.Contains("Germany", await blocked.Content.ReadAsStringAsync());
            Assert.Equal(HttpStatusCode.OK, (await Get(edge.Client("203.0.113.77"), $"https://{host}/")).StatusCode);
        }
        finally
        {
            File.Delete(path);
            Helpers.IpGeoHelper.ReloadReader();
        }
    }

    /// <summary>A MaxMind DB (IPv4, 24-bit records) mapping firstOctet.0.0.0/8 to one country.</summary>
    private static byte[] CountryDatabase(byte firstOctet, string iso, string name)
    {
        static void Str(List<byte> o, string v) { var b = Encoding.UTF8.GetBytes(v); o.Add((byte)(2 << 5 | b.Length)); o.AddRange(b); }
        static void Map(List<byte> o, int n) => o.Add((byte)(7 << 5 | n));
        static void UInt(List<byte> o, int type, ulong v, int size)
        {
            if (type > 7) { o.Add((byte)size); o.Add((byte)(type - 7)); } else o.Add((byte)(type << 5 | size));
            for (var i = size - 1; i >= 0; i--) o.Add((byte)(v >> (8 * i)));
        }
        const int nodes = 8;
        var file = new List<byte>();
        for (var depth = 0; depth < nodes; depth++)
        {
            var onPath = depth == nodes - 1 ? nodes + 16 : depth + 1;  // last step points at data offset 0
            var bit = (firstOctet >> (7 - depth)) & 1;
            foreach (var record in bit == 0 ? new[] { onPath, nodes } : new[] { nodes, onPath })
                file.AddRange(new[] { (byte)(record >> 16), (byte)(record >> 8), (byte)record });
        }
        file.AddRange(new byte[16]);
        Map(file, 1); Str(file, "country"); Map(file, 2); Str(file, "iso_code"); Str(file, iso); Str(file, "names"); Map(file, 1); Str(file, "en"); Str(file, name);
        file.AddRange(new byte[] { 0xAB, 0xCD, 0xEF }); file.AddRange(Encoding.ASCII.GetBytes("MaxMind.com"));
        Map(file, 9);
        Str(file, "node_count"); UInt(file, 6, nodes, 4);
        Str(file, "record_size"); UInt(file, 5, 24, 2);
        Str(file, "ip_version"); UInt(file, 5, 4, 2);
        Str(file, "database_type"); Str(file, "GeoLite2-City");
        Str(file, "languages"); file.Add(1); file.Add(4); Str(file, "en");
        Str(file, "binary_format_major_version"); UInt(file, 5, 2, 2);
        Str(file, "binary_format_minor_version"); UInt(file, 5, 0, 2);
        Str(file, "build_epoch"); UInt(file, 9, 1_700_000_000, 8);
        Str(file, "description"); Map(file, 1); Str(file, "en"); Str(file, "test");
        return file.ToArray();
    }

    [Fact]
    public async Task Dashboard_RefusesWithoutKey_AndServesAuthenticatedEndpoints()
    {
        var host = await WafHost("wafdash", new { WafThreatIntelEnabled = false }, key: "domain-key");
        var domainHost = host;
        using var client = edge.Client(EdgeFixture.NextIp());

        Assert.Equal(HttpStatusCode.Unauthorized, (await client.SendAsync(Dashboard(host, HttpMethod.Get, "stats", key: ""))).StatusCode);
        var login = await client.SendAsync(Dashboard(host, HttpMethod.Post, "login", key: "", body: "{\"key\":\"domain-key\"}"));
        Assert.Equal(HttpStatusCode.OK, login.StatusCode);
        var session = login.Headers.GetValues("Set-Cookie").First().Split(';')[0];
        var scoped = Dashboard(host, HttpMethod.Get, "config?domain=" + domainHost, key: "");
        scoped.Headers.Add("Cookie", session);
        Assert.Equal(HttpStatusCode.OK, (await client.SendAsync(scoped)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await client.SendAsync(Dashboard(host, HttpMethod.Post, "logout", key: ""))).StatusCode);

        foreach (var action in new[] { "stats", "events", "config?domain=" + domainHost, "config/export?domain=" + domainHost, "threats", "domains", "rules", "rule-stats", "custom-rules?domain=" + domainHost, "custom-rules/templates", "ip/198.51.100.250" })
            Assert.True((await client.SendAsync(Dashboard(host, HttpMethod.Get, action))).IsSuccessStatusCode, action);

        var set = await client.SendAsync(Dashboard(host, HttpMethod.Post, "config?domain=" + domainHost, body: "{\"mode\":\"DetectionOnly\",\"rateLimitPerMinute\":900}"));
        Assert.Equal(HttpStatusCode.OK, set.StatusCode);
        var config = await (await client.SendAsync(Dashboard(host, HttpMethod.Get, "config?domain=" + domainHost))).Content.ReadAsStringAsync();
        Assert.Contains("DetectionOnly", config);
        var export = await (await client.SendAsync(Dashboard(host, HttpMethod.Get, "config/export?domain=" + domainHost))).Content.ReadAsStringAsync();
        Assert.Equal(HttpStatusCode.OK, (await client.SendAsync(Dashboard(host, HttpMethod.Post, "config/import?domain=" + domainHost, body: export))).StatusCode);

        Assert.Equal(HttpStatusCode.OK, (await client.SendAsync(Dashboard(host, HttpMethod.Post, "ban", body: "{\"ip\":\"198.51.100.251\",\"durationMinutes\":5}"))).StatusCode);
        Assert.Contains("true", await (await client.SendAsync(Dashboard(host, HttpMethod.Get, "ip/198.51.100.251"))).Content.ReadAsStringAsync(), StringComparison.OrdinalIgnoreCase);

        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var stream = await client.SendAsync(Dashboard(host, HttpMethod.Get, "stream"), HttpCompletionOption.ResponseHeadersRead, cts.Token);
        Assert.Equal("text/event-stream", stream.Content.Headers.ContentType!.MediaType);
        stream.Dispose();
    }

    [Fact]
    public async Task CustomRules_AddedAndFromTemplate_BlockMatchingRequests()
    {
        var host = await WafHost("wafrules", new { WafThreatIntelEnabled = false });
        using var client = edge.Client(EdgeFixture.NextIp());

        var add = await client.SendAsync(Dashboard(host, HttpMethod.Post, "custom-rules?domain=" + host,
            body: "{\"name\":\"no evilbot\",\"field\":\"UserAgent\",\"matchType\":\"Contains\",\"matchValue\":\"evilbot\",\"action\":\"Block\",\"score\":10}"));
        Assert.Equal(HttpStatusCode.OK, add.StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await Get(edge.Client(EdgeFixture.NextIp()), $"https://{host}/", ua: "evilbot/1.0")).StatusCode);

        var template = await client.SendAsync(Dashboard(host, HttpMethod.Post, $"custom-rules/templates/apply?domain={host}&templateId=TPL-004"));
        Assert.Equal(HttpStatusCode.OK, template.StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await Get(edge.Client(EdgeFixture.NextIp()), $"https://{host}/dump.sql")).StatusCode);

        var rules = JsonDocument.Parse(await (await client.SendAsync(Dashboard(host, HttpMethod.Get, "custom-rules?domain=" + host))).Content.ReadAsStringAsync());
        var id = rules.RootElement.EnumerateObject().First(p => p.Value.ValueKind == JsonValueKind.Array).Value[0].GetProperty("id").GetString();
        Assert.Equal(HttpStatusCode.OK, (await client.SendAsync(Dashboard(host, HttpMethod.Post, $"custom-rules/{id}/delete?domain={host}"))).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await Get(edge.Client(EdgeFixture.NextIp()), $"https://{host}/", ua: "evilbot/1.0")).StatusCode);
    }

    [Fact]
    public async Task KnownBotUserAgent_IsNotWhitelisted_WhenReverseDnsNamesAnotherDomain()
    {
        // The system resolver names 127.0.0.1 "localhost" (/etc/hosts): no Google domain, so no whitelisting.
        var host = await WafHost("wafbot", new { WafThreatIntelEnabled = false });
        const string googlebot = "Mozilla/5.0 (compatible; Googlebot/2.1; +http://www.google.com/bot.html)";
        var url = $"https://{host}/search?q=<script>alert(1)</script>";

        Assert.Equal(HttpStatusCode.Forbidden, (await Get(edge.Client("127.0.0.1"), url, ua: googlebot)).StatusCode);
        await Task.Delay(1000);  // the background reverse and forward lookups
        Assert.False(WAF.GoodBotWhitelist.IsVerifiedBot("127.0.0.1"));
        Assert.Equal(HttpStatusCode.Forbidden, (await Get(edge.Client("127.0.0.1"), url, ua: googlebot)).StatusCode);
    }

    /// <summary>
    /// The resolver can only be pointed at a bot domain by another /etc/hosts, so the edge server runs in
    /// a child (this assembly with --goodbot-child) inside a private mount namespace where /etc/hosts
    /// names 127.0.0.9 crawl-9.googlebot.com both ways. Root and unshare only; otherwise it returns.
    /// </summary>
    [Fact]
    public async Task KnownBotUserAgent_IsWhitelisted_WhenReverseAndForwardDnsNameItsDomain()
    {
        if (!Environment.IsPrivilegedProcess || !File.Exists("/usr/bin/unshare")) return;
        var hosts = Path.Combine(edge.Dir, "hosts");
        File.WriteAllText(hosts, "127.0.0.1 localhost\n::1 localhost\n127.0.0.9 crawl-9.googlebot.com\n");
        var start = new System.Diagnostics.ProcessStartInfo("/usr/bin/unshare") { RedirectStandardOutput = true, UseShellExecute = false };
        foreach (var a in new[] { "-m", "sh", "-c", "mount --bind \"$1\" /etc/hosts && exec dotnet \"$2\" --goodbot-child", "sh", hosts, typeof(WafTests).Assembly.Location })
            start.ArgumentList.Add(a);
        using var child = System.Diagnostics.Process.Start(start)!;
        var output = child.StandardOutput.ReadToEndAsync();
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(90));
        try { await child.WaitForExitAsync(cts.Token); }
        finally { if (!child.HasExited) child.Kill(true); }

        // Unverified, the XSS request is blocked; once both lookups agree, the same request passes.
        Assert.Contains("goodbot: first=403 verified=True second=200", await output);
    }

    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void RunGoodBotChild()
    {
        // On a thread of its own: code of this module running on other threads waits until the initializer returns.
        if (Environment.GetCommandLineArgs() is [_, "--goodbot-child"]) new Thread(GoodBotChild).Start();
    }

    private static void GoodBotChild()
    {
        var edge = new EdgeFixture();
        edge.InitializeAsync().GetAwaiter().GetResult();
        var host = new WafTests(edge).WafHost("wafgoodbot", new { WafThreatIntelEnabled = false }).GetAwaiter().GetResult();
        const string ip = "127.0.0.9", googlebot = "Mozilla/5.0 (compatible; Googlebot/2.1; +http://www.google.com/bot.html)";
        var url = $"https://{host}/search?q=<script>alert(1)</script>";
        var first = Get(edge.Client(ip), url, ua: googlebot).GetAwaiter().GetResult().StatusCode;
        for (var i = 0; i < 100 && !WAF.GoodBotWhitelist.IsVerifiedBot(ip); i++) Thread.Sleep(100);
        var verified = WAF.GoodBotWhitelist.IsVerifiedBot(ip);
        var second = Get(edge.Client(ip), url, ua: googlebot).GetAwaiter().GetResult().StatusCode;
        Console.WriteLine($"goodbot: first={(int)first} verified={verified} second={(int)second}");
        Environment.Exit(0);
    }

    /// <summary>Pointer track of a person dragging to x: slowing down, wobbling, one small correction.</summary>
    private static object Drag(int x)
    {
        var points = new List<object>();
        double px = 0, t = 0;
        for (var i = 0; i < 20; i++)
        {
            px += (x - px) * 0.3;
            t += 20 + i % 3 * 15;
            points.Add(new { x = px, y = 100 + (i % 4 == 0 ? 2.5 : -1.5), t });
        }
        points.Add(new { x = x - 4.0, y = 101.0, t = t + 40 });
        points.Add(new { x = (double)x, y = 100.0, t = t + 90 });
        return new { trackPoints = points, dragDurationMs = 900 };
    }

    private static StringContent Json(object value) => new(JsonSerializer.Serialize(value), Encoding.UTF8, "application/json");

    [GeneratedRegex("var id = \"([0-9a-f]+)\"")] private static partial Regex ChallengeId();
    [GeneratedRegex("repeat\\((\\d+)\\)")] private static partial Regex Difficulty();
    [GeneratedRegex(">([A-Z0-9])</text>")] private static partial Regex SvgText();
    [GeneratedRegex("challengeId = \"([0-9a-f]+)\"")] private static partial Regex TurnstileId();
    [GeneratedRegex("#target\\{position:absolute;left:(\\d+)px")] private static partial Regex SliderTarget();
}
