/*
 * Runs a small terminal board for sending and receiving files between devices. It shows incoming
 * offers, files being received, your own outgoing sends and recent results, and it turns
 * keystrokes into accept or decline answers, a target choice and path entry. Keys, drawing and
 * background send tasks run on different threads, so one lock, gate, guards all mutable state.
 * Input moves through three modes: Idle, then Choosing (only when several targets exist), then
 * Typing, then back to Idle. TrySend starts a background send whose progress updates a SendEntry
 * that Snapshot reads. Snapshot feeds a live display and Poll feeds a headless log, and both
 * record when an offer was first shown, which gates Y and N answers.
 */
using System.Text;
using NorvoRio.API.Models;
using WelleLia.VPN;

namespace NorvoRio.Helpers;

/// <summary>
/// Tells the drawing side how to style each line that Snapshot produces.
/// </summary>
public enum BoardLineKind
{
    Prompt,
    Progress,
    Ok,
    Problem,
    Info,
    Normal,
    Selected
}

internal sealed record BoardLine(BoardLineKind Kind, string Text);

internal sealed class FileTransferBoard
{
    /// <summary>
    /// A Y or N counts only after the offer has been shown for at least this long; see HandleIdle.
    /// </summary>
    public static readonly TimeSpan AnswerGuard = TimeSpan.FromMilliseconds(700);
    /// <summary>
    /// How long a finished result stays on the board, counted from when the board first saw it
    /// (received) or from when it finished (sent).
    /// </summary>
    public static readonly TimeSpan ResultVisible = TimeSpan.FromSeconds(30);
    /// <summary>
    /// BeginSend refuses a new send while this many of your own sends are unfinished.
    /// </summary>
    private const int MaxActiveSends = 3;
    /// <summary>
    /// Received and sent results together, newest first; older ones are not drawn.
    /// </summary>
    private const int MaxResultLines = 3;
    /// <summary>
    /// Characters typed past this length are dropped.
    /// </summary>
    private const int MaxPathLength = 520;

    private readonly object gate = new();
    private readonly IFileTransferBackend backend;
    private readonly Func<DateTimeOffset> clock;
    /// <summary>
    /// Answers whether a path is a file, a folder or missing, and the file's length; TrySend relies
    /// on it.
    /// </summary>
    private readonly Func<string, FileProbe> probe;
    private readonly bool windows;
    private readonly string home;

    /// <summary>
    /// Offer id mapped to the time it was first shown, written by Snapshot, Poll and HandleIdle;
    /// pruned in Snapshot once above 64 entries.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> shownAt = new();
    /// <summary>
    /// Backend result id mapped to the time Snapshot first saw it, which starts its visibility
    /// window.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> finishedSeenAt = new();
    /// <summary>
    /// Your own sends, finished ones included, until they are ResultVisible past finishing.
    /// </summary>
    private readonly List<SendEntry> sends = [];
    /// <summary>
    /// Ids Poll has already logged, so each offer, receipt and result is logged once.
    /// </summary>
    private readonly HashSet<string> loggedPending = [];
    private readonly HashSet<string> loggedReceiving = [];
    private readonly HashSet<string> loggedRecent = [];

    private Mode mode = Mode.Idle;
    /// <summary>
    /// Index into choices; only meaningful in Choosing mode.
    /// </summary>
    private int selected;
    private List<FileTargetView> choices = [];
    private FileTargetView? chosen;
    private readonly StringBuilder path = new();
    /// <summary>
    /// One transient message, replaced by each Notice call and shown until noticeUntil.
    /// </summary>
    private BoardLine? notice;
    private DateTimeOffset noticeUntil;

    /// <summary>
    /// Every dependency can be injected; without arguments it uses UTC time, the real file system,
    /// the current OS and the user profile folder.
    /// </summary>
    public FileTransferBoard(IFileTransferBackend backend, Func<DateTimeOffset>? clock = null,
        Func<string, FileProbe>? probe = null, bool? windows = null, string? home = null)
    {
        this.backend = backend;
        this.clock = clock ?? (() => DateTimeOffset.UtcNow);
        this.probe = probe ?? DefaultProbe;
        this.windows = windows ?? OperatingSystem.IsWindows();
        this.home = home ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    }

