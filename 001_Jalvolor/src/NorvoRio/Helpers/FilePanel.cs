/*
 * Renders board lines as Spectre.Console markup, one colour per line kind from the caller's
 * palette, and wraps them in a rounded, full-width panel. Selected lines get a "> " marker and
 * normal lines two spaces, so text stays aligned.
 */
using System.Collections.Generic;
using System.Linq;
using Spectre.Console;

namespace NorvoRio.Helpers;

internal sealed record FilePanelColors(string Prompt, string Ok, string Problem, string Muted, string Selected, Color Border);

internal static class FilePanel
{
    public static string ToMarkup(BoardLine line, FilePanelColors colors)
    {
        // Escaping keeps square brackets in file or peer names from being read as markup tags.
        var text = Markup.Escape(line.Text);
        // Any kind not listed falls back to plain escaped text.
        return line.Kind switch
        {
            BoardLineKind.Prompt => $"[bold {colors.Prompt}]{text}[/]",
            BoardLineKind.Ok => $"[{colors.Ok}]{text}[/]",
            BoardLineKind.Problem => $"[{colors.Problem}]{text}[/]",
            BoardLineKind.Info => $"[{colors.Muted}]{text}[/]",
            BoardLineKind.Selected => $"[bold {colors.Selected}]> {text}[/]",
            BoardLineKind.Normal => "  " + text,
            _ => text,
        };
    }

    public static Panel Build(IReadOnlyList<BoardLine> lines, FilePanelColors colors)
    {
        var body = new Markup(string.Join("\n", Enumerable.Select(lines, line => ToMarkup(line, colors))));

        return new Panel(body)
            .Header("Files between devices")
            .RoundedBorder()
            .BorderColor(colors.Border)
            .Expand();
    }
}
