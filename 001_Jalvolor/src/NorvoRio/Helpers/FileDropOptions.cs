using System;
using System.Collections.Generic;
using System.IO;

namespace NorvoRio.Helpers;

/// <summary>
/// The owner's receiving preferences, read once.
/// </summary>
/// <remarks>
/// Two ways to say the same thing (flag, environment): a curious user at a terminal
/// and a script. Ask by default: nobody writes to disk because a stranger's machine offered.
/// </remarks>
internal sealed record FileDropOptions(FileDropChoice Mode, string? Directory)
{
    /// <summary>
    /// <paramref name="downloads"/> supplies the folder path; this method creates nothing.
    /// </summary>
    public static FileDropOptions Read(
        IReadOnlyDictionary<string, string> arguments,
        Func<string, string?> environment,
        bool interactiveSession,
        Func<string?>? downloads = null)
    {
        // An unrecognised word is refused rather than becoming auto: a service
        // argument nobody reviewed must never silently turn prompting off.
        var raw = arguments.TryGetValue("--file-drop", out var argument)
            ? argument
            : environment("JALVOLOR_FILE_DROP");

        // Ask applies when neither the flag nor the environment gives a word; a blank or
        // whitespace-only value counts as unset.
        FileDropChoice mode = FileDropChoice.Ask;
        if (!string.IsNullOrWhiteSpace(raw))
            mode = raw.Trim().ToLowerInvariant() switch
            {
                "ask" => FileDropChoice.Ask,
                "auto" => FileDropChoice.Auto,
                "off" => FileDropChoice.Off,
                _ => throw new ArgumentException("--file-drop must be ask, auto or off."),
            };

        // The flag is checked before the environment. A flag that is present but blank still hides
        // the environment variable and leaves no explicit folder.
        var requested = arguments.TryGetValue("--file-drop-dir", out var directory)
            ? directory
            : environment("JALVOLOR_FILE_DROP_DIR");

        if (!string.IsNullOrWhiteSpace(requested))
        {
            try
            {
                // A relative path is resolved against the current working directory at the time of
                // reading.
                return new FileDropOptions(mode, Path.GetFullPath(requested.Trim()));
            }
            catch (Exception exc) when (exc is ArgumentException or NotSupportedException or PathTooLongException)
            {
                // Bad path errors become ArgumentException, so the caller catches one exception
                // type for every bad option.
                throw new ArgumentException("--file-drop-dir is not a usable folder name.");
            }
        }

        // A bare Linux service has no HOME, and Path.Combine would then anchor "Downloads" at the filesystem root.
        if (interactiveSession)
        {
            try
            {
                // A caller may supply the folder lookup. Otherwise the user profile is used.
                // Non-interactive sessions never get a default folder.
                var folder = (downloads ?? DefaultDownloads).Invoke();
                // The Downloads folder must already exist. The "Aldalix" subfolder is not created
                // here.
                if (!string.IsNullOrEmpty(folder) && System.IO.Directory.Exists(folder))
                    return new FileDropOptions(mode, Path.Combine(folder, "Aldalix"));
            }
            catch (Exception exc) when (exc is IOException or UnauthorizedAccessException or ArgumentException)
            {
                // transient or misformed — falls through to no folder
            }
        }

        // A null Directory means no save folder is known. The chosen mode is still returned.
        return new FileDropOptions(mode, null);
    }

    private static string? DefaultDownloads()
    {
        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // A missing profile gives an empty string, which the check in Read treats as no folder.
        return string.IsNullOrEmpty(userProfile)
            ? string.Empty
            : Path.Combine(userProfile, "Downloads");
    }
}