    /// <summary>Whether anybody is watching the terminal.</summary>
    public bool LiveDisplay { get; set; }

    /// <summary>Whether there is somewhere a file can go right now.</summary>
    public bool CanSend => LiveDisplay && backend.Running;

    /// <summary>
    /// Tells the caller how often to redraw: 100 ms while choosing or typing, 500 ms while an offer
    /// waits so its countdown moves, 1 s while transfers run, otherwise 2 s.
    /// </summary>
    public TimeSpan RefreshInterval
    {
        get
        {
            lock (gate)
            {
                if (mode != Mode.Idle) return TimeSpan.FromMilliseconds(100);
                if (backend.Pending().Count > 0) return TimeSpan.FromMilliseconds(500);
                if (sends.Any(c => !c.Finished) || backend.Receiving().Count > 0) return TimeSpan.FromSeconds(1);
                return TimeSpan.FromSeconds(2);
            }
        }
    }

    /// <summary>
    /// The folder check comes first, so a folder reports IsDirectory. The listed exceptions from
    /// bad or inaccessible paths are reported as a missing file.
    /// </summary>
    private static FileProbe DefaultProbe(string path)
    {
        try
        {
            if (Directory.Exists(path)) return new FileProbe(false, true, 0);
            var info = new FileInfo(path);
            return info.Exists ? new FileProbe(true, false, info.Length) : new FileProbe(false, false, 0);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException)
        {
            return new FileProbe(false, false, 0);
        }
    }

    // ---- keys --------------------------------------------------------------

