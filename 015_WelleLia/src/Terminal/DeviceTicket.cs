namespace WelleLia.Terminal;

/// <summary>
/// Checks an opaque account-derived ticket for one terminal session. A validator must expire
/// within seconds and never compare/log the raw bytes outside constant-time equality.
/// </summary>
public delegate System.Threading.Tasks.ValueTask<bool> DeviceTicketValidator(
    string sessionId,
    string ticket,
    System.Threading.CancellationToken cancellation);

internal interface IDeviceProcess : System.IDisposable
{
    /// <summary>
    /// Standard input of the device process.
    /// </summary>
    System.IO.Stream Input { get; }

    System.IO.Stream Output { get; }

    System.IO.Stream Error { get; }

    /// <summary>
    /// Signals end of input to the process.
    /// </summary>
    void CloseInput();

    /// <summary>
    /// Completes with the exit code.
    /// </summary>
    System.Threading.Tasks.Task<int> WaitForExitAsync(System.Threading.CancellationToken cancellation);

    void Kill();
}

internal interface IDevicePty : System.IDisposable
{
    /// <returns>0 on EOF or a positive byte count.</returns>
    int Read(byte[] buffer);

    /// <summary>Writes a byte payload without splitting Unicode text.</summary>
    void Write(System.ReadOnlySpan<byte> data);

    void Resize(ushort cols, ushort rows);

    /// <summary>
    /// Blocks until exit and returns the exit code.
    /// </summary>
    int WaitForExit();

    void Kill();
}
