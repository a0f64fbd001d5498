namespace WelleLia.Services;

/// <summary>One v3 round's publication state.</summary>
internal enum V3InboxState
{
    /// <summary>Publication started but not finished: the bytes may be torn.</summary>
    Processing = 0,

    /// <summary>A complete, trustworthy inbox waiting for exactly one recipient.</summary>
    Final = 1,
}
