namespace WelleLia.Connections;

/// <summary>
/// Notices a server that keeps closing freshly parked RAW handlers: after threshold closes within
/// the early window, each shorter than it, with no job taken in between, refills slow down until a
/// handler is used again.
/// </summary>
internal sealed class RawParkBackoff(TimeSpan earlyWindow, int threshold)
{
    private int earlyRotations;

    public bool ShouldSlowRefill => Volatile.Read(ref earlyRotations) >= threshold;

    public void NoteJobTaken() => Volatile.Write(ref earlyRotations, 0);

    /// <summary>Returns true when this rotation is the one that starts the slow refill.</summary>
    public bool NoteServerRotation(TimeSpan parkedFor)
    {
        if (parkedFor >= earlyWindow)
        {
            Volatile.Write(ref earlyRotations, 0);
            return false;
        }
        return Interlocked.Increment(ref earlyRotations) == threshold;
    }
}
