namespace NorvoRio.Services;

/// <summary>The command line the service was started with, handed to the Worker.</summary>
public sealed class WorkerArguments(string[] args)
{
    public string[] Args { get; } = args;
}
