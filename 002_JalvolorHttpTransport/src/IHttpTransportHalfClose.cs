namespace Jalvolor.HttpTransport;

/// <summary>
/// A transport stream that can end its write half while its read half stays open.
/// </summary>
public interface IHttpTransportHalfClose
{
    Task CompleteWritesAsync(CancellationToken cancellationToken);
}