    /// <summary>True when the key was taken and must not fall through to the default handling.</summary>
    public bool HandleKey(ConsoleKeyInfo key)
    {
        // An exception from the listed handlers returns false, so the key falls through to default
        // handling; OutOfMemoryException is not caught.
        try
        {
            lock (gate)
            {
                // Alt or Ctrl combinations and F1 to F24 are never taken, even while a path is
                // being typed.
                if ((key.Modifiers & (ConsoleModifiers.Alt | ConsoleModifiers.Control)) != 0) return false;
                if (key.Key is >= ConsoleKey.F1 and <= ConsoleKey.F24) return false;
                return mode switch
                {
                    Mode.Choosing => HandleChoosing(key),
                    Mode.Typing => HandleTyping(key),
                    _ => HandleIdle(key)
                };
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return false;
        }
    }

    /// <summary>
    /// In Idle, Escape cancels your own sends, Y or N answers only the first pending offer, and S
    /// opens the send flow.
    /// </summary>
    private bool HandleIdle(ConsoleKeyInfo key)
    {
        if (key.Key == ConsoleKey.Escape)
        {
            // Escape with nothing else open stops your own sends that are still running.
            var cancelled = false;
            foreach (var mine in sends)
            {
                if (mine.Finished) continue;
                mine.Cancel?.Cancel();
                cancelled = true;
            }
            if (cancelled) Notice(BoardLineKind.Info, "Cancelled.");
            // When nothing was running, Escape returns false and falls through.
            return cancelled;
        }

        var letter = char.ToLowerInvariant(key.KeyChar);
        var answers = letter is 'y' or 'n';
        if (answers)
        {
            var offer = backend.Pending().FirstOrDefault();
            if (offer == null) return false;
            var now = clock();
            // If no Snapshot or Poll has shown the offer yet, the key is taken without answering
            // and the showing time starts now.
            if (!shownAt.TryGetValue(offer.Id, out var showed))
            {
                shownAt[offer.Id] = now; // nobody can take a key they have not been shown yet
                return true;
            }
            // Example: shown at 0 s, a Y at 0.5 s is taken and ignored; a Y at 0.8 s decides.
            if (now - showed < AnswerGuard) return true;
            // Decide returns false when the offer is no longer pending, for example after it
            // expired.
            if (!backend.Decide(offer.Id, letter == 'y'))
                Notice(BoardLineKind.Problem, "That file is no longer waiting for an answer.");
            return true;
        }

        if (letter == 's' && LiveDisplay)
        {
            BeginSend();
            return true;
        }
        return false;
    }

    /// <summary>
    /// Checks run in order: the VPN is running, targets exist, fewer than MaxActiveSends are
    /// unfinished. On success the notice and path are cleared, and a single target skips the list.
    /// </summary>
    private void BeginSend()
    {
        if (!backend.Running)
        {
            Notice(BoardLineKind.Problem, "The VPN is not running.");
            return;
        }
        var targets = backend.Targets().ToList();
        if (targets.Count == 0)
        {
            Notice(BoardLineKind.Problem, "No other device that takes files is online.");
            return;
        }
        if (sends.Count(c => !c.Finished) >= MaxActiveSends)
        {
            Notice(BoardLineKind.Problem, "Files are already being sent. Wait for one to finish.");
            return;
        }
        notice = null;
        path.Clear();
        if (targets.Count == 1)
        {
            chosen = targets[0];
            mode = Mode.Typing;
        }
        else
        {
            choices = targets;
            selected = 0;
            mode = Mode.Choosing;
        }
    }

    /// <summary>
    /// Always returns true, so no key leaks out while the list is open. BeginSend enters this mode
    /// only with two or more targets, so the modulo never divides by zero. Example with 3 choices:
    /// Up from 0 gives (0+3-1)%3 = 2.
    /// </summary>
    private bool HandleChoosing(ConsoleKeyInfo key)
    {
        switch (key.Key)
        {
            case ConsoleKey.UpArrow:
                selected = (selected + choices.Count - 1) % choices.Count;
                break;
            case ConsoleKey.DownArrow:
                selected = (selected + 1) % choices.Count;
                break;
            case ConsoleKey.Enter:
                chosen = choices[selected];
                mode = Mode.Typing;
                break;
            case ConsoleKey.Escape:
                Leave();
                break;
            default:
                // Digits jump to a row: '3' with 3 choices gives index 2, while '4' is ignored.
                if (key.KeyChar is >= '1' and <= '9' && key.KeyChar - '1' < choices.Count) selected = key.KeyChar - '1';
                break;
        }
        return true;
    }

    /// <summary>
    /// Always returns true, so letters such as y, n and s go into the path instead of answering
    /// offers or starting a send.
    /// </summary>
    private bool HandleTyping(ConsoleKeyInfo key)
    {
        switch (key.Key)
        {
            case ConsoleKey.Escape:
                Leave();
                return true;
            case ConsoleKey.Enter:
                TrySend();
                return true;
            case ConsoleKey.Backspace:
                if (path.Length > 0) path.Length--;
                return true;
        }
        // Anything else is typed into the path verbatim, including ordinary letters and digits.
        if (!char.IsControl(key.KeyChar) && path.Length < MaxPathLength) path.Append(key.KeyChar);
        return true;
    }

    /// <summary>
    /// Returns to Idle and drops the target and the typed path; any notice stays.
    /// </summary>
    private void Leave()
    {
        mode = Mode.Idle;
        chosen = null;
        path.Clear();
    }

    /// <summary>
    /// On an empty path, folder or missing file it stays in Typing with the path intact, so it can
    /// be corrected.
    /// </summary>
    private void TrySend()
    {
        var normalized = NormalizePath(path.ToString(), windows, home);
        if (normalized.Length == 0) return;
        var probed = probe(normalized);
        if (probed.IsDirectory)
        {
            Notice(BoardLineKind.Problem, "That is a folder. Folders cannot be sent; pick a file.");
            return;
        }
        if (!probed.Exists)
        {
            Notice(BoardLineKind.Problem, "No such file: " + FileTransferText.Clean(normalized, 70));
            return;
        }
        // With no chosen target, the input is simply closed.
        if (chosen == null)
        {
            Leave();
            return;
        }
        var target = chosen;
        // The target label falls back to the IP when the cleaned name is null or empty.
        var entry = new SendEntry
        {
            Target = FileTransferText.Clean(target.Name, 40)?.Length > 0 ? FileTransferText.Clean(target.Name, 40)! : target.Ip,
            FileName = FileTransferText.Clean(Path.GetFileName(normalized), 80)!,
            Size = probed.Length,
            Cancel = new CancellationTokenSource()
        };
        // The entry is added before the task starts, so the next Snapshot already shows the
        // "Waiting for" line.
        sends.Add(entry);
        Leave();
        notice = null;

        // The token is taken here because completion later sets entry.Cancel to null.
        var token = entry.Cancel.Token;
        // The task is not awaited. A cancellation is recorded as "cancelled" and any other
        // exception except OutOfMemoryException as "error", so the entry still finishes.
        _ = Task.Run(async () =>
        {
            FileSendOutcome outcome;
            try
            {
                outcome = await backend.SendAsync(target.Ip, normalized,
                    new SendProgress(entry), token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                outcome = new FileSendOutcome(false, "cancelled");
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                outcome = new FileSendOutcome(false, "error");
            }
            // Completion fields are written under gate, so Snapshot and HandleIdle never see a
            // half-finished entry.
            lock (gate)
            {
                entry.Finished = true;
                entry.Ok = outcome.Ok;
                entry.Reason = outcome.Reason;
                entry.FinishedAt = clock();
                entry.Cancel = null;
            }
        });
    }

    /// <summary>
    /// Replaces any earlier notice and keeps it for 8 seconds from now.
    /// </summary>
    private void Notice(BoardLineKind kind, string text)
    {
        notice = new BoardLine(kind, text);
        noticeUntil = clock() + TimeSpan.FromSeconds(8);
    }

    /// <summary>
    /// Turns what was typed or dropped into a plain path. Terminals hand a dropped file over
    /// with quotes, with escaped spaces, or with a leading "& " for PowerShell.
    /// </summary>
    internal static string NormalizePath(string raw, bool windows, string? home)
    {
        // Steps in order: trim, drop a leading "& ", strip one pair of matching quotes, and on
        // non-Windows unescape backslashes and expand "~". Example: "& 'C:\a b.txt'" becomes C:\a
        // b.txt.
        var value = (raw ?? string.Empty).Trim();
        if (value.StartsWith("& ", StringComparison.Ordinal)) value = value[2..].TrimStart();
        // Strips quotes only when the same quote character opens and closes the value.
        if (value.Length >= 2 && (value[0] == '\'' || value[0] == '"') && value[^1] == value[0])
            value = value[1..^1];
        if (!windows && value.Contains('\\'))
        {
            // "my\ file.txt" is the shell's way of writing one filename.
            var unescaped = new StringBuilder(value.Length);
            for (var i = 0; i < value.Length; i++)
            {
                // A backslash keeps the next character literally: "my\ file" becomes "my file" and
                // "\\" becomes "\". A lone trailing backslash is kept.
                if (value[i] == '\\' && i + 1 < value.Length) i++;
                unescaped.Append(value[i]);
            }
            value = unescaped.ToString();
        }
        if (!windows && !string.IsNullOrEmpty(home))
        {
            // Only "~" alone or "~/..." is expanded; "~name" is left unchanged.
            if (value == "~") value = home;
            else if (value.StartsWith("~/", StringComparison.Ordinal)) value = Path.Combine(home, value[2..]);
        }
        return value.Trim();
    }

    // ---- drawing inputs ----------------------------------------------------

    public IReadOnlyList<BoardLine> Snapshot()
    {
        // Lines come in a fixed order: the first pending offer, a count of the others, receipts in
        // progress, your unfinished sends, up to three results, the input prompt, then the notice.
        // It also records showing times, drops old sends and expires the notice.
        lock (gate)
        {
            var now = clock();
            var lines = new List<BoardLine>();

            var pending = backend.Pending();
            // Showing time is recorded for every pending offer, not just the one drawn.
            foreach (var offer in pending) shownAt.TryAdd(offer.Id, now);
            if (pending.Count > 0)
            {
                var offer = pending[0];
                // Seconds left round up: 2.1 s shows 3, and a past expiry shows 0.
                var left = Math.Max(0, (int)Math.Ceiling((offer.ExpiresAt - now).TotalSeconds));
                lines.Add(new BoardLine(BoardLineKind.Prompt,
                    $"{Who(offer.Peer)} wants to send \"{Name(offer.Name)}\" ({FileTransferText.Size(offer.Size)}).  Y = accept   N = decline   ({left} s)"));
                if (pending.Count > 1) lines.Add(new BoardLine(BoardLineKind.Info,
                    $"{pending.Count - 1} more waiting for an answer."));
            }

            foreach (var offer in backend.Receiving())
                lines.Add(new BoardLine(BoardLineKind.Progress,
                    $"Receiving \"{Name(offer.Name)}\" from {Who(offer.Peer)}: {FileTransferText.Percent(offer.Done, offer.Size)}% " +
                    $"({FileTransferText.Size(offer.Done)} of {FileTransferText.Size(offer.Size)})"));

            foreach (var mine in sends.Where(c => !c.Finished))
            {
                // Sent is written by the send thread through SendProgress, hence the atomic read;
                // 0 or less means no bytes have been reported yet.
                var sent = Interlocked.Read(ref mine.Sent);
                lines.Add(sent <= 0
                    ? new BoardLine(BoardLineKind.Progress,
                        $"Waiting for {mine.Target} to accept \"{mine.FileName}\" ({FileTransferText.Size(mine.Size)})...   Esc = cancel")
                    : new BoardLine(BoardLineKind.Progress,
                        $"Sending \"{mine.FileName}\" to {mine.Target}: {FileTransferText.Percent(sent, mine.Size)}% " +
                        $"({FileTransferText.Size(sent)} of {FileTransferText.Size(mine.Size)})   Esc = cancel"));
            }

            var finished = new List<(DateTimeOffset At, BoardLine Line)>();
            foreach (var recent in backend.Recent())
            {
                // A result's window starts when the board first sees it; after 30 s it is skipped.
                if (!finishedSeenAt.TryGetValue(recent.Id, out var seen)) finishedSeenAt[recent.Id] = seen = now;
                if (now - seen > ResultVisible) continue;
                finished.Add((seen, Result(recent)));
            }
            // Own sends that finished more than 30 s ago leave the list here.
            sends.RemoveAll(c => c.Finished && now - c.FinishedAt > ResultVisible);
            foreach (var mine in sends.Where(c => c.Finished))
                finished.Add((mine.FinishedAt, mine.Ok
                    ? new BoardLine(BoardLineKind.Ok, $"Sent \"{mine.FileName}\" to {mine.Target}.")
                    : new BoardLine(BoardLineKind.Problem,
                        $"\"{mine.FileName}\" was not sent to {mine.Target}: {FileTransferText.Reason(mine.Reason)}")));
            lines.AddRange(finished.OrderByDescending(c => c.At).Take(MaxResultLines).Select(c => c.Line));
            // Only above 64 entries are ids the backend no longer lists dropped.
            if (finishedSeenAt.Count > 64)
            {
                var alive = backend.Recent().Select(c => c.Id).ToHashSet();
                foreach (var id in finishedSeenAt.Keys.Where(c => !alive.Contains(c)).ToList())
                    finishedSeenAt.Remove(id);
            }
            if (shownAt.Count > 64)
            {
                var alive = pending.Select(c => c.Id).ToHashSet();
                foreach (var id in shownAt.Keys.Where(c => !alive.Contains(c)).ToList()) shownAt.Remove(id);
            }

            if (mode == Mode.Choosing)
            {
                lines.Add(new BoardLine(BoardLineKind.Prompt,
                    "Send a file to which device?   Up/Down = move   Enter = choose   Esc = cancel"));
                for (var i = 0; i < choices.Count; i++)
                {
                    var label = Who(choices[i].Name) + " (" + choices[i].Ip + ")";
                    lines.Add(new BoardLine(i == selected ? BoardLineKind.Selected : BoardLineKind.Normal, label));
                }
            }
            else if (mode == Mode.Typing)
            {
                var shown = path.ToString();
                // A long path keeps its last 69 characters behind an ellipsis, 70 in total.
                if (shown.Length > 70) shown = "…" + shown[^69..];
                lines.Add(new BoardLine(BoardLineKind.Prompt,
                    $"Send to {Who(chosen?.Name)}. File path (type it, or drop the file here): {shown}_"));
                lines.Add(new BoardLine(BoardLineKind.Info, "Enter = send   Esc = cancel"));
            }

            if (notice != null)
            {
                // An expired notice is cleared at draw time.
                if (now < noticeUntil) lines.Add(notice);
                else notice = null;
            }
            return lines;
        }
    }

    /// <summary>
    /// Builds the text for a received offer's outcome by phase. Done prefers the saved name and
    /// adds the receive folder when one is set; any phase not listed is shown as a failure with its
    /// reason.
    /// </summary>
    private BoardLine Result(FileOfferView offer)
    {
        var saved = backend.ReceiveFolder is { Length: > 0 } folder
            ? " in " + FileTransferText.Clean(folder, 90)
            : string.Empty;
        return offer.Phase switch
        {
            FilePhase.Done => new BoardLine(BoardLineKind.Ok,
                $"Saved \"{Name(offer.SavedAs is { Length: > 0 } ? offer.SavedAs : offer.Name)}\" from {Who(offer.Peer)} " +
                $"({FileTransferText.Size(offer.Size)}){saved}."),
            FilePhase.Declined => new BoardLine(BoardLineKind.Info, $"Declined \"{Name(offer.Name)}\" from {Who(offer.Peer)}."),
            FilePhase.TimedOut => new BoardLine(BoardLineKind.Info,
                $"No answer in time, so \"{Name(offer.Name)}\" from {Who(offer.Peer)} was declined."),
            _ => new BoardLine(BoardLineKind.Problem,
                $"\"{Name(offer.Name)}\" from {Who(offer.Peer)} did not arrive: {FileTransferText.Reason(offer.Reason)}")
        };
    }

    /// <summary>
    /// Falls back to "A device" when the cleaned peer name is null or empty.
    /// </summary>
    private static string Who(string? peer)
    {
        var value = FileTransferText.Clean(peer, 40);
        return value is { Length: > 0 } ? value : "A device";
    }

    private static string Name(string? file) => FileTransferText.Clean(file, 80) ?? string.Empty;

    // ---- headless log ------------------------------------------------------

    /// <summary>
    /// Lines ready to be logged, each once: new offers, files being received and finished results.
    /// </summary>
    public IReadOnlyList<string> Poll(bool canAnswer)
    {
        // Each set lets an id be logged once. canAnswer only changes the prompt wording. Recording
        // the showing time here also starts the answer guard for offers that are only logged.
        lock (gate)
        {
            var lines = new List<string>();

            foreach (var offer in backend.Pending())
            {
                if (!loggedPending.Add(offer.Id)) continue;
                shownAt.TryAdd(offer.Id, clock());
                lines.Add($"FILE {Who(offer.Peer)} wants to send \"{Name(offer.Name)}\" " +
                          $"({FileTransferText.Size(offer.Size)}). " +
                          (canAnswer ? "Press Y to accept or N to decline."
                                     : "Nobody can answer here, so it will be declined. Start with --file-drop auto to take files without asking."));
            }
            foreach (var offer in backend.Receiving())
                if (loggedReceiving.Add(offer.Id))
                    lines.Add($"FILE receiving \"{Name(offer.Name)}\" from {Who(offer.Peer)} ({FileTransferText.Size(offer.Size)})");
            foreach (var offer in backend.Recent().Reverse())
            {
                if (!loggedRecent.Add(offer.Id)) continue;
                lines.Add("FILE " + Result(offer).Text);
            }

            // Once a set exceeds 64 ids it is narrowed to ids the backend still lists; those stay
            // suppressed and the rest are forgotten.
            if (loggedPending.Count > 64) loggedPending.IntersectWith(backend.Pending().Select(c => c.Id));
            if (loggedReceiving.Count > 64) loggedReceiving.IntersectWith(backend.Receiving().Select(c => c.Id));
            if (loggedRecent.Count > 64) loggedRecent.IntersectWith(backend.Recent().Select(c => c.Id));
            return lines;
        }
    }

    // ---- state -------------------------------------------------------------

    private enum Mode
    {
        Idle,
        Choosing,
        Typing
    }

    /// <summary>
    /// Shared between the UI thread and the send task: Sent changes atomically through
    /// SendProgress, and the completion fields are set under gate.
    /// </summary>
    private sealed class SendEntry
    {
        public string Target = string.Empty;
        public string FileName = string.Empty;
        public long Size;
        public long Sent;
        public bool Finished;
        public bool Ok;
        public string Reason = string.Empty;
        public DateTimeOffset FinishedAt;
        public CancellationTokenSource? Cancel;
    }

    /// <summary>
    /// Receives byte counts from the backend's send and stores the latest atomically for Snapshot.
    /// </summary>
    private sealed class SendProgress(SendEntry entry) : IProgress<long>
    {
        public void Report(long value) => Interlocked.Exchange(ref entry.Sent, value);
    }
}
