namespace FileServerLib.Services;

/// <summary>Stored as one byte in the image hash cache.</summary>
public enum ImageHashStatus : byte
{
    Ok = 0,
    TooLarge = 1,
    Undecodable = 2
}

/// <summary>A 64-bit difference hash of an image with the mean brightness it was taken at.</summary>
public readonly record struct ImageHash(ulong Hash, byte Mean, ImageHashStatus Status);
