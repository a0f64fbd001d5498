using System.Text;

namespace WelleLia.VPN;

/// <summary>
/// The words used to show a transfer, kept apart from the window that
/// draws it, so that they can be ordinary functions.
/// </summary>
public static class FileTransferText
{
    /// <summary>
    /// A byte count in units a person actually reads down the other end:
    /// exact bytes if it is under 1024, otherwise the biggest unit
    /// that reaches one, to at most one decimal place. "175.6 MB", never
    /// "175664513 bytes".
    /// </summary>
    public static string Size(long bytes)
    {
        if (bytes < 0) bytes = 0;
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double value = bytes;
        int unit = 0;
        // Stops at TB, so larger sizes stay in TB, such as "2048 TB".
        while (value >= 1024d && unit < units.Length - 1)
        {
            value /= 1024d;
            unit++;
        }
        // The invariant culture always writes a dot as the decimal point. Rounding happens after
        // dividing, so 1048575 bytes shows "1024 KB", not "1 MB".
        return unit == 0
            ? string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{bytes} B")
            : string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{value:0.#} {units[unit]}");
    }

    /// <summary>
    /// How far along a file is, as a whole percentage, for a progress bar.
    /// Zero while nothing has been done yet; a file with no size counts as
    /// complete.
    /// </summary>
    public static int Percent(long done, long total)
    {
        if (total <= 0) return 100;
        if (done <= 0) return 0;
        // Clamps a count that has run past the total.
        if (done >= total) return 100;
        // This truncates rather than rounds, so 999 of 1000 shows 99 and only a finished file
        // shows 100.
        return (int)(done * 100L / total);
    }

    /// <summary>
    /// A name or a note, reduced to the few characters one display line can
    /// show without ambiguity: runs of spaces, control characters and
    /// invisible formatting characters become a single space, and the text
    /// is cut with an ellipsis mark when too long.
    /// </summary>
    public static string Clean(string? text, int maxLength = 60)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;
        var result = new StringBuilder(Math.Min(text.Length, maxLength + 1));
        var pendingBreak = false;
        foreach (var ch in text)
        {
            var ignored = char.IsControl(ch)
                || ch is >= '\u200B' and <= '\u200D' or >= '\u202A' and <= '\u202E' or '\u2060'
                    or >= '\u2066' and <= '\u2069' or '\uFEFF';
            // Leading blanks are dropped because a break is only remembered once something is
            // kept, and trailing blanks are dropped because a break is only written before the
            // next kept character.
            if (ignored || ch == ' ') { pendingBreak = result.Length > 0; continue; }
            if (pendingBreak) { result.Append(' '); pendingBreak = false; }
            result.Append(ch);
            // Stopping one character past the limit is enough for the check below to know the text
            // must be cut, without walking the rest of a long string.
            if (result.Length > maxLength) break;
        }
        if (result.Length <= maxLength) return result.ToString();
        // The ellipsis takes the last slot, so the result is exactly maxLength long: 61 kept
        // characters with the default 60 become 59 and the ellipsis.
        result.Length = Math.Max(0, maxLength - 1);
        return result.Append('…').ToString();
    }

    /// <summary>
    /// A reason a transfer gave, in words, rather than the code sent over
    /// the wire.
    /// </summary>
    public static string Reason(string reason) => (reason ?? string.Empty) switch
    {
        "" => "Done.",
        "declined" => "The other device declined the file.",
        "no_answer" => "Nobody answered on the other device in time.",
        "busy" => "The other device is busy, or has just declined a file. Try again in a moment.",
        "off" => "The other device does not take files.",
        "unknown_sender" => "The other device does not recognise this device.",
        "too_big" => "The file is bigger than the other device accepts.",
        "disk" => "The other device does not have enough free space.",
        "bad_name" => "The file name cannot be used.",
        "bad_request" => "The other device did not understand the request.",
        "checksum" => "The file was damaged on the way. Nothing was saved.",
        "no_such_file" => "The file does not exist.",
        "no_such_device" => "That device is not online.",
        "ambiguous_device" => "More than one device has that name. Use its address.",
        "device_does_not_take_files" => "That device does not take files (it may be switched off for files, or run an older version).",
        "vpn_not_running" => "The VPN is not running.",
        "unreachable" => "The other device could not be reached.",
        "connection_lost" => "The connection was lost.",
        "timeout" => "The transfer stalled and was stopped.",
        "cancelled" => "Cancelled.",
        "file_changed" => "The file changed while it was being sent.",
        "cannot_read_file" => "The file cannot be read (no permission, or another program has it open).",
        "bad_answer" => "The other device answered in a way that was not understood.",
        "error" => "The transfer failed.",
        var other => $"Failed ({Clean(other, 40)}).",
    };
}
