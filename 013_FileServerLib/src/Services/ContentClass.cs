namespace FileServerLib.Services;

/// <summary>How the ransomware heuristics judge a file's bytes against its extension.</summary>
public enum ContentClass
{
    Plain,
    Media,
    Container,
    GenuineCompressed,
    CompressedNoMagicCheck,
    ExpectedMagicMissing
}
