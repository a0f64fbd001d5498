using System.Diagnostics;
using aldalix.tun.host;

namespace aldalix.tun.Tests;

public class SystemChangeJournalTests
{
    /// <summary>Runs each command inside one network namespace, so real routes never touch this machine.</summary>
    sealed class NamespaceRunner(string ns) : IHostCommandRunner
    {
        readonly ProcessHostCommandRunner inner = new();
        public Task<HostCommandResult> RunAsync(HostCommand command, CancellationToken token) =>
            inner.RunAsync(command with { Program = "ip", Args = ["netns", "exec", ns, command.Program, .. command.Args] }, token);
    }

    /// <summary>Records the commands, fails those whose text contains "fail" and is cancelled at "cancel".</summary>
    sealed class RecordingRunner : IHostCommandRunner
    {
        public List<string> Ran { get; } = [];
        public Task<HostCommandResult> RunAsync(HostCommand command, CancellationToken token)
        {
            Ran.Add(command.ToString());
            var text = command.ToString();
            if (text == "cancel") throw new OperationCanceledException();
            return Task.FromResult(text.Contains("fail")
                ? new HostCommandResult(false, "", "failed")
                : new HostCommandResult(true, command.CaptureAs is null ? "" : "7\n", null));
        }
    }

    static bool Run(string program, params string[] args)
    {
        var info = new ProcessStartInfo(program) { RedirectStandardError = true, RedirectStandardOutput = true };
        foreach (var arg in args) info.ArgumentList.Add(arg);
        try
        {
            using var process = Process.Start(info)!;
            process.WaitForExit(10_000);
            return process.ExitCode == 0;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }

    static string Output(string program, params string[] args)
    {
        var info = new ProcessStartInfo(program) { RedirectStandardOutput = true };
        foreach (var arg in args) info.ArgumentList.Add(arg);
        using var process = Process.Start(info)!;
        var text = process.StandardOutput.ReadToEnd();
        process.WaitForExit(10_000);
        return text;
    }

    [Fact]
    public async Task A_new_run_reverts_the_routes_a_crashed_run_left_in_a_namespace()
    {
        var ns = "aldx-" + Guid.NewGuid().ToString("N")[..8];
        // Commands run for real only inside a namespace made here; without one (not root) a recording runner stands in.
        var real = OperatingSystem.IsLinux() && Run("ip", "netns", "add", ns);
        var recording = new RecordingRunner();
        IHostCommandRunner runner = real ? new NamespaceRunner(ns) : recording;
        string Routes() => real ? Output("ip", "netns", "exec", ns, "ip", "route") : "";
        var path = Path.Combine(Path.GetTempPath(), ns, "journal.json");
        try
        {
            if (real)
            {
                Assert.True(Run("ip", "netns", "exec", ns, "ip", "tuntap", "add", "dev", "aldx0", "mode", "tun"));
                Assert.True(Run("ip", "netns", "exec", ns, "ip", "addr", "add", "10.7.0.1/24", "dev", "aldx0"));
                Assert.True(Run("ip", "netns", "exec", ns, "ip", "link", "set", "aldx0", "up"));
            }
            var tun = new HostInterface { Name = "aldx0" };
            var change = new LinuxHostNetwork().FullTunnel(tun, [new HostBypass { Destination = "198.51.100.7", Interface = tun }], false);

            var crashed = new SystemChangeJournal(runner, path);
            Assert.True(await crashed.ApplyAsync(change));
            if (real)
            {
                var routes = Routes();
                Assert.Contains("0.0.0.0/1 dev aldx0", routes);
                Assert.Contains("128.0.0.0/1 dev aldx0", routes);
                Assert.Contains("198.51.100.7 dev aldx0", routes);
            }

            // The crashed run never reverts; the next run finds its journal on disk.
            var next = new SystemChangeJournal(runner, path);
            Assert.Equal(["aldalix.full-tunnel"], next.Applied);
            Assert.Equal(1, await next.ReconcileAsync());
            Assert.DoesNotContain("0.0.0.0/1", Routes());
            Assert.DoesNotContain("128.0.0.0/1", Routes());
            Assert.DoesNotContain("198.51.100.7", Routes());
            if (!real)
                Assert.Equal(["ip route del 128.0.0.0/1 dev aldx0", "ip route del 0.0.0.0/1 dev aldx0", "ip route del 198.51.100.7/32 dev aldx0"], recording.Ran[^3..]);
            Assert.Empty(new SystemChangeJournal(runner, path).Applied);
        }
        finally
        {
            if (real) Run("ip", "netns", "del", ns);
            if (Directory.Exists(Path.GetDirectoryName(path))) Directory.Delete(Path.GetDirectoryName(path)!, true);
        }
    }

    [Fact]
    public async Task A_failing_step_undoes_the_change_with_the_captured_value()
    {
        var runner = new RecordingRunner();
        var journal = new SystemChangeJournal(runner);
        var change = new HostChange
        {
            Id = "t",
            Do = [new HostCommand("sysctl", "-n", "fwd") { CaptureAs = "fwd" }, new HostCommand("sysctl", "-w", "fwd=1"), new HostCommand("fail")],
            Undo = [new HostCommand("sysctl", "-w", "fwd={fwd}"), new HostCommand("second-undo")],
        };

        Assert.False(await journal.ApplyAsync(change));
        Assert.Equal(["second-undo", "sysctl -w fwd=7"], runner.Ran[^2..]);
        Assert.Empty(journal.Applied);
    }

    [Fact]
    public async Task A_cancelled_step_undoes_the_steps_taken()
    {
        var runner = new RecordingRunner();
        var journal = new SystemChangeJournal(runner);
        var change = new HostChange { Id = "t", Do = [new HostCommand("ip", "link", "add"), new HostCommand("cancel")], Undo = [new HostCommand("ip", "link", "del")] };

        await Assert.ThrowsAsync<OperationCanceledException>(() => journal.ApplyAsync(change));
        Assert.Equal("ip link del", runner.Ran[^1]);
        Assert.Empty(journal.Applied);
    }
}
