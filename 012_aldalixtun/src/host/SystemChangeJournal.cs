using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using aldalix.libs;

namespace aldalix.tun.host;

/// <summary>
/// What Aldalix has changed on the machine, kept where the next run can read it, so an undo survives
/// a crash, a reboot, or a different account starting the program again.
///
/// A change is applied as a list of commands and reverted by another; devices, routes, firewall
/// rules and DNS set-downs all fit that shape. <see cref="IsApplied" /> keeps one change being
/// applied twice — which is how a stale change is removed. Nothing here knows what an interface
/// or a route is: that belongs to the components that build the commands.
/// </summary>
public sealed class SystemChangeJournal
{
    private readonly string? path;
    private readonly IHostCommandRunner runner;
    /// <summary>
    /// gate keeps one apply or revert from interleaving its commands with another's. The lock on
    /// entries only guards the list for readers that run without the gate, such as IsApplied.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly List<Entry> entries = [];

    public SystemChangeJournal(IHostCommandRunner runner, string? path = null)
    {
        this.runner = runner;
        this.path = path;
        // Loading here means Applied already lists what a previous run left behind before
        // ReconcileAsync is called.
        this.Load();
    }

    /// <summary>
    /// What has been applied, oldest first.
    /// </summary>
    public IReadOnlyList<string> Applied
    {
        get
        {
            lock (this.entries)
            {
                return this.entries.Select(c => c.Id).ToList();
            }
        }
    }

    /// <summary>
    /// Whether a change with this identifier is currently applied.
    /// </summary>
    public bool IsApplied(string id)
    {
        lock (this.entries)
        {
            return this.entries.Any(c => c.Id == id);
        }
    }

    /// <summary>
    /// Applies a change, undoing anything it took before if a do-command fails.
    /// </summary>
    public async Task<bool> ApplyAsync(HostChange change, CancellationToken token = default)
    {
        if (change.Unsupported is not null)
        {
            LoggerHelper.Instance.Warning($"host change {change.Id} not applied: {change.Unsupported}");
            return false;
        }

        await this.gate.WaitAsync(token)
            .ConfigureAwait(false);
        try
        {
            // A change that is already applied is undone first with its recorded undo. Applying
            // the same id again therefore replaces it instead of stacking a second copy.
            if (this.IsApplied(change.Id))
            {
                await this.RevertCore(change.Id, token)
                    .ConfigureAwait(false);
            }

            // Maps a CaptureAs name to the trimmed output of its command. Later commands and the
            // undo have "{name}" replaced by that value; with fwd captured as "Enabled", "{fwd}"
            // becomes "Enabled".
            var captures  = new Dictionary<string, string>();
            var undoing   = false;

            try
            {
                foreach (var command in change.Do)
                {
                    var resolved = Substitute(command, captures);
                    var result   = await this.runner.RunAsync(resolved, token)
                        .ConfigureAwait(false);

                    if (!result.Succeeded && !command.AllowFailure)
                    {
                        LoggerHelper.Instance.Warning(
                            $"host change {change.Id} failed at '{resolved}': {Trim(result.Error)}; undoing it");
                        // The whole undo list runs in reverse, even for steps that never ran. It is
                        // filled only with the values captured so far.
                        undoing = true;
                        await this.RunUndo(change.Undo.Select(c => Substitute(c, captures))
                                .ToList(),
                            token)
                            .ConfigureAwait(false);
                        return false;
                    }

                    if (command.CaptureAs is not null)
                    {
                        captures[command.CaptureAs] = result.Output.Trim();
                    }
                }
            }
            catch (Exception) when (!undoing)
            {
                // Cancelled or thrown part way: the steps already taken are undone before the
                // exception goes on, since no entry records them.
                LoggerHelper.Instance.Warning($"host change {change.Id} interrupted; undoing it");
                await this.RunUndo(change.Undo.Select(c => Substitute(c, captures))
                        .ToList(),
                    CancellationToken.None)
                    .ConfigureAwait(false);
                throw;
            }

            // The undo is stored already filled in, so a later run can revert it without the
            // captures.
            var entry = new Entry
            {
                Id         = change.Id, Description = change.Description,
                Undo       = change.Undo.Select(c => Substitute(c, captures))
                    .ToList(),
                AppliedAt = DateTimeOffset.UtcNow
            };
            lock (this.entries)
            {
                this.entries.Add(entry);
            }

            // A failed save is only logged. The entry stays in memory, and this run can still
            // revert it.
            this.Save();
            return true;
        }
        finally
        {
            this.gate.Release();
        }
    }

    /// <summary>
    /// Undoes one change.
    /// </summary>
    public async Task RevertAsync(string id, CancellationToken token = default)
    {
        await this.gate.WaitAsync(token)
            .ConfigureAwait(false);
        try
        {
            await this.RevertCore(id, token)
                .ConfigureAwait(false);
        }
        finally
        {
            this.gate.Release();
        }
    }

