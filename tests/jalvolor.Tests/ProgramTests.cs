using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace jalvolor.Tests;

/// <summary>The jobs of the console program, run as the built program with a temporary home.</summary>
public sealed class ProgramTests : IDisposable
{
    // The per-token named mutex lives under /tmp, not the test's TMPDIR, so each test has its own token.
    private readonly string Token = Guid.NewGuid().ToString("N") + "t";
    private readonly string home = Directory.CreateTempSubdirectory("jalvolor-tests-").FullName;

    public void Dispose()
    {
        try { Directory.Delete(home, true); } catch (IOException) { }
    }

    private async Task<bool> SavedAsync(string token, int seconds = 30)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < until)
        {
            if (JalvolorProcess.SavedToken(home) == token) return true;
            await Task.Delay(100);
        }
        return false;
    }

    [Fact(Timeout = 60000)]
    public async Task HelpAndVersionPrintAndExit()
    {
        var (helpCode, help) = await JalvolorProcess.RunAsync(home, "--help");
        Assert.Equal(0, helpCode);
        Assert.Contains("Usage: jalvolor", help);
        Assert.Contains("--no-service", help);

        var (versionCode, version) = await JalvolorProcess.RunAsync(home, "--version");
        Assert.Equal(0, versionCode);
        Assert.DoesNotContain("Welcome", version);
        Assert.NotEmpty(version.Trim());
    }

    [Fact(Timeout = 90000)]
    public async Task TokenInAnyCaseIsSavedThenReusedWithoutOne()
    {
        using (new JalvolorProcess(home, ["AuthToken", Token]))
        {
            Assert.True(await SavedAsync(Token));
        }
        using var headless = new JalvolorProcess(home, ["--no-service"]);
        Assert.True(await headless.WaitForAsync("Connection:"), headless.Output);
    }

    [Fact(Timeout = 60000)]
    public async Task EphemeralTokenIsNotSavedAndCtrlCQuits()
    {
        using var run = new JalvolorProcess(home, ["--authtoken", Token, "--ephemeral-token"], terminal: true);
        Assert.True(await run.WaitForAsync("Status"), run.Output);
        await Task.Delay(500);
        Assert.Null(JalvolorProcess.SavedToken(home));
        run.Press("\u0003");
        Assert.Equal(0, await run.ExitCodeAsync());
    }

    [Fact(Timeout = 60000)]
    public async Task F12ForgetsTheSavedToken()
    {
        using var run = new JalvolorProcess(home, ["authtoken", Token], terminal: true);
        Assert.True(await SavedAsync(Token), run.Output);
        Assert.True(await run.WaitForAsync("Status"), run.Output);
        run.Press("\u001b[24~");
        Assert.Equal(0, await run.ExitCodeAsync());
        Assert.Null(JalvolorProcess.SavedToken(home));
    }

    /// <summary>Runs `--terminal enable` against the web API and approves its code as the owner would.</summary>
    private async Task EnableTerminalAsync(string url)
    {
        using var enable = new JalvolorProcess(home, ["--terminal", "enable", "--terminal-user", Environment.UserName, "--authtoken", Token], webUrl: url);
        Assert.True(await enable.WaitForAsync("Waiting for approval"), enable.Output);
        var code = Regex.Match(enable.Output, @"Approval code: (\d+)").Groups[1].Value;
        using var http = new HttpClient();
        (await http.PostAsync($"{url}/commonapi/devices/approve/{code}", null)).EnsureSuccessStatusCode();
        Assert.Equal(0, await enable.ExitCodeAsync());
        Assert.Contains("Terminal enabled.", enable.Output);
    }

    /// <summary>Approves the connection a `jalvolor ssh` run asks for, at the URL it prints.</summary>
    private static async Task ApproveAsync(JalvolorProcess ssh)
    {
        Assert.True(await ssh.WaitForAsync("Approve this connection in your browser: "), ssh.Output);
        var approve = Regex.Match(ssh.Output, @"in your browser: (\S+)").Groups[1].Value;
        using var http = new HttpClient();
        (await http.PostAsync(approve, null)).EnsureSuccessStatusCode();
    }

    [Fact(Timeout = 60000)]
    public async Task TerminalIsEnabledAfterApprovalThenDisabled()
    {
        await using var api = DeviceWebApi.WebApi.Build(["--urls", "http://127.0.0.1:0"]);
        await api.StartAsync();
        var url = api.Urls.First();
        await EnableTerminalAsync(url);
        Assert.Contains("The terminal is enabled", (await JalvolorProcess.RunAsync(home, "--terminal", "status", "--authtoken", Token)).Output);

        using var disable = new JalvolorProcess(home, ["--terminal", "disable", "--authtoken", Token], webUrl: url);
        Assert.Equal(0, await disable.ExitCodeAsync());
        Assert.Contains("Terminal disabled.", disable.Output);
        Assert.DoesNotContain("could not be reached", disable.Output);
    }

    [Fact(Timeout = 60000)]
    public async Task WrongLengthTokenIsAskedAgain()
    {
        using var run = new JalvolorProcess(home, ["authtoken", "short"], terminal: true);
        Assert.True(await run.WaitForAsync("Wrong Token!"), run.Output);
        await Task.Delay(1000);
        run.Type(Token);
        Assert.True(await SavedAsync(Token), run.Output);
        Assert.Contains("Please Enter AuthToken or PIN", run.Output);
    }

    [Fact(Timeout = 60000)]
    public async Task NoTokenWithoutATerminalEnds()
    {
        var (code, output) = await JalvolorProcess.RunAsync(home);
        Assert.Equal(1, code);
        Assert.Contains("Wrong Token!", output);
    }

    [Fact(Timeout = 60000)]
    public async Task SixDigitPinIsExchangedForTheToken()
    {
        await using var api = DeviceWebApi.WebApi.Build(["--urls", "http://127.0.0.1:0"]);
        await api.StartAsync();
        var url = api.Urls.First();
        using var http = new HttpClient();
        var pin = await (await http.PostAsync(url + "/commonapi/pin", new StringContent(Token))).Content.ReadAsStringAsync();

        using var run = new JalvolorProcess(home, ["authtoken", pin], webUrl: url);
        Assert.True(await SavedAsync(Token), run.Output);
    }

    [Fact(Timeout = 90000)]
    public async Task HeadlessLogsItsTunnelsAndRefusesASecondRunWithTheSameToken()
    {
        await using var server = new ControlServer.ControlServer(new ControlServer.ControlServerOptions
        {
            Token = Token,
            UserName = "alice",
            Tunnels = { new ControlServer.RelayTunnelOptions { ProtocolType = "tcp", Port = 22 } },
        });
        server.Start();
        using var first = new JalvolorProcess(home, ["--no-service", "--authtoken", Token], controlPort: server.Port);
        Assert.True(await first.WaitForAsync("Jalvolor - headless log"), first.Output);
        Assert.True(await first.WaitForAsync("Connection: Connected"), first.Output);
        Assert.True(await first.WaitForAsync("AuthTokenName: alice"), first.Output);
        Assert.True(await first.WaitForAsync("-> 127.0.0.1:22"), first.Output);

        var (code, output) = await JalvolorProcess.RunAsync(home, "--no-service", "--authtoken", Token);
        Assert.Equal(1, code);
        Assert.Contains("already running with this token", output);

        first.Interrupt();
        Assert.Equal(0, await first.ExitCodeAsync());
        Assert.Contains("Stopped.", first.Output);
        Assert.DoesNotContain(Token, first.Output);
    }

    [Fact(Timeout = 60000)]
    public async Task HeadlessLogsARefusedToken()
    {
        await using var server = new ControlServer.ControlServer(new ControlServer.ControlServerOptions { Token = Token });
        server.Start();
        using var run = new JalvolorProcess(home, ["--no-service", "--authtoken", Guid.NewGuid().ToString("N") + "x"], controlPort: server.Port);
        Assert.True(await run.WaitForAsync("Authentication failed: AuthToken was rejected."), run.Output);
    }

    [Fact(Timeout = 60000)]
    public async Task BadNetIpValueIsReported()
    {
        // Headless runs apply --net/--ip as the dashboard run does.
        var (code, output) = await JalvolorProcess.RunAsync(home, "--no-service", "--authtoken", Token, "--net", "lo", "--ip", "not-an-ip");
        Assert.Equal(1, code);
        Assert.Contains("not-an-ip", output);
    }

    [Fact(Timeout = 60000)]
    public async Task IamServiceRunsTheClientInAGenericHost()
    {
        using var run = new JalvolorProcess(home, ["--authtoken", Token, "--iamservice"]);
        Assert.True(await run.WaitForAsync("Application started"), run.Output);
        Assert.True(await run.WaitForAsync("Jalvolor - headless log"), run.Output);
    }

    [Fact(Timeout = 120000)]
    public async Task SshRunsACommandOnThePairedDeviceAndStdioPipesTheSession()
    {
        if (OperatingSystem.IsWindows()) return;
        await using var control = new ControlServer.ControlServer(new ControlServer.ControlServerOptions { Token = Token });
        control.Start();
        await using var api = DeviceWebApi.WebApi.Build(["--urls", "http://127.0.0.1:0"], control);
        await api.StartAsync();
        var url = api.Urls.First();
        await EnableTerminalAsync(url);
        using var device = new JalvolorProcess(home, ["--no-service", "--authtoken", Token], webUrl: url, controlPort: control.Port);
        Assert.True(await device.WaitForAsync("Connection: Connected"), device.Output);

        using (var ssh = new JalvolorProcess(home, ["ssh", Environment.MachineName, "--", "echo from-device; exit 3"], webUrl: url))
        {
            await ApproveAsync(ssh);
            Assert.Equal(3, await ssh.ExitCodeAsync());
            Assert.Contains("from-device", ssh.Output);
        }
        using var stdio = new JalvolorProcess(home, ["ssh", Environment.MachineName, "--stdio"], webUrl: url);
        await ApproveAsync(stdio);
        Assert.True(await stdio.WaitForAsync("SSH-2.0-"), stdio.Output);
    }

    [Fact(Timeout = 60000)]
    public async Task NetworkListsEachInterfaceWithItsProbeVerdict()
    {
        await using var api = DeviceWebApi.WebApi.Build(["--urls", "http://127.0.0.1:0"]);
        await api.StartAsync();
        using var run = new JalvolorProcess(home, ["--network"], webUrl: api.Urls.First());
        Assert.Equal(0, await run.ExitCodeAsync());
        Assert.Contains("--net NetworkName --ip 192.168.1.1", run.Output);
        var addresses = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.OperationalStatus is OperationalStatus.Up or OperationalStatus.Unknown)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses.Select(a => (n.Name, a.Address)))
            .Where(x => x.Address.AddressFamily == AddressFamily.InterNetwork).ToList();
        if (addresses.Count == 0) Assert.Contains("No active network interface", run.Output);
        // Each probe is bound to its interface; answered, the stand-in reports the address it came from.
        foreach (var (name, address) in addresses)
            Assert.Matches($@"--net {Regex.Escape(name)} --ip {address}   --> (No internet access|Internet available \(public IP {address}\))", run.Output);
    }

    [Fact(Timeout = 60000)]
    public async Task InstallServiceWithoutSystemdPointsAtTheForegroundHost()
    {
        // A test never installs a real service: only where no systemd runs.
        if (!OperatingSystem.IsLinux() || Directory.Exists("/run/systemd/system")) return;
        var (code, output) = await JalvolorProcess.RunAsync(home, "--authtoken", Token, "--install-service");
        Assert.Equal(0, code);
        Assert.Contains(Environment.IsPrivilegedProcess ? "Start it in the foreground instead with --iamservice" : "administrator", output);
    }
}
