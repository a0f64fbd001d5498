using System.Diagnostics;
using System.Text;

namespace jalvolor.Tests;

/// <summary>Runs the built jalvolor program with its own home and temp folders, optionally on a pseudo-terminal.</summary>
internal sealed class JalvolorProcess : IDisposable
{
    private readonly Process process;
    private readonly StringBuilder output = new();

    public JalvolorProcess(string home, IEnumerable<string> args, string? webUrl = null, bool terminal = false, int controlPort = 9)
    {
        var program = Path.Combine(AppContext.BaseDirectory, "jalvolor.dll");
        // A runner started in the background of a shell ignores SIGINT and its children inherit
        // that; the program starts with SIGINT at its default, as from a terminal, so Ctrl+C reaches it.
        string[] command = ["env", "--default-signal=INT", "dotnet", program, .. args];
        var info = new ProcessStartInfo(terminal ? "script" : command[0])
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        if (terminal)
        {
            // script gives the program a terminal, which its prompts need; exec, so that no shell
            // (dash dies of SIGINT) stands between the terminal and the program.
            info.ArgumentList.Add("-qfec");
            info.ArgumentList.Add("exec " + string.Join(' ', command.Select(a => "'" + a + "'")));
            info.ArgumentList.Add("/dev/null");
        }
        else
        {
            foreach (var arg in command[1..]) info.ArgumentList.Add(arg);
        }
        info.Environment["HOME"] = home;
        info.Environment["TMPDIR"] = home;
        info.Environment.Remove("XDG_DATA_HOME");
        // The client's service addresses point at this machine: the web API stand-in when given,
        // else a closed loopback port, and the control server likewise.
        info.Environment["JALVOLOR_WEB_URL"] = webUrl ?? "http://127.0.0.1:9";
        info.Environment["JALVOLOR_SOCKET_SERVER"] = $"tcp://127.0.0.1:{controlPort}";
        info.Environment["JALVOLOR_TERMINAL_DIR"] = Path.Combine(home, "terminal");
        process = Process.Start(info)!;
        process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    public string Output
    {
        get { lock (output) return output.ToString(); }
    }

    public void Type(string line) => Press(line + "\r");

    /// <summary>Sends keys as a terminal encodes them.</summary>
    public void Press(string keys)
    {
        process.StandardInput.Write(keys);
        process.StandardInput.Flush();
    }

    /// <summary>Waits until the output holds the text; false after the timeout.</summary>
    public async Task<bool> WaitForAsync(string text, int seconds = 30)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < until)
        {
            if (Output.Contains(text)) return true;
            if (process.HasExited) { process.WaitForExit(); return Output.Contains(text); }
            await Task.Delay(100);
        }
        return false;
    }

    public async Task<int> ExitCodeAsync(int seconds = 30)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(seconds));
        await process.WaitForExitAsync(timeout.Token);
        process.WaitForExit();
        return process.ExitCode;
    }

    /// <summary>Ctrl+C, as a terminal sends it.</summary>
    public void Interrupt() => Process.Start("kill", ["-INT", process.Id.ToString()])!.WaitForExit();

    public static async Task<(int ExitCode, string Output)> RunAsync(string home, params string[] args)
    {
        using var run = new JalvolorProcess(home, args);
        return (await run.ExitCodeAsync(), run.Output);
    }

    /// <summary>The token saved in the program's user.config under home, or null.</summary>
    public static string? SavedToken(string home)
    {
        var root = Path.Combine(home, ".local", "share");
        if (!Directory.Exists(root)) return null;
        var file = Directory.EnumerateFiles(root, "user.config", SearchOption.AllDirectories).FirstOrDefault();
        if (file == null) return null;
        var value = System.Xml.Linq.XDocument.Load(file).Descendants("setting")
            .FirstOrDefault(s => (string?)s.Attribute("name") == "AuthToken")?.Element("value")?.Value;
        return string.IsNullOrEmpty(value) ? null : value;
    }

    public void Dispose()
    {
        try { if (!process.HasExited) process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
        process.Dispose();
    }
}