    /// <summary>
    /// Undoes everything still applied, most recent first.
    /// </summary>
    public async Task RevertAllAsync(CancellationToken token = default)
    {
        await this.gate.WaitAsync(token)
            .ConfigureAwait(false);
        try
        {
            // Newest first, from a copy, because RevertCore removes entries while this loop runs.
            foreach (var id in this.Applied.Reverse()
                         .ToList())
            {
                await this.RevertCore(id, token)
                    .ConfigureAwait(false);
            }
        }
        finally
        {
            this.gate.Release();
        }
    }

    /// <summary>
    /// Cleans up what an earlier run left behind, before a new one starts. An interrupted tunnel
    /// therefore does not strand the machine with a default route through a real interface or a
    /// closed DNS service.
    /// </summary>
    public async Task<int> ReconcileAsync(CancellationToken token = default)
    {
        var count = this.Applied.Count;
        if (count > 0)
        {
            LoggerHelper.Instance.Warning($"the previous run did not clean up {count} host change(s); undoing them first");
            await this.RevertAllAsync(token)
                .ConfigureAwait(false);
        }

        return count;
    }

    private async Task RevertCore(string id, CancellationToken token)
    {
        Entry? entry;
        lock (this.entries)
        {
            // If a loaded journal holds the same id twice, the newest one is reverted first.
            entry = this.entries.LastOrDefault(c => c.Id == id);
        }

        if (entry is null)
        {
            return;
        }

        // The entry is dropped even if undo commands fail. Those failures are only logged, so the
        // change is not tried again.
        await this.RunUndo(entry.Undo, token)
            .ConfigureAwait(false);
        lock (this.entries)
        {
            this.entries.Remove(entry);
        }

        this.Save();
    }

    private async Task RunUndo(List<HostCommand> undo, CancellationToken token)
    {
        // Reverse order, and undo commands never stop the rest: an interface already removed must
        // not keep the route through it from being deleted.
        foreach (var command in undo.AsEnumerable()
                     .Reverse())
        {
            var result = await this.runner.RunAsync(command, token)
                .ConfigureAwait(false);
            if (!result.Succeeded && !command.AllowFailure)
            {
                LoggerHelper.Instance.Warning($"host undo '{command}' failed: {Trim(result.Error)}");
            }
        }
    }

    /// <summary>
    /// Fills values captured by an earlier command into the undo recorded for it.
    /// </summary>
    private static HostCommand Substitute(HostCommand command, Dictionary<string, string> captures)
    {
        // With no captures, the same instance is returned unchanged.
        if (captures.Count == 0)
        {
            return command;
        }

        string Fill(string text)
        {
            foreach (var (name, value) in captures)
            {
                // Ordinal replace. A placeholder with no matching capture stays as literal text.
                text = text.Replace("{" + name + "}", value, StringComparison.Ordinal);
            }

            return text;
        }

        return new HostCommand
        {
            Program = command.Program,
            Args = command.Args.Select(Fill)
                .ToArray(),
            Environment = command.Environment.ToDictionary(c => c.Key, c => Fill(c.Value)),
            Stdin       = command.Stdin is null ? null : Fill(command.Stdin),
            AllowFailure = command.AllowFailure, CaptureAs = command.CaptureAs
        };
    }

    /// <summary>
    /// Keeps a multi-line error on one log line.
    /// </summary>
    private static string Trim(string? text) => (text ?? string.Empty).Trim()
       .Replace('\n', ' ');

    private void Load()
    {
        if (this.path is null || !File.Exists(this.path))
        {
            return;
        }

        try
        {
            var loaded = JsonSerializer.Deserialize<List<Entry>>(File.ReadAllText(this.path));
            if (loaded is null)
            {
                return;
            }

            lock (this.entries)
            {
                this.entries.AddRange(loaded);
            }
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            // An unreadable journal cannot be applied either: the changes it recorded are on the
            // machine, but the commands to undo them are gone. Say so and keep starting.
            LoggerHelper.Instance.Warning(
                $"host change journal {this.path} unreadable ({e.GetType().Name}); what it listed cannot be undone automatically");
        }
    }

    /// <summary>
    /// Writes the journal atomically: an interrupted write leaves the previous state, not a
    /// half-written file that reads as empty.
    /// </summary>
    private void Save()
    {
        if (this.path is null)
        {
            return;
        }

        try
        {
            // GetFullPath gives a relative path a directory that can be created.
            var directory = Path.GetDirectoryName(Path.GetFullPath(this.path));
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            string json;
            lock (this.entries)
            {
                json = JsonSerializer.Serialize(this.entries);
            }

            // Writes beside the target and replaces it with an overwriting Move, so a reader sees
            // either the old file or the new one.
            var temporary = this.path + ".tmp";
            File.WriteAllText(temporary, json);
            File.Move(temporary, this.path, true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            LoggerHelper.Instance.Warning($"host change journal {this.path} could not be saved: {e.Message}");
        }
    }

    public sealed class Entry
    {
        public string Id { get; set; } = null!;
        public string? Description { get; set; }
        public List<HostCommand> Undo { get; set; } = [];
        public DateTimeOffset AppliedAt { get; set; }
    }
}
