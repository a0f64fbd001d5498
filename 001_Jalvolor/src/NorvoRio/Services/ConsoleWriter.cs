using NorvoRio.Helpers;
using Spectre.Console;
using Spectre.Console.Rendering;
using WelleLia;
using WelleLia.Enums;
using WelleLia.StaticContent;

namespace NorvoRio.Services;

/// <summary>The live console dashboard: connection, account, tunnels, file transfers and hotkeys.</summary>
public sealed class ConsoleWriter
{
    private static readonly FilePanelColors FileColors = new("yellow", "green", "red", "grey", "aqua", Color.Grey);

    private static ConsoleWriter? active;
    private readonly FileTransferBoard? board;

    public ConsoleWriter() : this(new VpnFileTransferBackend())
    {
    }

    internal ConsoleWriter(IFileTransferBackend files)
    {
        board = new FileTransferBoard(files) { LiveDisplay = true };
    }

    /// <summary>Hands a key to the file board of the dashboard on screen; true when the board took it.</summary>
    public static bool HandleKey(ConsoleKeyInfo key) => active?.board?.HandleKey(key) ?? false;

    /// <summary>Redraws the dashboard until cancelled.</summary>
    public async Task WriteAsync(CancellationToken cancellation)
    {
        active = this;
        try
        {
            await AnsiConsole.Live(Build()).AutoClear(false).StartAsync(async context =>
            {
                while (!cancellation.IsCancellationRequested)
                {
                    context.UpdateTarget(Build());
                    var interval = board?.RefreshInterval ?? TimeSpan.FromSeconds(1);
                    await Task.Delay(interval < TimeSpan.FromSeconds(1) ? interval : TimeSpan.FromSeconds(1), cancellation);
                }
            });
        }
        catch (OperationCanceledException)
        {
        }
    }

    internal IRenderable Build()
    {
        var status = JalvolorClient.ConnectionStatus;
        string color = status switch
        {
            ConnectionStatus.Connected => "green",
            ConnectionStatus.Connecting => "yellow",
            _ => "red"
        };
        var grid = new Grid().AddColumn().AddColumn();
        grid.AddRow("[bold]Status[/]", $"[{color}]{status}[/]");
        grid.AddRow("[bold]Token name[/]", Markup.Escape(StaticValues.userInfoStatic?.AuthTokenName ?? "-"));
        grid.AddRow("[bold]IP[/]", Markup.Escape(string.IsNullOrEmpty(StaticValues.ipAddress) ? "-" : StaticValues.ipAddress));
        grid.AddRow("[bold]Version[/]", Markup.Escape(StaticValues.version ?? "-"));

        var table = new Table().RoundedBorder().Expand().AddColumn("Tunnel");
        var tunnels = HeadlessRunner.Tunnels();
        foreach (var line in tunnels.Values.Order())
        {
            table.AddRow(Markup.Escape(line));
        }
        if (tunnels.Count == 0)
        {
            table.AddRow("[grey]No tunnels yet.[/]");
        }

        var rows = new List<IRenderable>
        {
            new Panel(grid).Header("Jalvolor").RoundedBorder().Expand(),
            table
        };
        if (board != null)
        {
            var lines = board.Snapshot();
            if (lines.Count > 0) rows.Add(FilePanel.Build(lines, FileColors));
        }
        rows.Add(new Markup("[grey]F7 install as a service   F12 forget the token and quit   Ctrl+C quit[/]"));
        return new Rows(rows);
    }
}
