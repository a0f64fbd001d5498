namespace aldalix.tun.host;

/// <summary>Runs the commands of a <see cref="HostChange"/>.</summary>
public interface IHostCommandRunner
{
    Task<HostCommandResult> RunAsync(HostCommand command, CancellationToken token);
}
