namespace aldalix.tun.host;

/// <summary>One program run with its arguments. Kept in the journal as JSON, so every property has a
/// public setter.</summary>
public sealed record HostCommand
{
    public HostCommand()
    {
    }

    public HostCommand(string program, params string[] args)
    {
        this.Program = program;
        this.Args = args;
    }

    public string Program { get; init; } = string.Empty;
    public string[] Args { get; init; } = [];
    public Dictionary<string, string> Environment { get; init; } = [];
    public string? Stdin { get; init; }
    /// <summary>A failure of this step is logged and does not stop the change.</summary>
    public bool AllowFailure { get; init; }
    /// <summary>Name under which the trimmed output is substituted into later steps as "{name}".</summary>
    public string? CaptureAs { get; init; }

    public override string ToString() =>
        this.Args.Length == 0 ? this.Program : this.Program + " " + string.Join(" ", this.Args);
}
