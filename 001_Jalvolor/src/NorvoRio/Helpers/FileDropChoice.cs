namespace NorvoRio.Helpers;

/// <summary>What happens to a file another device offers: ask the owner, take it, or refuse it.</summary>
internal enum FileDropChoice
{
    Ask,
    Auto,
    Off
}
