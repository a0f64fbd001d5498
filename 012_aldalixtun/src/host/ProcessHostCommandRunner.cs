using System.Diagnostics;

namespace aldalix.tun.host;

/// <summary>Runs a <see cref="HostCommand"/> as a process: arguments passed one by one (no shell),
/// its environment added, its stdin written, its output read.</summary>
public sealed class ProcessHostCommandRunner : IHostCommandRunner
{
    public async Task<HostCommandResult> RunAsync(HostCommand command, CancellationToken token)
    {
        var info = new ProcessStartInfo(command.Program)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        foreach (var arg in command.Args)
        {
            info.ArgumentList.Add(arg);
        }

        foreach (var (name, value) in command.Environment)
        {
            info.Environment[name] = value;
        }

        Process process;
        try
        {
            process = Process.Start(info)!;
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return new HostCommandResult(false, string.Empty, e.Message);
        }

        using (process)
        {
            var output = process.StandardOutput.ReadToEndAsync(token);
            var error = process.StandardError.ReadToEndAsync(token);
            try
            {
                if (command.Stdin is not null)
                {
                    await process.StandardInput.WriteAsync(command.Stdin.AsMemory(), token).ConfigureAwait(false);
                }

                process.StandardInput.Close();
            }
            catch (IOException)
            {
                // The program exited without reading its input; its exit code tells the rest.
            }

            try
            {
                await process.WaitForExitAsync(token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                try { process.Kill(true); } catch (InvalidOperationException) { }
                throw;
            }

            var stdout = await output.ConfigureAwait(false);
            var stderr = await error.ConfigureAwait(false);
            return process.ExitCode == 0
                ? new HostCommandResult(true, stdout, null)
                : new HostCommandResult(false, stdout, string.IsNullOrWhiteSpace(stderr) ? $"exit code {process.ExitCode}" : stderr);
        }
    }
}
